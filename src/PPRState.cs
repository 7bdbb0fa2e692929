/*
 * Keeps per-player counter state in static collections keyed by Player: remaining counter-window
 * seconds, whether the counter-speed boost is active plus the last InAttack value used to end it,
 * the attached parry VFX, and any VFX spawn still waiting on its coroutine. ActivateParry or
 * OpenCounterWindow opens the window and Tick counts it down each frame. When it reaches zero, or
 * ConsumeParry runs, the VFX is destroyed. SpawnParryVFX tears down the previous effect first,
 * then requests a deferred spawn whose callback parents, colours and activates the clone.
 * TickCounterSpeed ends the boost on an InAttack true-to-false transition.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PPR
{
    public static class PPRState
    {
        /// <summary>
        /// Remaining seconds of each player's counter window; zero or a missing entry means closed.
        /// </summary>
        static readonly Dictionary<Player, float> _counterWindow    = new Dictionary<Player, float>();
        /// <summary>
        /// A player's presence in this set means the counter-speed boost is active.
        /// </summary>
        static readonly HashSet<Player> _speedActive = new HashSet<Player>();
        // 카운터 속도창: 공격 종료(InAttack true→false) 감지용 상태
        static readonly Dictionary<Player, bool> _prevInAttack = new Dictionary<Player, bool>();
        /// <summary>
        /// Live parry VFX object per player; the entry is removed when the object is destroyed.
        /// </summary>
        static readonly Dictionary<Player, GameObject> _parryVFX     = new Dictionary<Player, GameObject>();
        /// <summary>
        /// Handle of a spawn still waiting for its frame, so DestroyParryVFX can stop it before the
        /// object exists.
        /// </summary>
        static readonly Dictionary<Player, UnityEngine.Coroutine> _pendingVfxSpawn = new Dictionary<Player, UnityEngine.Coroutine>();

        public static void ActivateParry(Player player)
        {
            // Overwrites any remaining time, so a new parry restarts the full window rather than
            // extending it.
            _counterWindow[player] = PPRConfig.CounterWindow.Value;
            Plugin.Log.LogInfo("[PPR] 퍼펙트 패링 성공!");
        }

        // ── 카운터 창 ────────────────────────────────────
        public static bool IsParryWindowActive(Player player)
        {
            float remaining;
            return _counterWindow.TryGetValue(player, out remaining) && remaining > 0;
        }

        public static void ConsumeParry(Player player)
        {
            // Sets zero instead of removing the entry, which IsParryWindowActive reads as closed.
            _counterWindow[player] = 0f;
            DestroyParryVFX(player);
        }

        public static void OpenCounterWindow(Player player)
        {
            _counterWindow[player] = PPRConfig.CounterWindow.Value;
        }

        public static void Tick(Player player, float dt)
        {
            float remaining;
            // Counts down only while positive. For example, 0.5 s left with dt 0.016 gives 0.484.
            // The frame that clamps to 0 destroys the VFX, and later frames skip the zero entry.
            if (_counterWindow.TryGetValue(player, out remaining) && remaining > 0f)
            {
                float next = Mathf.Max(0f, remaining - dt);
                _counterWindow[player] = next;
                if (next <= 0f)
                    DestroyParryVFX(player);
            }
        }

        // ── 카운터 공격 속도창 ────────────────────────────
        public static void ActivateCounterSpeed(Player player)
        {
            _speedActive.Add(player);
            // Starting from false means the boost ends only after one tick has seen InAttack true
            // and a later tick sees it false.
            _prevInAttack[player] = false;
        }

        public static bool IsCounterSpeedActive(Player player)
        {
            return _speedActive.Contains(player);
        }

        // 상태 해제: 시도 종료
        // InAttack이 true→false 전이 시 → 시도 종료
        public static void TickCounterSpeed(Player player, bool isInAttack)
        {
            // Drops leftover tracking once the boost is no longer active.
            if (!_speedActive.Contains(player))
            {
                _prevInAttack.Remove(player);
                return;
            }
            bool prev;
            // A missing entry counts as not attacking.
            bool wasInAttack = _prevInAttack.TryGetValue(player, out prev) && prev;
            if (wasInAttack && !isInAttack)
            {
                DeactivateCounterSpeed(player);
                return;
            }
            _prevInAttack[player] = isInAttack;
        }

        public static void DeactivateCounterSpeed(Player player)
        {
            _speedActive.Remove(player);
            _prevInAttack.Remove(player);
            Plugin.Log.LogInfo("[PPR] 카운터 속도 해제");
        }

        // ── VFX ───────────────────────────────────────────
        public static void SpawnParryVFX(Player player)
        {
            // The old effect and any pending spawn are cleared first, so a new parry replaces the
            // effect instead of stacking another.
            DestroyParryVFX(player);
            if (!PPRConfig.VFXEnabled.Value) return;

            string vfxName = PPRConfig.VFXPrefab.Value;
            if (string.IsNullOrEmpty(vfxName)) return;

            // The offset places the spawn in world space and is applied again as a local position
            // after parenting, so the effect stays at that offset from the player.
            Vector3 offset = new Vector3(
                PPRConfig.VFXOffsetX.Value,
                PPRConfig.VFXOffsetY.Value,
                PPRConfig.VFXOffsetZ.Value
            );

            Vector3 pos = player.transform.position + offset;
            UnityEngine.Coroutine spawned = PPRVFXHelper.SpawnLocalVFXDeferred(Plugin.Instance, vfxName, pos, Quaternion.identity, vfxObj =>
            {
                _pendingVfxSpawn.Remove(player); // 완료/소멸 둘 다 목록 정리(소멸 시 StopCoroutine 대상 아님)
                if (vfxObj == null) return;
                // The player may have been destroyed while the spawn waited; the orphaned clone is
                // then destroyed.
                if (player == null)
                {
                    UnityEngine.Object.Destroy(vfxObj);
                    return;
                }
                // With worldPositionStays false, the clone keeps its local transform values when
                // reparented, and the next line sets the offset relative to the player.
                vfxObj.transform.SetParent(player.transform, false);
                vfxObj.transform.localPosition = offset;
                ApplyVFXColor(vfxObj);
                // Activated only after parenting and colouring, since the clone arrives inactive
                // from PPRVFXHelper.
                vfxObj.SetActive(true);
                _parryVFX[player] = vfxObj;
                Plugin.Log.LogInfo("[PPR] VFX 스폰: " + vfxName);
            });
            // A null handle means the spawn already ran synchronously, so there is nothing pending
            // to record.
            if (spawned != null) _pendingVfxSpawn[player] = spawned;
        }

        static void ApplyVFXColor(GameObject vfxObj)
        {
            if (!PPRConfig.VFXColorEnabled.Value) return;
            // An unset value falls back to the default, and a value without a leading '#' gains
            // one so ColorUtility can parse it.
            string hex = (PPRConfig.VFXColorHex.Value ?? "#4DB8FF").Trim();
            if (!hex.StartsWith("#")) hex = "#" + hex;
            Color col;
            if (!ColorUtility.TryParseHtmlString(hex, out col))
            {
                Plugin.Log.LogWarning("[PPR] VFX 색상 파싱 실패: " + hex);
                return;
            }
            foreach (ParticleSystem ps in vfxObj.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = ps.main;
                Color orig = main.startColor.color;
                // Only the RGB channels change; the original start alpha is kept.
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(col.r, col.g, col.b, orig.a));
                ParticleSystem.ColorOverLifetimeModule ool = ps.colorOverLifetime;
                if (ool.enabled)
                {
                    Gradient existing = ool.color.gradient;
                    Gradient ng = new Gradient();
                    // Colour keys keep their original times but all take the new colour; without a
                    // gradient, keys at 0 and 1 are used.
                    GradientColorKey[] ck = new GradientColorKey[existing != null ? existing.colorKeys.Length : 2];
                    GradientAlphaKey[] ak;
                    if (existing != null && existing.colorKeys.Length > 0)
                        for (int i = 0; i < existing.colorKeys.Length; i++) ck[i] = new GradientColorKey(col, existing.colorKeys[i].time);
                    else { ck[0] = new GradientColorKey(col, 0f); ck[1] = new GradientColorKey(col, 1f); }
                    // Alpha keys are kept, or default to a fade from 1 to 0.
                    ak = (existing != null && existing.alphaKeys.Length > 0)
                        ? existing.alphaKeys
                        : new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) };
                    ng.SetKeys(ck, ak);
                    ool.color = new ParticleSystem.MinMaxGradient(ng);
                }
            }
            foreach (Light lt in vfxObj.GetComponentsInChildren<Light>(true))
                lt.color = col;
            foreach (Renderer rend in vfxObj.GetComponentsInChildren<Renderer>(true))
            {
                // Renderer.materials returns per-renderer instances, so the shared material assets
                // are not recoloured.
                foreach (Material mat in rend.materials)
                {
                    if (mat.HasProperty("_Color")) mat.color = new Color(col.r, col.g, col.b, mat.color.a);
                    if (mat.HasProperty("_TintColor")) mat.SetColor("_TintColor", new Color(col.r, col.g, col.b, mat.GetColor("_TintColor").a));
                    // Emission is set to twice the chosen colour.
                    if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", col * 2f);
                }
            }
            Plugin.Log.LogInfo("[PPR] VFX 색상 적용: " + hex);
        }

        public static void DestroyParryVFX(Player player)
        {
            UnityEngine.Coroutine pending;
            // Stops a spawn still waiting for its frame so it never appears. Plugin.Instance is
            // the host that started it.
            if (_pendingVfxSpawn.TryGetValue(player, out pending) && pending != null && Plugin.Instance != null)
                Plugin.Instance.StopCoroutine(pending);
            _pendingVfxSpawn.Remove(player);

            GameObject vfx;
            if (_parryVFX.TryGetValue(player, out vfx) && vfx != null)
                UnityEngine.Object.Destroy(vfx);
            // The entry is removed even when the object was already gone.
            _parryVFX.Remove(player);
        }
    }
}
