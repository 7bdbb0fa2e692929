/*
 * Binds delegates and field references to non-public game members once, at type initialization,
 * and exposes wrappers that return null or false when a member could not be bound. Each accessor
 * field initializer calls BuildMethodDelegate or BuildFieldRef, which count successes and
 * failures. The static constructor body runs after those initializers and logs the totals. WarmUp
 * lets the caller choose when all of this happens.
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
        private static int _successCount;
        private static int _failCount;
        /// <summary>
        /// Must stay declared above the accessor fields. Initializers run in text order, and a
        /// failing builder adds to this list, so declaring it later would leave it null at that
        /// moment and turn a lookup failure into a type-initialization exception.
        /// </summary>
        private static readonly List<string> _failedNames = new List<string>();

        /// <summary>
        /// Null parameter types means the method is looked up by name alone.
        /// </summary>
        private static readonly Func<Humanoid, ItemDrop.ItemData> _getCurrentBlocker =
            BuildMethodDelegate<Func<Humanoid, ItemDrop.ItemData>>(typeof(Humanoid), "GetCurrentBlocker", null);

        /// <summary>
        /// The explicit parameter types select the (float, Vector3, HitData) overload. For an
        /// instance method the delegate takes the instance as its first argument.
        /// </summary>
        private static readonly Func<Character, float, Vector3, HitData, bool> _addStaggerDamage =
            BuildMethodDelegate<Func<Character, float, Vector3, HitData, bool>>(
                typeof(Character), "AddStaggerDamage", new[] { typeof(float), typeof(Vector3), typeof(HitData) });

        private static readonly AccessTools.FieldRef<Character, SEMan> _semanRef =
            BuildFieldRef<Character, SEMan>("m_seman");

        private static readonly AccessTools.FieldRef<VisEquipment, ZNetView> _visNetViewRef =
            BuildFieldRef<VisEquipment, ZNetView>("m_nview");

        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> _hiddenLeftItemRef =
            BuildFieldRef<Humanoid, ItemDrop.ItemData>("m_hiddenLeftItem");

        private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> _hiddenRightItemRef =
            BuildFieldRef<Humanoid, ItemDrop.ItemData>("m_hiddenRightItem");

        private static readonly AccessTools.FieldRef<ZNetScene, Dictionary<ZDO, ZNetView>> _znetInstancesRef =
            BuildFieldRef<ZNetScene, Dictionary<ZDO, ZNetView>>("m_instances");

        /// <summary>
        /// The delegate's parameter list must match the method exactly. A mismatch makes
        /// MethodDelegate throw, which is counted as a failure.
        /// </summary>
        private static readonly Func<VisEquipment, int, int, Transform, bool, bool, int, GameObject> _attachItem =
            BuildMethodDelegate<Func<VisEquipment, int, int, Transform, bool, bool, int, GameObject>>(
                typeof(VisEquipment), "AttachItem", null);

        /// <summary>
        /// All field initializers above have finished by now, so the counts and failed names are
        /// final.
        /// </summary>
        static PPRAccess()
        {
            if (_failCount == 0)
                Plugin.Log.LogInfo($"[PPR:접근검사] 성공 {_successCount} / 실패 0 — 비공개 멤버 접근자 전부 정상.");
            else
                Plugin.Log.LogError($"[PPR:접근검사] 성공 {_successCount} / 실패 {_failCount} — 실패 목록: {string.Join(", ", _failedNames)} (해당 기능만 비활성화됨, 개별 실패 로그는 위 참고)");
        }

        /// <summary>
        /// Triggers the type initializer if it has not run yet, and does nothing afterwards.
        /// Plugin.Awake calls it before patches are applied.
        /// </summary>
        public static void WarmUp()
        {
            RuntimeHelpers.RunClassConstructor(typeof(PPRAccess).TypeHandle);
        }

        /// <summary>
        /// Each wrapper returns null (false for AddStaggerDamage) when its accessor failed to bind,
        /// so callers must handle that case instead of getting an exception.
        /// </summary>
        public static ItemDrop.ItemData GetCurrentBlocker(Humanoid h) => _getCurrentBlocker != null ? _getCurrentBlocker(h) : null;
        public static bool AddStaggerDamage(Character c, float damage, Vector3 forceDirection, HitData hit) =>
            _addStaggerDamage != null && _addStaggerDamage(c, damage, forceDirection, hit);
        public static SEMan GetSeman(Character c) => _semanRef != null ? _semanRef(c) : null;
        public static ZNetView GetNetView(VisEquipment ve) => _visNetViewRef != null ? _visNetViewRef(ve) : null;
        public static ItemDrop.ItemData GetHiddenLeftItem(Humanoid h) => _hiddenLeftItemRef != null ? _hiddenLeftItemRef(h) : null;
        public static ItemDrop.ItemData GetHiddenRightItem(Humanoid h) => _hiddenRightItemRef != null ? _hiddenRightItemRef(h) : null;
        public static Dictionary<ZDO, ZNetView> GetInstances(ZNetScene scene) => _znetInstancesRef != null ? _znetInstancesRef(scene) : null;
        public static GameObject AttachItem(VisEquipment ve, int itemHash, int variant, Transform joint, bool enableEquipEffects, bool backAttach, int quality = 0) =>
            _attachItem != null ? _attachItem(ve, itemHash, variant, joint, enableEquipEffects, backAttach, quality) : null;

        /// <summary>
        /// Any failure, including a method not being found (raised as MissingMethodException so it
        /// takes the same path), is logged, counted and recorded, and default (null) is returned.
        /// </summary>
        private static TDelegate BuildMethodDelegate<TDelegate>(Type declaringType, string methodName, Type[] paramTypes) where TDelegate : Delegate
        {
            try
            {
                MethodInfo method = paramTypes != null
                    ? AccessTools.Method(declaringType, methodName, paramTypes)
                    : AccessTools.Method(declaringType, methodName);
                if (method == null) throw new MissingMethodException(declaringType.FullName, methodName);
                var del = AccessTools.MethodDelegate<TDelegate>(method);
                _successCount++;
                return del;
            }
            catch (Exception ex)
            {
                string fullName = declaringType.FullName + "." + methodName;
                _failCount++;
                _failedNames.Add(fullName);
                Plugin.Log.LogError($"[PPR:접근검사] {fullName} 접근자 생성 실패 — 관련 기능만 비활성화됨: {ex.Message}");
                return default;
            }
        }

        /// <summary>
        /// FieldRefAccess throws when the field is missing or its type doesn't match F. The failure
        /// is recorded the same way and null is returned.
        /// </summary>
        private static AccessTools.FieldRef<T, F> BuildFieldRef<T, F>(string fieldName)
        {
            try
            {
                var fieldRef = AccessTools.FieldRefAccess<T, F>(fieldName);
                _successCount++;
                return fieldRef;
            }
            catch (Exception ex)
            {
                string fullName = typeof(T).FullName + "." + fieldName;
                _failCount++;
                _failedNames.Add(fullName);
                Plugin.Log.LogError($"[PPR:접근검사] {fullName} 접근자 생성 실패 — 관련 기능만 비활성화됨: {ex.Message}");
                return null;
            }
        }
    }
}
