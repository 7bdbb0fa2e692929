// Stand-in for the game's world and network layer (Game, ZNet, ZNetScene, ZNetView, ZDO, VisEquipment,
// ZInput, PlatformPrefs, Localization): local-only, no server.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Game : MonoBehaviour
{
    // Empty here; the plug-in hooks it.
    private void Awake()
    {
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    private void Awake() => instance = this;

    // Network time follows Unity time in the stand-in.
    public double GetTimeSeconds() => Time.timeAsDouble;
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }

    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public class ZDO
{
    public ZDOID m_uid;
    public Vector3 m_position;
    private readonly int m_prefab;
    /// <summary>
    /// Only int values are stored in this stub, while the game's ZDO also holds floats, strings,
    /// vectors and other value types.
    /// </summary>
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();

    public ZDO(ZDOID uid, int prefab) { m_uid = uid; m_prefab = prefab; }

    public int GetPrefab() => m_prefab;
    public int GetInt(int hash, int defaultValue = 0) => m_ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public void Set(int hash, int value) => m_ints[hash] = value;
    public override string ToString() => m_uid.ToString();
}

public class ZNetView : MonoBehaviour
{
    public const long SessionID = 1L;
    private static uint s_nextID;

    public bool m_persistent;
    private ZDO m_zdo;

    // Registers the object with ZNetScene under a new ZDO.
    private void Awake()
    {
        string prefabName = gameObject.name.Replace("(Clone)", "").Trim();
        m_zdo = new ZDO(new ZDOID(SessionID, ++s_nextID), prefabName.GetStableHashCode());
        m_zdo.m_position = transform.position;
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    public ZDO GetZDO() => m_zdo;
    // Everything in the stand-in world was made by this session, which owns it.
    public bool IsOwner() => m_zdo != null && m_zdo.m_uid.UserID == SessionID;
}

/// <summary>
/// Both sync components are empty in this stub, while the game's versions copy the object's
/// transform and animator state to and from its ZDO.
/// </summary>
public class ZSyncTransform : MonoBehaviour { }

public class ZSyncAnimation : MonoBehaviour { }

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public float m_activeArea = 64f;

    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private readonly List<ZDO> m_tempNear = new List<ZDO>();
    private readonly List<ZDO> m_tempDistant = new List<ZDO>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p != null && p.name == name);

    public GameObject GetPrefab(int hash) => m_prefabs.Find(p => p != null && p.name.GetStableHashCode() == hash);

    public void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    // A normal destroy unregisters the view before the object goes.
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null) m_instances.Remove(view.GetZDO());
        UnityEngine.Object.Destroy(go);
    }

    private void Update()
    {
        m_tempNear.Clear();
        m_tempDistant.Clear();
        Vector3 center = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
        foreach (ZDO zdo in m_instances.Keys)
        {
            float dist = Vector3.Distance(zdo.m_position, center);
            if (dist <= m_activeArea) m_tempNear.Add(zdo);
            else if (dist <= m_activeArea * 2f) m_tempDistant.Add(zdo);
        }
        RemoveObjects(m_tempNear, m_tempDistant);
    }

    // Walks the registered views: a view in range writes its position to its ZDO, the others are
    // destroyed. A view destroyed while still registered throws here.
    private void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        var remove = new List<ZNetView>();
        foreach (KeyValuePair<ZDO, ZNetView> entry in m_instances)
        {
            Transform t = entry.Value.transform;
            if (currentNearObjects.Contains(entry.Key) || currentDistantObjects.Contains(entry.Key))
                entry.Key.m_position = t.position;
            else
                remove.Add(entry.Value);
        }
        foreach (ZNetView view in remove) Destroy(view.gameObject);
    }
}

// Shows what a character holds: the hand items under their joints, every frame.
public class VisEquipment : MonoBehaviour
{
    public bool m_isPlayer;
    public Transform m_leftHand;
    public Transform m_rightHand;
    public Transform m_backShield;

    private ZNetView m_nview;
    private Humanoid m_humanoid;
    private int m_currentLeftItemHash;
    private int m_currentRightItemHash;
    private GameObject m_leftItemInstance;
    private GameObject m_rightItemInstance;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_humanoid = GetComponent<Humanoid>();
        m_isPlayer = GetComponent<Player>() != null;
    }

    private void Update() => UpdateVisuals();

    private void UpdateVisuals()
    {
        if (m_humanoid == null) return;
        UpdateHandItem(m_humanoid.LeftItem, m_leftHand, ref m_currentLeftItemHash, ref m_leftItemInstance);
        UpdateHandItem(m_humanoid.RightItem, m_rightHand, ref m_currentRightItemHash, ref m_rightItemInstance);
    }

    private void UpdateHandItem(ItemDrop.ItemData item, Transform joint, ref int currentHash, ref GameObject instance)
    {
        int hash = item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name.GetStableHashCode() : 0;
        if (hash == currentHash) return;
        currentHash = hash;
        if (instance != null) UnityEngine.Object.Destroy(instance);
        instance = hash != 0 && joint != null ? AttachItem(hash, item.m_variant, joint, true, false, item.m_quality) : null;
    }

    // Instantiates the item's model (its "attach" child) under the joint.
    private GameObject AttachItem(int itemHash, int variant, Transform joint, bool enableEquipEffects, bool backAttach, int quality)
    {
        GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(itemHash) : null;
        if (prefab == null) return null;
        Transform model = prefab.transform.Find("attach");
        if (model == null) return null;
        GameObject instance = UnityEngine.Object.Instantiate(model.gameObject, joint);
        instance.transform.localPosition = Vector3.zero;
        instance.transform.localRotation = Quaternion.identity;
        instance.SetActive(true);
        return instance;
    }
}

public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public Vector2i(Vector2 v) { x = (int)v.x; y = (int)v.y; }
}

public static class StringExtensionMethods
{
    // A hash that stays the same across runs and machines (FNV-1a).
    public static int GetStableHashCode(this string str)
    {
        // The game's own stable hash is a different function, so a name hashed here does not give
        // the same number as in the game.
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}

// The game's input layer: the host sets buttons and the pointer per frame.
public static class ZInput
{
    private static readonly Dictionary<string, int> s_downFrame = new Dictionary<string, int>();
    private static readonly HashSet<string> s_held = new HashSet<string>();

    public static Vector2 pointerPosition { get; set; }

    public static bool GetButtonDown(string name) => s_downFrame.TryGetValue(name, out int frame) && frame == Time.frameCount;

    public static bool GetButton(string name) => s_held.Contains(name) || GetButtonDown(name);

    // Stand-in only: the button goes down in the next frame.
    public static void PressButton(string name) => s_downFrame[name] = Time.frameCount + 1;

    // Stand-in only: holds or releases the button.
    public static void SetButton(string name, bool held)
    {
        if (held) s_held.Add(name);
        else s_held.Remove(name);
    }
}

public static class PlatformPrefs
{
    /// <summary>
    /// Values live only in this dictionary and are lost when the process ends, unlike the game's
    /// PlatformPrefs, which persists them.
    /// </summary>
    private static readonly Dictionary<string, string> s_strings = new Dictionary<string, string>();

    public static string GetString(string key, string defaultValue = "") => s_strings.TryGetValue(key, out string v) ? v : defaultValue;
    public static void SetString(string key, string value) => s_strings[key] = value;
}

public static class Localization
{
    public static event Action OnLanguageChange;

    // Switches the game language and tells whoever listens.
    public static void SetLanguage(string language)
    {
        PlatformPrefs.SetString("language", language);
        OnLanguageChange?.Invoke();
    }
}
