/*
 * Keeps per-player counter state in static collections: a countdown window, a counter-speed flag
 * and a spawned or pending effect object. ActivateParry starts the window, and ConsumeParry or
 * Tick reaching zero ends it. The counter speed ends on the falling edge of InAttack. PPRTickPatch
 * drives both timers from Player.Update, but only for the local player. SpawnParryVFX clears the
 * previous effect first. DestroyParryVFX also stops a deferred spawn that has not run yet, so its
 * callback never attaches an effect after the window is gone.
 */
using HarmonyLib;
using UnityEngine;

namespace PPR
{
    /// <summary>
    /// Perfect Parry Reaction 핵심 상태 관리
    ///
    /// 흐름:
    ///   1. PPRTickPatch가 매 Update마다 카운터 윈도우 타이머 틱
    ///   2. 퍼펙트 패링 감지 → ActivateParry(player)
    ///   3. 공격 입력 시 → ConsumeParry(player) → VFX 제거
    /// </summary>
    public static class PPRState
    {
        // Player별 카운터 윈도우 타이머 (0 이하면 비활성)
        private static readonly System.Collections.Generic.Dictionary<Player, float> _counterWindow
            = new System.Collections.Generic.Dictionary<Player, float>();

        // Player별 퍼펙트 카운터 이속 활성 여부
        private static readonly System.Collections.Generic.HashSet<Player> _speedActive
            = new System.Collections.Generic.HashSet<Player>();

        // 이전 프레임 InAttack 상태 (엣지 검출용)
        private static readonly System.Collections.Generic.Dictionary<Player, bool> _prevInAttack
            = new System.Collections.Generic.Dictionary<Player, bool>();

        // 카운터 성공 VFX 오브젝트 (Player별)
        private static readonly System.Collections.Generic.Dictionary<Player, GameObject> _parryVFX
            = new System.Collections.Generic.Dictionary<Player, GameObject>();

        // 지연 스폰 진행 중인 VFX 코루틴 핸들 (Player별) — 빠른 연속 카운터 시 중복/잔존 방지용
        private static readonly System.Collections.Generic.Dictionary<Player, Coroutine> _pendingVfxSpawn
            = new System.Collections.Generic.Dictionary<Player, Coroutine>();

        // ── 카운터 윈도우 ─────────────────────────────────────────────

        /// <summary>퍼펙트 패링 성공 시 호출 — 카운터 윈도우 시작</summary>
        public static void ActivateParry(Player player)
        {
            // Overwrites any time left, so a second perfect parry restarts the full window rather
            // than adding to it; the value is in seconds because Tick subtracts Time.deltaTime.
            _counterWindow[player] = PPRConfig.CounterWindow.Value;
            Plugin.Log.LogInfo("[PPR] 퍼펙트 패링 성공!");
        }

        /// <summary>공격 윈도우가 살아 있는지</summary>
        public static bool IsParryWindowActive(Player player)
        {
            // A player never activated has no entry and reads as inactive; an expired entry stays
            // in the dictionary at 0 and also reads as inactive.
            return _counterWindow.TryGetValue(player, out float t) && t > 0f;
        }

        /// <summary>공격 입력 시 카운터 윈도우 소모 → VFX 제거</summary>
        public static void ConsumeParry(Player player)
        {
            // Sets 0 instead of removing the entry, so later Tick calls return early; the effect
            // is removed at once rather than at expiry.
            _counterWindow[player] = 0f;
            DestroyParryVFX(player);
        }

        /// <summary>카운터 윈도우 타이머 틱</summary>
        public static void Tick(Player player, float dt)
        {
            // Missing or already expired windows are skipped, so DestroyParryVFX runs once at the
            // transition to zero and not every frame after it.
            if (!_counterWindow.TryGetValue(player, out float t) || t <= 0f) return;
            // Clamped at zero: with 0.5 left and dt of 0.7, next is 0 rather than -0.2, and the
            // effect is removed this frame.
            float next = Mathf.Max(0f, t - dt);
            _counterWindow[player] = next;
            if (next <= 0f) DestroyParryVFX(player);
        }

        // ── 퍼펙트 카운터 이속 ────────────────────────────────────────

        public static void ActivateCounterSpeed(Player player)
        {
            _speedActive.Add(player);
            // Seeding false means speed ends only after a tick sees InAttack true and a later tick
            // sees it false; an attack already running at activation counts, and with no attack
            // the speed stays on until DeactivateCounterSpeed is called.
            _prevInAttack[player] = false;
        }

        public static bool IsCounterSpeedActive(Player player)
        {
            return _speedActive.Contains(player);
        }

        public static void TickCounterSpeed(Player player, bool isInAttack)
        {
            if (!_speedActive.Contains(player))
            {
                // Drops the stale previous state so the dictionary holds no entry for players
                // whose speed is off.
                _prevInAttack.Remove(player);
                return;
            }

            // Falling edge: ticks reading true, true, false deactivate on the third; only the
            // other branch records the new state, because DeactivateCounterSpeed removes the
            // entry.
            if (_prevInAttack.TryGetValue(player, out bool wasInAttack)
                && wasInAttack && !isInAttack)
            {
                DeactivateCounterSpeed(player);
            }
            else
            {
                _prevInAttack[player] = isInAttack;
            }
        }

        public static void DeactivateCounterSpeed(Player player)
        {
            // Both removals do nothing when the player was not active, though the log line still
            // prints.
            _speedActive.Remove(player);
            _prevInAttack.Remove(player);
            Plugin.Log.LogInfo("[PPR] 카운터 속도 해제");
        }

        // ── VFX ────────────────────────────────────────────────────────

        public static void SpawnParryVFX(Player player)
        {
            // Clearing first keeps at most one attached or pending effect per player, and the old
            // one is removed even when effects are disabled or the prefab name is empty.
            DestroyParryVFX(player);
            if (!PPRConfig.VFXEnabled.Value) return;
            string prefabName = PPRConfig.VFXPrefab.Value;
            if (string.IsNullOrEmpty(prefabName)) return;

            Vector3 offset = new Vector3(
                PPRConfig.VFXOffsetX.Value,
                PPRConfig.VFXOffsetY.Value,
                PPRConfig.VFXOffsetZ.Value
            );
            Vector3 spawnPos = player.transform.position + offset;

            // 이펙트 프리팹은 지연 스폰을 사용한다.
            Coroutine handle = PPRVFXHelper.SpawnLocalVFXDeferred(
                Plugin.Instance, prefabName, spawnPos, Quaternion.identity,
                (GameObject vfxObj) =>
                {
                    // Runs before the null checks so the pending handle is cleared even when the
                    // spawn produced nothing.
                    _pendingVfxSpawn.Remove(player);
                    if (vfxObj == null) return;
                    // A player destroyed during the deferred frame compares equal to null, so the
                    // effect is discarded instead of being left unparented.
                    if (player == null) { Object.Destroy(vfxObj); return; }
                    // Passing false keeps local values, then localPosition is reset to the offset,
                    // so the effect sits at the offset relative to the player wherever they moved
                    // during the delay.
                    vfxObj.transform.SetParent(player.transform, false);
                    vfxObj.transform.localPosition = offset;
                    ApplyVFXColor(vfxObj);
                    // The helper instantiates from a temporarily deactivated prefab, so the copy
                    // starts inactive; it is recolored first and activated only afterwards.
                    vfxObj.SetActive(true);
                    _parryVFX[player] = vfxObj;
                    Plugin.Log.LogInfo($"[PPR] VFX 스폰: {prefabName}");
                });
            // A null handle means the spawn ran synchronously and its callback has already
            // finished, so nothing is pending.
            if (handle != null) _pendingVfxSpawn[player] = handle;
        }

        /// <summary>
        /// Recolors particles, lights and materials under the effect, including inactive children,
        /// keeping each original alpha where one is read.
        /// </summary>
        private static void ApplyVFXColor(GameObject vfxObj)
        {
            if (!PPRConfig.VFXColorEnabled.Value) return;
            // A null setting falls back to the default, and a missing leading # is added so
            // "4DB8FF" parses the same as "#4DB8FF".
            string hex = PPRConfig.VFXColorHex.Value?.Trim() ?? "#4DB8FF";
            if (!hex.StartsWith("#")) hex = "#" + hex;
            // On a parse failure the effect keeps its prefab colors.
            if (!ColorUtility.TryParseHtmlString(hex, out Color color))
            {
                Plugin.Log.LogWarning($"[PPR] VFX 색상 파싱 실패: {hex}");
                return;
            }

            // 파티클 색상
            foreach (ParticleSystem ps in vfxObj.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                Color orig = main.startColor.color;
                // The start color becomes one constant color, so a gradient or random start mode
                // collapses to a single value with the alpha of its main color.
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(color.r, color.g, color.b, orig.a));

                var col = ps.colorOverLifetime;
                if (col.enabled)
                {
                    Gradient origGradient = col.color.gradient;
                    Gradient newGradient  = new Gradient();
                    // Each original color key keeps its time but takes the new color, so keys at
                    // 0, 0.5 and 1 become a flat color at the same three times; a null gradient
                    // falls back to two keys at 0 and 1.
                    GradientColorKey[] colorKeys = origGradient != null
                        ? new GradientColorKey[origGradient.colorKeys.Length]
                        : new GradientColorKey[2];
                    if (origGradient != null && origGradient.colorKeys.Length > 0)
                    {
                        for (int k = 0; k < origGradient.colorKeys.Length; k++)
                            colorKeys[k] = new GradientColorKey(color, origGradient.colorKeys[k].time);
                    }
                    else
                    {
                        colorKeys[0] = new GradientColorKey(color, 0f);
                        colorKeys[1] = new GradientColorKey(color, 1f);
                    }
                    // Original alpha keys are reused so the fade is kept; the fallback fades from
                    // 1 at the start to 0 at the end.
                    GradientAlphaKey[] alphaKeys = origGradient != null && origGradient.alphaKeys.Length > 0
                        ? origGradient.alphaKeys
                        : new GradientAlphaKey[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) };
                    newGradient.SetKeys(colorKeys, alphaKeys);
                    col.color = new ParticleSystem.MinMaxGradient(newGradient);
                }
            }

            // 라이트
            foreach (Light light in vfxObj.GetComponentsInChildren<Light>(true))
                light.color = color;

            // 메시/머티리얼 (일부 이펙트에서 사용)
            foreach (Renderer r in vfxObj.GetComponentsInChildren<Renderer>(true))
                foreach (Material mat in r.materials)
                {
                    // Reading materials rather than sharedMaterials gives this renderer its own
                    // copies, so the prefab's shared materials are not recolored.
                    if (mat.HasProperty("_Color"))    mat.color = new Color(color.r, color.g, color.b, mat.color.a);
                    if (mat.HasProperty("_TintColor")) mat.SetColor("_TintColor", new Color(color.r, color.g, color.b, mat.GetColor("_TintColor").a));
                    // Emission is the color doubled in every channel, alpha included, so (0.3,
                    // 0.7, 1, 1) becomes (0.6, 1.4, 2, 2).
                    if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", color * 2f);
                }

            Plugin.Log.LogInfo($"[PPR] VFX 색상 적용: {hex}");
        }

        public static void DestroyParryVFX(Player player)
        {
            // Stopping the coroutine before its one-frame wait ends means the spawn callback never
            // runs; this needs the plugin instance that started it.
            if (_pendingVfxSpawn.TryGetValue(player, out Coroutine pending) && pending != null
                && Plugin.Instance != null) Plugin.Instance.StopCoroutine(pending);
            _pendingVfxSpawn.Remove(player);

            // An effect already destroyed elsewhere compares equal to null and is only dropped
            // from the dictionary.
            if (_parryVFX.TryGetValue(player, out GameObject vfx) && vfx != null)
                Object.Destroy(vfx);
            _parryVFX.Remove(player);
        }
    }

    // ── Player.Update 틱 ─────────────────────────────────────────────
    [HarmonyPatch(typeof(Player), "Update")]
    public static class PPRTickPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Player __instance)
        {
            // Only the local player is ticked, so state keyed by other players never counts down
            // here.
            if (__instance != Player.m_localPlayer) return;

            // 패치 경계 안전망(예외 격리). Postfix 이므로 abort 불가 — 에러 로깅만.
            PPRExceptionGuard.Run("Counter.PlayerTick", () => TickLogic(__instance));
        }

        private static void TickLogic(Player __instance)
        {
            // Both timers read this frame's Time.deltaTime and InAttack, so the window length
            // follows game time and the speed edge is sampled once per frame.
            PPRState.Tick(__instance, Time.deltaTime);
            PPRState.TickCounterSpeed(__instance, __instance.InAttack());

            // 가드 달리기 애니메이터 진단 로그
            PPRGuardSprintPatch.TickAnimatorDiagnostics(__instance);
        }
    }
}
