/*
 * For the local player, Harmony prefixes replace the game's queued equip and unequip motions with
 * an immediate EquipItem or UnequipItem call, and make hiding or showing the hand items immediate
 * too. Each prefix returns false to skip the game's method or true to let it run. It returns true
 * unless the master switch and the item kind's switch are both on. The item kind is looked up
 * first through the Guard Durability blocker classes and then by item type. Each body runs under
 * PPRExceptionGuard with a fallback of true, so a throw inside it lets the game's own method run.
 */
using BepInEx.Configuration;
using HarmonyLib;

namespace PPR
{
    /// <summary>
    /// Equip Motion Cancel: for the local player, equipping or unequipping an item of a kind whose
    /// switch is on happens at once instead of after the equip motion, and so does hiding or showing
    /// the hand items.
    /// </summary>
    [HarmonyPatch]
    public static class PPREquipMotionCancelPatch
    {
        [HarmonyPatch(typeof(Player), nameof(Player.QueueEquipAction))]
        [HarmonyPrefix]
        public static bool QueueEquipAction_Prefix(Player __instance, ItemDrop.ItemData item)
            => Cancel(__instance, item, "EquipCancel.Equip", () => __instance.EquipItem(item), "장착");

        [HarmonyPatch(typeof(Player), nameof(Player.QueueUnequipAction))]
        [HarmonyPrefix]
        public static bool QueueUnequipAction_Prefix(Player __instance, ItemDrop.ItemData item)
            => Cancel(__instance, item, "EquipCancel.Unequip", () => __instance.UnequipItem(item), "해제");

        // Runs the action at once in place of the queued motion when the item's kind is switched on.
        private static bool Cancel(Player player, ItemDrop.ItemData item, string where, System.Action action, string what)
        {
            // When the cancel does not apply, returning true lets the game queue its usual motion.
            if (!ShouldCancel(player, item)) return true;
            // The fallback is true: if the action throws, the original queue method still runs.
            return PPRExceptionGuard.Run(where, () =>
            {
                action();
                PPRDebugLog.Log("PPR-EQUIP", $"{what} 모션 생략 — {item.m_shared.m_name}({item.m_shared.m_itemType})");
                return false;
            }, true);
        }

        [HarmonyPatch(typeof(Player), nameof(Player.ToggleHandItems))]
        [HarmonyPrefix]
        public static bool ToggleHandItems_Prefix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || !PPRConfig.EquipMotionCancelEnabled.Value || !PPRConfig.EquipCancelHideShow.Value)
                return true;
            return PPRExceptionGuard.Run("EquipCancel.HideShow", () =>
            {
                // The prefix hides when either hand holds an item and shows only when both are
                // empty. For example, a shield alone in the left hand leads to HideHandItems.
                bool hide = __instance.LeftItem != null || __instance.RightItem != null;
                if (hide) __instance.HideHandItems();
                else __instance.ShowHandItems();
                PPRDebugLog.Log("PPR-EQUIP", hide ? "손 아이템 넣기 모션 생략" : "손 아이템 꺼내기 모션 생략");
                return false;
            }, true);
        }

        private static bool ShouldCancel(Player player, ItemDrop.ItemData item)
        {
            // A null item is refused here, before KindSetting can read its fields.
            if (player != Player.m_localPlayer || item == null || !PPRConfig.EquipMotionCancelEnabled.Value) return false;
            ConfigEntry<bool> kind = KindSetting(item);
            // A kind with no setting (null) is never cancelled and keeps the game's motion.
            return kind != null && kind.Value;
        }

        private static ConfigEntry<bool> KindSetting(ItemDrop.ItemData item)
        {
            // Weapons and tools are the same kinds the Guard Durability settings name.
            switch (PPRGuardDurabilityPatch.ClassifyBlocker(item))
            {
                // ClassifyBlocker counts bows as weapons and torches as tools, so these follow
                // EquipCancelWeapon and EquipCancelTool.
                case PPRBlockerClass.Weapon: return PPRConfig.EquipCancelWeapon;
                case PPRBlockerClass.Tool: return PPRConfig.EquipCancelTool;
            }
            // Shields return PPRBlockerClass.Shield, which the switch above does not match, so
            // they reach the Shield case here.
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Shield: return PPRConfig.EquipCancelShield;
                case ItemDrop.ItemData.ItemType.Helmet: return PPRConfig.EquipCancelHelmet;
                case ItemDrop.ItemData.ItemType.Chest: return PPRConfig.EquipCancelChest;
                case ItemDrop.ItemData.ItemType.Legs: return PPRConfig.EquipCancelLegs;
                // Shoulder items are governed by the cape setting.
                case ItemDrop.ItemData.ItemType.Shoulder: return PPRConfig.EquipCancelCape;
                case ItemDrop.ItemData.ItemType.Utility: return PPRConfig.EquipCancelUtility;
                case ItemDrop.ItemData.ItemType.Trinket: return PPRConfig.EquipCancelTrinket;
                default: return null;
            }
        }
    }
}
