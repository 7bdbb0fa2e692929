using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace PPR;

/// <summary>
/// 패링 창 안에서 특수 공격(StartAttack secondaryAttack=true)을 누르면 카운터로 처리한다.
///
/// 현재 무기에 특수 공격이 없으면(HaveSecondaryAttack() == false) 카운터 없이 패링 기회만 소모한다.
///
/// 타이밍:
///   프레픽스: 공격 간격 타이머 백업 → 패링 기회 소모 → 카운터 속도 부스트 창 열기.
///   포스트픽스: 카운터를 처리한 호출에서만 타이머를 복원하고 특수 공격 플래그를 해제한다.
/// </summary>
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
public static class PPRStartAttackPatch
{
    private static readonly FieldInfo? _timeSinceLastAttackField
        = AccessTools.Field(typeof(Humanoid), "m_timeSinceLastAttack");

    private static readonly FieldInfo? _currentAttackIsSecondaryField
        = AccessTools.Field(typeof(Humanoid), "m_currentAttackIsSecondary");

    /// <summary>
    /// Shared between the Prefix and Postfix of one StartAttack call.
    /// </summary>
    private static bool _counterHandled = false;
    private static float _savedTimeSinceLastAttack = 0f;

    // ---------- prefix: 카운터 발동 단계 ----------

    [HarmonyPrefix]
    public static void Prefix(Humanoid __instance, bool secondaryAttack)
    {
        // Reset on every call, so the postfix acts only when this very call handled a counter.
        _counterHandled = false;

        // The cheap checks run before the exception guard. Without a secondary attack or an open
        // parry window, nothing here changes.
        if (!PPRConfig.Enable.Value || !secondaryAttack) return;

        Player? player = __instance as Player;
        if (player == null || player != Player.m_localPlayer) return;

        // 카운터는 패링 창 안에서만 처리한다.
        if (!PPRState.IsParryWindowActive(player)) return;

        PPRExceptionGuard.Run("Counter.StartAttack.Prefix", () => PrefixLogic(__instance, player));
    }

    private static void PrefixLogic(Humanoid __instance, Player player)
    {
        // 현재 무기에 특수 공격이 없으면 카운터 없이 패링 기회만 소모한다.
        var weapon = __instance.GetCurrentWeapon();
        // This path consumes the parry but leaves _counterHandled false, so the postfix neither
        // restores the timer nor clears the flag.
        if (weapon == null || !weapon.HaveSecondaryAttack())
        {
            Plugin.Log.LogWarning("[PPR] 카운터 실패 - 현재 무기에 특수 공격 없음");
            PPRState.ConsumeParry(player);
            return;
        }

        // 공격 간격 타이머를 백업해 두었다가 포스트픽스에서 복원한다.
        _savedTimeSinceLastAttack = _timeSinceLastAttackField != null
            ? (float)_timeSinceLastAttackField.GetValue(__instance)
            : 0f;

        // Set before ConsumeParry and ActivateCounterSpeed, so the postfix still restores state
        // even if either of them throws.
        _counterHandled = true;

        // 카운터 공격이 패링 기회를 소모한다.
        PPRState.ConsumeParry(player);

        // 카운터 속도 부스트 창을 연다.
        PPRState.ActivateCounterSpeed(player);

        Plugin.Log.LogInfo($"[PPR] 카운터 발동! InAttack={__instance.InAttack()}, CanMove={__instance.CanMove()}");
    }

    // ---------- postfix: 카운터 처리 후 정리 ----------

    [HarmonyPostfix]
    public static void Postfix(Humanoid __instance, bool secondaryAttack)
    {
        if (!_counterHandled) return;
        _counterHandled = false;

        PPRExceptionGuard.Run("Counter.StartAttack.Postfix", () => PostfixLogic(__instance));
    }

    private static void PostfixLogic(Humanoid __instance)
    {
        // 공격 간격 타이머를 백업해 둔 값으로 되돌린다.
        _timeSinceLastAttackField?.SetValue(__instance, _savedTimeSinceLastAttack);

        // 특수 공격 플래그를 해제한다.
        _currentAttackIsSecondaryField?.SetValue(__instance, false);
    }
}
