/*
 * Adds the movement modifier of the shield that holds the Back role to the local player's
 * equipment movement modifier, but only while that shield is not equipped. A debug line is logged
 * only when the applied shield or its value changes. The last-logged shield and value are kept in
 * two static fields.
 */
using UnityEngine;
using HarmonyLib;

namespace PPR
{

    [HarmonyPatch]
    public static class PPRShieldMovementPatch
    {
        /// <summary>
        /// A null value means the previous call applied no back modifier, so the "released" message
        /// is logged once per transition.
        /// </summary>
        private static ItemDrop.ItemData _lastLoggedShield;
        private static float _lastLoggedModifier;

        [HarmonyPatch(typeof(Player), "GetEquipmentMovementModifier")]
        [HarmonyPostfix]
        public static void Postfix(Player __instance, ref float __result)
        {
            // Other characters' results are returned untouched.
            if (__instance != Player.m_localPlayer) return;
            float current = __result;
            __result = PPRExceptionGuard.Run("ShieldAssign.Movement", () => ApplyBackShieldModifier(__instance, current), current);
        }

        private static float ApplyBackShieldModifier(Player player, float current)
        {
            if (!PPRShieldRole.IsOnBack(player, out ItemDrop.ItemData shield))
            {
                if (_lastLoggedShield != null)
                {
                    PPRDebugLog.Log("등 방패 이동속도 보정 해제 — 등 상태 아님");
                    _lastLoggedShield = null;
                }
                return current;
            }

            float mod = shield.m_shared.m_movementModifier;
            // Approximately keeps tiny float differences in the same modifier from causing
            // repeated logs.
            if (_lastLoggedShield != shield || !Mathf.Approximately(_lastLoggedModifier, mod))
            {
                PPRDebugLog.Log($"등 방패 이동속도 보정 적용 — {shield.m_shared?.m_name}: {mod:F2}");
                _lastLoggedShield = shield;
                _lastLoggedModifier = mod;
            }
            // For example, a current value of -0.10 with a shield modifier of -0.05 returns -0.15.
            return current + mod;
        }
    }
}
