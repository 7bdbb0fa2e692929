using HarmonyLib;
using UnityEngine;

namespace PPR
{
    /// <summary>
    /// Guard Sprint: the local player may run while blocking once the Blocking skill is high enough,
    /// at a run speed cut by the blocker's class, paying the run stamina times a multiplier.
    /// </summary>
    [HarmonyPatch]
    public static class PPRGuardSprintPatch
    {
        private static bool _guardSprinting;
        private static float _guardSprintSpeed;
        private static PPRSprintSegment _segment;

        // Every walking tick starts as no guard sprint; CheckRun below sets it again while it lasts.
        [HarmonyPatch(typeof(Character), "UpdateWalking")]
        [HarmonyPrefix]
        public static void UpdateWalking_Prefix(Character __instance)
        {
            if (__instance == Player.m_localPlayer) _guardSprinting = false;
        }

        [HarmonyPatch(typeof(Character), nameof(Character.CheckRun))]
        [HarmonyPrefix]
        public static bool CheckRun_Prefix(Character __instance, float dt, ref bool __result)
        {
            Player player = __instance as Player;
            if (player == null || player != Player.m_localPlayer) return true;
            if (!PPRConfig.GuardSprintEnabled.Value || !player.IsBlocking()) return true;
            // Below the skill the game's own refusal stands.
            if (player.GetSkillFactor(Skills.SkillType.Blocking) * 100f < PPRConfig.GuardSprintMinBlockingSkill.Value) return true;
            if (player.InAttack() || player.IsStaggering()) return true;

            bool run = false;
            bool handled = PPRExceptionGuard.Run("GuardSprint.CheckRun", () =>
            {
                float drain = player.m_runStaminaDrain * dt * PPRConfig.GuardSprintStaminaMultiplier.Value;
                run = player.HaveStamina(drain);
                if (run) player.UseStamina(drain);
                return true;
            }, false);
            if (!handled) return true;
            _guardSprinting = run;
            __result = run;
            return false;
        }

        [HarmonyPatch(typeof(Character), nameof(Character.GetRunSpeed))]
        [HarmonyPostfix]
        public static void GetRunSpeed_Postfix(Character __instance, ref float __result)
        {
            if (!_guardSprinting || __instance != Player.m_localPlayer) return;
            float speed = __result;
            __result = PPRExceptionGuard.Run("GuardSprint.RunSpeed", () =>
            {
                ItemDrop.ItemData blocker = PPRAccess.GetCurrentBlocker((Player)__instance);
                float penalty = Mathf.Clamp01(PPRShieldClassifier.GetPenalty(PPRShieldClassifier.ClassifyBlockerForSpeed(blocker)));
                return speed * (1f - penalty);
            }, speed);
            _guardSprintSpeed = __result;
        }

        /// <summary>
        /// While guard sprinting the legs play the guard walk, so they are sped up to the actual
        /// speed: run speed over walk speed, between 1 and Max Leg Speed-Up.
        /// </summary>
        public static bool TryGetLegSyncMultiplier(Player player, out float multiplier)
        {
            multiplier = 1f;
            if (!_guardSprinting || player != Player.m_localPlayer || !PPRConfig.GuardSprintSyncLegAnimation.Value) return false;
            float walk = Mathf.Max(0.01f, player.m_walkSpeed);
            multiplier = Mathf.Clamp(_guardSprintSpeed / walk, 1f, Mathf.Max(1f, PPRConfig.GuardSprintMaxLegSpeedUp.Value));
            return true;
        }

        public static void TickAnimatorDiagnostics(Player player)
        {
            PPRSprintSegment segment = _guardSprinting ? PPRSprintSegment.Guard
                : player.IsRunning() ? PPRSprintSegment.Plain
                : PPRSprintSegment.None;
            if (segment == _segment) return;
            PPRDebugLog.Log("PPR-SPRINT", $"달리기 구간 변경 — {_segment} -> {segment}, 가드질주 속도={_guardSprintSpeed:F2}m/s");
            _segment = segment;
        }
    }
}
