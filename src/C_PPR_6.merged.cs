/*
 * Harmony patches that equip the player's designated auto-equip shield when the local player
 * equips a one-handed weapon while the left hand is empty. EquipInventoryItems and ShowHandItems
 * are bracketed by a suppression push and pop, so equip calls they make don't trigger it. The
 * nested shield equip also runs suppressed.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace PPR
{
    [HarmonyPatch]
    public static class PPRAutoEquipPatch
    {
        [HarmonyPatch(typeof(Humanoid), "EquipItem")]
        [HarmonyPostfix]
        public static void EquipItem_Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
        {
            // A false __result means the equip did not happen. Only the local player is handled.
            if (!__result || item == null) return;
            Player player = __instance as Player;
            if (player == null || player != Player.m_localPlayer) return;
            PPRExceptionGuard.Run("AutoEquip.EquipItem", () => EquipItemLogic(__instance, player, item));
        }

        private static void EquipItemLogic(Humanoid __instance, Player player, ItemDrop.ItemData item)
        {
            if (PPREquipGuard.Suppressed)
            {
                PPRDebugLog.Log("자동 장착 건너뜀 — 억제 중(로그인 복원/R키 복귀/재귀 호출)");
                return;
            }
            if (!PPRConfig.AutoEquipShieldEnabled.Value) return;
            // Two-handed weapons and non-weapons never trigger the shield equip.
            if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon) return;
            // An item already in the left hand is never replaced.
            if (__instance.LeftItem != null) return;

            ItemDrop.ItemData shield = PPRShieldRole.TryGetAutoEquipShield(player);
            if (shield == null) { PPRDebugLog.Log("자동 장착 건너뜀 — 자동 장착으로 지정된 방패 없음"); return; }
            if (shield.m_equipped) { PPRDebugLog.Log("자동 장착 건너뜀 — 추적 방패가 이미 장착 상태"); return; }
            // Skips when the shield is already equipped or its durability is zero or less.
            if (shield.m_durability <= 0f) { PPRDebugLog.Log("자동 장착 건너뜀 — 추적 방패 내구도 0"); return; }

            // This EquipItem call re-enters EquipItem_Postfix. Running it suppressed makes the
            // Suppressed check at the top of EquipItemLogic return there instead of recursing.
            PPREquipGuard.RunSuppressed(() => __instance.EquipItem(shield));
            PPRDebugLog.Log($"자동 장착 실행 — {shield.m_dropPrefab?.name} (한손무기 {item.m_shared.m_name} 장착에 대응)");
        }

        [HarmonyPatch(typeof(Player), "Load")]
        [HarmonyPostfix]
        public static void Load_Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            PPRExceptionGuard.Run("AutoEquip.Load", () => LoadLogic(__instance));
        }

        /// <summary>
        /// Only logs which items currently hold the back and auto-equip roles after the local
        /// player loads.
        /// </summary>
        private static void LoadLogic(Player __instance)
        {
            ItemDrop.ItemData back = PPRShieldRole.ResolveCurrentHolder(__instance, PPRShieldRoleComponent.Back);
            ItemDrop.ItemData auto = PPRShieldRole.ResolveCurrentHolder(__instance, PPRShieldRoleComponent.AutoEquip);
            PPRDebugLog.Log($"접속 — 등 방패 지정: {back?.m_shared?.m_name ?? "없음"}, 자동 장착 지정: {auto?.m_shared?.m_name ?? "없음"}");
        }

        [HarmonyPatch(typeof(Player), "EquipInventoryItems")]
        [HarmonyPrefix]
        public static void EquipInventoryItems_Prefix() { PPREquipGuard.PushSuppressed(); }

        /// <summary>
        /// A finalizer runs whether or not the original throws, so every prefix push is matched by
        /// a pop. Returning __exception leaves any exception unchanged.
        /// </summary>
        [HarmonyPatch(typeof(Player), "EquipInventoryItems")]
        [HarmonyFinalizer]
        public static Exception EquipInventoryItems_Finalizer(Exception __exception)
        {
            PPREquipGuard.PopSuppressed();
            return __exception;
        }

        [HarmonyPatch(typeof(Humanoid), "ShowHandItems")]
        [HarmonyPrefix]
        public static void ShowHandItems_Prefix() { PPREquipGuard.PushSuppressed(); }

        [HarmonyPatch(typeof(Humanoid), "ShowHandItems")]
        [HarmonyFinalizer]
        public static Exception ShowHandItems_Finalizer(Exception __exception)
        {
            PPREquipGuard.PopSuppressed();
            return __exception;
        }
    }
}
