// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component,
// Behaviour, MonoBehaviour): life cycle, components, hierarchy, Instantiate and Destroy; and the
// UnityEngine.SceneManagement namespace, which the add-on imports without using.
// No rendering or physics; the host loop that drives it is in HostLoop.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextId = 1;
        private static readonly List<WeakReference<Object>> s_all = new List<WeakReference<Object>>();
        private readonly int m_instanceId = s_nextId++;

        protected Object() { s_all.Add(new WeakReference<Object>(this)); }

        /// <summary>Every live object, scene objects and assets alike.</summary>
        internal static IEnumerable<Object> AllObjects()
        {
            s_all.RemoveAll(w => !w.TryGetTarget(out Object o) || o.m_destroyed);
            foreach (WeakReference<Object> w in s_all.ToArray())
                if (w.TryGetTarget(out Object o)) yield return o;
        }
        internal bool m_destroyed;
        private string m_name = "";

        public virtual string name { get => m_name; set => m_name = value ?? ""; }
        public int GetInstanceID() => m_instanceId;

        internal static bool IsAlive(Object o) => (object)o != null && !o.m_destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !IsAlive(a), bNull = !IsAlive(b);
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => IsAlive(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !IsAlive(this);
        public override int GetHashCode() => m_instanceId;
        public override string ToString() => $"{name} ({GetType().FullName})";

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj)) return;
            HostLoop.ScheduleDestroy(obj, t);
        }

        internal virtual void DestroyNow() { m_destroyed = true; }


        public static T Instantiate<T>(T original) where T : Object => (T)CloneObject(original, null, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)CloneObject(original, parent, null, null);
        /// <summary>
        /// worldPositionStays is ignored, so the copy always keeps its local position, rotation and
        /// scale under the parent. Unity does the same for false, but with true it keeps the copy's
        /// world placement instead.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)CloneObject(original, parent, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)CloneObject(original, null, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)CloneObject(original, parent, position, rotation);
        public static Object Instantiate(Object original) => CloneObject(original, null, null, null);

        private static Object CloneObject(Object original, Transform parent, Vector3? position, Quaternion? rotation)
        {
            if (!IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject sourceGo = original is GameObject g ? g : (original as Component)?.gameObject;
            if (sourceGo == null)
            {
                Object copy = (Object)Activator.CreateInstance(original.GetType(), true);
                Cloning.CopyFields(original, copy, new Dictionary<object, object>());
                copy.name = original.name + "(Clone)";
                return copy;
            }

            GameObject result = Cloning.CloneHierarchy(sourceGo, parent, position, rotation, out Dictionary<object, object> map);
            return original is GameObject ? result : (Object)map[original];
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
        /// <summary>
        /// includeInactive is ignored and objects on inactive GameObjects are always left out,
        /// unlike Unity, which includes them when it is true.
        /// </summary>
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType<T>();
        public static Object[] FindObjectsOfType(Type type)
        {
            List<Object> found = new List<Object>();
            foreach (GameObject go in GameObject.s_scene.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) found.Add(go);
                foreach (Component c in go.m_components)
                    if (IsAlive(c) && type.IsInstanceOfType(c)) found.Add(c);
            }
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_scene = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;
        internal bool m_isAsset;
        private Transform m_transform;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components) : this(name, false)
        {
            foreach (Type t in components) AddComponent(t);
        }

        internal GameObject(string name, bool asset)
        {
            this.name = name;
            m_isAsset = asset;
            m_transform = new Transform();
            m_transform.m_gameObject = this;
            m_components.Add(m_transform);
            if (!asset) s_scene.Add(this);
        }

        public Transform transform => m_transform;
        public GameObject gameObject => this;
        public int layer { get; set; }
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => !m_isAsset && IsAlive(this) && m_activeSelf && (m_transform.parent == null || m_transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            List<Behaviour> before = m_isAsset ? new List<Behaviour>() : CollectActiveBehaviours();
            m_activeSelf = value;
            if (m_isAsset) return;
            if (value)
                foreach (GameObject go in Transform.Walk(this, false)) go.RunAwakeAndEnable();
            else
                foreach (Behaviour b in before) if (!b.isActiveAndEnabled) b.CallMessage("OnDisable");
        }

        private List<Behaviour> CollectActiveBehaviours()
        {
            List<Behaviour> list = new List<Behaviour>();
            foreach (GameObject go in Transform.Walk(this, true))
                if (go.activeInHierarchy)
                    list.AddRange(go.m_components.OfType<Behaviour>().Where(b => b.enabled));
            return list;
        }

        internal void RunAwakeAndEnable()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in m_components.ToArray()) c?.OnActivated();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return m_transform;
            if (typeof(Transform).IsAssignableFrom(type)) return m_transform = m_transform.ReplaceWith((Transform)Activator.CreateInstance(type, true));
            Component c = (Component)Activator.CreateInstance(type, true);
            c.m_gameObject = this;
            m_components.Add(c);
            foreach (RequireComponent req in type.GetCustomAttributes<RequireComponent>(true))
                foreach (Type t in req.Types)
                    if (t != null && GetComponent(t) == null) AddComponent(t);
            c.OnAdded();
            c.OnActivated();
            return c;
        }

        /// <summary>Adds an empty slot that stands for a component whose script no assembly has.</summary>
        internal void AddMissingScript() => m_components.Add(null);

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => m_components.FirstOrDefault(c => IsAlive(c) && type.IsInstanceOfType(c));
        public Component GetComponent(string type) => m_components.FirstOrDefault(c => IsAlive(c) && c.GetType().Name == type);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && (!(component is Object o) || IsAlive(o)); }

        public T[] GetComponents<T>()
        {
            // A missing script stays as a null entry when Components are asked for, as in Unity.
            if (typeof(T) == typeof(Component))
                return m_components.Where(c => c == null || !c.m_destroyed).Cast<T>().ToArray();
            return m_components.Where(c => IsAlive(c) && c is T).Cast<T>().ToArray();
        }

        public Component[] GetComponents(Type type) => m_components.Where(c => IsAlive(c) && type.IsInstanceOfType(c)).ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => GetComponentsInChildren(type, includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
            => GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);

        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            List<Component> found = new List<Component>();
            foreach (GameObject go in Transform.Walk(this, includeInactive))
                if (includeInactive || go.m_activeSelf)
                    found.AddRange(go.m_components.Where(c => IsAlive(c) && type.IsInstanceOfType(c)));
            return found.ToArray();
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
        /// <summary>
        /// includeInactive is ignored, so every ancestor is searched whether active or not, unlike
        /// Unity, which with false skips components on inactive GameObjects.
        /// </summary>
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            for (Transform t = m_transform; t != null; t = t.parent)
                found.AddRange(t.gameObject.GetComponents<T>());
            return found.ToArray();
        }

        public static GameObject Find(string name)
        {
            if (name.Contains('/'))
            {
                string[] parts = name.Trim('/').Split('/');
                GameObject root = s_scene.FirstOrDefault(g => g.activeInHierarchy && g.transform.parent == null && g.name == parts[0]);
                Transform found = parts.Length == 1 || root == null ? root?.transform : root.transform.Find(string.Join("/", parts.Skip(1)));
                return found != null && found.gameObject.activeInHierarchy ? found.gameObject : null;
            }
            return s_scene.FirstOrDefault(g => g.activeInHierarchy && g.name == name);
        }


        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            foreach (Transform child in m_transform.m_children.ToArray()) child.gameObject.DestroyNow();
            bool wasActive = activeInHierarchy;
            foreach (Component c in m_components.ToArray())
                if (c != null) c.DestroyComponent(wasActive);
            m_transform.parent?.m_children.Remove(m_transform);
            m_destroyed = true;
            s_scene.Remove(this);
        }
    }

    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type[] Types;
        public RequireComponent(Type type) { Types = new[] { type }; }
        /// <summary>
        /// Only the one-type and two-type forms exist in this stub, whereas Unity also has a
        /// constructor taking three types.
        /// </summary>
        public RequireComponent(Type type, Type type2) { Types = new[] { type, type2 }; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public int order;
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    /// <summary>
    /// Header, Tooltip and Range discard their arguments and expose no fields, unlike Unity, which
    /// keeps them in header, tooltip, and min and max.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        public override string name { get => m_gameObject?.name ?? base.name; set { if (m_gameObject != null) m_gameObject.name = value; } }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_gameObject.GetComponents(results);
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_gameObject.GetComponentsInChildren(includeInactive, results);
        public void GetComponentsInChildren<T>(List<T> results) => m_gameObject.GetComponentsInChildren(results);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => m_gameObject.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => m_gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => m_gameObject.GetComponentsInParent<T>(includeInactive);

        internal virtual void OnAdded() { }
        internal virtual void OnActivated() { }

        internal override void DestroyNow()
        {
            if (m_destroyed || this is Transform) return;
            DestroyComponent(m_gameObject != null && m_gameObject.activeInHierarchy);
            m_gameObject?.m_components.Remove(this);
        }

        internal virtual void DestroyComponent(bool wasActive) { m_destroyed = true; }
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;
        internal bool m_awoken;
        internal bool m_started;
        internal bool m_enableCalled;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (m_gameObject == null || !m_gameObject.activeInHierarchy || !m_awoken) { OnActivated(); return; }
                if (value) { m_enableCalled = true; CallMessage("OnEnable"); }
                else if (m_enableCalled) { m_enableCalled = false; CallMessage("OnDisable"); }
            }
        }

        internal void SetEnabledSilently(bool value) => m_enabled = value;

        public bool isActiveAndEnabled => m_enabled && m_gameObject != null && m_gameObject.activeInHierarchy && !m_destroyed;

        internal override void OnActivated()
        {
            if (m_destroyed || m_gameObject == null || !m_gameObject.activeInHierarchy) return;
            if (!m_awoken)
            {
                m_awoken = true;
                CallMessage("Awake");
                if (m_destroyed) return;
            }
            if (m_enabled && !m_enableCalled && m_gameObject.activeInHierarchy)
            {
                m_enableCalled = true;
                CallMessage("OnEnable");
            }
        }

        internal override void DestroyComponent(bool wasActive)
        {
            if (m_destroyed) return;
            if (wasActive && m_enableCalled) { m_enableCalled = false; CallMessage("OnDisable"); }
            m_destroyed = true;
            if (m_awoken) CallMessage("OnDestroy");
        }

        internal void CallMessage(string message)
        {
            MethodInfo method = Messages.Find(GetType(), message);
            if (method == null) return;
            try
            {
                method.Invoke(this, null);
            }
            catch (TargetInvocationException ex)
            {
                Debug.LogException(ex.InnerException ?? ex);
            }
        }
    }

    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_cache = new Dictionary<(Type, string), MethodInfo>();

        // Messages are found by name whatever their visibility, the most derived first.
        internal static MethodInfo Find(Type type, string name)
        {
            if (s_cache.TryGetValue((type, name), out MethodInfo cached)) return cached;
            MethodInfo found = null;
            for (Type t = type; t != null && t != typeof(Behaviour) && found == null; t = t.BaseType)
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == 0);
            s_cache[(type, name)] = found;
            return found;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public bool didAwake => m_awoken;
        public bool didStart => m_started;

        public void Invoke(string methodName, float time) => HostLoop.AddInvoke(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => HostLoop.AddInvoke(this, methodName, time, repeatRate);
        public void CancelInvoke() => HostLoop.CancelInvokes(this, null);
        public void CancelInvoke(string methodName) => HostLoop.CancelInvokes(this, methodName);
        public bool IsInvoking() => HostLoop.HasInvoke(this, null);
        public bool IsInvoking(string methodName) => HostLoop.HasInvoke(this, methodName);
    }

    /// <summary>Copies a hierarchy the way Instantiate does, pointing references inside the copy at the copy.</summary>
    internal static class Cloning
    {
        internal static GameObject CloneHierarchy(GameObject source, Transform parent, Vector3? position, Quaternion? rotation, out Dictionary<object, object> map)
        {
            map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject copy = CopyStructure(source, map);
            foreach (KeyValuePair<object, object> pair in map.ToArray())
                if (pair.Key is Component src && (!(src is Transform) || src.GetType() != typeof(Transform)))
                    CopyFields(src, pair.Value, map);
            copy.name = source.name + "(Clone)";
            if (parent != null) copy.transform.SetParent(parent, false);
            if (position.HasValue) copy.transform.position = position.Value;
            if (rotation.HasValue) copy.transform.rotation = rotation.Value;
            foreach (GameObject go in Transform.Walk(copy, true))
                go.RunAwakeAndEnable();
            return copy;
        }

        private static GameObject CopyStructure(GameObject source, Dictionary<object, object> map)
        {
            GameObject copy = new GameObject(source.name, false)
            {
                layer = source.layer,
            };
            copy.m_activeSelf = source.m_activeSelf;
            if (source.transform.GetType() != typeof(Transform)) copy.AddComponent(source.transform.GetType());
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.m_localPosition = source.transform.m_localPosition;
            copy.transform.m_localRotation = source.transform.m_localRotation;
            copy.transform.m_localScale = source.transform.m_localScale;
            foreach (Component c in source.m_components)
            {
                if (c is Transform) continue;
                if (c == null) { copy.AddMissingScript(); continue; }
                Component cc = (Component)Activator.CreateInstance(c.GetType(), true);
                cc.m_gameObject = copy;
                copy.m_components.Add(cc);
                map[c] = cc;
                if (c is Behaviour b) ((Behaviour)cc).SetEnabledSilently(b.enabled);
            }
            foreach (Transform child in source.transform.m_children)
            {
                GameObject childCopy = CopyStructure(child.gameObject, map);
                childCopy.transform.m_parent = copy.transform;
                copy.transform.m_children.Add(childCopy.transform);
            }
            return copy;
        }

        private static readonly HashSet<Type> s_engineBases = new HashSet<Type> { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform) };

        internal static void CopyFields(object source, object target, Dictionary<object, object> map)
        {
            // Every instance field is considered here, private ones without SerializeField and
            // ones marked NonSerialized included, and every value-type value counts as serialized.
            // Unity's Instantiate copies only fields its serializer handles, so the others keep
            // their initial values in the copy.
            for (Type t = source.GetType(); t != null && !s_engineBases.Contains(t); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = f.GetValue(source);
                    // As in the engine, only what it serializes is copied; other fields keep the copy's own initial value.
                    if (!IsSerialized(value)) continue;
                    f.SetValue(target, Remap(value, map));
                }
        }

        private static bool IsSerialized(object value)
        {
            if (value == null || value is Object || value is string || value is Array || value.GetType().IsValueType) return true;
            Type type = value.GetType();
            return !(value is Delegate) && ((type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) || type.IsSerializable);
        }

        private static object Remap(object value, Dictionary<object, object> map)
        {
            if (value == null) return null;
            if (value is Object && map.TryGetValue(value, out object mapped)) return mapped;
            if (value is Object || value is string || value.GetType().IsPrimitive || value is Delegate) return value;
            if (value is Array array && !array.GetType().GetElementType().IsPrimitive)
            {
                Array copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(Remap(array.GetValue(i), map), i);
                return copy;
            }
            if (value is Array primitives) return primitives.Clone();
            Type type = value.GetType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList copy = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value) copy.Add(Remap(item, map));
                return copy;
            }
            // Serializable plain classes are copied, as the engine serializes them with the object.
            if (!type.IsValueType && type.IsSerializable && type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
            {
                // A plain object reached twice through the map is copied once and both fields then
                // share that copy, whereas Unity's serializer gives each such reference its own
                // separate copy.
                if (map.TryGetValue(value, out object done)) return done;
                object copy = Activator.CreateInstance(type, true);
                map[value] = copy;
                CopyFields(value, copy, map);
                return copy;
            }
            return value;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    // The add-on imports this namespace but uses none of its types; this keeps the import valid.
    internal static class NamespacePlaceholder
    {
    }
}
