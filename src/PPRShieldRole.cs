using System.Collections.Generic;

namespace PPR;

/// <summary>쉴드의 배치 역할 — 비트마스크.</summary>
[System.Flags]
internal enum PPRShieldRoleKind
{
    None = 0,
    /// <summary>등에 메기.</summary>
    Back = 1,
    /// <summary>자동 장착.</summary>
    AutoEquip = 2,
    /// <summary>
    /// Both is the bitwise union, but GetRole maps the stored string, not the bits.
    /// </summary>
    Both = Back | AutoEquip,
}

/// <summary>PPR 방패 역할 컴포넌트 — Back / AutoEquip.</summary>
internal enum PPRShieldRoleComponent
{
    Back,
    AutoEquip,
}

// ---------- 방패 역할 유틸 ----------
// 쉴드에 2개 조각(PPRShieldRoleKind: None/Back/AutoEquip/Both)의 역할을 둔다.
//
// 유효 보유자 = 역할 컴포넌트의 타임스탬프가 가장 최근인 쉴드(Resolve). 다른 쉴드에 같은 역할
// 을 켜면 「이양」: 직전 보유자를 기록하고 그 쉴드에서 해당 조각을 제거한 뒤 자신에 스탬프.
// 해제하면 기록된 직전 보유자에게 해당 조각이 되돌아간다.
//
// 역할은 쉴드별 아이템 CustomData에, 직전 보유자 기록은 플레이어 CustomData에 저장한다.

internal static class PPRShieldRole
{
    /// <summary>
    /// Holds the enum name written by SetRoleRaw. Any other or missing string reads back as None.
    /// </summary>
    private const string KeyRole = "PPR_ShieldRole"; // "None" | "Back" | "AutoEquip" | "Both"
    /// <summary>
    /// UtcNow ticks as a decimal string. The highest value marks the effective holder.
    /// </summary>
    private const string KeyRoleTime = "PPR_ShieldRoleTime";

    // 플레이어 단위 캐시(스냅샷) — 이양의 직전 보유자 복원용.
    // (쉴드 드롭 프리팹 이름 + 품질 + 바리에이션)
    private const string KeyPrevBackPrefab = "PPR_PrevBack_Prefab";
    private const string KeyPrevBackQuality = "PPR_PrevBack_Quality";
    private const string KeyPrevBackVariant = "PPR_PrevBack_Variant";
    private const string KeyPrevAutoPrefab = "PPR_PrevAutoEquip_Prefab";
    private const string KeyPrevAutoQuality = "PPR_PrevAutoEquip_Quality";
    private const string KeyPrevAutoVariant = "PPR_PrevAutoEquip_Variant";

    // ---------- role read ----------

    public static PPRShieldRoleKind GetRole(ItemDrop.ItemData? item)
    {
        if (item?.m_customData == null) return PPRShieldRoleKind.None;
        if (!item.m_customData.TryGetValue(KeyRole, out var roleStr)) return PPRShieldRoleKind.None;
        return roleStr switch
        {
            "Back" => PPRShieldRoleKind.Back,
            "AutoEquip" => PPRShieldRoleKind.AutoEquip,
            "Both" => PPRShieldRoleKind.Both,
            _ => PPRShieldRoleKind.None,
        };
    }

    public static bool HasComponent(ItemDrop.ItemData item, PPRShieldRoleComponent comp) =>
        HasComponent(GetRole(item), comp);

    private static bool HasComponent(PPRShieldRoleKind role, PPRShieldRoleComponent comp) => comp switch
    {
        PPRShieldRoleComponent.Back => role is PPRShieldRoleKind.Back or PPRShieldRoleKind.Both,
        PPRShieldRoleComponent.AutoEquip => role is PPRShieldRoleKind.AutoEquip or PPRShieldRoleKind.Both,
        _ => false,
    };

    private static PPRShieldRoleKind Combine(bool hasBack, bool hasAutoEquip) => (hasBack, hasAutoEquip) switch
    {
        (true, true) => PPRShieldRoleKind.Both,
        (true, false) => PPRShieldRoleKind.Back,
        (false, true) => PPRShieldRoleKind.AutoEquip,
        _ => PPRShieldRoleKind.None,
    };

    /// <summary>컴포넌트의 유효 보유자 = 해당 컴포넌트를 가진 쉴드 중 타임스탬프가 가장 최근인 것. 없으면 null.</summary>
    /// <remarks>
    /// 유효 보유자가 아닌데 같은 플래그가 남아 있는 쉴드는(동시 플래그 잔재) 여기서 정리한다 —
    /// 이 메서드는 Back/AutoEquip 게이트의 단일 진입점이므로, "존재 여부"만 묻는 시점에도
    /// 꼬리표 없는 쉴드가 즉시 차단된다.
    /// </remarks>
    public static ItemDrop.ItemData? ResolveCurrentHolder(Player player, PPRShieldRoleComponent comp)
    {
        if (player == null) return null;
        var inv = player.GetInventory();
        if (inv == null) return null;

        // 타임스탬프가 가장 최근인 쉴드 = 유효 보유자. 나머지 보유 쉴드는 정리 대상에 모았다가
        // 순회가 끝난 뒤 해당 컴포넌트를 제거한다.
        ItemDrop.ItemData? winner = null;
        // Shields with no readable time count as 0, so any stamped shield beats them.
        long maxTime = long.MinValue;
        List<ItemDrop.ItemData>? duplicates = null;
        foreach (var item in inv.GetAllItems())
        {
            if (!HasComponent(item, comp)) continue;
            var t = GetRoleTime(item);
            // On equal times the shield enumerated first stays the winner and later ones become
            // duplicates.
            if (winner == null || t > maxTime)
            {
                if (winner != null) (duplicates ??= new List<ItemDrop.ItemData>()).Add(winner);
                winner = item;
                maxTime = t;
            }
            else
            {
                (duplicates ??= new List<ItemDrop.ItemData>()).Add(item);
            }
        }

        // Cleanup runs only after the scan so the winner is final first. Stripping one component
        // from a Both shield rewrites it through SetRoleRaw, which refreshes its timestamp.
        if (duplicates != null)
        {
            foreach (var dup in duplicates)
            {
                RemoveComponentRaw(dup, comp);
                PPRDebugLog.Log($"역할 중복 정리 — {dup.m_shared?.m_name}의 {comp} 컴포넌트는 더 오래돼 해제됨 (유효 보유자: {winner.m_shared?.m_name})");
            }
        }
        return winner;
    }

    /// <summary>등돌리기 여부 — Back 보유 쉴드가 실제로 등에 있을 때만 true.</summary>
    public static bool IsOnBack(Player player, out ItemDrop.ItemData? shield)
    {
        shield = ResolveCurrentHolder(player, PPRShieldRoleComponent.Back);
        // An equipped Back holder is in hand, so it does not count as on the back.
        return shield != null && !shield.m_equipped;
    }

    /// <summary>AutoEquip 보유 쉴드. 장착 여부와 무관하며 없으면 null.</summary>
    public static ItemDrop.ItemData? TryGetAutoEquipShield(Player player)
    {
        return ResolveCurrentHolder(player, PPRShieldRoleComponent.AutoEquip);
    }

    // ---------- 순환 (역할 버튼) ----------

    public static void Cycle(Player player, ItemDrop.ItemData shield)
    {
        if (player == null || shield == null) return;

        // Example: a shield cycling Back -> AutoEquip releases Back and acquires AutoEquip in the
        // same call.
        var beforeRole = GetRole(shield);

        // beforeRole: None(완전 해제) [순환] Back(등) -> AutoEquip(자동장착) -> Both(등+자동장착) -> None
        PPRShieldRoleKind afterRole = beforeRole switch
        {
            PPRShieldRoleKind.None => PPRShieldRoleKind.Back,
            PPRShieldRoleKind.Back => PPRShieldRoleKind.AutoEquip,
            PPRShieldRoleKind.AutoEquip => PPRShieldRoleKind.Both,
            _ => PPRShieldRoleKind.None,
        };

        PPRDebugLog.Log($"방패 역할 순환 — {shield.m_shared?.m_name}: {beforeRole} -> {afterRole}");

        // 제거해야 할 역할: 버리는 쪽의 이전 보유 쉴드(캐시)로 되돌립니다.
        if (HasComponent(beforeRole, PPRShieldRoleComponent.Back)
            && !HasComponent(afterRole, PPRShieldRoleComponent.Back))
        {
            ReleaseComponent(player, shield, PPRShieldRoleComponent.Back);
        }
        if (HasComponent(beforeRole, PPRShieldRoleComponent.AutoEquip)
            && !HasComponent(afterRole, PPRShieldRoleComponent.AutoEquip))
        {
            ReleaseComponent(player, shield, PPRShieldRoleComponent.AutoEquip);
        }

        // 추가해야 할 역할: 항상 현재 방패로 이양합니다.
        if (HasComponent(afterRole, PPRShieldRoleComponent.Back)
            && !HasComponent(beforeRole, PPRShieldRoleComponent.Back))
        {
            AcquireComponent(player, shield, PPRShieldRoleComponent.Back);
        }
        if (HasComponent(afterRole, PPRShieldRoleComponent.AutoEquip)
            && !HasComponent(beforeRole, PPRShieldRoleComponent.AutoEquip))
        {
            AcquireComponent(player, shield, PPRShieldRoleComponent.AutoEquip);
        }
    }

    /// <summary>이양: 다른 쉴드가 역할 컴포넌트를 쥐고 있으면 그 쉴드를 직전 보유자로 기록하고
    /// 컴포넌트를 제거한 뒤, 이 쉴드에 역할을 추가한다.</summary>
    private static void AcquireComponent(Player player, ItemDrop.ItemData shield, PPRShieldRoleComponent comp)
    {
        var prev = ResolveCurrentHolder(player, comp);
        // If this shield already is the effective holder, nothing is stashed and the existing
        // cache for the component stays.
        if (prev != null && !ReferenceEquals(prev, shield))
        {
            StashPrevHolder(player, comp, prev);   // 버리는 쪽이 이전 쉴드로 되돌아갈 경우를 대비해 복귀 대상은 여기서 캡처.
            RemoveComponentRaw(prev, comp);
            PPRDebugLog.Log($"역할 이양 — {comp}: {prev.m_shared?.m_name} -> {shield.m_shared?.m_name} (직전 보유자로 기록)");
        }
        AddComponentRaw(shield, comp);
    }

    /// <summary>복귀: shield가 보유하던 역할 컴포넌트를 벗는다. 캐시된 직전 보유자 쉴드가
    /// 인벤토리에 있으면 해당 컴포넌트를 되돌린다. 캐시는 항상 지운다.</summary>
    private static void ReleaseComponent(Player player, ItemDrop.ItemData shield, PPRShieldRoleComponent comp)
    {
        // The cache is read first and then always cleared, so a later release cannot restore the
        // same holder twice, even when that shield was not found.
        var prev = ResolvePrevHolder(player, comp);
        ClearPrevHolder(player, comp);

        RemoveComponentRaw(shield, comp);
        // With no stashed holder, or none left in the inventory, the component is simply dropped.
        if (prev != null && !ReferenceEquals(prev, shield))
        {
            AddComponentRaw(prev, comp);
            PPRDebugLog.Log($"역할 복귀 — {comp}: {shield.m_shared?.m_name}가 벗어나며 직전 보유자 {prev.m_shared?.m_name}에게 되돌림");
        }
    }

    private static void AddComponentRaw(ItemDrop.ItemData item, PPRShieldRoleComponent comp)
    {
        var role = GetRole(item);
        // Adding one component keeps the other one as it was.
        var back = HasComponent(role, PPRShieldRoleComponent.Back) || comp == PPRShieldRoleComponent.Back;
        var autoEquip = HasComponent(role, PPRShieldRoleComponent.AutoEquip) || comp == PPRShieldRoleComponent.AutoEquip;
        SetRoleRaw(item, Combine(back, autoEquip));
    }

    private static void RemoveComponentRaw(ItemDrop.ItemData item, PPRShieldRoleComponent comp)
    {
        var role = GetRole(item);
        var back = HasComponent(role, PPRShieldRoleComponent.Back) && comp != PPRShieldRoleComponent.Back;
        var autoEquip = HasComponent(role, PPRShieldRoleComponent.AutoEquip) && comp != PPRShieldRoleComponent.AutoEquip;
        var combined = Combine(back, autoEquip);
        // An empty role removes both keys instead of storing "None", so the shield also loses its
        // timestamp. The role that stays keeps its time: losing one component does not make the shield newer.
        if (combined == PPRShieldRoleKind.None) ClearRoleRaw(item);
        else item.m_customData[KeyRole] = combined.ToString();
    }

    private static void SetRoleRaw(ItemDrop.ItemData item, PPRShieldRoleKind role)
    {
        item.m_customData ??= new Dictionary<string, string>();
        item.m_customData[KeyRole] = role.ToString();     // 열거형 이름 그대로 저장.
        // Every role added restamps the time; stripping one half of Both does not come here.
        item.m_customData[KeyRoleTime] = System.DateTime.UtcNow.Ticks.ToString();
    }

    private static void ClearRoleRaw(ItemDrop.ItemData item)
    {
        if (item?.m_customData == null) return;
        item.m_customData.Remove(KeyRole);
        item.m_customData.Remove(KeyRoleTime);
    }

    private static long GetRoleTime(ItemDrop.ItemData item)
    {
        if (item.m_customData != null && item.m_customData.TryGetValue(KeyRoleTime, out var s) && long.TryParse(s, out var t))
            return t;
        return 0L;
    }

    // ---------- 역할 컴포넌트별 이전(prev) 보유자 캐시 ----------
    // 컴포넌트 단위로 이전 상태를 보관합니다. 캐시 자체는 플레이어 단위 스냅샷,
    // 대상 확정은 ResolvePrevHolder에서 인벤토리 스캔으로.

    private static void StashPrevHolder(Player player, PPRShieldRoleComponent comp, ItemDrop.ItemData item)
    {
        var (prefabKey, qualityKey, variantKey) = PrevKeys(comp);
        // A shield without a drop prefab cannot be found later, so nothing is stashed and any
        // older cache for this component remains.
        if (item.m_dropPrefab == null) return;
        player.m_customData[prefabKey] = item.m_dropPrefab.name;
        player.m_customData[qualityKey] = item.m_quality.ToString();
        player.m_customData[variantKey] = item.m_variant.ToString();
    }

    private static void ClearPrevHolder(Player player, PPRShieldRoleComponent comp)
    {
        var (prefabKey, qualityKey, variantKey) = PrevKeys(comp);
        player.m_customData.Remove(prefabKey);
        player.m_customData.Remove(qualityKey);
        player.m_customData.Remove(variantKey);
    }

    /// <summary>캐시된 이전 프리팹/품질/바리에이션으로 인벤토리에서 해당 쉴드를 찾는다(없으면 null).</summary>
    private static ItemDrop.ItemData? ResolvePrevHolder(Player player, PPRShieldRoleComponent comp)
    {
        var (prefabKey, qualityKey, variantKey) = PrevKeys(comp);
        if (!player.m_customData.TryGetValue(prefabKey, out var prefabName) || string.IsNullOrEmpty(prefabName))
            return null;

        // Missing keys keep these defaults. A value that fails to parse sets the target to 0,
        // because int.TryParse writes 0 on failure.
        int quality = 1, variant = 0;
        if (player.m_customData.TryGetValue(qualityKey, out var q)) int.TryParse(q, out quality);
        if (player.m_customData.TryGetValue(variantKey, out var v)) int.TryParse(v, out variant);

        var inv = player.GetInventory();
        if (inv == null) return null;

        // 프리팹 이름 + 품질/변형이 일치하는 방패를 찾는다. 없으면 프리팹만 일치하는 항목 중 품질이 가장 높은 것.
        ItemDrop.ItemData? exact = null;
        ItemDrop.ItemData? prefabOnly = null;
        foreach (var item in inv.GetAllItemsOfType(ItemDrop.ItemData.ItemType.Shield, false))
        {
            if (item.m_dropPrefab == null || item.m_dropPrefab.name != prefabName) continue;
            // An exact match ends the scan. Otherwise the highest quality shield with the same
            // prefab name wins, and on a tie the first one found stays.
            if (item.m_quality == quality && item.m_variant == variant) { exact = item; break; }
            if (prefabOnly == null || item.m_quality > prefabOnly.m_quality) prefabOnly = item;
        }
        return exact ?? prefabOnly;
    }

    /// <summary>
    /// The null keys are reached only for values outside the two defined components.
    /// </summary>
    private static (string prefab, string quality, string variant) PrevKeys(PPRShieldRoleComponent comp) => comp switch
    {
        PPRShieldRoleComponent.Back => (KeyPrevBackPrefab, KeyPrevBackQuality, KeyPrevBackVariant),
        PPRShieldRoleComponent.AutoEquip => (KeyPrevAutoPrefab, KeyPrevAutoQuality, KeyPrevAutoVariant),
        _ => (null, null, null),
    };
}
