/*
 * Turns a secondary attack that the local player starts during an active parry window into a
 * counter. The prefix checks the window and weapon, consumes the parry and activates counter
 * speed. The postfix then writes the saved attack timer back and clears the secondary-attack flag.
 * Prefix and postfix share two static fields, and the postfix acts only when the prefix of the
 * same call set _counterHandled.
 */
using HarmonyLib;
using System.Reflection;

namespace PPR
{

    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    public static class PPRStartAttackPatch
    {
        /// <summary>
        /// Both fields are looked up by reflection, and every use tolerates a null FieldInfo.
        /// </summary>
        private static readonly FieldInfo _timeSinceLastAttackField =
            AccessTools.Field(typeof(Humanoid), "m_timeSinceLastAttack");
        private static readonly FieldInfo _currentAttackIsSecondaryField =
            AccessTools.Field(typeof(Humanoid), "m_currentAttackIsSecondary");

        private static bool _counterHandled = false;
        private static float _savedTimeSinceLastAttack = 0f;

        [HarmonyPrefix]
        public static void Prefix(Humanoid __instance, bool secondaryAttack)
        {
            // The flag is reset on every call, including the early returns, so a stale flag from
            // an earlier call cannot trigger the postfix.
            _counterHandled = false;
            if (!PPRConfig.Enable.Value || !secondaryAttack) return;
            Player p = __instance as Player;
            if (p == null || p != Player.m_localPlayer) return;
            if (!PPRState.IsParryWindowActive(p)) return;
            PPRExceptionGuard.Run("Counter.StartAttack.Prefix", () => PrefixLogic(__instance, p));
        }

        private static void PrefixLogic(Humanoid __instance, Player p)
        {
            ItemDrop.ItemData weapon = __instance.GetCurrentWeapon();
            // Without a secondary attack, the parry is still consumed and no counter happens.
            if (weapon == null || !weapon.HaveSecondaryAttack())
            {
                Plugin.Log.LogWarning("[PPR] 카운터 실패 - 현재 무기에 특수 공격 없음");
                PPRState.ConsumeParry(p);
                return;
            }

            // The timer is read before the game's StartAttack runs, and the postfix writes this
            // value back afterwards.
            _savedTimeSinceLastAttack = _timeSinceLastAttackField != null
                ? (float)_timeSinceLastAttackField.GetValue(__instance)
                : 0f;
            _counterHandled = true;
            PPRState.ConsumeParry(p);
            PPRState.ActivateCounterSpeed(p);
            Plugin.Log.LogInfo($"[PPR] 카운터 발동! InAttack={__instance.InAttack()}, CanMove={__instance.CanMove()}");
        }

        [HarmonyPostfix]
        public static void Postfix(Humanoid __instance, bool secondaryAttack)
        {
            if (!_counterHandled) return;
            // The flag is cleared before the guarded work, so it stays cleared even if
            // PostfixLogic throws.
            _counterHandled = false;
            PPRExceptionGuard.Run("Counter.StartAttack.Postfix", () => PostfixLogic(__instance));
        }

        private static void PostfixLogic(Humanoid __instance)
        {
            _timeSinceLastAttackField?.SetValue(__instance, _savedTimeSinceLastAttack);
            // The attack that just started is then marked as not secondary.
            _currentAttackIsSecondaryField?.SetValue(__instance, false);
        }
    }
}
