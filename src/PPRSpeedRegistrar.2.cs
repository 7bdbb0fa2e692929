/*
 * On the first Game.Awake, registers one callback with AnimationSpeedManager that scales the
 * player's animation speed. While counter speed is active and an attack is running, the speed is
 * multiplied by CounterSpeedMultiplier. It is also multiplied by the leg-sync multiplier when
 * PPRGuardSprintPatch supplies one. Non-players, a disabled mod and any exception all return the
 * incoming speed unchanged.
 */
using HarmonyLib;

namespace PPR
{
    [HarmonyPatch(typeof(Game), "Awake")]
    public static class PPRSpeedRegistrar
    {
        /// <summary>
        /// The flag is set before registering, so even a registration that throws is not tried
        /// again.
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
                // Errors are caught inside the callback so that a fault only logs and leaves the
                // animation at its incoming speed.
                try
                {
                    if (!PPRConfig.Enable.Value) return speed;
                    Player p = character as Player;
                    if (p == null) return speed;
                    double result = speed;
                    if (PPRState.IsCounterSpeedActive(p) && p.InAttack())
                        result *= PPRConfig.CounterSpeedMultiplier.Value;
                    if (PPRGuardSprintPatch.TryGetLegSyncMultiplier(p, out float legSpeed))
                        result *= legSpeed;
                    return result;
                }
                catch (System.Exception e)
                {
                    Plugin.Log.LogError("[PPR] SpeedCallback 오류: " + e.Message);
                    return speed;
                }
            }, 400);

            Plugin.Log.LogInfo("[PPR] AnimationSpeedManager 콜백 등록 완료.");
        }
    }
}
