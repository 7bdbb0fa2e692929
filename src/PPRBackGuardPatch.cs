/*
 * Lets the local player block hits from behind with a shield stowed on their back, and shows that
 * stowed shield on every client. Before a damage RPC is processed, the prefix checks the hit and
 * arms PPRBackGuardState for the player. While armed, IsBlocking reports true so the game routes
 * the hit into BlockAttack, where a first-priority prefix consumes the armed state and runs its
 * own copy of the block math instead of the vanilla body. The finalizer clears the armed state
 * even when the RPC throws. For visuals, the owning client writes the back shield's prefab hash
 * and variant into the ZDO after each UpdateVisuals, and every client rebuilds a tracked
 * attachment from those values.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;

namespace PPR
{
    [HarmonyPatch]
    public static class PPRBackGuardPatch
    {
        // 등 방패 외형 동기화용 ZDO 키 해시 (방패 프리팹, 변형)
        private static readonly int ZdoHashShield = "PPR_BackShieldHash".GetStableHashCode();
        private static readonly int ZdoHashVariant = "PPR_BackShieldVariant".GetStableHashCode();

        // === 등 방패 오프셋 설정 바인딩 ===
        // 오프셋/회전 설정이 바뀌면 기존 인스턴스를 다시 적용하도록 예약합니다.
        public static void HookConfig()
        {
            // One shared handler serves all six settings. It only marks visuals stale, and each
            // player's rebuild happens on that player's next UpdateVisuals pass. Each call to
            // HookConfig adds another subscription.
            EventHandler onChanged = (s, e) => InvalidateAllVisuals();

            PPRConfig.BackGuardOffsetX.SettingChanged += onChanged;
            PPRConfig.BackGuardOffsetY.SettingChanged += onChanged;
            PPRConfig.BackGuardOffsetZ.SettingChanged += onChanged;
            PPRConfig.BackGuardRotationX.SettingChanged += onChanged;
            PPRConfig.BackGuardRotationY.SettingChanged += onChanged;
            PPRConfig.BackGuardRotationZ.SettingChanged += onChanged;
        }
        /// <summary>
        /// Every live PPRBackShieldVisual, added in Awake and removed in OnDestroy, so a setting
        /// change can reach all of them without searching the scene.
        /// </summary>
        private static readonly HashSet<PPRBackShieldVisual> _activeVisuals = new HashSet<PPRBackShieldVisual>();

        private static void InvalidateAllVisuals()
        {
            foreach (var visual in _activeVisuals)
            {
                // Moving CurrentHash away from the stored value makes the next ReconcileVisual see
                // a mismatch, destroy the old instance and reattach it with the new offsets.
                if (visual != null) visual.CurrentHash = int.MinValue;
            }
            PPRDebugLog.Log("등 방패 오프셋 설정 변경 — 기존 인스턴스 재적용 예약됨");
        }
        /// <summary>
        /// Per-player record of the shield hash and variant currently attached and of the attached
        /// object, kept on the VisEquipment's GameObject.
        /// </summary>
        private class PPRBackShieldVisual : MonoBehaviour
        {
            public int CurrentHash;
            public int CurrentVariant;
            public GameObject Instance;

            void Awake()
            {
                _activeVisuals.Add(this);
            }
            void OnDestroy()
            {
                _activeVisuals.Remove(this);
                // The attached shield belongs to this component, so it is destroyed along with it
                // rather than left behind on the character.
                if (Instance != null) Destroy(Instance);
            }
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        [HarmonyPrefix]
        public static void RPC_Damage_Prefix(Character __instance, HitData hit)
        {
            // Clearing first drops any armed state left from an earlier hit, so a hit that fails
            // the checks below can't be blocked by a stale arm.
            PPRBackGuardState.Clear();

            if (!PPRConfig.BackGuardEnabled.Value) return;

            Player player = __instance as Player;
            // Only the local player's own hits are evaluated; damage to other characters passes
            // through unchanged.
            if (player == null || player != Player.m_localPlayer) return;
            if (hit == null) return;
            PPRExceptionGuard.Run("BackGuard.RPC_Damage", () => ArmBackGuardIfEligible(__instance, player, hit));
        }

        // RPC_Damage_Prefix의 사전 판정 단계. Run() 내부에서만 호출됩니다.
        private static void ArmBackGuardIfEligible(Character __instance, Player player, HitData hit)
        {
            // hit.m_blockable이 false이면 방패로 막을 수 없는 공격
            if (!hit.m_blockable)
            {
                PPRDebugLog.Log("후방 가드 미무장 — hit.m_blockable=false");
                return;
            }

            // Hits the game will ignore because of dodge invincibility are skipped, so they don't
            // spend stamina or durability on the back guard.
            if (hit.m_dodgeable && __instance.IsDodgeInvincible())
            { 
                PPRDebugLog.Log("후방 가드 미무장 — 구르기 무적 중(이 히트는 곧 무시됨)");
                return;
            }
            if (__instance.IsStaggering())
            {
                PPRDebugLog.Log("후방 가드 미무장 — 스태거 중");
                return;
            }
            
            if (!PPRShieldRole.IsOnBack(player, out ItemDrop.ItemData backShield)) {
                PPRDebugLog.Log("후방 가드 미무장 — 등 대기 상태 아님");
                return;
            }
            if (backShield.m_durability <= 0f) {
                PPRDebugLog.Log("후방 가드 미무장 — 추적 방패 내구도 0");
                return;
            }

            // character.forward, hit.m_dir 벡터의 길이가 0 근처면 스킵하고 메시지 출력 
            Vector3 charFwd = __instance.transform.forward;
            // Both vectors are flattened to the horizontal plane, so slopes and attacks from above
            // or below compare only by heading.
            charFwd.y = 0f;
            if (charFwd.sqrMagnitude < 0.0001f)
            {
                PPRDebugLog.Log("후방 가드 미무장 — forward 벡터가 0");
                return;
            }
            charFwd.Normalize();

            Vector3 hitDir = hit.m_dir;
            hitDir.y = 0f;
            if (hitDir.sqrMagnitude < 0.0001f)
                {
                PPRDebugLog.Log("후방 가드 미무장 — hit.m_dir 벡터가 0");
                return;
            }
            hitDir.Normalize();

            // hit.m_dir points the way the attack travels, so a hit from behind travels along the
            // player's facing and gives a dot near 1. Example: BackGuardHalfAngle 60 gives a
            // threshold of cos 60° = 0.5. A hit exactly from behind (dot 1) arms, and one from the
            // side (dot 0) does not.
            float dot = Vector3.Dot(hitDir, charFwd);
            float threshold = Mathf.Cos(PPRConfig.BackGuardHalfAngle.Value * Mathf.Deg2Rad);
            if (dot < threshold) 
            {
                PPRDebugLog.Log($"후방 가드 미무장 — 후방 원뿔 밖(dot={dot:F2}, 기준={threshold:F2})");
                return;
            }
            // IsBlocking_Postfix and BlockAttack_Prefix read the armed state later in this same
            // RPC.
            PPRBackGuardState.Arm(__instance, backShield);
            PPRDebugLog.Log($"후방 가드 무장 — dot={dot:F2} >= 기준={threshold:F2}, 방패={backShield.m_dropPrefab?.name}");
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        [HarmonyFinalizer]
        public static Exception RPC_Damage_Finalizer(Exception __exception)
        {
            // A finalizer runs even when RPC_Damage throws, so the armed state never outlives the
            // hit. Returning __exception unchanged lets Harmony rethrow it.
            PPRBackGuardState.Clear();
            return __exception;
        }
        
        [HarmonyPatch(typeof(Humanoid), "IsBlocking")]
        [HarmonyPostfix]
        // Make a character with an armed back guard count as blocking.
        public static void IsBlocking_Postfix(Humanoid __instance, ref bool __result)
        {
            // This only turns false into true while armed for this character; a real raised-shield
            // block is left as it is.
            if (!__result && PPRBackGuardState.IsArmedFor(__instance)) __result = true;
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        // Make the player who is the target of damage take damage by reducing it when the player is blocked and the attack is received from behind.
        public static bool BlockAttack_Prefix(Humanoid __instance, HitData hit, Character attacker, ref bool __result)
        {
            // Characters that aren't armed fall through to the vanilla BlockAttack and to any
            // other prefixes.
            if (!PPRBackGuardState.IsArmedFor(__instance)) return true;

            // The shield is captured before Clear, because Clear nulls it.
            ItemDrop.ItemData shield = PPRBackGuardState.ArmedShield;

            // 소비는 가장 먼저. 이후 실패 시에도 armed 상태가 남아 후방 피격을 잘못된 패링/블락으로 오표시하지 않도록 합니다.
            PPRBackGuardState.Clear();

            // This flag survives Clear and is consumed by PPRBlockPatch.Postfix, which still runs
            // after the skipped original and must not grade this hit as a parry.
            PPRBackGuardState.MarkHandledByBackGuard();
            PPRExceptionGuard.Run("BackGuard.BlockAttack", () => ApplyBackGuardBlock(__instance, shield, hit, attacker));
            // Reporting true tells the caller the hit was blocked, even if ApplyBackGuardBlock
            // stopped partway.
            __result = true;
            return false; // 원본 완전 차단 (Takeover)
        }

        // BlockAttack_Prefix의 실제 차단/방어력 감소 적용 단계. Run() 내부에서만 호출됩니다.
        private static void ApplyBackGuardBlock(Humanoid humanoid, ItemDrop.ItemData shield, HitData hit, Character attacker)
        {
            Character target = humanoid;

            // === 이하 바닐라 BlockAttack 본체 로직 복제 ===
            float skillFactor = target.GetSkillFactor(Skills.SkillType.Blocking);
            // Block power comes from the back shield itself, scaled by the Blocking skill; the
            // items in the player's hands play no part.
            float blockPower = shield.GetBlockPower(skillFactor);

            // Armor is applied to a clone so the before and after blockable totals can be compared
            // without changing hit yet.
            HitData.DamageTypes damageBeforeShield = hit.m_damage.Clone();
            damageBeforeShield.ApplyArmor(blockPower);

            float blockableBefore = hit.GetTotalBlockableDamage();
            float blockableAfter = damageBeforeShield.GetTotalBlockableDamage();
            float actualNegated = blockableBefore - blockableAfter;

            // Share of the shield's block power actually used, clamped to 0..1. Example:
            // blockPower 40 and actualNegated 30 give 0.75, so the stamina cost is 75% of
            // m_blockStaminaDrain before the equipment modifier adds its fraction on top. A block
            // power of zero gives 0 instead of dividing by zero.
            float negatedRatio = Mathf.Clamp01(blockPower <= 0f ? 0f : actualNegated / blockPower);

            float staminaUse = humanoid.m_blockStaminaDrain * negatedRatio;
            staminaUse += staminaUse * target.GetEquipmentBlockStaminaModifier();

            SEMan blockerSeman = PPRAccess.GetSeman(target);
            // Status effects may rewrite staminaUse through the ref argument before it is spent.
            blockerSeman?.ModifyBlockStaminaUsage(staminaUse, ref staminaUse, true);
            target.UseStamina(staminaUse);

            float staggerDmg = damageBeforeShield.GetTotalStaggerDamage();
            bool addedStagger = PPRAccess.AddStaggerDamage(target, staggerDmg, hit.m_dir, hit);

            // The block reduces damage only if stamina remains after paying and the leftover
            // stagger damage didn't stagger the player. Otherwise hit keeps its full damage, but
            // durability and skill are still applied below.
            bool negate = target.HaveStamina(0f) && !addedStagger;
            float origDamageValue = hit.GetTotalDamage();

            if (negate) {
                // A negated hit also loses its status effect and has its push force scaled by the
                // same ratio.
                hit.m_statusEffectHash = 0;
                hit.BlockDamage(actualNegated);
                hit.m_pushForce *= negatedRatio;
                DamageText.instance.ShowText(DamageText.TextType.Blocked, hit.m_point + Vector3.up * 0.5f, actualNegated, false);
            }

            float durabilityBefore = shield.m_durability;

            // 방패 내구도 깎기
            if (shield.m_shared.m_useDurability)
            {
                // Loss scales with incoming blockable damage against block power. Example: drain
                // 1, blockableBefore 80 and blockPower 40 give a loss of 2.
                float durabilityLoss =
                    shield.m_shared.m_useDurabilityDrain * (blockPower <= 0f ? 0f : blockableBefore / blockPower);
                shield.m_durability -= durabilityLoss;
            }

            target.RaiseSkill(Skills.SkillType.Blocking, 1f);
            shield.m_shared.m_blockEffect.Create(hit.m_point, Quaternion.identity, null, 1f);

            if (negate) {
                PPRGuardDurabilityState.MarkGuardSucceeded();

                // When protection applies, all durability taken above is given back, but only on a
                // successful block.
                if (PPRGuardDurabilityPatch.ShouldProtectBlocker(shield) && shield.m_durability < durabilityBefore)
                {
                    shield.m_durability = durabilityBefore;
                    PPRDebugLog.Log("PPR-GUARD", "블로커 내구도 복원(후방) — " + shield.m_shared.m_name + "(Shield)");
                }
            }

            float afterDamageValue = hit.GetTotalDamage();

            PPRDebugLog.Log($"후방 가드 발동 — blockPower={blockPower:F1}, dmg {origDamageValue:F1}->{afterDamageValue:F1}, stamina={staminaUse:F1}, negated={negate}");
        }

        // === 시각적 표현: VisEquipment.UpdateVisuals 후행 동기화 ===
        [HarmonyPatch(typeof(VisEquipment), "UpdateVisuals")]
        [HarmonyPostfix]
        public static void UpdateVisuals_Postfix(VisEquipment __instance)
        {
            // Only player VisEquipment gets a back shield; the component check below also requires
            // an actual Player.
            if (!__instance.m_isPlayer) return;

            Player player = __instance.GetComponent<Player>();
            if (player == null) return;
            // 화면 갱신 한 사이클 안의 모든 ZDO 읽기·쓰기·3D 모델 생성을 하나의 감시 범위로 묶습니다.
            PPRExceptionGuard.Run("BackGuard.UpdateVisuals", () => UpdateVisualsLogic(__instance, player));
        }

        // UpdateVisuals_Postfix의 실제 등 방패 외형 갱신 본문. Run() 내부에서만 호출됩니다.
        private static void UpdateVisualsLogic(VisEquipment __instance, Player player)
        { 
            // ZNetView/ZDO 장애 시 PPRAccess의 null 반환을 상태 초기화(null)로 오해하지 않도록 방어합니다.
            ZNetView netView = PPRAccess.GetNetView(__instance);
            ZDO zdo = netView != null ? netView.GetZDO() : null;
            // Without a ZDO there is nothing to read, so the current visual is left as it is
            // rather than removed.
            if (zdo == null) return;

            if (!PPRConfig.BackGuardEnabled.Value)
            {
                // 소유권 있는 클라이언트만 기존 ZDO 값을 초기화합니다. (타인 클라이언트/멀티 동기화 오염 방지)
                if (netView.IsOwner()
                    && zdo.GetInt(ZdoHashShield, 0) != 0)
                    zdo.Set(ZdoHashShield, 0);

                // With the feature off, every client tears down its attached instance;
                // ReconcileVisual adds no component where none exists.
                ReconcileVisual(__instance, 0, 0);
                return;
            }

            int hash, variant;
            // Only the owner derives the shield from its own inventory and publishes it. Every
            // client, the owner included, then draws from the ZDO values.
            if (netView.IsOwner())
            {
                // 소유권 없는 클라이언트는 등 방패 인벤토리/손에 든 아이템을 신뢰하지 않고, 기존 ZDO 기록만 읽기 전용으로 표시합니다.
                bool isBackShield = PPRShieldRole.IsOnBack(player, out ItemDrop.ItemData backShield);
                ItemDrop.ItemData hiddenLeft = PPRAccess.GetHiddenLeftItem(player);
                // A back shield that is also the hidden left-hand item is treated as not on the
                // back, which publishes 0.
                if (isBackShield && hiddenLeft == backShield)
                {
                    isBackShield = false;
                }

                // 방패 프리팹 이름을 안정 해시로 변환해 ZDO에 기록합니다.
                hash = (isBackShield && backShield.m_dropPrefab != null) 
                    ? backShield.m_dropPrefab.name.GetStableHashCode()
                    : 0;
                variant = isBackShield ? backShield.m_variant : 0;

                // Each key is written only when its value differs, so an unchanged shield causes
                // no ZDO writes.
                if (zdo.GetInt(ZdoHashShield, 0) != hash) zdo.Set(ZdoHashShield, hash);
                if (zdo.GetInt(ZdoHashVariant, 0) != variant) zdo.Set(ZdoHashVariant, variant);
            }

            hash = zdo.GetInt(ZdoHashShield, 0);
            variant = zdo.GetInt(ZdoHashVariant, 0);
            ReconcileVisual(__instance, hash, variant);
        }

        private static void ReconcileVisual(VisEquipment visEq, int hash, int variant)
        {
            PPRBackShieldVisual visual = visEq.GetComponent<PPRBackShieldVisual>();
            if (visual == null)
            {
                // With no component and nothing to show, there is nothing to do, so players who
                // never had a back shield get no component.
                if (hash == 0) return;
                visual = visEq.gameObject.AddComponent<PPRBackShieldVisual>();
            }

            // If hash and variant are unchanged, the existing instance is kept;
            // InvalidateAllVisuals breaks this match to force a rebuild.
            if (visual.CurrentHash == hash && visual.CurrentVariant == variant) return;

            visual.CurrentHash = hash;
            visual.CurrentVariant = variant;

            // 기존 인스턴스 파괴
            if (visual.Instance != null)
            {
                UnityEngine.Object.Destroy(visual.Instance);
                visual.Instance = null;
                PPRDebugLog.Log("등 방패 인스턴스 제거");
            }

            // Hash 0 means the shield was removed, and a missing m_backShield attach point leaves
            // nothing to attach to.
            if (hash == 0 || visEq.m_backShield == null) return;

            // AttachItem으로 등 방패 인스턴스 생성
            GameObject instance = PPRAccess.AttachItem(visEq, hash, variant, visEq.m_backShield, false, true, 0);
            if (instance == null)
            {
                PPRDebugLog.Warn($"등 방패 인스턴스 생성 실패 — AttachItem이 null 반환(hash={hash}, variant={variant}, m_backShield={visEq.m_backShield != null})");
                return;
            }

            // 설정된 오프셋/회전(사용자 지정값) 적용
            instance.transform.localPosition += new Vector3(PPRConfig.BackGuardOffsetX.Value, PPRConfig.BackGuardOffsetY.Value, PPRConfig.BackGuardOffsetZ.Value);
            instance.transform.localRotation *= Quaternion.Euler(PPRConfig.BackGuardRotationX.Value, PPRConfig.BackGuardRotationY.Value, PPRConfig.BackGuardRotationZ.Value);

            visual.Instance = instance;
            PPRDebugLog.Log($"등 방패 인스턴스 생성 완료 (hash={hash}, variant={variant})");
        }
    }
}
