/*
 * Provides the shared test host. The "game" collection gives every GameTest the same GameFixture,
 * and parallel runs are turned off because World, ZInput, the log and the config entries are
 * static. The fixture points BepInEx's config path at a fresh temporary folder, seeds a config
 * file, attaches LogCapture, loads the plug-in and only then calls World.Start to build the scene
 * singletons. World makes prefabs, items and characters and steps the engine in 0.02 s frames.
 * Setting scopes a config value to one test, and GameTest clears the log before each test and the
 * world after it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PPR.Tests
{
    /// <summary>
    /// This name must match the [Collection("game")] attribute on GameTest so that all tests share
    /// one fixture.
    /// </summary>
    [CollectionDefinition("game")]
    public class GameCollection : ICollectionFixture<GameFixture> { }

    /// <summary>Collects every log line so tests can read what the plug-in said.</summary>
    public sealed class LogCapture : ILogListener
    {
        /// <summary>
        /// Access is locked because log events can arrive while a test reads the list.
        /// </summary>
        private readonly List<string> _lines = new List<string>();

        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            // Lines are stored as "[Level] data", and tests search them by substring.
            lock (_lines) _lines.Add($"[{eventArgs.Level}] {eventArgs.Data}");
        }

        /// <summary>
        /// Returns a copy, so callers can enumerate it while logging continues.
        /// </summary>
        public List<string> Lines { get { lock (_lines) return _lines.ToList(); } }
        public void Clear() { lock (_lines) _lines.Clear(); }
        public bool Has(string text) => Lines.Any(l => l.Contains(text));
        public void Dispose() { }
    }

    /// <summary>
    /// Loads the plug-in once through the stand-in loader, as BepInEx does, then starts the stand-in
    /// game (its objects are made after the plug-in, as in the real host).
    /// </summary>
    public sealed class GameFixture
    {
        public static readonly LogCapture Log = new LogCapture();
        public readonly string ConfigFile;
        public readonly List<string> LoadLog;

        public GameFixture()
        {
            // A new folder for each run means the seeded config file and the freeze report start
            // out empty of earlier runs.
            string dir = Path.Combine(Path.GetTempPath(), "ppr-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Paths.ConfigPath = dir;
            ConfigFile = Path.Combine(dir, Plugin.PluginGUID + ".cfg");
            // The seed gives one value in an effect section and one setting in a section named
            // Old, so the plug-in reads an existing file when it first binds.
            File.WriteAllText(ConfigFile,
                "[Perfect Parry - Effect]\n(Effect) Offset Y = 2\n\n[Old Section]\n(Old) Removed Setting = 3\n");
            // The listener is attached before loading so that lines written during load are
            // captured.
            BepInEx.Logging.Logger.Listeners.Add(Log);
            Chainloader.LoadPlugins(typeof(Plugin).Assembly);
            // This snapshot keeps the load-time lines, since GameTest clears the live log before
            // each test.
            LoadLog = Log.Lines;
            // The world is built after the plug-in has loaded, so the plug-in exists before any
            // game object does.
            World.Start();
        }
    }

    /// <summary>On a template: lists every copy made of it, live or not.</summary>
    public sealed class Copies : MonoBehaviour
    {
        /// <summary>
        /// This list is static and never cleared, so destroyed copies stay in it; Named filters
        /// them out with Unity's null check.
        /// </summary>
        private static readonly List<Copies> All = new List<Copies>();

        /// <summary>
        /// Every instance registers itself when constructed, so clones of a template are listed as
        /// well.
        /// </summary>
        public Copies() => All.Add(this);

        public static GameObject[] Named(string name) =>
            All.Where(c => c != null && c.name == name).Select(c => c.gameObject).ToArray();
    }

    /// <summary>Builds the stand-in game world and the things a test puts in it.</summary>
    public static class World
    {
        public static GameObject VfxBlocked;
        public static GameObject PerfectBlockVfx;
        public static HotkeyBar HotkeyBar;
        /// <summary>
        /// One SharedData per prefab name, which every item made under that name shares.
        /// </summary>
        private static readonly Dictionary<string, ItemDrop.ItemData.SharedData> Shared = new Dictionary<string, ItemDrop.ItemData.SharedData>();

        public static void Start()
        {
            new GameObject("Game").AddComponent<Game>();
            new GameObject("ZNet").AddComponent<ZNet>();
            // The scene object stays inactive until its prefab list is filled, so its Awake runs
            // only at SetActive(true) with every prefab present.
            GameObject sceneGo = new GameObject("ZNetScene");
            sceneGo.SetActive(false);
            ZNetScene scene = sceneGo.AddComponent<ZNetScene>();
            VfxBlocked = Prefab("vfx_blocked", withEffect: true);
            PerfectBlockVfx = Prefab("fx_perfectblock", withEffect: true);
            scene.m_prefabs.Add(VfxBlocked);
            scene.m_prefabs.Add(PerfectBlockVfx);
            scene.m_prefabs.Add(Prefab("fx_Adrenaline1", withEffect: true));
            sceneGo.SetActive(true);
            new GameObject("DamageText").AddComponent<DamageText>();
            GameObject hud = new GameObject("Hud", typeof(RectTransform));
            hud.AddComponent<Hud>();
            HotkeyBar = new GameObject("HotkeyBar", typeof(RectTransform)).AddComponent<HotkeyBar>();
            new GameObject("InventoryGui", typeof(RectTransform)).AddComponent<InventoryGui>();
        }

        /// <summary>An inactive template, as the game's prefabs are, with a network view.</summary>
        public static GameObject Prefab(string name, bool withEffect = false)
        {
            GameObject go = new GameObject(name);
            // Inactive templates do not wake up. Only the copies made from them become live
            // objects.
            go.SetActive(false);
            go.AddComponent<ZNetView>();
            if (withEffect)
            {
                // Effect prefabs get a particle fade, a material with a white _Color and a Copies
                // tracker, so tests can find and inspect every clone.
                ParticleSystem.ColorOverLifetimeModule fade = go.AddComponent<ParticleSystem>().colorOverLifetime;
                fade.enabled = true;
                go.AddComponent<Renderer>().sharedMaterials = new[] { NewMaterial() };
                go.AddComponent<Copies>();
            }
            return go;
        }

        private static Material NewMaterial()
        {
            Material m = new Material("fx");
            m.SetColor("_Color", Color.white);
            return m;
        }

        public static ItemDrop.ItemData Item(string name, ItemDrop.ItemData.ItemType type)
        {
            // A prefab is created and registered only the first time a name is used; later calls
            // reuse it.
            GameObject prefab = ZNetScene.instance.GetPrefab(name);
            if (prefab == null)
            {
                prefab = Prefab(name);
                // This empty "attach" child is what gets cloned onto the back joint as
                // "attach(Clone)".
                new GameObject("attach").transform.SetParent(prefab.transform, false);
                Shared[name] = new ItemDrop.ItemData.SharedData { m_name = name };
                ZNetScene.instance.m_prefabs.Add(prefab);
            }
            var shared = Shared[name];
            // The type is written to the shared data on every call, so the latest call decides it
            // for all items of that name.
            shared.m_itemType = type;
            return new ItemDrop.ItemData { m_shared = shared, m_dropPrefab = prefab };
        }

        /// <summary>A shield with a timed-block bonus and the vfx_blocked block effect.</summary>
        public static ItemDrop.ItemData Shield(string name = "ShieldWood", float timedBlockBonus = 1.5f, float blockPower = 20f)
        {
            ItemDrop.ItemData item = Item(name, ItemDrop.ItemData.ItemType.Shield);
            item.m_shared.m_timedBlockBonus = timedBlockBonus;
            item.m_shared.m_blockPower = blockPower;
            item.m_shared.m_useDurability = true;
            item.m_shared.m_blockEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = VfxBlocked } };
            return item;
        }

        /// <summary>A one-handed weapon; with a secondary attack unless told otherwise.</summary>
        public static ItemDrop.ItemData Weapon(string name = "SwordIron", bool secondary = true, float slash = 20f)
        {
            ItemDrop.ItemData item = Item(name, ItemDrop.ItemData.ItemType.OneHandedWeapon);
            item.m_shared.m_damages = new HitData.DamageTypes { m_slash = slash };
            item.m_shared.m_attack = new Attack { m_attackAnimation = "swing" };
            // An empty animation name leaves the weapon with no usable secondary attack.
            item.m_shared.m_secondaryAttack = new Attack { m_attackAnimation = secondary ? "slash" : "" };
            item.m_shared.m_useDurability = true;
            return item;
        }

        private static T Spawn<T>(string name, Vector3 pos, float yaw) where T : Humanoid
        {
            GameObject go = new GameObject(name);
            // The object stays inactive while components and joints are added, so everything is in
            // place when it activates.
            go.SetActive(false);
            go.transform.position = pos;
            go.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            go.AddComponent<ZNetView>();
            go.AddComponent<Rigidbody>().mass = 50f;
            go.AddComponent<Collider>();
            go.AddComponent<Animator>();
            VisEquipment vis = go.AddComponent<VisEquipment>();
            vis.m_leftHand = Joint("LeftHand", go);
            vis.m_rightHand = Joint("RightHand", go);
            vis.m_backShield = Joint("BackShield", go);
            T character = go.AddComponent<T>();
            character.m_name = name;
            go.SetActive(true);
            return character;
        }

        private static Transform Joint(string name, GameObject owner)
        {
            Transform t = new GameObject(name).transform;
            t.SetParent(owner.transform, false);
            return t;
        }

        /// <summary>The local player at the origin facing +Z, holding a shield and a sword.</summary>
        public static Player SpawnPlayer(bool armed = true)
        {
            Player player = Spawn<Player>("Player", Vector3.zero, 0f);
            // Makes this player the local player, replacing the one from any earlier test.
            Player.m_localPlayer = player;
            if (armed)
            {
                // The shield goes to the left hand and the sword to the right.
                Equip(player, Shield());
                Equip(player, Weapon());
            }
            return player;
        }

        /// <summary>A monster in front of the player (at +Z), facing it, with a melee weapon.</summary>
        public static Humanoid SpawnMonster(float distance = 1.5f, string name = "Greydwarf")
        {
            // A yaw of 180° turns the monster toward -Z, so it faces a player at the origin.
            Humanoid monster = Spawn<Humanoid>(name, new Vector3(0f, 0f, distance), 180f);
            ItemDrop.ItemData club = Weapon("MonsterClub", secondary: false, slash: 30f);
            monster.GetInventory().AddItem(club);
            monster.EquipItem(club);
            return monster;
        }

        /// <summary>A slash hit travelling along dir.</summary>
        public static HitData Hit(Vector3 dir, float slash = 30f) =>
            new HitData { m_damage = new HitData.DamageTypes { m_slash = slash }, m_dir = dir };

        /// <summary>The inventory slot at x, y, found as the plug-in finds it.</summary>
        public static InventoryElement Element(int x, int y) =>
            InventoryGui.instance.m_playerGrid.m_gridRoot.GetComponentsInChildren<InventoryElement>(true)
                .Single(e => e.Position.x == x && e.Position.y == y);

        public static void Equip(Humanoid who, ItemDrop.ItemData item)
        {
            who.GetInventory().AddItem(item);
            who.EquipItem(item);
        }

        public static void Frames(int count = 1)
        {
            // Each step is 0.02 s, so 50 frames make one second of game time.
            for (int i = 0; i < count; i++) EngineLoop.Step(0.02f);
        }

        /// <summary>Removes every character and effect a test made, and closes the inventory.</summary>
        public static void Clear()
        {
            // The list is copied first because destroying characters changes the live list.
            foreach (Character c in Character.GetAllCharacters().ToList()) ZNetScene.instance.Destroy(c.gameObject);
            InventoryGui.instance.Hide();
            // One frame lets the destroys and the inventory hide take effect before the next test.
            Frames(1);
        }
    }

    /// <summary>Sets a setting for one test and puts the old value back afterwards.</summary>
    public sealed class Setting<T> : IDisposable
    {
        private readonly ConfigEntry<T> _entry;
        private readonly T _old;

        public Setting(ConfigEntry<T> entry, T value)
        {
            _entry = entry;
            // The old value is saved before the new one is set, and Dispose restores it. Nested
            // using blocks therefore undo their settings in reverse order.
            _old = entry.Value;
            entry.Value = value;
        }

        public void Dispose() => _entry.Value = _old;
    }

    /// <summary>Base of every test class: one world, cleared after each test.</summary>
    [Collection("game")]
    public abstract class GameTest : IDisposable
    {
        protected readonly GameFixture Fixture;
        protected static LogCapture Log => GameFixture.Log;

        protected GameTest(GameFixture fixture)
        {
            Fixture = fixture;
            // Clearing the log lets each test see only the lines it caused.
            Log.Clear();
        }

        /// <summary>
        /// Virtual so that subclasses can release input before the world is cleared.
        /// </summary>
        public virtual void Dispose() => World.Clear();
    }
}
