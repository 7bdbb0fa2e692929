/*
 * Keeps each shield's role (None, Back, AutoEquip or Both) as strings in the item's m_customData,
 * along with a UTC tick timestamp. It also keeps each of the two role components, Back and
 * AutoEquip, on at most one inventory item. ResolveCurrentHolder treats the item with the newest
 * timestamp as the holder and strips the component from all older ones. Cycle moves a shield
 * through None → Back → AutoEquip → Both → None and calls ReleaseComponent or AcquireComponent for
 * each component lost or gained. Acquiring saves the displaced holder's prefab name, quality and
 * variant in the player's m_customData, and releasing uses that record to give the component back.
 * The Raw helpers change only a single item's data.
 */
using System.Collections.Generic;

namespace PPR
{

    internal static class PPRShieldRole
    {
        /// <summary>
        /// The stored value is the enum name that GetRole parses back.
        /// </summary>
        private const string KeyRole = "PPR_ShieldRole";

        /// <summary>
        /// The value is DateTime.UtcNow.Ticks, written each time a role component is added.
        /// </summary>
        private const string KeyRoleTime = "PPR_ShieldRoleTime";

        /// <summary>
        /// Past holders are saved by prefab name, quality and variant, and later matched again
        /// against inventory shields by those values.
        /// </summary>
        private const string KeyPrevBackPrefab = "PPR_PrevBack_Prefab";
        private const string KeyPrevBackQuality = "PPR_PrevBack_Quality";
        private const string KeyPrevBackVariant = "PPR_PrevBack_Variant";

        private const string KeyPrevAutoPrefab = "PPR_PrevAutoEquip_Prefab";
        private const string KeyPrevAutoQuality = "PPR_PrevAutoEquip_Quality";
        private const string KeyPrevAutoVariant = "PPR_PrevAutoEquip_Variant";

        public static PPRShieldRoleKind GetRole(ItemDrop.ItemData item)
        {
            // A missing dictionary, a missing key or an unknown string all read as None.
            if (item?.m_customData == null)
                return PPRShieldRoleKind.None;
            if (!item.m_customData.TryGetValue(KeyRole, out string raw))
                return PPRShieldRoleKind.None;

            return raw switch
            {
                "Back" => PPRShieldRoleKind.Back,
                "AutoEquip" => PPRShieldRoleKind.AutoEquip,
                "Both" => PPRShieldRoleKind.Both,
                _ => PPRShieldRoleKind.None,
            };
        }

        public static bool HasComponent(ItemDrop.ItemData item, PPRShieldRoleComponent comp)
            => HasComponent(GetRole(item), comp);

        /// <summary>
        /// Both counts as holding each component.
        /// </summary>
        private static bool HasComponent(PPRShieldRoleKind role, PPRShieldRoleComponent comp) => comp switch
        {
            PPRShieldRoleComponent.Back => role == PPRShieldRoleKind.Back || role == PPRShieldRoleKind.Both,
            PPRShieldRoleComponent.AutoEquip => role == PPRShieldRoleKind.AutoEquip || role == PPRShieldRoleKind.Both,
            _ => false,
        };

        private static PPRShieldRoleKind Combine(bool hasBack, bool hasAutoEquip) => (hasBack, hasAutoEquip) switch
        {
            (true, true) => PPRShieldRoleKind.Both,
            (true, false) => PPRShieldRoleKind.Back,
            (false, true) => PPRShieldRoleKind.AutoEquip,
            _ => PPRShieldRoleKind.None,
        };

        /// <summary>
        /// Each holder of comp is compared by GetRoleTime. Items with a missing time count as 0,
        /// and on a tie the earlier-listed item stays the holder because the test is strict. For
        /// example, A at 100, B at 300 and C at 200, in that order, makes B the holder while A and
        /// C lose comp. So this lookup also changes items.
        /// </summary>
        public static ItemDrop.ItemData ResolveCurrentHolder(Player player, PPRShieldRoleComponent comp)
        {
            if (player == null)
                return null;
            Inventory inventory = player.GetInventory();
            if (inventory == null)
                return null;

            ItemDrop.ItemData newest = null;
            long newestTime = long.MinValue;
            List<ItemDrop.ItemData> stale = null;

            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (!HasComponent(item, comp))
                    continue;

                long t = GetRoleTime(item);
                if (newest == null || t > newestTime)
                {
                    if (newest != null)
                    {
                        // The list is created only when there is a duplicate, so the usual
                        // single-holder case allocates nothing.
                        stale ??= new List<ItemDrop.ItemData>();
                        stale.Add(newest);
                    }
                    newest = item;
                    newestTime = t;
                }
                else
                {
                    stale ??= new List<ItemDrop.ItemData>();
                    stale.Add(item);
                }
            }

            // Stripping happens after the scan because the newest holder is known only once every
            // item has been seen.
            if (stale != null)
            {
                foreach (ItemDrop.ItemData old in stale)
                {
                    RemoveComponentRaw(old, comp);
                    PPRDebugLog.Log($"역할 중복 정리 — {old.m_shared?.m_name}의 {comp} 컴포넌트는 더 오래돼 해제됨 (유효 보유자: {newest.m_shared?.m_name})");
                }
            }

            return newest;
        }

        /// <summary>
        /// A Back holder that is currently equipped does not count as being on the back.
        /// </summary>
        public static bool IsOnBack(Player player, out ItemDrop.ItemData shield)
        {
            shield = ResolveCurrentHolder(player, PPRShieldRoleComponent.Back);
            return shield != null && !shield.m_equipped;
        }

        public static ItemDrop.ItemData TryGetAutoEquipShield(Player player)
        {
            return ResolveCurrentHolder(player, PPRShieldRoleComponent.AutoEquip);
        }

        /// <summary>
        /// For example, Back → AutoEquip releases Back, which may return it to the previous holder,
        /// and then acquires AutoEquip. AutoEquip → Both only acquires Back. Both → None releases
        /// both components.
        /// </summary>
        public static void Cycle(Player player, ItemDrop.ItemData shield)
        {
            if (player == null || shield == null)
                return;

            PPRShieldRoleKind before = GetRole(shield);
            PPRShieldRoleKind after = before switch
            {
                PPRShieldRoleKind.None => PPRShieldRoleKind.Back,
                PPRShieldRoleKind.Back => PPRShieldRoleKind.AutoEquip,
                PPRShieldRoleKind.AutoEquip => PPRShieldRoleKind.Both,
                _ => PPRShieldRoleKind.None,
            };

            PPRDebugLog.Log($"방패 역할 순환 — {shield.m_shared?.m_name}: {before} -> {after}");

            if (HasComponent(before, PPRShieldRoleComponent.Back) && !HasComponent(after, PPRShieldRoleComponent.Back))
                ReleaseComponent(player, shield, PPRShieldRoleComponent.Back);
            if (HasComponent(before, PPRShieldRoleComponent.AutoEquip) && !HasComponent(after, PPRShieldRoleComponent.AutoEquip))
                ReleaseComponent(player, shield, PPRShieldRoleComponent.AutoEquip);
            if (HasComponent(after, PPRShieldRoleComponent.Back) && !HasComponent(before, PPRShieldRoleComponent.Back))
                AcquireComponent(player, shield, PPRShieldRoleComponent.Back);
            if (HasComponent(after, PPRShieldRoleComponent.AutoEquip) && !HasComponent(before, PPRShieldRoleComponent.AutoEquip))
                AcquireComponent(player, shield, PPRShieldRoleComponent.AutoEquip);
        }

        private static void AcquireComponent(Player player, ItemDrop.ItemData shield, PPRShieldRoleComponent comp)
        {
            // This lookup also removes duplicate holders first. A previous holder is saved only
            // when it is a different item, and its record replaces any older one for this
            // component.
            ItemDrop.ItemData previous = ResolveCurrentHolder(player, comp);
            if (previous != null && previous != shield)
            {
                StashPrevHolder(player, comp, previous);
                RemoveComponentRaw(previous, comp);
                PPRDebugLog.Log($"역할 이양 — {comp}: {previous.m_shared?.m_name} -> {shield.m_shared?.m_name} (직전 보유자로 기록)");
            }
            // Adding refreshes the timestamp, so this shield becomes the newest holder.
            AddComponentRaw(shield, comp);
        }

        private static void ReleaseComponent(Player player, ItemDrop.ItemData shield, PPRShieldRoleComponent comp)
        {
            // The record is cleared even if no matching shield is found, so each saved record is
            // used at most once.
            ItemDrop.ItemData prev = ResolvePrevHolder(player, comp);
            ClearPrevHolder(player, comp);

            RemoveComponentRaw(shield, comp);

            // The restored item gets a fresh timestamp. It may be a different shield with the same
            // prefab if no exact quality and variant match exists.
            if (prev != null && prev != shield)
            {
                AddComponentRaw(prev, comp);
                PPRDebugLog.Log($"역할 복귀 — {comp}: {shield.m_shared?.m_name}가 벗어나며 직전 보유자 {prev.m_shared?.m_name}에게 되돌림");
            }
        }

        private static void AddComponentRaw(ItemDrop.ItemData item, PPRShieldRoleComponent comp)
        {
            PPRShieldRoleKind role = GetRole(item);
            // The flags are combined with what the item already has, so adding Back to an
            // AutoEquip shield gives Both.
            bool back = HasComponent(role, PPRShieldRoleComponent.Back) || comp == PPRShieldRoleComponent.Back;
            bool auto = HasComponent(role, PPRShieldRoleComponent.AutoEquip) || comp == PPRShieldRoleComponent.AutoEquip;
            SetRoleRaw(item, Combine(back, auto));
        }

        private static void RemoveComponentRaw(ItemDrop.ItemData item, PPRShieldRoleComponent comp)
        {
            PPRShieldRoleKind role = GetRole(item);
            // For example, Both minus Back leaves AutoEquip, and Back minus Back leaves None,
            // which clears both keys.
            bool back = HasComponent(role, PPRShieldRoleComponent.Back) && comp != PPRShieldRoleComponent.Back;
            bool auto = HasComponent(role, PPRShieldRoleComponent.AutoEquip) && comp != PPRShieldRoleComponent.AutoEquip;
            PPRShieldRoleKind remaining = Combine(back, auto);

            // The role that stays keeps its time: losing one component does not make the shield newer.
            if (remaining == PPRShieldRoleKind.None)
                ClearRoleRaw(item);
            else
                item.m_customData[KeyRole] = remaining.ToString();
        }

        private static void SetRoleRaw(ItemDrop.ItemData item, PPRShieldRoleKind role)
        {
            item.m_customData ??= new System.Collections.Generic.Dictionary<string, string>();
            item.m_customData[KeyRole] = role.ToString();
            // Every role added refreshes the timestamp, which makes this item the newest holder for
            // ResolveCurrentHolder.
            item.m_customData[KeyRoleTime] = System.DateTime.UtcNow.Ticks.ToString();
        }

        private static void ClearRoleRaw(ItemDrop.ItemData item)
        {
            if (item?.m_customData == null)
                return;
            item.m_customData.Remove(KeyRole);
            item.m_customData.Remove(KeyRoleTime);
        }

        /// <summary>
        /// A missing or unparsable time gives 0, which ranks below any tick value SetRoleRaw
        /// writes.
        /// </summary>
        private static long GetRoleTime(ItemDrop.ItemData item)
        {
            if (item.m_customData != null && item.m_customData.TryGetValue(KeyRoleTime, out string s) && long.TryParse(s, out long t))
                return t;
            return 0;
        }

        private static void StashPrevHolder(Player player, PPRShieldRoleComponent comp, ItemDrop.ItemData item)
        {
            (string prefabKey, string qualityKey, string variantKey) = PrevKeys(comp);
            // A holder with no drop prefab is not saved, and any older record for this component
            // stays in place.
            if (item.m_dropPrefab == null)
                return;
            player.m_customData[prefabKey] = item.m_dropPrefab.name;
            player.m_customData[qualityKey] = item.m_quality.ToString();
            player.m_customData[variantKey] = item.m_variant.ToString();
        }

        private static void ClearPrevHolder(Player player, PPRShieldRoleComponent comp)
        {
            (string prefabKey, string qualityKey, string variantKey) = PrevKeys(comp);
            player.m_customData.Remove(prefabKey);
            player.m_customData.Remove(qualityKey);
            player.m_customData.Remove(variantKey);
        }

        private static ItemDrop.ItemData ResolvePrevHolder(Player player, PPRShieldRoleComponent comp)
        {
            (string prefabKey, string qualityKey, string variantKey) = PrevKeys(comp);

            if (!player.m_customData.TryGetValue(prefabKey, out string prefabName) || string.IsNullOrEmpty(prefabName))
                return null;

            // Quality defaults to 1 and variant to 0 when their keys are missing. A stored value
            // that fails to parse becomes 0, because TryParse writes 0 on failure.
            int wantQuality = 1;
            int wantVariant = 0;
            if (player.m_customData.TryGetValue(qualityKey, out string q))
                int.TryParse(q, out wantQuality);
            if (player.m_customData.TryGetValue(variantKey, out string v))
                int.TryParse(v, out wantVariant);

            Inventory inventory = player.GetInventory();
            if (inventory == null)
                return null;

            ItemDrop.ItemData exact = null;
            ItemDrop.ItemData fallback = null;

            // Only shields with the same prefab name are considered. An exact quality and variant
            // match wins at once. Otherwise the highest quality is kept, with the first one seen
            // winning ties. For example, if quality 2 is wanted and the inventory holds quality 1
            // and 3, quality 3 is returned.
            foreach (ItemDrop.ItemData candidate in inventory.GetAllItemsOfType(ItemDrop.ItemData.ItemType.Shield))
            {
                if (candidate.m_dropPrefab == null || candidate.m_dropPrefab.name != prefabName)
                    continue;

                if (candidate.m_quality == wantQuality && candidate.m_variant == wantVariant)
                {
                    exact = candidate;
                    break;
                }
                if (fallback == null || candidate.m_quality > fallback.m_quality)
                    fallback = candidate;
            }

            return exact ?? fallback;
        }

        /// <summary>
        /// An unknown component yields null keys.
        /// </summary>
        private static (string prefabKey, string qualityKey, string variantKey) PrevKeys(PPRShieldRoleComponent comp) => comp switch
        {
            PPRShieldRoleComponent.Back => (KeyPrevBackPrefab, KeyPrevBackQuality, KeyPrevBackVariant),
            PPRShieldRoleComponent.AutoEquip => (KeyPrevAutoPrefab, KeyPrevAutoQuality, KeyPrevAutoVariant),
            _ => (null, null, null),
        };
    }
}
