/*
 * Watches exceptions thrown by ZNetScene.RemoveObjects through a Harmony finalizer and logs
 * diagnostics without swallowing them. The first few occurrences get a full report. Each report
 * includes a scan of ZNetScene's instance map for entries whose ZNetView has been destroyed,
 * labelled by prefab and guessed owner. The same text is appended to the freeze reporter. After
 * that limit, only a periodic count is logged.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace PPR
{
    [HarmonyPatch(typeof(ZNetScene), "RemoveObjects")]
    public static class PPRRemoveObjectsDiagnosticsPatch
    {
        private const int DetailedLogLimit = 5;
        private const int SampledLogInterval = 100;

        /// <summary>
        /// Counts every exception for the process lifetime. It is never reset.
        /// </summary>
        private static int _exceptionCount = 0;

        /// <summary>
        /// Prefab names tagged as "bossadd" by ClassifyOwner. Matching is case-sensitive.
        /// </summary>
        private static readonly HashSet<string> BossaddKnownVfx = new HashSet<string>(StringComparer.Ordinal)
        {
            "lightningAOE", "vfx_GodExplosion", "fx_eikthyr_stomp", "vfx_spawn_small"
        };

        [HarmonyFinalizer]
        public static Exception Finalizer(Exception __exception)
        {
            // No exception means nothing to report, and returning null keeps the call successful.
            if (__exception == null) return null;

            // The first five occurrences get the full dump. Occurrences 6 to 99 are silent, then
            // 100, 200 and so on each log one line.
            int occurrence = ++_exceptionCount;

            if (occurrence <= DetailedLogLimit)
            {
                string ghostDump = LogGhostEntries(occurrence);

                Plugin.Log.LogError($"[RO-DIAG] RemoveObjects 예외 #{occurrence}:\n{__exception}");

                PPRFreezeReporter.Append("RemoveObjects 예외",
                    $"발생 횟수: #{occurrence}\n\n예외:\n{__exception}\n\n유령 ZNetView 스캔 결과:\n{ghostDump}");
            }
            else if (occurrence % SampledLogInterval == 0)
            {
                Plugin.Log.LogError(
                    $"[RO-DIAG] RemoveObjects 예외 누적 {occurrence}회 ({SampledLogInterval}회마다 샘플 로그)");
            }

            // Returning the same exception makes Harmony rethrow it, so callers still see the
            // original failure.
            return __exception;
        }

        private static string LogGhostEntries(int occurrence)
        {
            try
            {
                ZNetScene scene = ZNetScene.instance;
                if (scene == null) return "(ZNetScene.instance == null)";

                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                int ghostCount = 0;

                Dictionary<ZDO, ZNetView> instances = PPRAccess.GetInstances(scene);
                if (instances == null) return "(m_instances 접근자 사용 불가)";

                foreach (KeyValuePair<ZDO, ZNetView> entry in instances)
                {
                    // This is a true C# null check, which skips entries that never had a view.
                    if ((object)entry.Value == null)
                        continue;

                    // Unity's overloaded == also reports destroyed objects as null. Reaching here
                    // means the dictionary still holds a view whose GameObject is gone: the
                    // "ghost" being counted.
                    if (entry.Value == null)
                    {
                        ghostCount++;

                        string prefabName = ResolvePrefabName(scene, entry.Key);
                        string owner = ClassifyOwner(prefabName);

                        sb.AppendLine($"  - zdo={entry.Key} prefab='{prefabName}' owner={owner}");
                    }
                }

                if (ghostCount > 0)
                {
                    Plugin.Log.LogError(
                        $"[VFX-DIAG] RemoveObjects 예외 #{occurrence} — 유령 ZNetView {ghostCount}개 발견:\n{sb}");
                    // When ghosts are found, the same list is both logged and returned for the
                    // freeze report.
                    return sb.ToString();
                }

                Plugin.Log.LogWarning(
                    $"[VFX-DIAG] RemoveObjects 예외 #{occurrence} — 유령 ZNetView 스캔에서 못 찾음 (다른 원인 가능성, 스택트레이스 참고).");
                return "(유령 ZNetView 없음 — 다른 원인 가능성)";
            }
            catch (Exception ex)
            {
                // A second exception during the scan is logged and turned into text, so the
                // finalizer still returns the original exception.
                Plugin.Log.LogWarning($"[VFX-DIAG] 유령 항목 스캔 중 추가 예외(무시): {ex.Message}");
                return "(스캔 중 예외: " + ex.Message + ")";
            }
        }

        private static string ResolvePrefabName(ZNetScene scene, ZDO zdo)
        {
            try
            {
                int hash = zdo.GetPrefab();
                GameObject prefab = scene.GetPrefab(hash);
                // Unregistered hashes show the raw number instead of a name.
                return prefab != null ? prefab.name : $"(unknown hash:{hash})";
            }
            catch { return "(zdo 접근 실패)"; }
        }

        /// <summary>
        /// The configured VFX prefab is checked before the fixed set. A name in both is therefore
        /// labelled "PPR". An empty VFX config skips that check.
        /// </summary>
        private static string ClassifyOwner(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName)) return "UNKNOWN";

            string vfxPrefabName = PPRConfig.VFXPrefab?.Value;
            if (!string.IsNullOrEmpty(vfxPrefabName) && string.Equals(prefabName, vfxPrefabName, StringComparison.Ordinal))
                return "PPR";

            if (BossaddKnownVfx.Contains(prefabName))
                return "bossadd";

            return "UNKNOWN(직접 확인 필요)";
        }
    }
}
