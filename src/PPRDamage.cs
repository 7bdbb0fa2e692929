/*
 * Scales the local player's incoming damage while the perfect-parry window is open, by patching
 * Character.ApplyDamage with a Harmony prefix. Also provides a logging gate controlled by
 * PPRConfig.VerboseLog and a depth counter that marks a suppressed span.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace PPR
{
    /// <summary>
    /// Character.ApplyDamage Prefix — reduces incoming damage to the local player by the configured
    /// percentage while the perfect parry window is active.
    /// </summary>
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    public static class PPRDamagePatch
    {
        /// <summary>
        /// A void prefix, so the original ApplyDamage always runs, using the modified hit.
        /// </summary>
        [HarmonyPrefix]
        public static void Prefix(Character __instance, HitData hit)
        {
            if (!PPRConfig.Enable.Value || !PPRConfig.DamageReductionEnabled.Value) return;

            var player = __instance as Player;
            // Only the local player is affected. Other characters are skipped.
            if (player == null || player != Player.m_localPlayer) return;
            if (hit == null) return;

            PPRExceptionGuard.Run("DamageReduction.ApplyDamage", () =>
            {
                if (!PPRState.IsParryWindowActive(player)) return;
                float before = hit.m_damage.GetTotalDamage();
                // The reduction comes from DamageReductionPercent. Example: 50% gives a multiplier
                // of 0.5, so a total of 40 becomes 20.
                float mul = 1f - PPRConfig.DamageReductionPercent.Value / 100f;
                hit.m_damage.Modify(mul);
                float after = hit.m_damage.GetTotalDamage();
                // This always logs, unlike PPRDebugLog, which only logs when VerboseLog is on.
                Plugin.Log.LogInfo($"[PPR] 데미지 감소 적용 (카운터윈도우, 퍼펙트패링) - " +
                    $"배율={mul:F2}x({PPRConfig.DamageReductionPercent.Value}%), 적용전={before:F1} → 적용후={after:F1}");
            });
        }
    }

    // ---------------------------------------------------------------
    // Logging gate — only writes when PPRConfig.VerboseLog is enabled.
    // ---------------------------------------------------------------

    internal static class PPRDebugLog
    {
        public static void Log(string message)
            => Log("PPR-SHIELD", message);

        public static void Warn(string message)
            => Warn("PPR-SHIELD", message);

        public static void Log(string tag, string message)
        {
            // VerboseLog is null until PPRConfig.Init binds it, so any call before then is
            // silently dropped.
            if (PPRConfig.VerboseLog != null && PPRConfig.VerboseLog.Value)
                Plugin.Log.LogInfo($"[{tag}] {message}");
        }

        public static void Warn(string tag, string message)
        {
            if (PPRConfig.VerboseLog != null && PPRConfig.VerboseLog.Value)
                Plugin.Log.LogWarning($"[{tag}] {message}");
        }
    }

    internal static class PPREquipGuard
    {
        /// <summary>
        /// A depth counter, not a flag, so nested pushes keep suppression on until the outermost
        /// pop.
        /// </summary>
        private static int _depth;

        public static bool Suppressed => _depth > 0;

        public static void PushSuppressed()
        {
            _depth++;
        }

        public static void PopSuppressed()
        {
            // An unmatched pop only logs a warning, which keeps the depth from going negative.
            if (_depth <= 0)
            {
                // Report a mis-paired call instead of silently clamping.
                Plugin.Log.LogWarning("[PPR-SHIELD] PPREquipGuard.PopSuppressed 호출 시 깊이가 이미 0 — Push/Pop 짝이 맞지 않음(예외 경로에서 Pop이 빠졌을 가능성).");
                return;
            }

            _depth--;
        }

        public static void RunSuppressed(Action action)
        {
            PushSuppressed();
            try
            {
                action();
            }
            finally
            {
                // The finally block pops even if the action throws, keeping the depth balanced.
                PopSuppressed();
            }
        }
    }
}
