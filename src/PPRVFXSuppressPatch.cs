/*
 * Wraps Humanoid.BlockAttack for the local player. The prefix empties the blocking item's
 * block-effect list when the item's timed block bonus is above 1 and the block timer is inside the
 * configured parry window. The postfix puts the saved array back. The two static fields carry the
 * array from prefix to postfix and are cleared at the start of every prefix, so a prefix that
 * exits early never leaves a stale list to restore.
 */
using HarmonyLib;
using UnityEngine;

namespace PPR
{
    /// <summary>
    /// 퍼펙트 패링 유효 블록 프레임에서 방패별 blockEffect 의 m_effectPrefabs 를 잠시 비운다.
    /// 원본 호출 직후 Postfix에서 배열을 복원한다.
    /// 방패/게임 데이터 자체는 변경하지 않는다.
    /// </summary>
    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    public static class PPRVFXSuppressPatch
    {
        private static EffectList _targetList;
        private static EffectList.EffectData[] _savedEffects;

        [HarmonyPrefix]
        public static void Prefix(Humanoid __instance, float ___m_blockTimer)
        {
            _targetList = null;
            _savedEffects = null;

            if (!PPRConfig.Enable.Value || !PPRConfig.VFXEnabled.Value || !PPRConfig.VFXColorEnabled.Value)
                return;

            if (!(__instance is Player player) || player != Player.m_localPlayer)
                return;

            PPRExceptionGuard.Run("VFXSuppress.BlockAttack", () => PrefixLogic(__instance, ___m_blockTimer));
        }

        private static void PrefixLogic(Humanoid __instance, float blockTimer)
        {
            ItemDrop.ItemData blocker = PPRAccess.GetCurrentBlocker(__instance);
            if (blocker == null || blocker.m_shared.m_timedBlockBonus <= 1f)
                return;

            // With a window of 0.25, a timer of 0.1 counts as perfect, while 0.3 or any negative
            // timer does not.
            bool perfectFrame = blockTimer >= 0f && blockTimer < PPRConfig.ParryWindow.Value;
            if (!perfectFrame)
                return;

            _targetList = blocker.m_shared.m_blockEffect;
            _savedEffects = _targetList.m_effectPrefabs;
            _targetList.m_effectPrefabs = System.Array.Empty<EffectList.EffectData>();
        }

        [HarmonyPostfix]
        public static void Postfix()
        {
            // Runs on every call but only restores when this call's prefix emptied a list.
            if (_targetList != null && _savedEffects != null)
            {
                _targetList.m_effectPrefabs = _savedEffects;
                _targetList = null;
                _savedEffects = null;
            }
        }
    }
}
