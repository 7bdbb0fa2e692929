// Stand-in for the game's items, hits and effects (ItemDrop, HitData, EffectList, Inventory, Projectile, Aoe).
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public enum ItemType
        {
            None, OneHandedWeapon, Bow, Shield, Helmet, Chest, Legs, TwoHandedWeapon, Torch, Shoulder, Utility, Tool,
            TwoHandedWeaponLeft, Trinket
        }

        public SharedData m_shared = new SharedData();
        public float m_durability = 100f;
        public int m_quality = 1;
        public int m_variant;
        public bool m_equipped;
        public Vector2i m_gridPos;
        public GameObject m_dropPrefab;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType;
            public Sprite[] m_icons = new Sprite[0];
            public float m_blockPower;
            public float m_blockPowerPerLevel;
            public float m_timedBlockBonus = 1f;
            public float m_blockStaminaModifier;
            public float m_movementModifier;
            public bool m_useDurability;
            public float m_useDurabilityDrain = 1f;
            public float m_equipDuration = 1f;
            public HitData.DamageTypes m_damages;
            public EffectList m_blockEffect = new EffectList();
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
        }

        public bool HaveSecondaryAttack() => m_shared.m_secondaryAttack != null && !string.IsNullOrEmpty(m_shared.m_secondaryAttack.m_attackAnimation);

        public float GetBaseBlockPower(int quality) => m_shared.m_blockPower + Mathf.Max(0, quality - 1) * m_shared.m_blockPowerPerLevel;

        // Block power grows by half again at full Blocking skill.
        public float GetBlockPower(float skillFactor) => GetBaseBlockPower(m_quality) * (1f + skillFactor * 0.5f);

        public float GetBlockPowerTooltip(int quality)
        {
            float skill = Player.m_localPlayer != null ? Player.m_localPlayer.GetSkillFactor(Skills.SkillType.Blocking) : 0f;
            return GetBaseBlockPower(quality) * (1f + skill * 0.5f);
        }

        public Sprite GetIcon() => m_shared.m_icons.Length > 0 ? m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)] : null;
    }
}

public class HitData
{
    public enum DamageModifier { Normal }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float m_pushForce;
    public float m_backstabBonus = 1f;
    public float m_staggerMultiplier = 1f;
    public float m_healthReturn;
    public int m_toolTier;
    public int m_statusEffectHash;
    public bool m_ranged;
    public bool m_blockable = true;
    public bool m_dodgeable = true;
    public Skills.SkillType m_skill;
    public ZDOID m_attacker = ZDOID.None;

    /// <summary>
    /// Only blunt, slash and pierce exist in this stub, so every total here covers just these
    /// three, unlike the game's struct with its elemental and other types.
    /// </summary>
    public struct DamageTypes
    {
        public float m_blunt;
        public float m_slash;
        public float m_pierce;

        public DamageTypes Clone() => this;

        public void Modify(float multiplier)
        {
            m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier;
        }

        public float GetTotalDamage() => m_blunt + m_slash + m_pierce;

        public float GetTotalBlockableDamage() => GetTotalDamage();

        public float GetTotalStaggerDamage() => GetTotalDamage();

        // Armour takes its value off the damage, shared out in proportion.
        public void ApplyArmor(float ac)
        {
            // This stub takes armour off flatly and shares the cut across the types, while the
            // game's own armour eases off once armour reaches half the damage, so results differ
            // for heavy armour.
            float total = GetTotalBlockableDamage();
            if (total <= 0f || ac <= 0f) return;
            Modify(Mathf.Max(0f, total - ac) / total);
        }
    }

    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public float GetTotalBlockableDamage() => m_damage.GetTotalBlockableDamage();

    public void BlockDamage(float damage)
    {
        float total = GetTotalBlockableDamage();
        if (total <= 0f) return;
        m_damage.Modify(Mathf.Max(0f, total - damage) / total);
    }

    public void SetAttacker(Character attacker) => m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;

    public bool HaveAttacker() => !m_attacker.IsNone();

    public Character GetAttacker()
    {
        if (m_attacker.IsNone()) return null;
        foreach (Character c in Character.GetAllCharacters())
            if (c.GetZDOID() == m_attacker) return c;
        return null;
    }
}

public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    public class EffectData
    {
        public GameObject m_prefab;
    }

    /// <summary>
    /// This stub ignores the parent, scale, variant and owner arguments and spawns each prefab
    /// unparented at its own size, where the game's list applies them.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1, ZDOID owner = default)
    {
        var created = new List<GameObject>();
        foreach (EffectData data in m_effectPrefabs)
        {
            if (data == null || data.m_prefab == null) continue;
            created.Add(UnityEngine.Object.Instantiate(data.m_prefab, basePos, baseRot));
        }
        return created.ToArray();
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    private readonly int m_width;
    private readonly int m_height;

    public Inventory(int width, int height) { m_width = width; m_height = height; }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    public List<ItemDrop.ItemData> GetAllItemsOfType(ItemDrop.ItemData.ItemType type) => m_inventory.FindAll(i => i.m_shared.m_itemType == type);

    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    public bool AddItem(ItemDrop.ItemData item, int x, int y)
    {
        if (x < 0 || y < 0 || x >= m_width || y >= m_height || GetItemAt(x, y) != null) return false;
        item.m_gridPos = new Vector2i(x, y);
        m_inventory.Add(item);
        return true;
    }

    // Puts the item in the first free slot, row by row.
    public bool AddItem(ItemDrop.ItemData item)
    {
        // Items never stack in this stub, while the game's inventory first tops up a matching
        // stack before taking a free slot.
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (AddItem(item, x, y)) return true;
        return false;
    }

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);
    public void RemoveAll() => m_inventory.Clear();
}

public interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
}

// Flies by m_vel and hits the first character it passes.
public class Projectile : MonoBehaviour, IProjectile
{
    public float m_rayRadius = 0.2f;
    public float m_ttl = 4f;

    private Vector3 m_vel;
    private Character m_owner;
    private HitData m_originalHitData;
    private HitData.DamageTypes m_damage;
    private bool m_blockable = true;
    private bool m_dodgeable = true;
    private float m_attackForce;
    private float m_backstabBonus = 1f;
    private float m_healthReturn;
    private int m_statusEffectHash;
    private bool m_didHit;

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_originalHitData = hitData;
        if (hitData == null) return;
        m_damage = hitData.m_damage;
        m_blockable = hitData.m_blockable;
        m_dodgeable = hitData.m_dodgeable;
        m_attackForce = hitData.m_pushForce;
        m_backstabBonus = hitData.m_backstabBonus;
        m_healthReturn = hitData.m_healthReturn;
        m_statusEffectHash = hitData.m_statusEffectHash;
    }

    /// <summary>
    /// This stub moves in a straight line with no gravity and tests only characters, unlike the
    /// game's projectile, which falls and also stops on terrain and other colliders.
    /// </summary>
    private void FixedUpdate()
    {
        if (m_didHit) return;
        float dt = Time.fixedDeltaTime;
        Vector3 start = transform.position;
        Vector3 end = start + m_vel * dt;
        transform.position = end;
        if (m_vel.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(m_vel);
        foreach (Character c in new List<Character>(Character.GetAllCharacters()))
        {
            if (c == m_owner || c.IsDead()) continue;
            Vector3 center = c.GetCenterPoint();
            Vector3 seg = end - start;
            float t = seg.sqrMagnitude > 0f ? Mathf.Clamp01(Vector3.Dot(center - start, seg) / seg.sqrMagnitude) : 0f;
            Vector3 closest = start + seg * t;
            if (Vector3.Distance(closest, center) > c.GetRadius() + m_rayRadius) continue;
            m_didHit = true;
            OnHit(c.GetComponent<Collider>(), closest, false, (closest - center).normalized);
            return;
        }
        m_ttl -= dt;
        if (m_ttl <= 0f) ZNetScene.instance.Destroy(gameObject);
    }

    private void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        Character target = collider != null ? collider.GetComponentInParent<Character>() : null;
        if (target != null)
            RangedHit.Land(target, m_damage, m_attackForce, m_blockable, m_dodgeable, hitPoint, m_vel, m_owner,
                m_backstabBonus, m_healthReturn, m_statusEffectHash);
        ZNetScene.instance.Destroy(gameObject);
    }
}

// Area damage: moves with its Rigidbody and hits every character within its radius once.
public class Aoe : MonoBehaviour, IProjectile
{
    public float m_radius = 1.5f;
    public float m_ttl = 2f;
    private HitData m_hitData = new HitData();
    private Character m_owner;
    private readonly List<Character> m_hitList = new List<Character>();

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        Rigidbody body = GetComponent<Rigidbody>();
        if (body != null) body.velocity = velocity;
        if (hitData != null) m_hitData = hitData;
    }

    /// <summary>
    /// Only characters are checked in this stub, while the game's area hit also strikes other
    /// hittable objects.
    /// </summary>
    private void FixedUpdate()
    {
        foreach (Character c in new List<Character>(Character.GetAllCharacters()))
        {
            if (c == m_owner || c.IsDead() || m_hitList.Contains(c)) continue;
            if (Vector3.Distance(c.GetCenterPoint(), transform.position) > m_radius + c.GetRadius()) continue;
            m_hitList.Add(c);
            OnHit(c.GetComponent<Collider>(), c.GetCenterPoint());
        }
        m_ttl -= Time.fixedDeltaTime;
        if (m_ttl <= 0f) ZNetScene.instance.Destroy(gameObject);
    }

    private bool OnHit(Collider collider, Vector3 hitPoint)
    {
        Character target = collider != null ? collider.GetComponentInParent<Character>() : null;
        if (target == null) return false;
        Rigidbody body = GetComponent<Rigidbody>();
        Vector3 dir = body != null && body.velocity.sqrMagnitude > 0.0001f ? body.velocity : hitPoint - transform.position;
        RangedHit.Land(target, m_hitData.m_damage, m_hitData.m_pushForce, m_hitData.m_blockable, m_hitData.m_dodgeable, hitPoint, dir, m_owner);
        return true;
    }
}

// The hit a projectile or an area hit lands on a character: ranged, from its owner.
internal static class RangedHit
{
    internal static void Land(Character target, HitData.DamageTypes damage, float pushForce, bool blockable, bool dodgeable,
        Vector3 point, Vector3 dir, Character owner, float backstabBonus = 1f, float healthReturn = 0f, int statusEffectHash = 0)
    {
        HitData hit = new HitData
        {
            m_damage = damage, m_pushForce = pushForce, m_backstabBonus = backstabBonus, m_healthReturn = healthReturn,
            m_statusEffectHash = statusEffectHash, m_point = point, m_dir = dir.normalized, m_ranged = true,
            m_blockable = blockable, m_dodgeable = dodgeable,
        };
        hit.SetAttacker(owner);
        target.Damage(hit);
    }
}
