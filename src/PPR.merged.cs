/*
 * Adds a weapon-deflect mechanic and the local-only effect spawning it uses. PPRWeaponDeflectPatch
 * marks the game's melee and area attack routines with a scope flag and records each hit the local
 * player lands inside that scope. In the damage RPC prefix, it cancels an incoming blockable melee
 * hit from a target the player struck within the configured window just before. On a deflect it
 * staggers the attacker, plays effects, starts a short immunity and opens a counter window. Tick
 * prunes PPRWeaponDeflectState and settles a deferred counter opening. PPRVFXHelper clones prefabs
 * or runs an EffectList with templates inactive, strips network and Aoe components, and can defer
 * by one frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PPR
{
    /// <summary>
    /// Static state here is shared by both spawn paths: one call counter numbers spawns for the
    /// diagnostic logs, and two flags make the EffectList diagnostics fire only once for the
    /// lifetime of the class.
    /// </summary>
    public static class PPRVFXHelper
    {
        /// <summary>
        /// With pre-increment numbering starting at 1, calls 1, 2 and 3 of SpawnLocalVFXImmediate
        /// log a stack trace; call 4 onward does not.
        /// </summary>
        const int StackTraceLogLimit = 3;
        /// <summary>
        /// Incremented by both SpawnLocalVFXImmediate and SpawnEffectListImmediateAndStrip, so call
        /// numbers seen in logs form one sequence across both paths.
        /// </summary>
        static int _spawnCallCount;
        /// <summary>
        /// Set on the first EffectList spawn so the ZNetScene instance-count comparison is logged
        /// only once.
        /// </summary>
        static bool _registrationCheckLogged;
        /// <summary>
        /// Set on the first EffectList spawn so the per-prefab ZNetView check runs only once.
        /// </summary>
        static bool _persistentCheckLogged;

        // host(MonoBehaviour)에서 코루틴을 시작 — 한 프레임(null) 기다린 뒤 로컬 VFX를 스폰해
        // onSpawned로 넘긴다. host가 null이면 즉시 스폰(폴백).
        public static UnityEngine.Coroutine SpawnLocalVFXDeferred(
            UnityEngine.MonoBehaviour host, string prefabName,
            UnityEngine.Vector3 position, UnityEngine.Quaternion rotation,
            Action<GameObject> onSpawned)
        {
            // Without a host there is no coroutine to run, so the spawn happens synchronously and
            // the returned handle is null; callers that store the handle must accept null.
            if (host == null)
            {
                onSpawned?.Invoke(SpawnLocalVFXImmediate(prefabName, position, rotation));
                return null;
            }
            // The returned handle lets a caller stop the coroutine before the frame passes, in
            // which case nothing is spawned and onSpawned is never invoked.
            return host.StartCoroutine(SpawnLocalVFXRoutine(prefabName, position, rotation, onSpawned));
        }

        // 한 프레임(null) 기다린 뒤 스폰한다.
        static System.Collections.IEnumerator SpawnLocalVFXRoutine(
            string prefabName, UnityEngine.Vector3 position, UnityEngine.Quaternion rotation, Action<GameObject> onSpawned)
        {
            // Yielding null resumes on the next frame, so the instantiate and stripping run
            // outside whatever call started the spawn.
            yield return null;
            onSpawned?.Invoke(SpawnLocalVFXImmediate(prefabName, position, rotation));
        }

        // 지연 없이 프리팹을 비활성 상태로 복제하고 네트워크/Aoe 컴포넌트를 제거한다.
        static GameObject SpawnLocalVFXImmediate(string prefabName, UnityEngine.Vector3 position, UnityEngine.Quaternion rotation)
        {
            // A blank name or a missing ZNetScene returns null, so onSpawned receives null in
            // those cases as well as when the prefab is missing.
            if (string.IsNullOrEmpty(prefabName) || ZNetScene.instance == null) return null;
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null)
            {
                Plugin.Log.LogWarning("[PPR] VFX 프리팹 없음: " + prefabName);
                return null;
            }
            int call = ++_spawnCallCount;
            if (call <= StackTraceLogLimit)
            {
                // 처음 몇 번만 호출 스택을 남긴다.
                Plugin.Log.LogInfo($"[VFX-DIAG] SpawnLocalVFX 실행#{call} 호출 스택:\n{new System.Diagnostics.StackTrace(0, true)}");
            }
            // The prefab is deactivated only around Instantiate so the clone starts inactive and
            // its components do not wake before they are stripped. The prefab's original active
            // state is restored right after.
            bool wasActive = prefab.activeSelf;
            prefab.SetActive(false);
            GameObject clone = UnityEngine.Object.Instantiate(prefab, position, rotation);
            prefab.SetActive(wasActive);

            // 로컬 시각 VFX — 서버 오브젝트 등록(네트워크)·Aoe는 불필요.
            DestroyImmediateAndVerify<ZNetView>(clone, "ZNetView", call);
            DestroyImmediateAndVerify<ZSyncTransform>(clone, "ZSyncTransform", call);
            DestroyImmediateAndVerify<ZSyncAnimation>(clone, "ZSyncAnimation", call);
            DestroyImmediateAndVerify<Aoe>(clone, "Aoe", call);
            // The clone is returned still inactive; SpawnParryVFX parents, colours and only then
            // activates it.
            return clone;
        }

        // host에서 코루틴을 시작 — 한 프레임 기다린 뒤 EffectList를 생성·정리해 onSpawned로 넘긴다. host가 null이면 즉시 생성.
        public static UnityEngine.Coroutine SpawnEffectListDeferred(
            UnityEngine.MonoBehaviour host, EffectList effect,
            UnityEngine.Vector3 position, UnityEngine.Quaternion rotation, Transform parent, float scale, int variant,
            Action<GameObject[]> onSpawned)
        {
            // Same null-host fallback as SpawnLocalVFXDeferred: the effect list is created
            // synchronously and a null handle is returned.
            if (host == null)
            {
                onSpawned?.Invoke(SpawnEffectListImmediateAndStrip(effect, position, rotation, parent, scale, variant));
                return null;
            }
            return host.StartCoroutine(SpawnEffectListDeferredRoutine(effect, position, rotation, parent, scale, variant, onSpawned));
        }

        /// <summary>
        /// Waits one frame, then creates; if the host stops this coroutine first, nothing is
        /// created and onSpawned is not called.
        /// </summary>
        static System.Collections.IEnumerator SpawnEffectListDeferredRoutine(
            EffectList effect, UnityEngine.Vector3 position, UnityEngine.Quaternion rotation, Transform parent, float scale, int variant,
            Action<GameObject[]> onSpawned)
        {
            yield return null;
            onSpawned?.Invoke(SpawnEffectListImmediateAndStrip(effect, position, rotation, parent, scale, variant));
        }

        // EffectList.Create를 템플릿 프리팹이 비활성인 상태로 실행한 뒤, 생성된 오브젝트에서 네트워크/Aoe 컴포넌트를 제거한다.
        // 첫 호출 때 ZNetScene 인스턴스 수 변화를 기록한다.
        static GameObject[] SpawnEffectListImmediateAndStrip(
            EffectList effect, UnityEngine.Vector3 position, UnityEngine.Quaternion rotation, Transform parent, float scale, int variant)
        {
            // A null effect or prefab list yields an empty array rather than null, so callers can
            // iterate the result without checking.
            if (effect == null || effect.m_effectPrefabs == null) return Array.Empty<GameObject>();

            if (!_persistentCheckLogged)
            {
                _persistentCheckLogged = true;
                LogEffectPrefabPersistence(effect);
            }

            // Create() 동안 템플릿 프리팹을 비활성화해 두었다가 원래 상태로 되돌린다.
            var savedActive = new List<bool>();
            // templates and savedActive are parallel lists, so index i of savedActive holds the
            // activeSelf of templates[i] for the restore loop. Duplicate prefab entries are
            // skipped so each template is toggled and restored once.
            var templates = new List<GameObject>();
            foreach (var ed in effect.m_effectPrefabs)
            {
                var prefab = ed?.m_prefab;
                if (prefab == null || templates.Contains(prefab)) continue;
                templates.Add(prefab);
                savedActive.Add(prefab.activeSelf);
            }

            // Returns -1 when the count can't be read, which the log below treats as unreadable.
            int zNetCountBefore = GetZNetInstanceCount();

            GameObject[] created;
            // The finally block restores every template's saved state even if Create throws, so
            // the shared prefabs can't stay disabled.
            try
            {
                for (int i = 0; i < templates.Count; i++) templates[i].SetActive(false);
                // A null result from Create is normalised to an empty array.
                created = effect.Create(position, rotation, parent, scale, variant) ?? Array.Empty<GameObject>();
            }
            finally
            {
                for (int i = 0; i < templates.Count; i++) templates[i].SetActive(savedActive[i]);
            }

            int zNetCountAfter = GetZNetInstanceCount();
            // The call number is taken after Create, so DestroyImmediateAndVerify reports this
            // spawn under the same number for every created object.
            int call = ++_spawnCallCount;
            foreach (var obj in created)
            {
                if (obj == null) continue;
                DestroyImmediateAndVerify<ZNetView>(obj, "ZNetView", call);
                DestroyImmediateAndVerify<ZSyncTransform>(obj, "ZSyncTransform", call);
                DestroyImmediateAndVerify<ZSyncAnimation>(obj, "ZSyncAnimation", call);
                DestroyImmediateAndVerify<Aoe>(obj, "Aoe", call);
            }

            // Logged once. Equal counts with a readable (non-negative) before value mean Create
            // registered no new network instances. For example, 120->120 reads as no change, while
            // -1->-1 or 120->121 is flagged for checking.
            if (!_registrationCheckLogged)
            {
                _registrationCheckLogged = true;
                PPRDebugLog.Log("PPR-PUSH",
                    $"원반 네트워크 등록 확인 — ZNetScene.m_instances {zNetCountBefore}->{zNetCountAfter}건" +
                    (zNetCountBefore >= 0 && zNetCountBefore == zNetCountAfter ? "(변화 없음 — 정상)" : "(값을 못 읽었거나 늘어남 — 확인 필요)") +
                    $", 생성된 오브젝트 {created.Length}개");
            }
            return created;
        }

        static int GetZNetInstanceCount()
        {
            // Any failure, including a missing ZNetScene or instance collection, is reported as
            // -1.
            try { return PPRAccess.GetInstances(ZNetScene.instance)?.Count ?? -1; }
            catch { return -1; }
        }

        // 효과 프리팹마다 ZNetView 유무와 m_persistent 값을 기록한다.
        static void LogEffectPrefabPersistence(EffectList effect)
        {
            // Purely diagnostic: any exception is logged and swallowed so spawning continues.
            try
            {
                var sb = new System.Text.StringBuilder();
                // Deduplicates prefabs so a prefab listed in several entries is reported once.
                var seen = new List<GameObject>();
                foreach (var ed in effect.m_effectPrefabs)
                {
                    var prefab = ed?.m_prefab;
                    if (prefab == null || seen.Contains(prefab)) continue;
                    seen.Add(prefab);
                    var zv = prefab.GetComponent<ZNetView>();
                    if (zv == null)
                        sb.Append(prefab.name + "(ZNetView 없음); ");
                    else
                        sb.Append($"{prefab.name}(m_persistent={zv.m_persistent}); ");
                }
                PPRDebugLog.Log("PPR-PUSH", $"원반 프리팹 ZNetView 점검 — {sb}");
            }
            catch (Exception ex)
            {
                PPRDebugLog.Log("PPR-PUSH", "원반 프리팹 ZNetView 점검 실패(무시 가능) — " + ex.Message);
            }
        }

        // 컴포넌트를 DestroyImmediate로 제거하고, 남아 있으면 오류 로그와 PPRFreezeReporter에 기록한다.
        static void DestroyImmediateAndVerify<T>(GameObject obj, string label, int callIndex) where T : Component
        {
            // Searches the object and all its children, including inactive ones, because clones
            // from these paths are still inactive at this point.
            foreach (var comp in obj.GetComponentsInChildren<T>(true))
                UnityEngine.Object.DestroyImmediate(comp);
            // Components are re-queried after DestroyImmediate. Any that remain are logged as an
            // error and sent to PPRFreezeReporter with a stack trace, but the object is still
            // returned to the caller.
            var remaining = obj.GetComponentsInChildren<T>(true);
            if (remaining.Length > 0)
            {
                Plugin.Log.LogError($"[VFX-DIAG] SpawnLocalVFX 실행#{callIndex} — DestroyImmediate 거부 감지: {label} {remaining.Length}개가 제거 후에도 여전히 존재함 (물리/애니메이션 콜백 컨텍스트 의심)");
                PPRFreezeReporter.Append("DestroyImmediate 거부",
                    $"SpawnLocalVFX 실행#{callIndex} — 컴포넌트={label}, 잔존 개수={remaining.Length}\n" +
                    $"(이 시점에는 아직 무한 로딩이 발생하지 않았을 수 있으나, 유령 ZNetView가 남아 이후 RemoveObjects 예외로 이어질 수 있음)\n" +
                    $"호출 스택:\n{new System.Diagnostics.StackTrace(0, true)}");
            }
        }
    }

    // 로컬 플레이어의 근접/범위 공격이 명중한 직후 같은 대상의 공격을 쳐낸다.
    [HarmonyPatch]
    internal static class PPRWeaponDeflectPatch
    {
        /// <summary>
        /// Seconds a deferred counter opening waits for the player's own attack to end before Tick
        /// cancels it.
        /// </summary>
        const double PendingCounterTimeout = 2.0;
        /// <summary>
        /// If the local hit lands at most this many seconds after the same monster's recorded
        /// attack, it is logged as a late deflect attempt.
        /// </summary>
        const double LateFailureWindow = 0.3;
        /// <summary>
        /// Misses where the player's hit came first but outside the window are logged only when the
        /// gap is at most this many seconds.
        /// </summary>
        const double EarlyFailureLogCap = 0.6;
        /// <summary>
        /// Seconds after a deflect during which every further hit from the same attacker is
        /// cancelled.
        /// </summary>
        internal const double DeflectImmuneDuration = 0.3;
        /// <summary>
        /// Hits arriving up to this long after the immunity has ended are logged as falling outside
        /// it.
        /// </summary>
        const double ImmuneExpiredLogCap = 1.0;

        /// <summary>
        /// Uses network time when a ZNet exists, so all stamps stored in PPRWeaponDeflectState
        /// share one clock; otherwise it falls back to Unity's time.
        /// </summary>
        private static double Now() => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;

        // ── 범위 가드: 근거리/지역 공격만 ──
        [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
        [HarmonyPrefix]
        public static void MeleeScopeEnter(Humanoid ___m_character) => EnterLocalMeleeScope(___m_character);

        /// <summary>
        /// A finalizer runs even if DoMeleeAttack throws, so the scope flag can't stay set after
        /// the attack routine.
        /// </summary>
        [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
        [HarmonyFinalizer]
        public static void MeleeScopeExit() => _insideLocalMeleeScope = false;

        [HarmonyPatch(typeof(Attack), "DoAreaAttack")]
        [HarmonyPrefix]
        public static void AreaScopeEnter(Humanoid ___m_character) => EnterLocalMeleeScope(___m_character);

        [HarmonyPatch(typeof(Attack), "DoAreaAttack")]
        [HarmonyFinalizer]
        public static void AreaScopeExit() => _insideLocalMeleeScope = false;

        /// <summary>
        /// True only while the local player's melee or area attack routine runs with the feature
        /// enabled; this lets RecordMeleeHit tell those hits apart from all other damage.
        /// </summary>
        static bool _insideLocalMeleeScope;

        private static void EnterLocalMeleeScope(Humanoid attacker)
        {
            // The flag is assigned, not OR-ed, so entering a non-local attacker's routine clears
            // it.
            _insideLocalMeleeScope = PPRConfig.WeaponDeflectEnabled.Value && attacker == Player.m_localPlayer;
        }

        // ── 공격 기록: 로컬 근거리/지역 공격이 실제로 들은 타격 ──
        [HarmonyPatch(typeof(Character), nameof(Character.Damage), new Type[] { typeof(HitData) })]
        [HarmonyPostfix]
        public static void RecordMeleeHit(Character __instance, HitData hit)
        {
            // The config is checked again because it may be switched off while an attack is in
            // progress.
            if (!_insideLocalMeleeScope || !PPRConfig.WeaponDeflectEnabled.Value) return;
            PPRExceptionGuard.Run("WeaponDeflect.Record", () => RecordMeleeHitLogic(__instance, hit));
        }

        private static void RecordMeleeHitLogic(Character target, HitData hit)
        {
            // Player targets are ignored; only hits on non-player characters feed the deflect
            // timing.
            if (target == null || target.IsPlayer()) return;
            // A hit whose known attacker is someone else is dropped; a hit with no attacker at all
            // is still recorded.
            if (hit != null && hit.HaveAttacker() && hit.GetAttacker() != Player.m_localPlayer) return;
            double now = Now();
            ZDOID targetId = target.GetZDOID();
            // The hit time is stored first. If the monster attacked at 10.00 and this hit lands at
            // 10.20, the gap of 0.20 is at most 0.3, so the deflect came too late and is logged.
            PPRWeaponDeflectState.RecordMyHit(targetId, now);
            double monsterHit;
            if (PPRWeaponDeflectState.TryGetMonsterLastHit(targetId, out monsterHit))
            {
                double gap = now - monsterHit;
                if (gap >= 0 && gap <= LateFailureWindow)
                {
                    PPRDebugLog.Log("PPR-DEFLECT", $"실패(늦음) — 대상={target.GetHoverName()}, 몬스터공격→내타격 간격={gap:F3}s");
                }
            }
        }

        // ── 피격 가로채기: 로컬 플레이어가 한 방을 맞으려는 순간 필터 ──
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        [HarmonyPrefix]
        public static bool RpcDamagePrefix(Character __instance, HitData hit)
        {
            // Returning true lets the original RPC_Damage run; returning false cancels the
            // incoming damage.
            if (!PPRConfig.WeaponDeflectEnabled.Value) return true;
            Player player = __instance as Player;
            if (player == null || player != Player.m_localPlayer) return true;
            return PPRExceptionGuard.Run<bool>("WeaponDeflect.RpcDamage", () => TryDeflect(player, hit), true);
        }

        private static bool TryDeflect(Player player, HitData hit)
        {
            if (hit == null) return true;
            Character attacker = hit.GetAttacker();

            // No deflect is considered while flying in debug mode, dead, teleporting or in a
            // cutscene.
            if (player.IsDebugFlying() || player.GetHealth() <= 0 || player.IsDead() || player.IsTeleporting() || player.InCutscene()) return true;
            // A dodgeable hit during dodge invincibility is left to the game.
            if (hit.m_dodgeable && player.IsDodgeInvincible()) return true;

            // The hit names an attacker that can't be resolved here, so it passes through
            // untouched.
            if (hit.HaveAttacker() && attacker == null) return true;

            double now = Now();

            // Attackerless hits and player attackers are never deflected. An attackerless hit
            // arriving while a recent deflect's immunity is active is only logged.
            if (attacker == null || attacker.IsPlayer())
            {
                string foreignName;
                double since;
                if (attacker == null && !hit.HaveAttacker()
                    && PPRWeaponDeflectState.TryGetMostRecentActiveImmune(now, DeflectImmuneDuration, out foreignName, out since))
                {
                    PPRDebugLog.Log("PPR-DEFLECT",
                        $"추가 타격(공격자 없음) — 최근 쳐내기 대상={foreignName}, 쳐내기 후 {since:F3}s, 원래 피해={hit.GetTotalDamage():F1}");
                }
                return true;
            }

            ZDOID attackerId = attacker.GetZDOID();
            double immuneElapsed;
            // This immunity check comes before the ranged, unblockable and blocking exclusions, so
            // within 0.3 s of a deflect any hit from that attacker is cancelled.
            if (PPRWeaponDeflectState.IsDeflectImmuneActive(attackerId, now, DeflectImmuneDuration, out immuneElapsed))
            {
                PPRDebugLog.Log("PPR-DEFLECT", $"추가 타격 무효 — 대상={attacker.GetHoverName()}, 쳐내기 후 {immuneElapsed:F3}s, " +
                    $"종류={DescribeHitKind(hit)}, 원래 피해={hit.GetTotalDamage():F1}");
                return false;
            }
            // A hit 0.3 to 1.3 s after a deflect is logged as outside the immunity and then
            // evaluated as a normal hit.
            if (PPRWeaponDeflectState.TryGetDeflectImmuneSince(attackerId, out double immuneSince))
            {
                double immuneApproach = now - immuneSince;
                if (immuneApproach > DeflectImmuneDuration && immuneApproach <= DeflectImmuneDuration + ImmuneExpiredLogCap)
                {
                    PPRDebugLog.Log("PPR-DEFLECT", $"추가 타격 시간 밖 — 대상={attacker.GetHoverName()}, 쳐내기 후 {immuneApproach:F3}s(무효 시간 {DeflectImmuneDuration:F2}s 밖)");
                }
            }

            // Each exclusion is logged through ShouldLogReason, keyed per reason, to keep repeated
            // messages down.
            if (hit.m_ranged)
            {
                LogExcluded(now, "ranged", "제외 — 원거리 공격");
                return true;
            }

            if (!hit.m_blockable)
            {
                LogExcluded(now, "unblockable", "제외 — 막을 수 없는 공격");
                return true;
            }

            // While blocking, the game's own block and perfect-parry handling takes the hit.
            if (player.IsBlocking())
            {
                LogExcluded(now, "blocking", "제외 — 가드 중(기존 가드/퍼펙트 패링이 처리)");
                return true;
            }

            float window = PPRConfig.WeaponDeflectWindow.Value;
            double myHit;

            // No recorded local hit on this attacker: its attack time is stored so a local hit
            // shortly after can be logged as late.
            if (!PPRWeaponDeflectState.TryGetMyLastHit(attackerId, out myHit))
            {
                PPRWeaponDeflectState.RecordMonsterHit(attackerId, now);
                return true;
            }

            // Example with window 0.25: my hit at 5.00 and the monster hit at 5.15 give elapsed
            // 0.15, which is a deflect. At 5.40, elapsed 0.40 misses, is logged as early since it
            // is at most 0.6, and is stored as a monster hit. A negative elapsed value also
            // misses.
            double elapsed = now - myHit;
            if (elapsed < 0 || elapsed > window)
            {
                if (elapsed >= 0 && elapsed <= EarlyFailureLogCap)
                {
                    PPRDebugLog.Log("PPR-DEFLECT",
                        $"실패(빠름) — 대상={attacker.GetHoverName()}, 내타격→몬스터공격 간격={elapsed:F3}s(판정 {window:F2}s 밖)");
                }
                PPRWeaponDeflectState.RecordMonsterHit(attackerId, now);
                return true;
            }

            ResolveDeflect(player, attacker, hit, elapsed, window);
            // The damage is cancelled whenever ResolveDeflect ran.
            return false;
        }

        private static void LogExcluded(double now, string reasonKey, string message)
        {
            if (PPRWeaponDeflectState.ShouldLogReason(reasonKey, now)) PPRDebugLog.Log("PPR-DEFLECT", message);
        }

        private static string DescribeHitKind(HitData hit)
        {
            string range = hit.m_ranged ? "원거리" : "근접";
            string block = hit.m_blockable ? "막을수있음" : "막을수없음";
            return range + "/" + block;
        }

        private static void ResolveDeflect(Player player, Character attacker, HitData hit, double elapsed, float window)
        {
            string attackerName = attacker.GetHoverName();
            // Non-bosses are always staggered; bosses only when the stagger-bosses option is on.
            bool stagger = !attacker.IsBoss() || PPRConfig.WeaponDeflectStaggerBosses.Value;

            // The stagger direction is the opposite of the hit's direction.
            if (stagger) attacker.Stagger(-hit.m_dir);
            SpawnDeflectEffects(player, hit);

            double now = Now();
            // The immunity is stamped with a fresh Now() after the stagger and effects.
            PPRWeaponDeflectState.RecordDeflectImmune(attacker.GetZDOID(), attackerName, now);
            string counterInfo = OpenCounterOpportunity(player, now);
            PPRDebugLog.Log("PPR-DEFLECT",
                $"성공 — 대상={attackerName}, 간격={elapsed:F3}s(판정 {window:F2}s), " +
                "스태거=" + (stagger ? "했음" : "안 함(보스, Stagger Bosses 꺼짐)") +
                ", 반격=" + counterInfo + ", " + $"추가타격무효={DeflectImmuneDuration:F2}s");
        }

        // ── 쳐내기 시각/음향 VFX ──
        private static void SpawnDeflectEffects(Player player, HitData hit)
        {
            // Spawns the player-attached, coloured parry VFX a frame later, then plays the game's
            // perfect-block effect at the hit point.
            PPRState.SpawnParryVFX(player);

            ((Humanoid)player).m_perfectBlockEffect.Create(hit.m_point, Quaternion.identity, null, 1f, -1, player.GetZDOID());
        }

        // ── 카운터 기회 개방 ──
        // 내 공격이 진행 중이면 공격이 끝날 때까지 예약하고, 아니면 바로 연다.
        private static string OpenCounterOpportunity(Player player, double now)
        {
            // During the player's own swing, the opening is only scheduled; Tick opens it once
            // InAttack turns false, or drops it after PendingCounterTimeout.
            if (player.InAttack())
            {
                PPRWeaponDeflectState.StartPendingCounterOpen(now, PendingCounterTimeout);
                return "열림 예약(내 공격 끝나면)";
            }
            string reason;
            if (TryOpenCounterWindow(player, out reason)) return "즉시 열림";
            return "안 열림(" + reason + ")";
        }

        private static bool TryOpenCounterWindow(Player player, out string reason)
        {
            ItemDrop.ItemData weapon = player.GetCurrentWeapon();
            if (weapon == null) { reason = "무기 없음"; return false; }
            ItemDrop.ItemData.ItemType type = weapon.m_shared.m_itemType;
            // Only one-handed or two-handed weapons that define a secondary attack qualify; on
            // failure, the reason string records both tests for the log.
            bool eligible = type == ItemDrop.ItemData.ItemType.OneHandedWeapon
                || type == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
            bool hasCounter = weapon.HaveSecondaryAttack();
            if (!eligible || !hasCounter)
            {
                reason = $"itemType={type}(eligible={eligible}), hasSecondaryAttack={hasCounter}";
                return false;
            }
            // Opens the same timed counter window that a perfect parry uses in PPRState.
            PPRState.OpenCounterWindow(player);
            reason = null;
            return true;
        }

        // 매 Update에서 호출 — 오래된 기록을 정리하고 예약된 카운터 기회를 처리한다.
        public static void Tick(Player player)
        {
            // When the feature is disabled, any pending opening is dropped so it can't fire if the
            // option is re-enabled later.
            if (!PPRConfig.WeaponDeflectEnabled.Value)
            {
                if (PPRWeaponDeflectState.IsPendingCounterOpen) PPRWeaponDeflectState.ClearPendingCounterOpen();
                return;
            }
            PPRExceptionGuard.Run("WeaponDeflect.Tick", () => TickLogic(player));
        }

        private static void TickLogic(Player player)
        {
            double now = Now();
            // Old records are pruned every frame before the pending opening is checked.
            PPRWeaponDeflectState.PruneStale(now);

            if (!PPRWeaponDeflectState.IsPendingCounterOpen) return;
            // Both stamps are read before ClearPendingCounterOpen so the elapsed time can still be
            // logged afterwards.
            double pendingSince = PPRWeaponDeflectState.PendingSince;
            double pendingDeadline = PPRWeaponDeflectState.PendingDeadline;
            // The attack has ended: the pending flag is cleared first, so the opening is attempted
            // or reported exactly once.
            if (!player.InAttack())
            {
                PPRWeaponDeflectState.ClearPendingCounterOpen();
                double elapsed = now - pendingSince;
                string reason;
                if (TryOpenCounterWindow(player, out reason))
                    PPRDebugLog.Log("PPR-DEFLECT", $"반격 기회 열림 — 쳐내기 후 {elapsed:F2}s(공격 종료 대기)");
                else
                    PPRDebugLog.Log("PPR-DEFLECT", $"반격 기회 안 열림 — {reason}(쳐내기 후 {elapsed:F2}s)");
            }
            else if (now >= pendingDeadline)
            {
                // The deadline passed with the attack still running, so the opening is abandoned.
                PPRWeaponDeflectState.ClearPendingCounterOpen();
                PPRDebugLog.Log("PPR-DEFLECT", $"반격 기회 취소 — 공격이 {now - pendingSince:F2}s 넘게 끝나지 않음");
            }
        }
    }
}
