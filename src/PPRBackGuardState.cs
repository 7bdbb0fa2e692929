/*
 * Holds the single armed back-guard slot shared by the damage patches: RPC_Damage_Prefix arms it,
 * IsBlocking_Postfix and BlockAttack_Prefix read it, and Clear empties it before and after each
 * damage RPC. A separate handled flag carries the back-guard result from BlockAttack_Prefix to
 * PPRBlockPatch.Postfix and is reset only when consumed.
 */
using HarmonyLib;

namespace PPR
{
    internal static class PPRBackGuardState
    {
        private static Character _armedFor;
        private static ItemDrop.ItemData _armedShield;
        // 해당 플레이어가 방금 막은 공격이 백 가드에 의해 처리되었는지 확인
        private static bool _handledByBackGuard;

        public static void Arm(Character character, ItemDrop.ItemData shield)
        {
            _armedFor = character;
            _armedShield = shield;
        }

        public static bool IsArmedFor(Character character)
        {
            // The object cast avoids Unity's overloaded null check, and the match is by reference,
            // so only the exact character passed to Arm counts.
            return (object)character != null && ReferenceEquals(_armedFor, character);
        }

        public static ItemDrop.ItemData ArmedShield => _armedShield;

        public static void MarkHandledByBackGuard()
        {
            _handledByBackGuard = true;
        }

        public static bool ConsumeHandledByBackGuard()
        {
            // Read-and-reset: after one MarkHandledByBackGuard, only the first following call
            // returns true.
            bool was = _handledByBackGuard;
            _handledByBackGuard = false;
            return was;
        }

        public static void Clear()
        {
            _armedFor = null;
            _armedShield = null;
            // _handledByBackGuard는 해당 공격 처리가 끝난 뒤의 Postfix에서 소비되므로 Clear()하지 않습니다.
        }
    }
}
