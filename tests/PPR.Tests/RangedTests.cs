using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace PPR.Tests
{
    // Ranged hits blocked by the player.
    public class RangedTests : GameTest
    {
        private const float Pierce = 10f;

        public RangedTests(GameFixture fixture) : base(fixture) { }

        public override void Dispose()
        {
            ZInput.SetButton("Block", false);
            foreach (string shot in new[] { "bow_projectile(Clone)", "bomb_aoe(Clone)" })
                foreach (GameObject go in Copies.Named(shot)) ZNetScene.instance.Destroy(go);
            base.Dispose();
        }

        // A timed block staggers a melee attacker (also one swinging a tool), but not one whose
        // hit was ranged or who holds a bow, and the ranged attacker keeps its own stagger flag.
        [Theory]
        [InlineData(ItemDrop.ItemData.ItemType.Tool, null, true)]
        [InlineData(ItemDrop.ItemData.ItemType.Bow, null, false)]
        [InlineData(ItemDrop.ItemData.ItemType.Bow, "bow_projectile", false)]
        public void TimedBlock_StaggersMeleeAttacker_ButNotRangedOne(ItemDrop.ItemData.ItemType type, string projectile, bool staggered)
        {
            Humanoid monster = Monster(projectile, type);

            BlockedHit(monster, holdFrames: 8);

            Assert.True(Log.Has("판정=일반"));
            Assert.Equal(staggered, monster.IsStaggering());
            if (!staggered) Assert.True(monster.m_staggerWhenBlocked);
        }

        // The reflected shot flies back at the attacker with the pre-block damage times the
        // perfect or the normal parry multiplier, for projectiles and area hits.
        [Theory]
        [InlineData("bow_projectile", 1, true)]
        [InlineData("bomb_aoe", 8, false)]
        public void ParriedShot_IsReflected_AtTheParryMultiplier(string projectile, int holdFrames, bool perfect)
        {
            Humanoid monster = Monster(projectile);

            BlockedHit(monster, holdFrames);

            Assert.True(Log.Has(perfect ? "판정=퍼펙트" : "판정=일반"));
            float mult = perfect ? PPRConfig.ProjectileReflectDamageMult.Value : PPRConfig.NormalParryReflectDamageMult.Value;
            Assert.Equal(monster.GetMaxHealth() - Pierce * mult, monster.GetHealth(), 3);
        }

        // Rules: a guard older than the vanilla window reflects nothing, and neither does a parry
        // whose reflect switch is off.
        [Theory]
        [InlineData(16, null)]
        [InlineData(1, "perfect")]
        [InlineData(8, "normal")]
        public void NoReflect_OutsideVanillaWindow_OrWhenSwitchedOff(int holdFrames, string switchedOff)
        {
            ConfigEntry<bool> entry = switchedOff == "perfect" ? PPRConfig.ProjectileReflect
                : switchedOff == "normal" ? PPRConfig.NormalParryReflect : PPRConfig.Enable;
            using var _ = new Setting<bool>(entry, switchedOff == null);
            Humanoid monster = Monster("bow_projectile");

            BlockedHit(monster, holdFrames);

            Assert.True(Log.Has("[PPR-DIAG]"));
            Assert.Equal(monster.GetMaxHealth(), monster.GetHealth());
            Assert.Empty(Copies.Named("bow_projectile(Clone)"));
        }

        /// <summary>
        /// A monster 2 m in front of the player whose weapon (a bow unless named) hits at once: melee
        /// without a projectile prefab, else shooting that prefab.
        /// </summary>
        private static Humanoid Monster(string projectile, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Bow)
        {
            World.SpawnPlayer();
            Humanoid monster = World.SpawnMonster(2f);
            monster.UnequipItem(monster.RightItem, false);
            ItemDrop.ItemData weapon = World.Item("Monster" + type, type);
            weapon.m_shared.m_damages = new HitData.DamageTypes { m_pierce = Pierce };
            weapon.m_shared.m_attack = new Attack
            {
                m_attackAnimation = "attack",
                m_attackHitTime = 0f,
                m_attackType = projectile == null ? Attack.AttackType.Horizontal : Attack.AttackType.Projectile,
                m_attackProjectile = projectile == null ? null : LivePrefab(projectile),
            };
            World.Equip(monster, weapon);
            return monster;
        }

        /// <summary>
        /// A projectile prefab held under an inactive root, as an asset is out of the world: the
        /// template never runs, while its clones (the monster's shot, the reflected one) are live.
        /// </summary>
        private static GameObject LivePrefab(string name)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(name);
            if (prefab != null) return prefab;
            GameObject assets = new GameObject(name + " asset");
            assets.SetActive(false);
            prefab = new GameObject(name);
            prefab.transform.SetParent(assets.transform, false);
            prefab.AddComponent<ZNetView>();
            prefab.AddComponent<Copies>();
            if (name.EndsWith("aoe"))
            {
                prefab.AddComponent<Rigidbody>();
                prefab.AddComponent<Aoe>();
            }
            else prefab.AddComponent<Projectile>();
            ZNetScene.instance.m_prefabs.Add(prefab);
            return prefab;
        }

        /// <summary>
        /// Raises the guard, lets it age holdFrames frames, then has the monster attack; its hit
        /// lands 1-3 frames later (block timer 0-0.04 s after 1 frame, 0.14-0.18 s after 8, 0.30 s
        /// or more after 16), and any reflected shot has time to fly back.
        /// </summary>
        private static void BlockedHit(Humanoid monster, int holdFrames)
        {
            ZInput.SetButton("Block", true);
            World.Frames(holdFrames);
            Assert.True(monster.StartAttack(Player.m_localPlayer, false));
            World.Frames(10);
            ZInput.SetButton("Block", false);
        }
    }
}
