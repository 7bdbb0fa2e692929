/*
 * Resolves delegates and field references to non-public game members through Harmony's
 * AccessTools, once, when the type is initialized, and exposes them through wrappers that tolerate
 * a missing accessor. Each builder either returns a working accessor and bumps the success count,
 * or logs the member name, records it in the failure list and returns null. One missing member
 * therefore disables only the wrappers that depend on it. The static constructor then logs a
 * single summary of successes and failures, and each public wrapper returns a neutral fallback
 * when its accessor is null.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PPR
{
    internal static class PPRAccess
    {
        /// <summary>
        /// Instance-method delegates take the target object as their first argument, followed by
        /// the method's own parameters; each stays null when its member could not be bound.
        /// </summary>
        private static readonly Func<Humanoid, ItemDrop.ItemData> _getCurrentBlocker;
        private static readonly Func<Character, float, Vector3, HitData, bool> _addStaggerDamage;

        /// <summary>
        /// Harmony field references read the named private field of the instance passed in; each is
        /// null when the field was not found.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, SEMan> _semanRef;
        private static readonly AccessTools.FieldRef<VisEquipment, ZNetView> _visNetViewRef;
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> _hiddenLeftItemRef;
        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> _hiddenRightItemRef;
        private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> _znetInstancesRef;

        private static readonly Func<VisEquipment, int, int, Transform, bool, bool, int, GameObject> _attachItem;
        private static readonly Func<Player, bool> _takeInput;
        private static readonly AccessTools.FieldRef<Character, Vector3> _lastGroundNormalRef;
        private static readonly Func<Character, float> _getSlideAngle;
        /// <summary>
        /// Calls reflection on every invocation, so it reads the live static value rather than a
        /// cached copy.
        /// </summary>
        private static readonly Func<int> _viewBlockMaskGetter;

        /// <summary>
        /// Fallback for GetViewBlockMask when the BaseAI static field cannot be read; built from
        /// these seven layer names during type initialization.
        /// </summary>
        private static readonly int DefaultViewBlockMask = UnityEngine.LayerMask.GetMask(
            "Default", "static_solid", "Default_small", "piece", "terrain", "viewblock", "vehicle");

        /// <summary>
        /// Tallied by the three builders inside the static constructor; twelve accessors are built
        /// there, so success plus fail always totals twelve.
        /// </summary>
        private static int _successCount;
        private static int _failCount;

        /// <summary>
        /// Field initializers run before the static constructor body, so this list exists before
        /// any builder appends a failing name.
        /// </summary>
        private static readonly List<string> _failedNames = new List<string>();

        public static ItemDrop.ItemData GetCurrentBlocker(Humanoid h) =>
            _getCurrentBlocker != null ? _getCurrentBlocker(h) : null;

        /// <summary>
        /// With no delegate this returns false without calling anything.
        /// </summary>
        public static bool AddStaggerDamage(Character c, float damage, Vector3 forceDirection, HitData hit) =>
            _addStaggerDamage != null && _addStaggerDamage(c, damage, forceDirection, hit);

        public static SEMan GetSeman(Character c) =>
            _semanRef != null ? _semanRef(c) : null;

        public static ZNetView GetNetView(VisEquipment ve) =>
            _visNetViewRef != null ? _visNetViewRef(ve) : null;

        public static ItemDrop.ItemData GetHiddenLeftItem(Humanoid h) =>
            _hiddenLeftItemRef != null ? _hiddenLeftItemRef(h) : null;

        public static ItemDrop.ItemData GetHiddenRightItem(Humanoid h) =>
            _hiddenRightItemRef != null ? _hiddenRightItemRef(h) : null;

        public static Dictionary<ZDO, ZNetView> GetInstances(ZNetScene scene) =>
            _znetInstancesRef != null ? _znetInstancesRef(scene) : null;

        public static GameObject AttachItem(VisEquipment ve, int itemHash, int variant, Transform joint, bool enableEquipEffects, bool backAttach, int quality = 0) =>
            _attachItem != null ? _attachItem(ve, itemHash, variant, joint, enableEquipEffects, backAttach, quality) : null;

        /// <summary>
        /// Unlike the other wrappers this falls back to true, so a caller gating on it proceeds as
        /// if input were taken.
        /// </summary>
        public static bool TakeInput(Player p) =>
            _takeInput == null || _takeInput(p);

        /// <summary>
        /// Falls back to Vector3.up, a flat-ground normal, when the field is missing.
        /// </summary>
        public static Vector3 GetLastGroundNormal(Character c) =>
            _lastGroundNormalRef != null ? _lastGroundNormalRef(c) : Vector3.up;

        /// <summary>
        /// Falls back to a fixed 38 when the game method could not be bound.
        /// </summary>
        public static float GetSlideAngle(Character c) =>
            _getSlideAngle != null ? _getSlideAngle(c) : 38f;

        public static int GetViewBlockMask() =>
            _viewBlockMaskGetter != null ? _viewBlockMaskGetter() : DefaultViewBlockMask;

        /// <summary>
        /// Each accessor is built independently; an exception in one builder is caught there and
        /// never stops the later ones, and the summary below reflects all twelve attempts.
        /// </summary>
        static PPRAccess()
        {
            // A null parameter-type array means the method is looked up by name alone; any lookup
            // exception is caught in the builder and counted as a failure.
            _getCurrentBlocker = BuildMethodDelegate<Func<Humanoid, ItemDrop.ItemData>>(
                typeof(Humanoid), "GetCurrentBlocker", null);

            _addStaggerDamage = BuildMethodDelegate<Func<Character, float, Vector3, HitData, bool>>(
                typeof(Character), "AddStaggerDamage", new[] { typeof(float), typeof(Vector3), typeof(HitData) });

            _semanRef = BuildFieldRef<Character, SEMan>("m_seman");
            _visNetViewRef = BuildFieldRef<VisEquipment, ZNetView>("m_nview");
            _hiddenLeftItemRef = BuildFieldRef<Humanoid, ItemDrop.ItemData>("m_hiddenLeftItem");
            _hiddenRightItemRef = BuildFieldRef<Humanoid, ItemDrop.ItemData>("m_hiddenRightItem");
            _znetInstancesRef = BuildFieldRef<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");

            _attachItem = BuildMethodDelegate<Func<VisEquipment, int, int, Transform, bool, bool, int, GameObject>>(
                typeof(VisEquipment), "AttachItem", null);

            // Type.EmptyTypes selects the parameterless overload explicitly.
            _takeInput = BuildMethodDelegate<Func<Player, bool>>(
                typeof(Player), "TakeInput", Type.EmptyTypes);

            _lastGroundNormalRef = BuildFieldRef<Character, Vector3>("m_lastGroundNormal");

            _getSlideAngle = BuildMethodDelegate<Func<Character, float>>(
                typeof(Character), "GetSlideAngle", Type.EmptyTypes);

            // m_viewBlockMask is static, so a plain getter is built instead of a FieldRef, which
            // needs an instance.
            _viewBlockMaskGetter = BuildStaticFieldGetter<int>(typeof(BaseAI), "m_viewBlockMask");

            // One summary line per load: info when everything bound, an error listing the failed
            // member names otherwise.
            if (_failCount == 0)
                Plugin.Log.LogInfo($"[PPR:접근검사] 성공 {_successCount} / 실패 0 — 비공개 멤버 접근자 전부 정상.");
            else
                Plugin.Log.LogError($"[PPR:접근검사] 성공 {_successCount} / 실패 {_failCount} — 실패 목록: {string.Join(", ", _failedNames)} (해당 기능만 비활성화됨, 개별 실패 로그는 위 참고)");
        }

        /// <summary>Forces the static constructor to run at plugin load time rather than lazily on first access, so the accessor check is logged immediately.</summary>
        public static void WarmUp()
        {
            // The runtime runs a class constructor at most once, so calling this again, or after
            // the type is already used, does nothing more.
            RuntimeHelpers.RunClassConstructor(typeof(PPRAccess).TypeHandle);
        }

        /// <summary>
        /// Shared by all method accessors: resolves the MethodInfo, turns it into a typed delegate,
        /// and on any exception logs it, records the name and returns null.
        /// </summary>
        private static TDelegate BuildMethodDelegate<TDelegate>(Type declaringType, string methodName, Type[] paramTypes)
            where TDelegate : Delegate
        {
            try
            {
                MethodInfo method = paramTypes != null
                    ? AccessTools.Method(declaringType, methodName, paramTypes)
                    : AccessTools.Method(declaringType, methodName);
                // AccessTools.Method returns null for a missing method instead of throwing, so
                // this routes that case into the catch path too.
                if (method == null) throw new MissingMethodException(declaringType.FullName, methodName);
                // Throws when TDelegate's signature does not fit the resolved method, which also
                // lands in the catch.
                var d = AccessTools.MethodDelegate<TDelegate>(method);
                _successCount++;
                return d;
            }
            catch (Exception e)
            {
                string name = declaringType.FullName + "." + methodName;
                _failCount++;
                _failedNames.Add(name);
                Plugin.Log.LogError($"[PPR:접근검사] {name} 접근자 생성 실패 — 관련 기능만 비활성화됨: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// Same success/failure bookkeeping as BuildMethodDelegate, for instance fields; the
        /// declaring type is T itself.
        /// </summary>
        private static AccessTools.FieldRef<T, F> BuildFieldRef<T, F>(string fieldName)
        {
            try
            {
                var r = AccessTools.FieldRefAccess<T, F>(fieldName);
                _successCount++;
                return r;
            }
            catch (Exception e)
            {
                string name = typeof(T).FullName + "." + fieldName;
                _failCount++;
                _failedNames.Add(name);
                Plugin.Log.LogError($"[PPR:접근검사] {name} 접근자 생성 실패 — 관련 기능만 비활성화됨: {e.Message}");
                return null;
            }
        }

        /// <summary>
        /// The returned closure captures the FieldInfo and calls GetValue with a null target on
        /// every call, unboxing the result to F.
        /// </summary>
        private static Func<F> BuildStaticFieldGetter<F>(Type declaringType, string fieldName)
        {
            try
            {
                FieldInfo field = AccessTools.Field(declaringType, fieldName);
                if (field == null) throw new MissingFieldException(declaringType.FullName, fieldName);
                Func<F> d = () => (F)field.GetValue(null);
                _successCount++;
                return d;
            }
            catch (Exception e)
            {
                string name = declaringType.FullName + "." + fieldName;
                _failCount++;
                _failedNames.Add(name);
                Plugin.Log.LogError($"[PPR:접근검사] {name} 접근자 생성 실패 — 관련 기능만 비활성화됨: {e.Message}");
                return null;
            }
        }
    }
}
