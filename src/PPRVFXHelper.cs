/*
 * Spawns a named prefab as a purely local effect and hands the result, possibly null, to a
 * callback. When a host MonoBehaviour is given, the spawn runs one frame later; otherwise it runs
 * immediately. The copy is made while the prefab is temporarily deactivated, so its components do
 * not wake before DestroyImmediate strips ZNetView, ZSyncTransform, ZSyncAnimation and Aoe. Each
 * strip is rechecked, and any survivor is logged and appended to PPRFreezeReporter with a stack
 * trace. The first three successful spawns also log their call stacks.
 */
using System;
using System.Diagnostics;
using System.Collections;
using UnityEngine;
using BepInEx.Logging;

namespace PPR
{
    /// <summary>
    /// VFX 생성 안전 유틸 (지연 스폰 방식)
    /// </summary>
    public static class PPRVFXHelper
    {
        /// <summary>SpawnLocalVFX 실제 실행 횟수 — 진단 로그의 호출 번호</summary>
        private static int _spawnCallCount = 0;
        /// <summary>
        /// Only spawns numbered 1 to 3 log a stack trace.
        /// </summary>
        private const int StackTraceLogLimit = 3;

        /// <summary>
        /// Local VFX를 1프레임 딜레이 후 생성합니다.
        /// host가 없으면 즉시 생성합니다.
        /// </summary>
        public static Coroutine SpawnLocalVFXDeferred(
            MonoBehaviour host,
            string prefabName,
            Vector3 position,
            Quaternion rotation,
            Action<GameObject> onSpawned)
        {
            // Without a host the callback runs before returning, and null is returned since there
            // is nothing to stop.
            if (host == null)
            {
                onSpawned?.Invoke(SpawnLocalVFXImmediate(prefabName, position, rotation));
                return null;
            }

            // The returned handle lets the caller cancel the spawn with StopCoroutine on the same
            // host before the frame passes.
            return host.StartCoroutine(SpawnLocalVFXRoutine(prefabName, position, rotation, onSpawned));
        }

        private static IEnumerator SpawnLocalVFXRoutine(
            string prefabName,
            Vector3 position,
            Quaternion rotation,
            Action<GameObject> onSpawned)
        {
            // 한 프레임 딜레이
            yield return null;
            onSpawned?.Invoke(SpawnLocalVFXImmediate(prefabName, position, rotation));
        }

        private static GameObject SpawnLocalVFXImmediate(string prefabName, Vector3 position, Quaternion rotation)
        {
            // With no scene instance or an empty name, the callback receives null.
            if (string.IsNullOrEmpty(prefabName) || ZNetScene.instance == null)
                return null;

            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null)
            {
                Plugin.Log.LogWarning($"[PPR] VFX 프리팹 없음: {prefabName}");
                return null;
            }

            // Counts only spawns that found a prefab, so failed lookups use no call number.
            _spawnCallCount++;
            int callIndex = _spawnCallCount;
            if (callIndex <= StackTraceLogLimit)
            {
                Plugin.Log.LogInfo($"[VFX-DIAG] SpawnLocalVFX 실행#{callIndex} 호출 스택:\n{new System.Diagnostics.StackTrace(0, true)}");
            }

            // The prefab's own active state is restored right after instantiating, so the shared
            // prefab is left as it was and only the copy stays inactive.
            bool wasActive = prefab.activeSelf;
            prefab.SetActive(false);
            GameObject spawned = UnityEngine.Object.Instantiate(prefab, position, rotation);
            prefab.SetActive(wasActive);

            // 스폰 경로 내부에서 네트워크/동기화 관련 컴포넌트를 즉시 해제
            DestroyImmediateAndVerify<ZNetView>(spawned, "ZNetView", callIndex);
            DestroyImmediateAndVerify<ZSyncTransform>(spawned, "ZSyncTransform", callIndex);
            DestroyImmediateAndVerify<ZSyncAnimation>(spawned, "ZSyncAnimation", callIndex);
            DestroyImmediateAndVerify<Aoe>(spawned, "Aoe", callIndex);

            return spawned;
        }

        /// <summary>
        /// DestroyImmediate로 제거한 뒤, 같은 타입 컴포넌트가 여전히 존재하는지 검증한다.
        /// </summary>
        private static void DestroyImmediateAndVerify<T>(GameObject obj, string label, int callIndex) where T : Component
        {
            // Includes inactive children, which matters because the whole copy is inactive at this
            // point.
            foreach (T c in obj.GetComponentsInChildren<T>(true))
                UnityEngine.Object.DestroyImmediate(c);

            // A second lookup confirms the removal; anything still found is reported but left in
            // place.
            T[] remaining = obj.GetComponentsInChildren<T>(true);
            if (remaining.Length > 0)
            {
                Plugin.Log.LogError(
                    $"[VFX-DIAG] SpawnLocalVFX 실행#{callIndex} — DestroyImmediate 거부 감지: {label} {remaining.Length}개가 제거 후에도 여전히 존재함"
                    + " (물리/애니메이션 콜백 컨텍스트 의심)");
                PPRFreezeReporter.Append(
                    "DestroyImmediate 거부",
                    $"SpawnLocalVFX 실행#{callIndex} — 컴포넌트={label}, 잔존 개수={remaining.Length}\n"
                    + "(이 시점에는 아직 무한 로딩이 발생하지 않았을 수 있으나, 유령 ZNetView가 남아 이후 RemoveObjects 예외로 이어질 수 있음)\n"
                    + $"호출 스택:\n{new System.Diagnostics.StackTrace(0, true)}");
            }
        }
    }
}
