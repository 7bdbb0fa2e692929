/*
 * Reduces the stagger damage the local player builds up, scaled by Blocking skill, and logs each
 * result. The BlockAttack prefix marks the character as blocking and notes whether the hit came
 * from behind. The postfix drops that mark when the block fails. The AddStaggerDamage prefix reads
 * the mark to choose and apply the reduction, then passes a LogState to its postfix for logging.
 * The RPC_Damage finalizer clears the mark after each damage RPC, so one hit's block state does
 * not carry into the next.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PPR;
[HarmonyPatch]
public static class PPRStaggerReductionPatch
{
    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    [HarmonyPrefix]
    // Ahead of the back guard's Priority.First prefix, which adds the stagger itself and skips the
    // prefixes after it.
    [HarmonyPriority(Priority.First + 1)]
    public static void BlockAttack_Prefix(Humanoid __instance, HitData hit)
    {
        PPRExceptionGuard.Run(
            "StaggerReduction.BlockAttack.Prefix",
            () => MarkBlocking(__instance, hit));
    }

    // A hit BlockAttack refused (from behind, no back guard) takes its stagger later as an unblocked hit.
    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    [HarmonyPostfix]
    public static void BlockAttack_Postfix(Humanoid __instance, bool __result)
    {
        // A successful block keeps its mark until the RPC_Damage finalizer clears it.
        if (__result) return;
        PPRExceptionGuard.Run(
            "StaggerReduction.BlockAttack.Postfix",
            () => PPRStaggerReductionState.ClearBlocked(__instance));
    }

    private static void MarkBlocking(Character character, HitData hit)
    {
        Vector3 forward = character.transform.forward;
        forward.y = 0f;

        Vector3 incomingDir = hit.m_dir;
        incomingDir.y = 0f;

        // Heights are zeroed, so only horizontal direction counts. A positive dot means the hit
        // travels the way the character faces, so it arrives from behind. With forward (0,0,1) and
        // hit direction (0,0,1), the dot is 1, which makes this a back guard. Near-zero vectors
        // count as not back guard.
        bool isBackGuard =
            forward.sqrMagnitude > 0.0001f &&
            incomingDir.sqrMagnitude > 0.0001f &&
            Vector3.Dot(incomingDir.normalized, forward.normalized) > 0f;

        PPRStaggerReductionState.MarkBlocked(character, isBackGuard);
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    [HarmonyFinalizer]
    public static void RPC_Damage_Finalizer(Character __instance)
    {
        // A finalizer runs even when RPC_Damage throws, so the mark is cleared either way.
        PPRStaggerReductionState.ClearBlocked(__instance);
    }

    [HarmonyPatch(typeof(Character), "AddStaggerDamage")]
    [HarmonyPrefix]
    public static void AddStaggerDamage_Prefix(Character __instance, ref float damage, out LogState __state)
    {
        float originalDamage = damage;

        // If the computation throws, the fallback keeps the original damage and a LogState with
        // ShouldLog false, so the postfix logs nothing.
        var result = PPRExceptionGuard.Run(
            "StaggerReduction.AddStaggerDamage.Prefix",
            () => ComputeReduction(__instance, originalDamage),
            (originalDamage, new LogState()));

        damage = result.Item1;
        __state = result.Item2;
    }

    private static (float damage, LogState state) ComputeReduction(Character character, float damage)
    {
        LogState state = default;

        // Other characters and non-positive amounts leave ShouldLog false, which skips both
        // reduction and logging.
        if (character != Player.m_localPlayer || damage <= 0f)
            return (damage, state);

        state.ShouldLog = true;
        state.OriginalDamage = damage;

        state.WasBlocked = PPRStaggerReductionState.WasBlocked(character);
        // The back-guard flag only counts when this hit was marked as blocked.
        state.IsBackGuard = state.WasBlocked && PPRStaggerReductionState.WasBackGuard(character);

        if (!PPRConfig.StaggerReductionEnabled.Value)
        {
            state.SkipReason = "기능 꺼짐";
            return (damage, state);
        }

        if (!state.WasBlocked && !PPRConfig.StaggerReductionApplyToUnblockedHits.Value)
        {
            state.SkipReason = "그냥 맞음(해당 설정 꺼짐)";
            return (damage, state);
        }

        float skillFactor = character.GetSkillFactor(Skills.SkillType.Blocking);

        // 설정값은 "최대 퍼센트"로 취급합니다.
        // 예: Blocking 0 skill -> 0%, Blocking 100 skill -> 설정 최대값.
        float maxRate = Mathf.Clamp01(PPRConfig.StaggerReductionMaxPercent.Value / 100f);
        // Clamp01 caps the setting at 100%, so damage never goes below zero. With a setting of 50,
        // maxRate is 0.5. A skill factor of 0.4 then gives a rate of 0.2, and damage 10 becomes 8.
        float rate = maxRate * skillFactor;

        float reducedDamage = damage * (1f - rate);

        state.Applied = true;
        state.ReducedDamage = reducedDamage;
        state.SkillFactor = skillFactor;
        state.ReductionRate = rate;

        return (reducedDamage, state);
    }

    [HarmonyPatch(typeof(Character), "AddStaggerDamage")]
    [HarmonyPostfix]
    public static void AddStaggerDamage_Postfix(Character __instance, bool __result, LogState __state)
    {
        if (!__state.ShouldLog) return;

        PPRExceptionGuard.Run(
            "StaggerReduction.AddStaggerDamage.Postfix",
            () => LogResult(__instance, __result, __state));
    }

    private static void LogResult(Character character, bool justStaggered, LogState state)
    {
        string source = !state.WasBlocked
            ? "그냥 맞음"
            : state.IsBackGuard
            ? "후방 가드"
            : "가드";

        // This is read after AddStaggerDamage has run, so the percentage includes the damage just
        // added.
        float staggerPercent = character.GetStaggerPercentage() * 100f;

        if (state.Applied)
        {
            PPRDebugLog.Log(
                "PPR-STAGGER",
                $"원인={source}, " +
                $"원래 {state.OriginalDamage:F1} → 줄인 {state.ReducedDamage:F1} " +
                $"(막기 스킬 {state.SkillFactor * 100f:F0}, " +
                $"감소율 {state.ReductionRate * 100f:F0}%), " +
                $"게이지 {staggerPercent:F0}%");
        }
        else
        {
            PPRDebugLog.Log(
                "PPR-STAGGER",
                $"감소 미적용 — 원인={source}, " +
                $"사유={state.SkipReason}, " +
                $"쌓인 양 {state.OriginalDamage:F1}, " +
                $"게이지 {staggerPercent:F0}%");
        }

        // A true result from AddStaggerDamage is logged as the gauge filling and stagger starting.
        if (justStaggered)
            PPRDebugLog.Log("PPR-STAGGER", "게이지가 가득 차 비틀거림 시작 — 원인=" + source);
    }
    public struct LogState
    {
        public bool ShouldLog;
        public bool Applied;
        public bool WasBlocked;
        public bool IsBackGuard;

        public float OriginalDamage;
        public float ReducedDamage;
        public float SkillFactor;
        public float ReductionRate;
        public string SkipReason;
    }
}
internal static class PPRStaggerReductionState
{
    /// <summary>
    /// The per-hit mark is held per character. MarkBlocked writes it and ClearBlocked deletes it
    /// from both collections together.
    /// </summary>
    private static readonly HashSet<Character> _blockedThisHit = new();
    private static readonly Dictionary<Character, bool> _isBackGuard = new();

    public static void MarkBlocked(Character character, bool isBackGuard)
    {
        _blockedThisHit.Add(character);
        _isBackGuard[character] = isBackGuard;
    }

    public static bool WasBlocked(Character character) =>
        _blockedThisHit.Contains(character);

    public static bool WasBackGuard(Character character) =>
        _isBackGuard.TryGetValue(character, out bool v) && v;

    public static void ClearBlocked(Character character)
    {
        _blockedThisHit.Remove(character);
        _isBackGuard.Remove(character);
    }
}
