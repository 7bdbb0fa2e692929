// Stand-in for the Unity engine (UnityEngine): objects, GameObjects and components, transforms, maths, colours,
// time, input, a flat-ground physics world, particles, renderers, coroutines and a frame driver (EngineLoop).
// Written from the plug-in's callers and Unity's documented behaviour only.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace UnityEngine
{
    // ───────────────────────────── Errors, logging ─────────────────────────────

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    /// <summary>Thrown when a destroyed object is used (Unity's documented behaviour).</summary>
    public class MissingReferenceException : Exception
    {
        public MissingReferenceException(string message) : base(message) { }
    }

    public enum LogType { Error, Exception = 4 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        /// <summary>Raised for every Debug.Log* line (Unity's documented log hook).</summary>
        public static event LogCallback logMessageReceived;

        internal static void Emit(string condition, string stackTrace, LogType type)
        {
            logMessageReceived?.Invoke(condition, stackTrace, type);
        }
    }

    public static class Debug
    {
        public static void LogError(object message)
        {
            string text = message?.ToString() ?? "Null";
            Console.Error.WriteLine("[Error] " + text);
            Application.Emit(text, "", LogType.Error);
        }

        public static void LogException(Exception exception)
        {
            if (exception == null) return;
            Console.Error.WriteLine("[Exception] " + exception);
            Application.Emit(exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception);
        }
    }

    // ───────────────────────────── Attributes ─────────────────────────────

    /// <summary>Adding a component carrying this attribute first adds the required components that are missing.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    // ───────────────────────────── Object ─────────────────────────────

    public class Object
    {
        static int s_nextInstanceId;
        internal int m_instanceId;
        internal string m_name = "";
        internal bool m_destroyed;

        public Object() { m_instanceId = ++s_nextInstanceId; }

        public string name
        {
            get { return GetNameCore(); }
            set { SetNameCore(value); }
        }

        internal virtual string GetNameCore() { return m_name; }
        internal virtual void SetNameCore(string value) { m_name = value ?? ""; }

        static bool IsGone(Object o) { return o is null || o.m_destroyed; }

        // A destroyed object compares equal to null (documented Unity behaviour).
        public static bool operator ==(Object x, Object y)
        {
            bool xGone = IsGone(x), yGone = IsGone(y);
            if (xGone || yGone) return xGone && yGone;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) { return !(x == y); }

        public override bool Equals(object other)
        {
            if (other is Object o) return this == o;
            return other is null && m_destroyed;
        }

        public override int GetHashCode() { return m_instanceId; }

        public override string ToString()
        {
            return m_destroyed ? "null" : name + " (" + GetType().FullName + ")";
        }

        internal void ThrowIfDestroyed()
        {
            if (m_destroyed)
                throw new MissingReferenceException("The object of type '" + GetType().Name + "' has been destroyed but is still being accessed.");
        }

        // ── Instantiate ──

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            return Clone(original, null, true, position, rotation);
        }

        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            return Clone(original, parent, false, default, default);
        }

        static GameObject Clone(GameObject original, Transform parent, bool hasPose, Vector3 position, Quaternion rotation)
        {
            if (IsGone(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            return GameObject.CloneHierarchy(original, parent, hasPose, position, rotation);
        }

        /// <summary>Copy of an asset (a material, for Renderer.materials).</summary>
        internal virtual Object CloneAsset()
        {
            var copy = (Object)MemberwiseClone();
            copy.m_instanceId = ++s_nextInstanceId;
            copy.m_destroyed = false;
            copy.m_name = m_name + "(Clone)";
            copy.OnAssetCloned();
            return copy;
        }

        internal virtual void OnAssetCloned() { }

        // ── Destroy ──

        /// <summary>Destroys the object at the end of the current frame.</summary>
        public static void Destroy(Object obj) { Destroy(obj, 0f); }

        /// <summary>Destroys the object once <paramref name="t"/> seconds have passed (checked at the end of each frame).</summary>
        public static void Destroy(Object obj, float t)
        {
            if (IsGone(obj)) return;
            DestroyQueue.Add(obj, Time.timeAsDouble + Math.Max(0f, t));
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsGone(obj)) return;
            obj.DestroyNow();
        }

        internal virtual void DestroyNow() { m_destroyed = true; }
    }

    /// <summary>Assets created by code (stand-in: plain constructor or CreateInstance).</summary>
    public class ScriptableObject : Object
    {
        /// <summary>
        /// Unity sends Awake and OnEnable to a ScriptableObject made with CreateInstance. Here the
        /// instance is only constructed and gets no message.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject { return (T)Activator.CreateInstance(typeof(T), true); }
    }

    // ───────────────────────────── Destroy queue ─────────────────────────────

    internal static class DestroyQueue
    {
        struct Entry { public Object Obj; public double Due; }
        static readonly List<Entry> s_entries = new List<Entry>();

        internal static void Add(Object obj, double due) { s_entries.Add(new Entry { Obj = obj, Due = due }); }

        /// <summary>Destroys everything whose time has come, including destroys requested by OnDestroy meanwhile.</summary>
        internal static void RunDue()
        {
            while (true)
            {
                double now = Time.timeAsDouble + 1e-6;
                var due = new List<Object>();
                for (int i = 0; i < s_entries.Count; i++)
                {
                    if (s_entries[i].Due <= now)
                    {
                        due.Add(s_entries[i].Obj);
                        s_entries.RemoveAt(i);
                        i--;
                    }
                }
                if (due.Count == 0) return;
                foreach (Object o in due) Object.DestroyImmediate(o);
            }
        }
    }

    // ───────────────────────────── Messages ─────────────────────────────

    /// <summary>Unity-style messages (Awake, Start, Update...) found by reflection on the behaviour's type and its bases.</summary>
    internal static class Messages
    {
        static readonly Dictionary<(Type, string), MethodInfo> s_cache = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo Find(Type type, string name)
        {
            if (s_cache.TryGetValue((type, name), out MethodInfo found)) return found;
            found = null;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (found != null) break;
            }
            s_cache[(type, name)] = found;
            return found;
        }

        /// <summary>Calls the message if the behaviour has it; an exception is logged, as Unity does, and does not stop the caller.</summary>
        internal static void Send(MonoBehaviour target, string name)
        {
            // Only parameterless methods are found, and whatever the method returns is dropped. A
            // Start or other message written as an IEnumerator therefore never runs its body here,
            // since an iterator does nothing until MoveNext. Unity runs such a Start as a
            // coroutine.
            MethodInfo method = Find(target.GetType(), name);
            if (method == null) return;
            try
            {
                method.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }
    }

    // ───────────────────────────── GameObject ─────────────────────────────

    public sealed class GameObject : Object
    {
        /// <summary>Every live GameObject, active or not, in creation order.</summary>
        internal static readonly List<GameObject> s_live = new List<GameObject>();

        internal readonly List<Component> m_components = new List<Component>();
        internal Transform m_transform;
        internal bool m_activeSelf = true;
        internal bool m_destroying;

        public GameObject(string name) { Init(name, false); }

        public GameObject(string name, params Type[] components)
        {
            bool rect = components != null && Array.IndexOf(components, typeof(RectTransform)) >= 0;
            Init(name, rect);
            if (components == null) return;
            foreach (Type t in components)
                if (t != null && t != typeof(Transform) && t != typeof(RectTransform)) AddComponent(t);
        }

        /// <summary>A bare node for cloning: no messages are sent.</summary>
        internal GameObject(string name, bool rect, bool activeSelf)
        {
            m_activeSelf = activeSelf;
            Init(name, rect);
        }

        void Init(string name, bool rect)
        {
            m_name = name ?? "";
            m_transform = (Transform)Component.Create(rect ? typeof(RectTransform) : typeof(Transform), this);
            m_components.Add(m_transform);
            Transform.s_roots.Add(m_transform);
            s_live.Add(this);
        }

        public Transform transform { get { ThrowIfDestroyed(); return m_transform; } }

        public bool activeSelf { get { return m_activeSelf; } }

        public bool activeInHierarchy
        {
            get
            {
                if (!m_activeSelf || m_destroyed) return false;
                Transform parent = m_transform.m_parent;
                return parent is null || parent.m_gameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            ThrowIfDestroyed();
            if (m_activeSelf == value) return;
            bool wasActive = activeInHierarchy;
            m_activeSelf = value;
            bool isActive = activeInHierarchy;
            if (wasActive != isActive) PropagateActiveChange(m_transform, isActive);
        }

        /// <summary>Sends Awake/OnEnable or OnDisable to the root and the active-self GameObjects below it.</summary>
        internal static void PropagateActiveChange(Transform root, bool nowActive)
        {
            var nodes = new List<GameObject>();
            CollectFollowing(root, nodes);
            foreach (GameObject go in nodes)
            {
                if (go.m_destroyed || go.activeInHierarchy != nowActive) continue;
                foreach (Component c in go.m_components.ToArray())
                {
                    if (c.m_destroyed || go.activeInHierarchy != nowActive) continue;
                    c.OnHierarchyActiveChanged(nowActive);
                }
            }
        }

        static void CollectFollowing(Transform t, List<GameObject> into)
        {
            into.Add(t.m_gameObject);
            foreach (Transform child in t.m_children.ToArray())
                if (child.m_gameObject.m_activeSelf) CollectFollowing(child, into);
        }

        static void CollectAll(Transform t, List<GameObject> into)
        {
            into.Add(t.m_gameObject);
            foreach (Transform child in t.m_children.ToArray()) CollectAll(child, into);
        }

        // ── Components ──

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type componentType)
        {
            ThrowIfDestroyed();
            if (componentType == null || componentType.IsAbstract || componentType.IsInterface || !typeof(Component).IsAssignableFrom(componentType))
            {
                Debug.LogError("AddComponent failed: '" + componentType + "' is not a concrete component type.");
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && !(m_transform is RectTransform)) return ReplaceTransformWithRect();
                return m_transform;
            }
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                Type needed = req.m_Type0;
                if (needed == null || needed.IsAbstract) continue;
                if (GetComponent(needed) == null) AddComponent(needed);
            }
            Component c = Component.Create(componentType, this);
            m_components.Add(c);
            if (activeInHierarchy) c.OnHierarchyActiveChanged(true);
            return c;
        }

        /// <summary>Swaps the plain Transform for a RectTransform, keeping its place, local pose and children.</summary>
        RectTransform ReplaceTransformWithRect()
        {
            Transform old = m_transform;
            var rt = (RectTransform)Component.Create(typeof(RectTransform), this);
            rt.CopyLocalFrom(old);
            rt.m_parent = old.m_parent;
            rt.m_children = old.m_children;
            foreach (Transform child in rt.m_children) child.m_parent = rt;
            old.m_children = new List<Transform>();
            List<Transform> siblings = old.m_parent is null ? Transform.s_roots : old.m_parent.m_children;
            int index = siblings.IndexOf(old);
            if (index >= 0) siblings[index] = rt;
            m_components[0] = rt;
            m_transform = rt;
            old.m_destroyed = true;
            Component.Unregister(old);
            return rt;
        }

        public T GetComponent<T>()
        {
            ThrowIfDestroyed();
            foreach (Component c in m_components)
                if (!c.m_destroyed && c is T t) return t;
            return default;
        }

        public Component GetComponent(Type type)
        {
            ThrowIfDestroyed();
            foreach (Component c in m_components)
                if (!c.m_destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            ThrowIfDestroyed();
            var all = new List<T>();
            CollectInChildren(m_transform, includeInactive, all, true);
            return all.Count > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            ThrowIfDestroyed();
            var all = new List<T>();
            CollectInChildren(m_transform, includeInactive, all, false);
            return all.ToArray();
        }

        static bool CollectInChildren<T>(Transform t, bool includeInactive, List<T> into, bool firstOnly)
        {
            GameObject go = t.m_gameObject;
            if (go.m_destroyed || (!includeInactive && !go.activeInHierarchy)) return false;
            foreach (Component c in go.m_components)
            {
                if (!c.m_destroyed && c is T found)
                {
                    into.Add(found);
                    if (firstOnly) return true;
                }
            }
            foreach (Transform child in t.m_children)
                if (CollectInChildren(child, includeInactive, into, firstOnly) && firstOnly) return true;
            return false;
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            ThrowIfDestroyed();
            for (Transform t = m_transform; !(t is null); t = t.m_parent)
            {
                GameObject go = t.m_gameObject;
                if (!includeInactive && !go.activeInHierarchy) continue;
                foreach (Component c in go.m_components)
                    if (!c.m_destroyed && c is T found) return found;
            }
            return default;
        }

        // ── Destroy ──

        internal override void DestroyNow()
        {
            if (m_destroyed || m_destroying) return;
            var nodes = new List<GameObject>();
            CollectAll(m_transform, nodes);
            foreach (GameObject go in nodes) go.m_destroying = true;
            // OnDisable for everything that was running, then OnDestroy for everything that woke up.
            foreach (GameObject go in nodes)
                foreach (Component c in go.m_components.ToArray())
                    if (!c.m_destroyed) c.OnBeginDestroy();
            foreach (GameObject go in nodes)
                foreach (Component c in go.m_components.ToArray())
                    if (!c.m_destroyed) c.OnDestroyMessage();
            m_transform.DetachRaw();
            var final = new List<GameObject>();
            CollectAll(m_transform, final);
            foreach (GameObject go in final)
            {
                foreach (Component c in go.m_components)
                {
                    c.m_destroyed = true;
                    Component.Unregister(c);
                }
                go.m_destroyed = true;
                s_live.Remove(go);
            }
        }

        // ── Instantiate ──

        internal static GameObject CloneHierarchy(GameObject original, Transform parent, bool hasPose,
            Vector3 position, Quaternion rotation)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject root = CloneNodes(original, map);
            foreach (KeyValuePair<object, object> pair in new List<KeyValuePair<object, object>>(map))
                if (pair.Key is Component src && !(src is Transform)) CopyFields(src, (Component)pair.Value, map);
            root.m_name = original.m_name + "(Clone)";

            Transform rt = root.m_transform;
            if (!(parent is null)) rt.SetParentRaw(parent);
            if (hasPose)
            {
                rt.position = position;
                rt.rotation = rotation;
            }
            if (root.activeInHierarchy) PropagateActiveChange(rt, true);
            return root;
        }

        static GameObject CloneNodes(GameObject original, Dictionary<object, object> map)
        {
            var clone = new GameObject(original.m_name, original.m_transform is RectTransform, original.m_activeSelf);
            map[original] = clone;
            map[original.m_transform] = clone.m_transform;
            clone.m_transform.CopyLocalFrom(original.m_transform);
            foreach (Component c in original.m_components)
            {
                if (c.m_destroyed || c is Transform) continue;
                Component copy = Component.Create(c.GetType(), clone);
                clone.m_components.Add(copy);
                map[c] = copy;
            }
            foreach (Transform child in original.m_transform.m_children)
            {
                if (child.m_gameObject.m_destroyed) continue;
                GameObject childClone = CloneNodes(child.m_gameObject, map);
                childClone.m_transform.SetParentRaw(clone.m_transform);
            }
            return clone;
        }

        static readonly HashSet<Type> s_coreTypes = new HashSet<Type>
        {
            typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform), typeof(RectTransform),
        };

        /// <summary>Shallow field copy, remapped into the clone (lists and arrays copied); [NonSerialized] fields are not copied.</summary>
        static void CopyFields(Component src, Component dst, Dictionary<object, object> map)
        {
            // Unity's Instantiate copies only serialized fields (public, or [SerializeField]) and
            // copies serializable plain classes such as a Gradient by value. Other fields keep
            // what the new component's field initializers set. Here every instance field not
            // marked [NonSerialized] is copied, private ones included, and non-Object references
            // such as a Gradient or a Dictionary are shared between original and clone. For
            // example, a private counter changed at runtime carries over to the clone here but
            // starts fresh in Unity.
            for (Type t = src.GetType(); t != null && !s_coreTypes.Contains(t); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                    f.SetValue(dst, Remap(f.GetValue(src), map));
                }
            }
            if (src is Behaviour sb) ((Behaviour)dst).m_enabled = sb.m_enabled;
        }

        static object Remap(object value, Dictionary<object, object> map)
        {
            if (value is null) return null;
            if (value is Object && map.TryGetValue(value, out object mapped)) return mapped;
            if (value is Array array)
            {
                var copy = (Array)array.Clone();
                if (!array.GetType().GetElementType().IsValueType)
                    for (int i = 0; i < copy.Length; i++) copy.SetValue(RemapElement(copy.GetValue(i), map), i);
                return copy;
            }
            Type type = value.GetType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value) list.Add(RemapElement(item, map));
                return list;
            }
            return value;
        }

        static object RemapElement(object item, Dictionary<object, object> map)
        {
            return item is Object && map.TryGetValue(item, out object mapped) ? mapped : item;
        }
    }

    // ───────────────────────────── Components ─────────────────────────────

    public class Component : Object
    {
        [ThreadStatic] static GameObject s_constructingOwner;

        /// <summary>All live MonoBehaviours and Rigidbodies, in creation order, for the frame driver.</summary>
        internal static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        internal static readonly List<Rigidbody> s_bodies = new List<Rigidbody>();

        internal GameObject m_gameObject;

        public Component()
        {
            m_gameObject = s_constructingOwner;
            s_constructingOwner = null;
        }

        /// <summary>Creates a component owned by <paramref name="owner"/> (its gameObject is set before the subclass constructor body runs).</summary>
        internal static Component Create(Type type, GameObject owner)
        {
            s_constructingOwner = owner;
            Component c;
            try
            {
                c = (Component)Activator.CreateInstance(type, true);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                throw e.InnerException;
            }
            finally
            {
                s_constructingOwner = null;
            }
            c.m_gameObject = owner;
            if (c is MonoBehaviour mb) s_behaviours.Add(mb);
            if (c is Rigidbody rb) s_bodies.Add(rb);
            return c;
        }

        internal static void Unregister(Component c)
        {
            if (c is MonoBehaviour mb) s_behaviours.Remove(mb);
            if (c is Rigidbody rb) s_bodies.Remove(rb);
        }

        public GameObject gameObject { get { ThrowIfDestroyed(); return m_gameObject; } }

        public Transform transform { get { ThrowIfDestroyed(); return m_gameObject.transform; } }

        internal override string GetNameCore() { return m_gameObject is null ? m_name : m_gameObject.m_name; }

        internal override void SetNameCore(string value)
        {
            if (m_gameObject is null) m_name = value ?? "";
            else m_gameObject.m_name = value ?? "";
        }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T GetComponentInChildren<T>() { return gameObject.GetComponentInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return gameObject.GetComponentInParent<T>(false); }

        /// <summary>The GameObject became active (true) or inactive (false) in the hierarchy.</summary>
        internal virtual void OnHierarchyActiveChanged(bool active) { }

        /// <summary>First step of a destroy: stop running (OnDisable, coroutines).</summary>
        internal virtual void OnBeginDestroy() { }

        /// <summary>Second step of a destroy: the OnDestroy message.</summary>
        internal virtual void OnDestroyMessage() { }

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            if (this is Transform)
            {
                Debug.LogError("A Transform cannot be destroyed; destroy its GameObject instead.");
                return;
            }
            OnBeginDestroy();
            OnDestroyMessage();
            m_gameObject?.m_components.Remove(this);
            m_destroyed = true;
            Unregister(this);
        }
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;

        /// <summary>True while the behaviour counts as enabled and active (OnEnable delivered, OnDisable not yet).</summary>
        internal bool m_live;

        public bool enabled
        {
            get { return m_enabled; }
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                RefreshLive();
            }
        }

        public bool isActiveAndEnabled
        {
            get { return !m_destroyed && m_enabled && !(m_gameObject is null) && m_gameObject.activeInHierarchy; }
        }

        internal virtual bool CanGoLive { get { return true; } }

        internal void RefreshLive()
        {
            bool should = !m_destroyed && m_enabled && !(m_gameObject is null) && !m_gameObject.m_destroying
                          && m_gameObject.activeInHierarchy && CanGoLive;
            if (should == m_live) return;
            m_live = should;
            if (should) OnWentLive();
            else OnWentDead();
        }

        internal virtual void OnWentLive() { }
        internal virtual void OnWentDead() { }

        internal override void OnHierarchyActiveChanged(bool active) { RefreshLive(); }

        internal override void OnBeginDestroy()
        {
            if (!m_live) return;
            m_live = false;
            OnWentDead();
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken;
        internal bool m_started;

        internal override bool CanGoLive { get { return m_awoken; } }

        internal override void OnHierarchyActiveChanged(bool active)
        {
            if (active && !m_awoken)
            {
                m_awoken = true;
                Messages.Send(this, "Awake");
                if (m_destroyed) return;
            }
            if (!active) Coroutine.StopAllOf(this);
            RefreshLive();
        }

        internal override void OnWentLive() { Messages.Send(this, "OnEnable"); }
        internal override void OnWentDead() { Messages.Send(this, "OnDisable"); }

        internal override void OnBeginDestroy()
        {
            base.OnBeginDestroy();
            Coroutine.StopAllOf(this);
        }

        internal override void OnDestroyMessage()
        {
            if (m_awoken) Messages.Send(this, "OnDestroy");
        }

        /// <summary>Runs the routine's first step at once; later steps are resumed by the frame driver.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null)
            {
                Debug.LogError("StartCoroutine: routine is null.");
                return null;
            }
            if (m_destroyed || m_gameObject is null || !m_gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine cannot be started: the GameObject '" + name + "' is inactive.");
                return null;
            }
            return Coroutine.Start(this, routine);
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && ReferenceEquals(routine.m_owner, this)) routine.Stop();
        }
    }

    // ───────────────────────────── Coroutines ─────────────────────────────

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal static readonly List<Coroutine> s_running = new List<Coroutine>();

        internal readonly MonoBehaviour m_owner;
        readonly IEnumerator m_routine;
        internal bool m_done;
        int m_yieldFrame;
        double m_resumeAt = double.NegativeInfinity;

        Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_routine = routine;
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            s_running.Add(c);
            c.Advance();
            return c;
        }

        /// <summary>Runs the routine up to its next yield and records what it waits for.</summary>
        void Advance()
        {
            if (m_done) return;
            bool more;
            try
            {
                more = m_routine.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                Stop();
                return;
            }
            if (m_done) return;
            if (!more)
            {
                Stop();
                return;
            }
            m_yieldFrame = Time.frameCount;
            m_resumeAt = double.NegativeInfinity;
            object yielded = m_routine.Current;
            // Any other yielded value, including a Coroutine, a nested IEnumerator or another
            // YieldInstruction, only waits for the next frame here. Unity waits for a yielded
            // Coroutine or IEnumerator to finish, and resumes WaitForEndOfFrame and
            // WaitForFixedUpdate at their own points of the frame. WaitForSeconds here also
            // ignores any time scale.
            if (yielded is WaitForSeconds wait)
            {
                m_resumeAt = Time.timeAsDouble + wait.m_Seconds;
            }
        }

        internal void Stop()
        {
            if (m_done) return;
            m_done = true;
            s_running.Remove(this);
        }

        bool IsDue
        {
            get
            {
                return !m_done && Time.frameCount > m_yieldFrame
                       && Time.timeAsDouble + 1e-6 >= m_resumeAt;
            }
        }

        internal static void ResumeDue()
        {
            foreach (Coroutine c in s_running.ToArray())
                if (c.IsDue) c.Advance();
        }

        internal static void StopAllOf(MonoBehaviour owner)
        {
            foreach (Coroutine c in s_running.ToArray())
                if (ReferenceEquals(c.m_owner, owner)) c.Stop();
        }
    }

    // ───────────────────────────── Frame driver ─────────────────────────────

    /// <summary>Stand-in only: the frame loop; a Step works on the behaviours and rigidbodies that existed when the frame began.</summary>
    public static class EngineLoop
    {
        /// <summary>One frame: Start, FixedUpdate, rigidbody motion, Update, coroutines, LateUpdate, due destroys, end of per-frame input.</summary>
        public static void Step(float dt = 0.02f)
        {
            Time.BeginFrame(dt);
            MonoBehaviour[] behaviours = Component.s_behaviours.ToArray();
            Rigidbody[] bodies = Component.s_bodies.ToArray();

            foreach (MonoBehaviour b in behaviours)
            {
                if (!Runs(b) || b.m_started) continue;
                b.m_started = true;
                Messages.Send(b, "Start");
            }
            // FixedUpdate and rigidbody motion run exactly once per Step, using that Step's dt.
            // Unity runs zero or more fixed steps per frame at its own fixedDeltaTime, catching up
            // with accumulated time. For example, a 0.05 s frame with the default 0.02 s step
            // gives two or three FixedUpdates there, depending on leftover time, but one here.
            SendToStarted(behaviours, "FixedUpdate");
            foreach (Rigidbody body in bodies) body.Simulate(dt);
            SendToStarted(behaviours, "Update");
            Coroutine.ResumeDue();
            SendToStarted(behaviours, "LateUpdate");
            DestroyQueue.RunDue();
            Input.EndFrame();
        }

        /// <summary>Steps until <paramref name="seconds"/> of game time have passed.</summary>
        public static void Run(float seconds, float dt = 0.02f)
        {
            if (dt <= 0f) throw new ArgumentOutOfRangeException(nameof(dt));
            double end = Time.timeAsDouble + seconds;
            while (Time.timeAsDouble < end - 1e-6) Step(dt);
        }

        static bool Runs(MonoBehaviour b)
        {
            return !b.m_destroyed && b.m_awoken && b.m_enabled && b.m_gameObject.activeInHierarchy;
        }

        static void SendToStarted(MonoBehaviour[] behaviours, string message)
        {
            foreach (MonoBehaviour b in behaviours)
                if (b.m_started && Runs(b)) Messages.Send(b, message);
        }
    }

    public static class Time
    {
        static double s_time;
        static float s_deltaTime;
        static float s_fixedDeltaTime = 0.02f;
        static int s_frameCount;

        public static float deltaTime { get { return s_deltaTime; } }
        public static float fixedDeltaTime { get { return s_fixedDeltaTime; } }
        public static double timeAsDouble { get { return s_time; } }
        public static int frameCount { get { return s_frameCount; } }

        internal static void BeginFrame(float dt)
        {
            s_deltaTime = dt;
            // In Unity fixedDeltaTime is a project setting that does not follow the frame time;
            // here each Step overwrites it with its dt. Time also has no timeScale here, and time
            // and frameCount start at zero and advance only when EngineLoop.Step runs.
            s_fixedDeltaTime = dt;
            s_time += dt;
            s_frameCount++;
        }
    }

    public static class Screen
    {
        /// <summary>Screen size in pixels.</summary>
        public static int width { get; } = 1920;
        /// <summary>
        /// The size is fixed at 1920 by 1080 here, whereas Unity reports the current window or
        /// display size.
        /// </summary>
        public static int height { get; } = 1080;
    }

    // ───────────────────────────── Input ─────────────────────────────

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B = 98, C = 99, D = 100, E = 101, F = 102, G = 103, H = 104, I = 105, J = 106, K = 107, L = 108, M = 109, N = 110, O = 111, P = 112, Q = 113, R = 114, S = 115, T = 116, U = 117, V = 118, W = 119, X = 120, Y = 121, Z = 122,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();

        /// <summary>Pointer position in screen pixels (origin bottom-left). The setter is stand-in only.</summary>
        public static Vector3 mousePosition { get; set; }

        public static bool GetKeyDown(KeyCode key) { return s_down.Contains(key); }

        /// <summary>Stand-in only: the key goes down now; GetKeyDown is true until the end of the next frame.</summary>
        public static void PressKey(KeyCode key)
        {
            s_down.Add(key);
        }

        internal static void EndFrame()
        {
            s_down.Clear();
        }
    }

    // ───────────────────────────── Transform ─────────────────────────────

    public class Transform : Component
    {
        /// <summary>Root transforms in hierarchy order.</summary>
        internal static readonly List<Transform> s_roots = new List<Transform>();

        internal Vector3 m_localPosition;
        internal Quaternion m_localRotation = Quaternion.identity;
        internal Vector3 m_localScale = Vector3.one;
        internal Transform m_parent;
        internal List<Transform> m_children = new List<Transform>();

        protected Transform() { }

        public Vector3 localPosition { get { return m_localPosition; } set { m_localPosition = value; } }
        public Quaternion localRotation { get { return m_localRotation; } set { m_localRotation = value; } }
        public Vector3 localScale { get { return m_localScale; } set { m_localScale = value; } }

        public Vector3 position
        {
            get { return m_parent is null ? m_localPosition : m_parent.TransformPoint(m_localPosition); }
            set { m_localPosition = m_parent is null ? value : m_parent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return m_parent is null ? m_localRotation : m_parent.rotation * m_localRotation; }
            set { m_localRotation = m_parent is null ? value : Quaternion.Inverse(m_parent.rotation) * value; }
        }

        public Vector3 lossyScale
        {
            get { return m_parent is null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale); }
        }


        public Vector3 forward
        {
            get { return rotation * Vector3.forward; }
        }

        public Vector3 right { get { return rotation * Vector3.right; } }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 p = m_localPosition + m_localRotation * Vector3.Scale(m_localScale, point);
            return m_parent is null ? p : m_parent.TransformPoint(p);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 p = m_parent is null ? point : m_parent.InverseTransformPoint(point);
            p = Quaternion.Inverse(m_localRotation) * (p - m_localPosition);
            return DivideScale(p, m_localScale);
        }

        static Vector3 DivideScale(Vector3 v, Vector3 s)
        {
            return new Vector3(s.x != 0f ? v.x / s.x : 0f, s.y != 0f ? v.y / s.y : 0f, s.z != 0f ? v.z / s.z : 0f);
        }

        public Transform parent
        {
            get { return m_parent; }
        }

        public int childCount { get { return m_children.Count; } }

        public Transform GetChild(int index)
        {
            if (index < 0 || index >= m_children.Count) throw new UnityException("Transform child out of bounds");
            return m_children[index];
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (!(parent is null) && parent.IsChildOf(this))
            {
                Debug.LogError("SetParent: a transform cannot become a child of itself or of its own descendant.");
                return;
            }
            if (ReferenceEquals(parent, m_parent)) return;
            GameObject go = m_gameObject;
            bool wasActive = go.activeInHierarchy;
            Vector3 worldPos = position;
            Quaternion worldRot = rotation;
            Vector3 worldScale = lossyScale;
            SetParentRaw(parent);
            if (worldPositionStays)
            {
                position = worldPos;
                rotation = worldRot;
                m_localScale = parent is null ? worldScale : DivideScale(worldScale, parent.lossyScale);
            }
            bool isActive = go.activeInHierarchy;
            if (wasActive != isActive) GameObject.PropagateActiveChange(this, isActive);
        }

        /// <summary>Moves the node in the hierarchy lists only; no pose change, no messages.</summary>
        internal void SetParentRaw(Transform parent)
        {
            DetachRaw();
            m_parent = parent;
            if (parent is null) s_roots.Add(this);
            else parent.m_children.Add(this);
        }

        internal void DetachRaw()
        {
            if (m_parent is null) s_roots.Remove(this);
            else m_parent.m_children.Remove(this);
            m_parent = null;
        }

        /// <summary>Direct child by name, or a path of names separated by '/'.</summary>
        public Transform Find(string n)
        {
            if (n == null) return null;
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current.m_children)
                {
                    if (child.m_gameObject.m_name == part)
                    {
                        next = child;
                        break;
                    }
                }
                if (next is null) return null;
                current = next;
            }
            return current;
        }

        /// <summary>True when this transform is <paramref name="parent"/> or lies below it.</summary>
        public bool IsChildOf(Transform parent)
        {
            if (parent is null) return false;
            for (Transform t = this; !(t is null); t = t.m_parent)
                if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        internal virtual void CopyLocalFrom(Transform source)
        {
            m_localPosition = source.m_localPosition;
            m_localRotation = source.m_localRotation;
            m_localScale = source.m_localScale;
        }
    }

    /// <summary>UI transform: its rect follows from anchors and offsets in the parent's rect; without a RectTransform parent it spans the screen.</summary>
    public sealed class RectTransform : Transform
    {
        internal Vector2 m_anchorMin = new Vector2(0.5f, 0.5f);
        internal Vector2 m_anchorMax = new Vector2(0.5f, 0.5f);
        /// <summary>
        /// Here anchoredPosition is kept apart from the Transform's localPosition: setting one
        /// leaves the other unchanged. Position, TransformPoint and the screen rect therefore never
        /// see each other's changes. In Unity the two are linked, so moving an anchored UI element
        /// also moves its transform.
        /// </summary>
        internal Vector2 m_anchoredPosition;
        internal Vector2 m_sizeDelta = new Vector2(100f, 100f);
        internal Vector2 m_pivot = new Vector2(0.5f, 0.5f);

        RectTransform() { }

        public Vector2 anchorMin { get { return m_anchorMin; } set { m_anchorMin = value; } }
        public Vector2 anchorMax { get { return m_anchorMax; } set { m_anchorMax = value; } }
        public Vector2 anchoredPosition { get { return m_anchoredPosition; } set { m_anchoredPosition = value; } }
        public Vector2 sizeDelta { get { return m_sizeDelta; } set { m_sizeDelta = value; } }
        public Vector2 pivot { get { return m_pivot; } set { m_pivot = value; } }

        /// <summary>Lower-left corner relative to the lower-left anchor.</summary>
        public Vector2 offsetMin
        {
            get { return m_anchoredPosition - Vector2.Scale(m_sizeDelta, m_pivot); }
            set
            {
                Vector2 max = offsetMax;
                m_sizeDelta = max - value;
                m_anchoredPosition = value + Vector2.Scale(m_sizeDelta, m_pivot);
            }
        }

        /// <summary>Upper-right corner relative to the upper-right anchor.</summary>
        public Vector2 offsetMax
        {
            get { return m_anchoredPosition + Vector2.Scale(m_sizeDelta, Vector2.one - m_pivot); }
            set
            {
                Vector2 min = offsetMin;
                m_sizeDelta = value - min;
                m_anchoredPosition = min + Vector2.Scale(m_sizeDelta, m_pivot);
            }
        }

        static Vector2 ScreenSize { get { return new Vector2(Screen.width, Screen.height); } }

        /// <summary>The rectangle in local space, relative to the pivot.</summary>
        public Rect rect
        {
            get
            {
                // A RectTransform with no RectTransform parent spans the whole screen here,
                // whatever its own anchors and sizeDelta, as if it were the root of a
                // screen-space-overlay Canvas. In Unity a parentless RectTransform without a
                // Canvas keeps its sizeDelta. Example: a root with sizeDelta 100 by 100 and pivot
                // 0.5 reports the rect (-960, -540, 1920, 1080) here.
                Vector2 size = m_parent is RectTransform p
                    ? Vector2.Scale(p.rect.size, m_anchorMax - m_anchorMin) + m_sizeDelta
                    : ScreenSize;
                return new Rect(-m_pivot.x * size.x, -m_pivot.y * size.y, size.x, size.y);
            }
        }

        /// <summary>Screen position (pixels, origin bottom-left) of the pivot.</summary>
        internal Vector2 PivotOnScreen()
        {
            if (m_parent is RectTransform p)
            {
                Rect pr = p.rect;
                Vector2 anchorLow = pr.min + Vector2.Scale(m_anchorMin, pr.size);
                Vector2 anchorHigh = pr.min + Vector2.Scale(m_anchorMax, pr.size);
                Vector2 anchorRef = anchorLow + Vector2.Scale(anchorHigh - anchorLow, m_pivot);
                return p.PivotOnScreen() + anchorRef + m_anchoredPosition;
            }
            return Vector2.Scale(m_pivot, ScreenSize);
        }

        /// <summary>
        /// Only anchors, offsets and pivots are used here; localScale, localRotation and parent
        /// scale are ignored. Unity's screen-point test goes through the world corners, so it
        /// follows scaled or rotated elements.
        /// </summary>
        internal Rect ScreenRect()
        {
            Rect r = rect;
            Vector2 at = PivotOnScreen();
            return new Rect(at.x + r.x, at.y + r.y, r.width, r.height);
        }

        internal override void CopyLocalFrom(Transform source)
        {
            base.CopyLocalFrom(source);
            if (source is RectTransform r)
            {
                m_anchorMin = r.m_anchorMin;
                m_anchorMax = r.m_anchorMax;
                m_anchoredPosition = r.m_anchoredPosition;
                m_sizeDelta = r.m_sizeDelta;
                m_pivot = r.m_pivot;
            }
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>Screen-space-overlay test: is the screen point (pixels, origin bottom-left) inside the rect?</summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint)
        {
            if (rect == null) return false;
            return rect.ScreenRect().Contains(screenPoint);
        }
    }

    // ───────────────────────────── Physics ─────────────────────────────

    public class Rigidbody : Component
    {
        Vector3 m_velocity;
        float m_mass = 1f;

        public Vector3 velocity { get { return m_velocity; } set { m_velocity = value; } }
        public Vector3 linearVelocity { get { return m_velocity; } set { m_velocity = value; } }
        public float mass { get { return m_mass; } set { m_mass = value; } }

        /// <summary>One fixed step: a body on an active GameObject moves by velocity * dt (no gravity); the ground at y = 0 stops it.</summary>
        internal void Simulate(float dt)
        {
            // Unity's Rigidbody has gravity on by default and collides with colliders. Here there
            // is neither, and the only stop is the ground plane, which is met only by a step that
            // crosses from y ≥ 0 to below. Example: y 0.5, velocity y -50 and dt 0.02 give a
            // target y of -0.5, which is clamped to 0 with the downward velocity zeroed. A body
            // already below 0 keeps moving.
            if (m_destroyed || !m_gameObject.activeInHierarchy) return;
            Transform t = m_gameObject.m_transform;
            Vector3 from = t.position;
            Vector3 to = from + m_velocity * dt;
            if (from.y >= 0f && to.y < 0f)
            {
                to.y = 0f;
                if (m_velocity.y < 0f) m_velocity.y = 0f;
            }
            t.position = to;
        }
    }

    public class Collider : Component { }

    public struct RaycastHit
    {
        public Vector3 normal { get; set; }
        public float distance { get; set; }
    }

    public struct LayerMask
    {
        // The stand-in's fixed layer table (Unity's "Default", then from layer 8 the names the plug-in and the game use).
        static readonly string[] s_layerNames = BuildLayerNames();

        static string[] BuildLayerNames()
        {
            var names = new string[32];
            names[0] = "Default";
            // Unity's built-in layers TransparentFX (1), Ignore Raycast (2), Water (4) and UI (5)
            // are not in this table. NameToLayer("UI") therefore gives -1 here but 5 in Unity, and
            // GetMask skips such names.
            string[] custom = { "static_solid", "Default_small", "piece", "terrain", "viewblock", "vehicle" };
            for (int i = 0; i < custom.Length; i++) names[8 + i] = custom[i];
            return names;
        }

        public static int NameToLayer(string layerName)
        {
            return layerName == null ? -1 : Array.IndexOf(s_layerNames, layerName);
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            if (layerNames == null) return 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    /// <summary>The stand-in world: flat ground at y = 0 on the "terrain" layer, facing up, and nothing else.</summary>
    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;

        static readonly int s_groundLayer = LayerMask.NameToLayer("terrain");

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            return CastGround(origin, direction, maxDistance, layerMask, out hitInfo);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
        {
            return CastGround(origin, direction, maxDistance, DefaultRaycastLayers, out hitInfo);
        }

        static bool CastGround(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, out RaycastHit hit)
        {
            hit = default;
            if ((layerMask & (1 << s_groundLayer)) == 0) return false;
            float length = direction.magnitude;
            if (length < 1e-6f) return false;
            Vector3 dir = direction / length;
            // The ground is one-sided: only rays starting on or above it and going down meet it.
            if (origin.y < 0f || dir.y >= 0f) return false;
            float distance = origin.y / -dir.y;
            if (distance > maxDistance) return false;
            hit = new RaycastHit
            {
                normal = Vector3.up,
                distance = distance,
            };
            return true;
        }
    }

    // ───────────────────────────── Rendering, lights, animation ─────────────────────────────

    /// <summary>A material is a named set of colour properties; SetColor adds a property.</summary>
    public class Material : Object
    {
        Dictionary<string, Color> m_colors = new Dictionary<string, Color>();

        /// <summary>Stand-in constructor: an empty material with this name.</summary>
        public Material(string name) { m_name = name ?? ""; }

        /// <summary>
        /// HasProperty is true here only for names already given a value with SetColor. Reading an
        /// unset colour silently gives the default colour with all channels zero. In Unity the
        /// properties come from the material's shader, and reading a colour the shader lacks logs
        /// an error.
        /// </summary>
        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }

        public bool HasProperty(string propertyName)
        {
            return propertyName != null && m_colors.ContainsKey(propertyName);
        }

        public Color GetColor(string propertyName)
        {
            return propertyName != null && m_colors.TryGetValue(propertyName, out Color c) ? c : default;
        }

        public void SetColor(string propertyName, Color value) { m_colors[propertyName] = value; }

        internal override void OnAssetCloned()
        {
            m_colors = new Dictionary<string, Color>(m_colors);
        }
    }

    public class Renderer : Component
    {
        Material[] m_sharedMaterials = new Material[0];
        // Whether `materials` already made this renderer's own copies (not carried over to a clone).
        [NonSerialized] bool m_ownsMaterials;

        public Material[] sharedMaterials
        {
            set
            {
                m_sharedMaterials = value != null ? (Material[])value.Clone() : new Material[0];
                m_ownsMaterials = false;
            }
        }

        /// <summary>This renderer's own copies of its materials: the first read clones the shared ones, later reads return the same instances.</summary>
        public Material[] materials
        {
            get
            {
                if (!m_ownsMaterials)
                {
                    var own = new Material[m_sharedMaterials.Length];
                    for (int i = 0; i < own.Length; i++)
                        own[i] = m_sharedMaterials[i] is null ? null : (Material)m_sharedMaterials[i].CloneAsset();
                    m_sharedMaterials = own;
                    m_ownsMaterials = true;
                }
                return (Material[])m_sharedMaterials.Clone();
            }
        }
    }

    public class Light : Behaviour
    {
        Color m_color = Color.white;

        public Color color { get { return m_color; } set { m_color = value; } }
    }

    public class Animator : Behaviour
    {
        float m_speed = 1f;

        public float speed { get { return m_speed; } set { m_speed = value; } }
    }

    public sealed class Sprite : Object { }

    // ───────────────────────────── Particles ─────────────────────────────

    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1 }

    /// <summary>A looping particle system that plays while active; `main` and `colorOverLifetime` are views that write through to it.</summary>
    public class ParticleSystem : Component
    {
        MinMaxGradient m_startColor = new MinMaxGradient(Color.white);
        MinMaxCurve m_startSize = new MinMaxCurve(1f);
        ParticleSystemScalingMode m_scalingMode = ParticleSystemScalingMode.Local;
        bool m_colorOverLifetimeEnabled;
        MinMaxGradient m_colorOverLifetime = new MinMaxGradient(new Gradient());
        [NonSerialized] bool m_playing;

        public MainModule main { get { return new MainModule(this); } }
        public ColorOverLifetimeModule colorOverLifetime { get { return new ColorOverLifetimeModule(this); } }

        public bool isPlaying { get { return m_playing; } }

        internal override void OnHierarchyActiveChanged(bool active)
        {
            // Playback here simply follows the GameObject's active state: there is no playOnAwake,
            // Play, Stop or emission, and startSize has no setter. In Unity a system starts on
            // activation only when playOnAwake is set, and can be started and stopped from code.
            m_playing = active;
        }

        public struct MainModule
        {
            readonly ParticleSystem m_system;
            internal MainModule(ParticleSystem system) { m_system = system; }

            public MinMaxGradient startColor { get { return m_system.m_startColor; } set { m_system.m_startColor = value; } }
            public MinMaxCurve startSize { get { return m_system.m_startSize; } }
            public ParticleSystemScalingMode scalingMode { get { return m_system.m_scalingMode; } set { m_system.m_scalingMode = value; } }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem m_system;
            internal ColorOverLifetimeModule(ParticleSystem system) { m_system = system; }

            public bool enabled { get { return m_system.m_colorOverLifetimeEnabled; } set { m_system.m_colorOverLifetimeEnabled = value; } }
            public MinMaxGradient color { get { return m_system.m_colorOverLifetime; } set { m_system.m_colorOverLifetime = value; } }
        }

        public struct MinMaxGradient
        {
            Color m_color;
            Gradient m_gradient;

            public MinMaxGradient(Color color)
            {
                m_color = color;
                m_gradient = null;
            }

            public MinMaxGradient(Gradient gradient)
            {
                m_color = default;
                m_gradient = gradient;
            }

            public Color color { get { return m_color; } }
            public Gradient gradient { get { return m_gradient; } }
        }

        public struct MinMaxCurve
        {
            float m_constant;

            public MinMaxCurve(float constant)
            {
                m_constant = constant;
            }

            public float constant { get { return m_constant; } }
        }
    }

    // ───────────────────────────── Maths ─────────────────────────────

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;
        public const float Rad2Deg = 180f / PI;
        public const float Epsilon = float.Epsilon;

        public static float Abs(float f) { return Math.Abs(f); }

        public static float Min(float a, float b) { return a < b ? a : b; }

        public static float Max(float a, float b) { return a > b ? a : b; }
        public static int Max(int a, int b) { return a > b ? a : b; }

        public static float Clamp(float value, float min, float max) { return value < min ? min : value > max ? max : value; }
        public static int Clamp(int value, int min, int max) { return value < min ? min : value > max ? max : value; }
        public static float Clamp01(float value) { return Clamp(value, 0f, 1f); }

        public static float Lerp(float a, float b, float t) { return a + (b - a) * Clamp01(t); }

        /// <summary>Equal within a relative tolerance of 1e-6 (with a tiny absolute floor).</summary>
        public static bool Approximately(float a, float b)
        {
            return Abs(b - a) < Max(1e-6f * Max(Abs(a), Abs(b)), Epsilon * 8f);
        }

        public static float Cos(float f) { return (float)Math.Cos(f); }
        public static float Acos(float f) { return (float)Math.Acos(f); }
        public static int CeilToInt(float f) { return (int)Math.Ceiling(f); }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public static Vector2 zero { get { return new Vector2(0f, 0f); } }
        public static Vector2 one { get { return new Vector2(1f, 1f); } }

        public float magnitude { get { return (float)Math.Sqrt(x * x + y * y); } }

        public static float Distance(Vector2 a, Vector2 b) { return (a - b).magnitude; }
        public static Vector2 Scale(Vector2 a, Vector2 b) { return new Vector2(a.x * b.x, a.y * b.y); }

        public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.x + b.x, a.y + b.y); }
        public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.x - b.x, a.y - b.y); }

        public static implicit operator Vector2(Vector3 v) { return new Vector2(v.x, v.y); }
    }

    public struct Vector3 : IEquatable<Vector3>
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }
        public static Vector3 one { get { return new Vector3(1f, 1f, 1f); } }
        public static Vector3 up { get { return new Vector3(0f, 1f, 0f); } }
        public static Vector3 down { get { return new Vector3(0f, -1f, 0f); } }
        public static Vector3 forward { get { return new Vector3(0f, 0f, 1f); } }
        public static Vector3 right { get { return new Vector3(1f, 0f, 0f); } }

        public float sqrMagnitude { get { return x * x + y * y + z * z; } }
        public float magnitude { get { return (float)Math.Sqrt(x * x + y * y + z * z); } }

        public Vector3 normalized { get { return Normalize(this); } }

        public void Normalize() { this = Normalize(this); }

        public static Vector3 Normalize(Vector3 value)
        {
            float m = value.magnitude;
            return m > 1e-5f ? value / m : zero;
        }

        public static float Dot(Vector3 a, Vector3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }

        public static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }

        public static float Distance(Vector3 a, Vector3 b) { return (a - b).magnitude; }

        /// <summary>Unsigned angle in degrees between two vectors (0 when either is zero).</summary>
        public static float Angle(Vector3 from, Vector3 to)
        {
            double denominator = Math.Sqrt((double)from.sqrMagnitude * to.sqrMagnitude);
            if (denominator < 1e-15) return 0f;
            double cos = Math.Max(-1.0, Math.Min(1.0, Dot(from, to) / denominator));
            return (float)(Math.Acos(cos) * (180.0 / Math.PI));
        }

        public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal)
        {
            float sqr = planeNormal.sqrMagnitude;
            if (sqr < Mathf.Epsilon) return vector;
            return vector - planeNormal * (Dot(vector, planeNormal) / sqr);
        }

        public static Vector3 Scale(Vector3 a, Vector3 b) { return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z); }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator -(Vector3 a) { return new Vector3(-a.x, -a.y, -a.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
        public static Vector3 operator /(Vector3 a, float d) { return new Vector3(a.x / d, a.y / d, a.z / d); }

        public bool Equals(Vector3 other) { return x.Equals(other.x) && y.Equals(other.y) && z.Equals(other.z); }
        public override bool Equals(object other) { return other is Vector3 v && Equals(v); }
        public override int GetHashCode() { return HashCode.Combine(x, y, z); }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
        }
    }

    /// <summary>Unit quaternion rotations (Hamilton product; Euler angles applied Z, then X, then Y).</summary>
    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity { get { return new Quaternion(0f, 0f, 0f, 1f); } }

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
                a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            float s = q.w;
            return u * (2f * Vector3.Dot(u, v)) + v * (s * s - Vector3.Dot(u, u)) + Vector3.Cross(u, v) * (2f * s);
        }

        public static float Dot(Quaternion a, Quaternion b) { return a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w; }

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            Vector3 n = axis.normalized;
            if (n.sqrMagnitude < 1e-12f) return identity;
            double half = angle * Math.PI / 360.0;
            float s = (float)Math.Sin(half);
            return new Quaternion(n.x * s, n.y * s, n.z * s, (float)Math.Cos(half));
        }

        public static Quaternion Euler(float x, float y, float z)
        {
            return AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
        }

        public static Quaternion LookRotation(Vector3 forward) { return LookRotation(forward, Vector3.up); }

        /// <summary>The rotation whose forward axis is <paramref name="forward"/> and whose up axis leans toward <paramref name="upwards"/>.</summary>
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            Vector3 f = forward.normalized;
            // A zero forward vector silently returns identity here, while Unity logs a "Look
            // rotation viewing vector is zero" message in that case.
            if (f.sqrMagnitude < 1e-12f) return identity;
            Vector3 r = Vector3.Cross(upwards, f);
            if (r.sqrMagnitude < 1e-12f)
            {
                Vector3 helper = Math.Abs(f.x) < 0.9f ? Vector3.right : Vector3.up;
                r = Vector3.Cross(Vector3.Cross(f, helper), f);
            }
            r = r.normalized;
            Vector3 u = Vector3.Cross(f, r);
            return FromAxes(r, u, f);
        }

        static Quaternion FromAxes(Vector3 r, Vector3 u, Vector3 f)
        {
            float m00 = r.x, m01 = u.x, m02 = f.x;
            float m10 = r.y, m11 = u.y, m12 = f.y;
            float m20 = r.z, m21 = u.z, m22 = f.z;
            float trace = m00 + m11 + m22;
            Quaternion q;
            if (trace > 0f)
            {
                float s = (float)Math.Sqrt(trace + 1f) * 2f;
                q = new Quaternion((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s);
            }
            else if (m00 > m11 && m00 > m22)
            {
                float s = (float)Math.Sqrt(1f + m00 - m11 - m22) * 2f;
                q = new Quaternion(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s);
            }
            else if (m11 > m22)
            {
                float s = (float)Math.Sqrt(1f + m11 - m00 - m22) * 2f;
                q = new Quaternion((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s);
            }
            else
            {
                float s = (float)Math.Sqrt(1f + m22 - m00 - m11) * 2f;
                q = new Quaternion((m02 + m20) / s, (m12 + m21) / s, 0.25f * s, (m10 - m01) / s);
            }
            return Normalize(q);
        }

        public static Quaternion Inverse(Quaternion q)
        {
            float n = Dot(q, q);
            if (n < 1e-12f) return q;
            return new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n);
        }

        public static Quaternion Normalize(Quaternion q)
        {
            float m = (float)Math.Sqrt(Dot(q, q));
            if (m < 1e-12f) return identity;
            return new Quaternion(q.x / m, q.y / m, q.z / m, q.w / m);
        }
    }

    public struct Rect
    {
        float m_x, m_y, m_width, m_height;

        public Rect(float x, float y, float width, float height)
        {
            m_x = x;
            m_y = y;
            m_width = width;
            m_height = height;
        }

        public float x { get { return m_x; } }
        public float y { get { return m_y; } }
        public float width { get { return m_width; } }
        public float height { get { return m_height; } }
        public float xMin { get { return Math.Min(m_x, m_x + m_width); } }
        public float xMax { get { return Math.Max(m_x, m_x + m_width); } }
        public float yMin { get { return Math.Min(m_y, m_y + m_height); } }
        public float yMax { get { return Math.Max(m_y, m_y + m_height); } }
        public Vector2 size { get { return new Vector2(m_width, m_height); } }
        public Vector2 min { get { return new Vector2(xMin, yMin); } }

        /// <summary>Inclusive of the lower edges, exclusive of the upper ones.</summary>
        public bool Contains(Vector2 point)
        {
            return point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;
        }
    }

    // ───────────────────────────── Colour ─────────────────────────────

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white { get { return new Color(1f, 1f, 1f, 1f); } }

        /// <summary>Scales all four channels, alpha included.</summary>
        public static Color operator *(Color c, float f) { return new Color(c.r * f, c.g * f, c.b * f, c.a * f); }
    }

    public static class ColorUtility
    {
        static readonly Dictionary<string, string> s_named = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["red"] = "FF0000FF", ["cyan"] = "00FFFFFF", ["blue"] = "0000FFFF", ["darkblue"] = "0000A0FF",
            ["lightblue"] = "ADD8E6FF", ["purple"] = "800080FF", ["yellow"] = "FFFF00FF", ["lime"] = "00FF00FF",
            ["fuchsia"] = "FF00FFFF", ["white"] = "FFFFFFFF", ["silver"] = "C0C0C0FF", ["grey"] = "808080FF",
            ["gray"] = "808080FF", ["black"] = "000000FF", ["orange"] = "FFA500FF", ["brown"] = "A52A2AFF",
            ["maroon"] = "800000FF", ["green"] = "008000FF", ["olive"] = "808000FF", ["navy"] = "000080FF",
            ["teal"] = "008080FF", ["aqua"] = "00FFFFFF", ["magenta"] = "FF00FFFF",
        };

        /// <summary>Parses "#RGB", "#RGBA", "#RRGGBB", "#RRGGBBAA" or a colour name.</summary>
        public static bool TryParseHtmlString(string htmlString, out Color color)
        {
            color = default;
            if (string.IsNullOrEmpty(htmlString)) return false;
            string hex;
            if (htmlString[0] == '#')
            {
                hex = htmlString.Substring(1);
                if (hex.Length == 3 || hex.Length == 4)
                {
                    var expanded = new char[hex.Length * 2];
                    for (int i = 0; i < hex.Length; i++) expanded[2 * i] = expanded[2 * i + 1] = hex[i];
                    hex = new string(expanded);
                }
                if (hex.Length == 6) hex += "FF";
                if (hex.Length != 8) return false;
            }
            else if (!s_named.TryGetValue(htmlString, out hex))
            {
                return false;
            }
            var channels = new float[4];
            for (int i = 0; i < 4; i++)
            {
                if (!byte.TryParse(hex.AsSpan(2 * i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte v)) return false;
                channels[i] = v / 255f;
            }
            color = new Color(channels[0], channels[1], channels[2], channels[3]);
            return true;
        }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    /// <summary>Colour and alpha keys, each kept sorted by time.</summary>
    public class Gradient
    {
        GradientColorKey[] m_colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] m_alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientColorKey[] colorKeys
        {
            get { return (GradientColorKey[])m_colorKeys.Clone(); }
            set { m_colorKeys = Sorted(value, k => k.time); }
        }

        public GradientAlphaKey[] alphaKeys
        {
            get { return (GradientAlphaKey[])m_alphaKeys.Clone(); }
            set { m_alphaKeys = Sorted(value, k => k.time); }
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        static T[] Sorted<T>(T[] keys, Func<T, float> time)
        {
            var copy = keys != null ? (T[])keys.Clone() : new T[0];
            var indices = new int[copy.Length];
            for (int i = 0; i < indices.Length; i++) indices[i] = i;
            Array.Sort(indices, (p, q) => { int c = time(copy[p]).CompareTo(time(copy[q])); return c != 0 ? c : p.CompareTo(q); });
            var result = new T[copy.Length];
            for (int i = 0; i < result.Length; i++) result[i] = copy[indices[i]];
            return result;
        }
    }
}
