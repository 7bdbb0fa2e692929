/*
 * Runs after Humanoid.BlockAttack and, for successful blocks by the local player, grades the block
 * by the private block timer as a perfect parry, a normal block or a plain guard. A perfect block
 * with an eligible weapon opens the counter window through PPRState and can reflect a ranged hit;
 * a normal block reflects only when NormalParryReflect is on. Hits taken over by the back guard
 * are skipped through PPRBackGuardState's handled flag, which is consumed before the local-player
 * check.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PPR
{
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
    public static class PPRBlockPatch
    {
        private const float VanillaPerfectBlockInterval = 0.25f;

        [HarmonyPostfix]
        // Add a ability to reflect projectile with hitData when the perfect blocking is succeeded to a Humanoid.
        public static void Postfix(Humanoid __instance, HitData hit, Character attacker, bool __result, float ___m_blockTimer)
        {
            if (!__result) return;
            // 백 가드가 소유한 confirmed 히트만 제외합니다. 정면 히트는 일반 가드/정상 퍼펙트로 판정하되,
            // 직전 정면 가드의 블락 시점이 남은 상태를 이번 백 히트가 상속받지 않도록 먼저 소비합니다.
            if (PPRBackGuardState.ConsumeHandledByBackGuard()) return;

            Player player = __instance as Player;
            if (player == null || player != Player.m_localPlayer) return;
            // 퍼펙트/일반/가드 판정 본문을 하나의 스코프로 묶어 런타임 예외가 전파되지 않도록 합니다
            PPRExceptionGuard.Run("PerfectParry.BlockAttack", () => BlockAttackLogic(__instance, hit, attacker, player, ___m_blockTimer));
        }

        // Postfix의 판정 본문. Run() 내부에서만 호출됩니다.
        private static void BlockAttackLogic(Humanoid __instance, HitData hit, Character attacker, Player player, float blockTimer)
        {
            // A negative timer fails both the perfect and the normal grade, which leaves a plain
            // guard.
            bool isValidBlock = blockTimer >= 0f;
            ItemDrop.ItemData usedBlocker = PPRAccess.GetCurrentBlocker(__instance);
            bool blockerAvailable = usedBlocker != null && usedBlocker.m_shared.m_timedBlockBonus > 1f;//퍼펙트 블로킹 가능성 확인용 변수
            // Example: with ParryWindow 0.15, a timer of 0.10 is perfect, 0.20 is normal because
            // it is under 0.25, and 0.30 is a plain guard. A blocker with no timed block bonus
            // above 1 never grades as perfect.
            bool isPerfectBlock = PPRConfig.Enable.Value
                && isValidBlock
                && blockTimer < PPRConfig.ParryWindow.Value
                && blockerAvailable
                && __instance.HaveStamina()
                && !__instance.IsStaggering();


            // 바닐라 값 0.25f 측정용 변수
            bool isVanillaPerfect = blockTimer < VanillaPerfectBlockInterval;

            string judge = isPerfectBlock ? "퍼펙트"
                         : isValidBlock && isVanillaPerfect  ? "일반"
                         : "가드";
            Plugin.Log.LogInfo($"[PPR-DIAG] raw blockTimer={blockTimer:F3}s, perfectThreshold={PPRConfig.ParryWindow.Value:F2}s, normalThreshold={VanillaPerfectBlockInterval:F2}s, 판정={judge} (hasPerfectBlockCapability={blockerAvailable}, ranged={hit.m_ranged})");

            if (isPerfectBlock) {
                // === 퍼펙트 패링 ===

                ItemDrop.ItemData currentWeapon = __instance.GetCurrentWeapon(); // Humanoid 바닐라 기본 메서드

                bool isParry = false;
                string ineligibleDetail = "무기 없음";
                if (currentWeapon != null)
                {
                    ItemDrop.ItemData.ItemType weaponType = currentWeapon.m_shared.m_itemType;
                    // The counter window opens only for one- or two-handed weapons that have a
                    // secondary attack. Otherwise the reason is logged, and only reflection can
                    // still happen.
                    bool eligibleWeaponType = weaponType == ItemDrop.ItemData.ItemType.OneHandedWeapon
                                           || weaponType == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                                           || weaponType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
                    bool hasSecondaryAttack = currentWeapon.HaveSecondaryAttack();

                    if (eligibleWeaponType && hasSecondaryAttack)
                    {
                        isParry = true;
                        PPRState.ActivateParry(player);
                        PPRState.SpawnParryVFX(player);
                    }
                    else
                    {
                        ineligibleDetail = $"itemType={weaponType}(eligible={eligibleWeaponType}), hasSecondaryAttack={hasSecondaryAttack}";
                    }
                }

                Plugin.Log.LogInfo($"[PPR] 퍼펙트 패링 (blockTimer={blockTimer:F3}s, 카운터윈도우={(isParry ? "활성(데미지감소 가능)" : "비활성(" + ineligibleDetail + ")")})");

                // 투사체 반사
                if (hit.m_ranged && PPRConfig.ProjectileReflect.Value)
                {
                    // Reflection on a perfect block doesn't depend on the weapon check above.
                    PPRProjectileReflectPatch.TryReflect(__instance, hit, attacker, isPerfect: true);
                }
            }
            // isPerfectBlock : false
            else if (isValidBlock && hit.m_ranged)// 일반 블록 (원거리 히트만)
            {
                // Outside the perfect grade, ranged hits blocked within the vanilla 0.25 s
                // interval can still be reflected, marked as non-perfect.
                if (blockTimer < VanillaPerfectBlockInterval && PPRConfig.NormalParryReflect.Value)
                {
                    Plugin.Log.LogInfo($"[PPR] 패링 성공(반사) (blockTimer={blockTimer:F3}s)");
                    PPRProjectileReflectPatch.TryReflect(__instance, hit, attacker, isPerfect: false);
                }
                else
                {
                    Plugin.Log.LogInfo($"[PPR] 가드만(반사 없음) (blockTimer={blockTimer:F3}s)");
                }
            }
        }
    }
}
