using HarmonyLib;
using System;
using UnityEngine;

namespace PPR;

/// <summary>
/// 게임 시작(Game.Awake) 시 AnimationSpeedManager 콜백을 한 번 등록한다(priority 400).
///
/// PPR 콜백은 카운터 속도 창이 열려 있고 실제로 공격 중일 때 CounterSpeedMultiplier를 곱하고,
/// 가드 스프린트 다리 동기 배수가 있으면 그것도 곱한다.
/// </summary>
[HarmonyPatch(typeof(Game), "Awake")]
public static class PPRSpeedRegistrar
{
    /// <summary>
    /// Registration happens only on the first Game.Awake. Later Awake calls leave the single
    /// existing callback in place.
    /// </summary>
    private static bool _registered = false;

    [HarmonyPostfix]
    public static void Postfix()
    {
        if (_registered) return;
        _registered = true;
        PPRExceptionGuard.Run("SpeedRegistrar.Register", RegisterSpeedCallback);
    }

    private static void RegisterSpeedCallback()
    {
        AnimationSpeedManager.Add((character, speed) =>
        {
            try
            {
                if (!PPRConfig.Enable.Value) return speed;

                Player? player = character as Player;
                if (player == null) return speed;

                var result = speed;

                // PPR 카운터 상태이고 실제로 공격 중일 때만 부스트.
                // 부스트 값은 PPRConfig.CounterSpeedMultiplier.
                if (PPRState.IsCounterSpeedActive(player) && character.InAttack())
                    result *= PPRConfig.CounterSpeedMultiplier.Value;

                // 가드 스프린트 중 다리 동기 배수
                if (PPRGuardSprintPatch.TryGetLegSyncMultiplier(player, out var legMul))
                    result *= legMul;

                return result;
            }
            catch (Exception ex)
            {
                // On error the incoming speed is returned unchanged, so this callback then has no
                // effect on the result.
                Plugin.Log.LogError("[PPR] SpeedCallback 오류: " + ex.Message);
                return speed;
            }
        }, 400);

        Plugin.Log.LogInfo("[PPR] AnimationSpeedManager 콜백 등록 완료.");
    }
}
