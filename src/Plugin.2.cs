/*
 * Hooks Player.Update to run the mod's per-frame logic for the local player in a fixed order. Also
 * hooks Humanoid.BlockAttack to empty the blocking item's block effect list during a parry-timed
 * block, so the game's default effect does not play, then restores the list in the postfix.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PPR
{
    [HarmonyPatch(typeof(Player), "Update")]
    public static class PPRTickPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Player __instance)
        {
            // Only the local player is ticked; other Player instances are ignored.
            if (__instance != Player.m_localPlayer) return;
            PPRExceptionGuard.Run("Counter.PlayerTick", () => TickLogic(__instance));
        }

        private static void TickLogic(Player __instance)
        {
            // The counter window counts down before the speed boost, diagnostics, shield push, HUD
            // and deflect updates run.
            PPRState.Tick(__instance, Time.deltaTime);
            PPRState.TickCounterSpeed(__instance, __instance.InAttack());
            PPRGuardSprintPatch.TickAnimatorDiagnostics(__instance);
            PPRShieldPushPatch.Tick(__instance);
            PPRShieldPushCooldownHud.Update(__instance);
            PPRWeaponDeflectPatch.Tick(__instance);
        }
    }

    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    public static class PPRVFXSuppressPatch
    {
        /// <summary>
        /// Static fields carry the emptied list and its original array from the prefix to the
        /// postfix.
        /// </summary>
        static EffectList _targetList;
        static EffectList.EffectData[] _savedEffects;

        [HarmonyPrefix]
        public static void Prefix(Humanoid __instance, float ___m_blockTimer)
        {
            // Cleared on every call so a stale array can't be restored onto the wrong list.
            _targetList = null;
            _savedEffects = null;
            if (!PPRConfig.Enable.Value || !PPRConfig.VFXEnabled.Value || !PPRConfig.VFXColorEnabled.Value) return;
            Player localPlayer = __instance as Player;
            if (localPlayer == null || localPlayer != Player.m_localPlayer) return;
            PPRExceptionGuard.Run("VFXSuppress.BlockAttack", () => PrefixLogic(__instance, ___m_blockTimer));
        }

        private static void PrefixLogic(Humanoid __instance, float blockTimer)
        {
            ItemDrop.ItemData blocker = PPRAccess.GetCurrentBlocker(__instance);
            // Only items with a timed block bonus above 1 qualify; other blocks keep their normal
            // effects.
            if (blocker == null || blocker.m_shared.m_timedBlockBonus <= 1f) return;

            // Example with ParryWindow 0.25: a timer of 0.1 suppresses the effect, while a timer
            // of -1 or 0.3 does not.
            bool inWindow = blockTimer >= 0f && blockTimer < PPRConfig.ParryWindow.Value;
            if (!inWindow) return;

            _targetList = blocker.m_shared.m_blockEffect;
            _savedEffects = _targetList.m_effectPrefabs;
            // The array is replaced rather than edited, so the saved reference stays intact for
            // the restore.
            _targetList.m_effectPrefabs = new EffectList.EffectData[0];
        }

        [HarmonyPostfix]
        public static void Postfix()
        {
            // Restores the original array and clears both fields so a later block starts clean.
            if (_targetList != null && _savedEffects != null)
            {
                _targetList.m_effectPrefabs = _savedEffects;
                _targetList = null;
                _savedEffects = null;
            }
        }
    }
}
