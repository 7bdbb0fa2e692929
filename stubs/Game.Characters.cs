// Stand-in for the game's characters (Character, Humanoid, Player, Attack, Skills, SEMan, BaseAI):
// plain gameplay written from the plug-in's callers, in the order its patches assume.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public bool m_boss;
    public bool m_tamed;
    public bool m_staggerWhenBlocked = true;
    public float m_health = 100f;
    public float m_walkSpeed = 4f;
    public float m_runSpeed = 7f;
    public float m_runStaminaDrain = 10f;
    public float m_radius = 0.5f;
    public float m_staggerDamageFactor = 0.5f;
    public float m_staggerTime = 1f;
    public float m_slideAngle = 38f;
    public bool m_debugFly;
    public bool m_teleporting;
    public bool m_attached;

    protected ZNetView m_nview;
    protected Rigidbody m_body;
    protected Animator m_animator;
    protected SEMan m_seman;
    protected Vector3 m_moveDir;
    protected bool m_run;
    protected bool m_running;
    private float m_currentHealth;
    private bool m_dead;
    private float m_staggerDamage;
    private float m_staggerTimer;
    private Vector3 m_pushVelocity;
    private Vector3 m_lastGroundNormal = Vector3.up;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_animator = GetComponentInChildren<Animator>();
        m_seman = new SEMan();
        m_currentHealth = m_health;
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    public static List<Character> GetAllCharacters() => s_characters;

    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        if (Physics.Raycast(transform.position + Vector3.up * 0.1f, Vector3.down, out RaycastHit ground, 0.3f))
            m_lastGroundNormal = ground.normal;
        if (m_staggerTimer > 0f) m_staggerTimer -= dt;
        m_staggerDamage = Mathf.Max(0f, m_staggerDamage - GetStaggerThreshold() * 0.1f * dt);
        CustomFixedUpdate(dt);
        if (!IsDead()) UpdateWalking(dt);
        UpdateAnimationSpeed();
    }

    protected virtual void CustomFixedUpdate(float dt) { }

    private void UpdateAnimationSpeed()
    {
        if (m_animator != null) m_animator.speed = (float)AnimationSpeedManager.Apply(this, 1.0);
    }

    // Sets the body's velocity from the move input, walk or run speed and the equipment modifier;
    // a push from a hit is added and dies away.
    protected void UpdateWalking(float dt)
    {
        if (m_body == null) return;
        Vector3 dir = m_moveDir;
        dir.y = 0f;
        if (dir.sqrMagnitude > 1f) dir.Normalize();
        m_running = m_run && dir.sqrMagnitude > 0.01f && CheckRun(dir, dt);
        float speed = m_running ? GetRunSpeed() : m_walkSpeed;
        Player player = this as Player;
        if (player != null) speed *= Mathf.Max(0f, 1f + player.GetEquipmentMovementModifier());
        if (!CanMove()) dir = Vector3.zero;
        Vector3 vel = dir * speed + m_pushVelocity;
        m_body.velocity = new Vector3(vel.x, m_body.velocity.y, vel.z);
        m_pushVelocity -= m_pushVelocity * Mathf.Min(1f, 2f * dt);
    }

    // The run decision: refused while blocking, attacking or staggering, and without stamina.
    // Running costs its stamina here.
    public bool CheckRun(Vector3 moveDir, float dt)
    {
        if (IsBlocking() || InAttack() || IsStaggering()) return false;
        float drain = m_runStaminaDrain * dt;
        if (!HaveStamina(drain)) return false;
        UseStamina(drain);
        return true;
    }

    public float GetRunSpeed() => m_runSpeed;

    public bool IsRunning() => m_running;

    public void Damage(HitData hit)
    {
        // Calls RPC_Damage directly with sender 0, so the hit is handled on the spot; in the game,
        // Damage sends the hit through the character's network view instead.
        RPC_Damage(0L, hit);
    }

    private void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead()) return;
        if (hit.m_dodgeable && IsDodgeInvincible()) return;
        Character attacker = hit.GetAttacker();
        bool blocked = false;
        if (this is Humanoid humanoid && humanoid.IsBlocking())
            blocked = humanoid.BlockAttack(hit, attacker);
        if (!blocked)
            AddStaggerDamage(hit.m_damage.GetTotalStaggerDamage() * hit.m_staggerMultiplier, hit.m_dir, hit);
        ApplyDamage(hit, true, true);
    }

    /// <summary>
    /// triggerEffects and mod are ignored here, so no hit effects play and the damage text is
    /// always of type Normal; the game uses both.
    /// </summary>
    protected void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod = HitData.DamageModifier.Normal)
    {
        float damage = hit.GetTotalDamage();
        if (this is Player player) player.DamageArmorDurability(hit);
        if (hit.m_pushForce > 0f)
        {
            float mass = m_body != null ? Mathf.Max(0.1f, m_body.mass) : 10f;
            Vector3 dir = hit.m_dir;
            dir.y = 0f;
            m_pushVelocity += dir.normalized * (hit.m_pushForce / mass);
        }
        if (showDamageText && damage > 0f && DamageText.instance != null)
            DamageText.instance.ShowText(DamageText.TextType.Normal, hit.m_point, damage, this is Player);
        SetHealth(m_currentHealth - damage);
    }

    protected bool AddStaggerDamage(float damage, Vector3 forceDirection, HitData hit)
    {
        if (damage <= 0f) return false;
        m_staggerDamage += damage;
        if (m_staggerDamage < GetStaggerThreshold()) return false;
        m_staggerDamage = 0f;
        Stagger(forceDirection);
        return true;
    }

    private float GetStaggerThreshold() => GetMaxHealth() * m_staggerDamageFactor;

    public float GetStaggerPercentage() => Mathf.Clamp01(m_staggerDamage / Mathf.Max(0.01f, GetStaggerThreshold()));

    public void Stagger(Vector3 forceDirection)
    {
        m_staggerTimer = m_staggerTime;
        OnStagger();
    }

    protected virtual void OnStagger() { }

    public bool IsStaggering() => m_staggerTimer > 0f;

    public float GetHealth() => m_currentHealth;
    public float GetMaxHealth() => m_health;

    public void SetHealth(float health)
    {
        m_currentHealth = Mathf.Clamp(health, 0f, m_health);
        if (m_currentHealth <= 0f) m_dead = true;
    }

    public bool IsDead() => m_dead;
    public bool IsPlayer() => this is Player;
    public bool IsBoss() => m_boss;
    public bool IsTamed() => m_tamed;
    public bool IsDebugFlying() => m_debugFly;
    public bool IsTeleporting() => m_teleporting;
    public bool IsAttached() => m_attached;
    public string GetHoverName() => m_name;
    public ZDOID GetZDOID() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().m_uid : ZDOID.None;
    public Vector3 GetLookDir() => transform.forward;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up * 1f;
    public float GetRadius() => m_radius;
    /// <summary>
    /// Ground contact is only this height test against y = 0.05, which treats the world as flat
    /// ground at zero; the game tracks contact with colliders instead.
    /// </summary>
    public bool IsOnGround() => transform.position.y <= 0.05f;
    // The stand-in world is dry ground.
    public bool IsSwimming() => false;
    private float GetSlideAngle() => m_slideAngle;
    public bool CanMove() => !IsStaggering() && !InAttack();

    public virtual bool InAttack() => false;
    public virtual bool IsBlocking() => false;
    public virtual bool IsDodgeInvincible() => false;
    public virtual float GetSkillFactor(Skills.SkillType skill) => 0f;
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f) { }
    // Only players have stamina; other characters never run out.
    public virtual bool HaveStamina(float amount = 0f) => true;
    public virtual void UseStamina(float stamina) { }
    public virtual float GetEquipmentBlockStaminaModifier() => 0f;
}

public class Humanoid : Character
{
    public float m_blockStaminaDrain = 10f;
    public EffectList m_perfectBlockEffect = new EffectList();
    public Inventory m_inventory = new Inventory(8, 4);

    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_chestItem;
    protected ItemDrop.ItemData m_legItem;
    protected ItemDrop.ItemData m_helmetItem;
    protected ItemDrop.ItemData m_shoulderItem;
    protected ItemDrop.ItemData m_utilityItem;
    protected ItemDrop.ItemData m_trinketItem;
    private ItemDrop.ItemData m_hiddenLeftItem;
    private ItemDrop.ItemData m_hiddenRightItem;
    protected bool m_blocking;
    protected float m_blockTimer = -1f;
    protected Attack m_currentAttack;
    protected bool m_currentAttackIsSecondary;
    protected float m_timeSinceLastAttack;

    public ItemDrop.ItemData LeftItem => m_leftItem;
    public ItemDrop.ItemData RightItem => m_rightItem;

    public Inventory GetInventory() => m_inventory;

    protected override void CustomFixedUpdate(float dt)
    {
        // Holding block starts the timer at 0 and counts it up; it is negative while not blocking.
        if (m_blocking) m_blockTimer = m_blockTimer < 0f ? 0f : m_blockTimer + dt;
        else m_blockTimer = -1f;
        m_timeSinceLastAttack += dt;
        if (m_currentAttack != null)
        {
            float speed = m_animator != null ? m_animator.speed : 1f;
            m_currentAttack.Update(dt * speed);
            // The hit may have staggered this character, which ends the attack already.
            if (m_currentAttack != null && m_currentAttack.IsDone()) m_currentAttack = null;
        }
    }

    protected override void OnStagger()
    {
        m_currentAttack = null;
    }

    public override bool InAttack() => m_currentAttack != null;

    public override bool IsBlocking()
    {
        return m_blocking && GetCurrentBlocker() != null && !InAttack() && !IsStaggering();
    }

    private ItemDrop.ItemData GetCurrentBlocker()
    {
        if (m_leftItem != null) return m_leftItem;
        return m_rightItem;
    }

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null) return m_rightItem;
        if (m_leftItem != null && m_leftItem.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield) return m_leftItem;
        return null;
    }

    // Blocks hits from the front: block power from the blocker and Blocking skill (times the timed
    // block bonus inside the first 0.25 s of the guard), stamina, stagger, damage, durability, skill
    // and effects. Returns true when it blocked.
    public bool BlockAttack(HitData hit, Character attacker)
    {
        Vector3 fwd = transform.forward;
        fwd.y = 0f;
        Vector3 dir = hit.m_dir;
        dir.y = 0f;
        if (Vector3.Dot(dir, fwd) > 0f) return false;
        ItemDrop.ItemData blocker = GetCurrentBlocker();
        if (blocker == null) return false;

        bool timedBlock = blocker.m_shared.m_timedBlockBonus > 1f && m_blockTimer >= 0f && m_blockTimer < 0.25f;
        float skillFactor = GetSkillFactor(Skills.SkillType.Blocking);
        float blockPower = blocker.GetBlockPower(skillFactor);
        if (timedBlock) blockPower *= blocker.m_shared.m_timedBlockBonus;

        HitData.DamageTypes after = hit.m_damage.Clone();
        after.ApplyArmor(blockPower);
        float blockableBefore = hit.GetTotalBlockableDamage();
        float negated = blockableBefore - after.GetTotalBlockableDamage();
        float ratio = Mathf.Clamp01(blockPower <= 0f ? 0f : negated / blockPower);

        float stamina = m_blockStaminaDrain * ratio;
        stamina += stamina * GetEquipmentBlockStaminaModifier();
        m_seman.ModifyBlockStaminaUsage(stamina, ref stamina, true);
        UseStamina(stamina);

        bool staggered = AddStaggerDamage(after.GetTotalStaggerDamage(), hit.m_dir, hit);
        bool negate = HaveStamina() && !staggered;
        if (negate)
        {
            hit.m_statusEffectHash = 0;
            hit.BlockDamage(negated);
            hit.m_pushForce *= ratio;
            if (DamageText.instance != null)
                DamageText.instance.ShowText(DamageText.TextType.Blocked, hit.m_point + Vector3.up * 0.5f, negated, false);
        }
        if (blocker.m_shared.m_useDurability)
            blocker.m_durability -= blocker.m_shared.m_useDurabilityDrain * (blockPower <= 0f ? 0f : blockableBefore / blockPower);

        RaiseSkill(Skills.SkillType.Blocking, negate ? 1f : 0.5f);
        blocker.m_shared.m_blockEffect.Create(hit.m_point, Quaternion.identity, null, 1f);
        if (timedBlock)
        {
            m_perfectBlockEffect.Create(hit.m_point, Quaternion.identity, null, 1f);
            if (attacker != null && attacker.m_staggerWhenBlocked) attacker.Stagger(-hit.m_dir);
        }
        return true;
    }

    // Refused while attacking; a secondary attack needs the weapon's secondary attack.
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || IsStaggering() || IsDead()) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null) return false;
        if (secondaryAttack && !weapon.HaveSecondaryAttack()) return false;
        Attack attack = (secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack)?.Clone();
        if (attack == null) return false;
        if (!HaveStamina(attack.m_attackStamina)) return false;
        UseStamina(attack.m_attackStamina);
        m_currentAttackIsSecondary = secondaryAttack;
        m_timeSinceLastAttack = 0f;
        m_currentAttack = attack;
        attack.Start(this, weapon);
        return true;
    }

    /// <summary>
    /// triggerEquipEffects is ignored and no equip effects play, while the game plays them when it
    /// is true; beyond the equipped flag and the item type, this stub makes no checks on the item.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || item.m_equipped) return false;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Tool:
            case ItemDrop.ItemData.ItemType.Torch:
                if (m_rightItem != null) UnequipItem(m_rightItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                if (m_rightItem != null) UnequipItem(m_rightItem, false);
                if (m_leftItem != null) UnequipItem(m_leftItem, false);
                m_rightItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                if (m_leftItem != null) UnequipItem(m_leftItem, false);
                if (m_rightItem != null && m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon)
                    UnequipItem(m_rightItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Helmet: SwapSlot(ref m_helmetItem, item); break;
            case ItemDrop.ItemData.ItemType.Chest: SwapSlot(ref m_chestItem, item); break;
            case ItemDrop.ItemData.ItemType.Legs: SwapSlot(ref m_legItem, item); break;
            case ItemDrop.ItemData.ItemType.Shoulder: SwapSlot(ref m_shoulderItem, item); break;
            case ItemDrop.ItemData.ItemType.Utility: SwapSlot(ref m_utilityItem, item); break;
            case ItemDrop.ItemData.ItemType.Trinket: SwapSlot(ref m_trinketItem, item); break;
            default: return false;
        }
        item.m_equipped = true;
        return true;
    }

    private void SwapSlot(ref ItemDrop.ItemData slot, ItemDrop.ItemData item)
    {
        if (slot != null) UnequipItem(slot, false);
        slot = item;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_trinketItem == item) m_trinketItem = null;
        item.m_equipped = false;
    }

    // Hidden items go to m_hiddenLeftItem / m_hiddenRightItem.
    public void HideHandItems()
    {
        if (m_leftItem == null && m_rightItem == null) return;
        ItemDrop.ItemData left = m_leftItem, right = m_rightItem;
        UnequipItem(left);
        UnequipItem(right);
        m_hiddenLeftItem = left;
        m_hiddenRightItem = right;
    }

    public void ShowHandItems()
    {
        ItemDrop.ItemData left = m_hiddenLeftItem, right = m_hiddenRightItem;
        if (left == null && right == null) return;
        m_hiddenLeftItem = null;
        m_hiddenRightItem = null;
        if (right != null) EquipItem(right);
        if (left != null) EquipItem(left);
    }

    protected IEnumerable<ItemDrop.ItemData> GetEquippedItems()
    {
        foreach (var item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_helmetItem, m_shoulderItem, m_utilityItem, m_trinketItem })
            if (item != null) yield return item;
    }

    public override float GetEquipmentBlockStaminaModifier()
    {
        float sum = 0f;
        foreach (var item in GetEquippedItems()) sum += item.m_shared.m_blockStaminaModifier;
        return sum;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public float m_maxStamina = 100f;
    public float m_staminaRegen = 6f;
    public float m_staminaRegenDelay = 1f;
    public float m_dodgeStaminaUsage = 10f;
    public float m_dodgeDuration = 0.6f;
    public float m_hideShowDuration = 0.5f;
    public bool m_placeMode;
    public bool m_inCutscene;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();

    private Skills m_skills = new Skills();
    private float m_stamina;
    private float m_staminaRegenTimer;
    private float m_dodgeTimer;
    private readonly List<EquipQueueData> m_equipQueue = new List<EquipQueueData>();
    private float m_handItemsMotionTimer = -1f;

    public class EquipQueueData
    {
        public ItemDrop.ItemData m_item;
        public bool m_equip;
        public float m_duration;
        public float m_time;
    }

    protected override void Awake()
    {
        base.Awake();
        m_stamina = m_maxStamina;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public Skills GetSkills() => m_skills;

    // The local player reads the buttons into SetControls; then the equip queue and the hand-item
    // motion advance.
    private void Update()
    {
        float dt = Time.deltaTime;
        if (this == m_localPlayer && TakeInput())
        {
            Vector3 move = Vector3.zero;
            if (ZInput.GetButton("Forward")) move += transform.forward;
            if (ZInput.GetButton("Backward")) move -= transform.forward;
            if (ZInput.GetButton("Right")) move += transform.right;
            if (ZInput.GetButton("Left")) move -= transform.right;
            bool blockHold = ZInput.GetButton("Block") || ZInput.GetButton("JoyBlock");
            bool block = ZInput.GetButtonDown("Block") || ZInput.GetButtonDown("JoyBlock");
            SetControls(move, ZInput.GetButtonDown("Attack"), ZInput.GetButton("Attack"),
                ZInput.GetButtonDown("SecondaryAttack"), ZInput.GetButton("SecondaryAttack"),
                block, blockHold, ZInput.GetButtonDown("Jump"), ZInput.GetButton("Crouch"),
                ZInput.GetButton("Run"), false, ZInput.GetButtonDown("Dodge"));
            if (ZInput.GetButtonDown("Hide")) ToggleHandItems();
        }
        if (m_dodgeTimer > 0f) m_dodgeTimer -= dt;
        UpdateStamina(dt);
        UpdateEquipQueue(dt);
        UpdateHandItemsMotion(dt);
    }

    private bool TakeInput() => !InventoryGui.IsVisible();

    /// <summary>
    /// attackHold, secondaryAttackHold, block, jump, crouch and autoRun are ignored here; the game
    /// uses them for held attacks, jumping, crouching and auto-run.
    /// </summary>
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        m_moveDir = movedir;
        m_run = run;
        m_blocking = blockHold;
        if (dodge && IsOnGround() && !InAttack() && !InDodge() && HaveStamina(m_dodgeStaminaUsage))
        {
            UseStamina(m_dodgeStaminaUsage);
            m_dodgeTimer = m_dodgeDuration;
        }
        if (attack) StartAttack(null, false);
        else if (secondaryAttack) StartAttack(null, true);
    }

    public bool InDodge() => m_dodgeTimer > 0f;
    public override bool IsDodgeInvincible() => InDodge();
    public bool InPlaceMode() => m_placeMode;
    public bool InCutscene() => m_inCutscene;

    public float GetStamina() => m_stamina;
    public override bool HaveStamina(float amount = 0f) => m_stamina > amount;

    public override void UseStamina(float stamina)
    {
        if (stamina <= 0f) return;
        m_stamina = Mathf.Max(0f, m_stamina - stamina);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }

    private void UpdateStamina(float dt)
    {
        if (m_staminaRegenTimer > 0f) { m_staminaRegenTimer -= dt; return; }
        m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * dt);
    }

    public override float GetSkillFactor(Skills.SkillType skill) => m_skills.GetSkillFactor(skill);
    public override void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills.RaiseSkill(skill, value);

    public float GetEquipmentMovementModifier()
    {
        float sum = 0f;
        foreach (var item in GetEquippedItems()) sum += item.m_shared.m_movementModifier;
        return sum;
    }

    // A hit wears every worn armour piece.
    public void DamageArmorDurability(HitData hit)
    {
        foreach (var item in new[] { m_chestItem, m_legItem, m_helmetItem, m_shoulderItem })
            if (item != null && item.m_shared.m_useDurability)
                item.m_durability = Mathf.Max(0f, item.m_durability - item.m_shared.m_useDurabilityDrain);
    }

    // Using an item from the inventory during play equips or unequips it after its equip motion.
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (item.m_equipped) QueueUnequipAction(item);
        else QueueEquipAction(item);
    }

    public void QueueEquipAction(ItemDrop.ItemData item)
    {
        m_equipQueue.Add(new EquipQueueData { m_item = item, m_equip = true, m_duration = item.m_shared.m_equipDuration });
    }

    public void QueueUnequipAction(ItemDrop.ItemData item)
    {
        m_equipQueue.Add(new EquipQueueData { m_item = item, m_equip = false, m_duration = item.m_shared.m_equipDuration });
    }

    private void UpdateEquipQueue(float dt)
    {
        if (m_equipQueue.Count == 0) return;
        EquipQueueData next = m_equipQueue[0];
        next.m_time += dt;
        if (next.m_time < next.m_duration) return;
        m_equipQueue.RemoveAt(0);
        if (next.m_equip) EquipItem(next.m_item);
        else UnequipItem(next.m_item);
    }

    // Hiding or showing the hand items plays a motion first.
    public void ToggleHandItems()
    {
        if (m_handItemsMotionTimer >= 0f) return;
        m_handItemsMotionTimer = 0f;
    }

    private void UpdateHandItemsMotion(float dt)
    {
        if (m_handItemsMotionTimer < 0f) return;
        m_handItemsMotionTimer += dt;
        if (m_handItemsMotionTimer < m_hideShowDuration) return;
        m_handItemsMotionTimer = -1f;
        if (m_leftItem != null || m_rightItem != null) HideHandItems();
        else ShowHandItems();
    }

    // Restores the saved inventory and equips what was worn.
    public void Load(List<ItemDrop.ItemData> savedItems)
    {
        m_inventory.RemoveAll();
        foreach (var item in savedItems) m_inventory.AddItem(item, item.m_gridPos.x, item.m_gridPos.y);
        EquipInventoryItems();
    }

    private void EquipInventoryItems()
    {
        foreach (var item in m_inventory.GetAllItems())
        {
            if (!item.m_equipped) continue;
            item.m_equipped = false;
            EquipItem(item, false);
        }
    }
}

public class Attack
{
    public enum AttackType { Horizontal, Projectile, Area }

    public AttackType m_attackType = AttackType.Horizontal;
    public string m_attackAnimation = "";
    public float m_attackStamina = 10f;
    public float m_attackRange = 2f;
    public float m_attackAngle = 90f;
    public float m_attackHitTime = 0.3f;
    public float m_attackDuration = 0.8f;
    public float m_damageMultiplier = 1f;
    public float m_attackForce = 20f;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 20f;

    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;
    private float m_time;
    private bool m_hitDone;

    public Attack Clone() => (Attack)MemberwiseClone();

    public void Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        m_time = 0f;
        m_hitDone = false;
    }

    public void Update(float dt)
    {
        m_time += dt;
        if (!m_hitDone && m_time >= m_attackHitTime)
        {
            m_hitDone = true;
            if (m_attackType == AttackType.Area) DoAreaAttack();
            else if (m_attackType == AttackType.Projectile) FireProjectile();
            else DoMeleeAttack();
        }
    }

    public bool IsDone() => m_time >= m_attackDuration;

    private HitData CreateHit(Vector3 dir)
    {
        HitData hit = new HitData();
        hit.m_damage = m_weapon.m_shared.m_damages.Clone();
        hit.m_damage.Modify(m_damageMultiplier);
        hit.m_pushForce = m_attackForce;
        hit.m_dir = dir;
        hit.SetAttacker(m_character);
        return hit;
    }

    private void DoMeleeAttack() => HitAround(m_attackAngle * 0.5f);

    private void DoAreaAttack() => HitAround(180f);

    // Targets within reach and inside the angle around the attacker's facing get Damage.
    private void HitAround(float halfAngle)
    {
        Vector3 origin = m_character.transform.position;
        foreach (Character target in new List<Character>(Character.GetAllCharacters()))
        {
            if (target == m_character || target.IsDead()) continue;
            Vector3 to = target.transform.position - origin;
            to.y = 0f;
            if (to.magnitude - target.GetRadius() > m_attackRange) continue;
            if (to.sqrMagnitude > 0.0001f && Vector3.Angle(m_character.transform.forward, to) > halfAngle) continue;
            HitData hit = CreateHit(to.sqrMagnitude > 0.0001f ? to.normalized : m_character.transform.forward);
            hit.m_point = target.GetCenterPoint();
            target.Damage(hit);
        }
    }

    private void FireProjectile()
    {
        if (m_attackProjectile == null) return;
        Vector3 dir = m_character.transform.forward;
        Vector3 pos = m_character.GetCenterPoint() + dir * (m_character.GetRadius() + 0.2f);
        GameObject go = UnityEngine.Object.Instantiate(m_attackProjectile, pos, Quaternion.LookRotation(dir));
        IProjectile projectile = go.GetComponent<IProjectile>();
        projectile?.Setup(m_character, dir * m_projectileVel, -1f, CreateHit(dir), m_weapon, null);
    }
}

public class Skills
{
    /// <summary>
    /// Only the Blocking skill type exists besides None, unlike the game's full list of skills.
    /// </summary>
    public enum SkillType { None, Blocking }

    private readonly Dictionary<SkillType, float> m_levels = new Dictionary<SkillType, float>();

    public float GetSkillLevel(SkillType skill) => m_levels.TryGetValue(skill, out float level) ? level : 0f;
    public void SetSkillLevel(SkillType skill, float level) => m_levels[skill] = Mathf.Clamp(level, 0f, 100f);
    public float GetSkillFactor(SkillType skill) => GetSkillLevel(skill) / 100f;
    public void RaiseSkill(SkillType skill, float factor) => SetSkillLevel(skill, GetSkillLevel(skill) + 0.1f * factor);
}

/// <summary>
/// No status effects are held; one modifier field stands for all of them, where the game asks each
/// active status effect to adjust the block stamina.
/// </summary>
public class SEMan
{
    public float m_blockStaminaModifier;

    public void ModifyBlockStaminaUsage(float baseStaminaUse, ref float staminaUse, bool minZero)
    {
        staminaUse = baseStaminaUse * (1f + m_blockStaminaModifier);
        if (minZero && staminaUse < 0f) staminaUse = 0f;
    }
}

/// <summary>
/// Only the view-block layer mask is kept; none of the game's AI behaviour is here.
/// </summary>
public class BaseAI : MonoBehaviour
{
    private static int m_viewBlockMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "viewblock", "vehicle");
}

public static class AnimationSpeedManager
{
    public delegate double Handler(Character character, double speed);

    private static readonly List<(int priority, Handler handler)> s_handlers = new List<(int, Handler)>();

    public static void Add(Handler handler, int priority = 400)
    {
        s_handlers.Add((priority, handler));
        s_handlers.Sort((a, b) => a.priority.CompareTo(b.priority));
    }

    // Runs the handlers in priority order, each taking the speed the one before returned.
    public static double Apply(Character character, double speed)
    {
        foreach (var (_, handler) in s_handlers) speed = handler(character, speed);
        return speed;
    }
}
