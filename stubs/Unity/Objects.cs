// Stand-in for Unity's engine core (UnityEngine.CoreModule), which can't be had here: objects,
// game objects, components, transforms and behaviours, with only what the plug-in and the example
// host call. A destroyed object compares equal to null; the host sends the frame's messages.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        internal bool m_destroyed;
        private string m_name;

        public virtual string name { get => m_name; set => m_name = value; }

        public static implicit operator bool(Object value) => !Dead(value);
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object value ? this == value : other == null && Dead(this);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        private static bool Dead(Object value) => ReferenceEquals(value, null) || value.m_destroyed;

        /// <summary>
        /// Destruction happens at once, unlike Unity, which defers it to the end of the frame.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (!target) return;
            if (target is GameObject gameObject) gameObject.DestroyTree();
            else if (target is Component component) component.DestroyComponent();
            else target.m_destroyed = true;
        }

        /// <summary>
        /// Components are copied with MemberwiseClone, so their reference fields still point at the
        /// original's objects, and only Awake is sent; Unity remaps references inside the copied
        /// hierarchy and also sends OnEnable.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component).gameObject;
            GameObject copy = source.CloneTree(null);
            copy.transform.SetPositionAndRotation(position, rotation);
            copy.Wake();
            if (original is GameObject) return copy as T;
            return copy.m_components[source.m_components.IndexOf(original as Component)] as T;
        }

        /// <summary>
        /// The sort mode is ignored, so InstanceID order is never applied.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object =>
            GameObject.s_scene.Where(o => o.activeInHierarchy).SelectMany(o => o.m_components).OfType<T>().ToArray();

        internal Object CloneShallow() => (Object)MemberwiseClone();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_scene = new List<GameObject>();
        internal List<Component> m_components = new List<Component>();
        private bool m_active = true;
        private bool m_prefab;

        public GameObject(string name = "New Game Object") : this(name, false) { }

        /// <summary>A prefab is kept out of the scene and is not woken; Instantiate makes a live copy.</summary>
        public GameObject(string name, bool prefab)
        {
            this.name = name;
            m_prefab = prefab;
            Attach(new Transform());
            if (!prefab) s_scene.Add(this);
        }

        /// <summary>Destroys every object of the scene, as the game does when it closes.</summary>
        public static void UnloadScene() { foreach (GameObject o in s_scene.Where(o => !o.transform.parent).ToArray()) Destroy(o); s_scene.Clear(); }

        public Transform transform => (Transform)m_components[0];
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (!transform.parent || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes: no OnEnable or OnDisable is sent, unlike Unity.
        /// </summary>
        public void SetActive(bool value) => m_active = value;

        public T AddComponent<T>() where T : Component, new() => (T)AddComponent(typeof(T));

        /// <summary>
        /// Only Awake is sent, unlike Unity, which also sends OnEnable to an enabled behaviour on
        /// an active object.
        /// </summary>
        public Component AddComponent(Type type)
        {
            var component = Attach((Component)Activator.CreateInstance(type));
            if (!m_prefab) component.SendMessage("Awake");
            return component;
        }

        private T Attach<T>(T component) where T : Component { component.m_gameObject = this; m_components.Add(component); return component; }

        public T GetComponent<T>() { foreach (Component c in m_components) if (c is T value && c) return value; return default; }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { var list = new List<T>(); GetComponentsInChildren(includeInactive, list); return list.ToArray(); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            Collect(this, includeInactive, result);
        }
        private static void Collect<T>(GameObject o, bool includeInactive, List<T> result)
        {
            if (!includeInactive && !o.activeInHierarchy) return;
            foreach (Component c in o.m_components) if (c is T value && c) result.Add(value);
            foreach (Transform child in o.transform.m_children) Collect(child.gameObject, includeInactive, result);
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) { T value = t.gameObject.GetComponent<T>(); if (value != null) return value; }
            return default;
        }

        internal GameObject CloneTree(Transform parent)
        {
            var copy = (GameObject)CloneShallow();
            copy.m_components = new List<Component>();
            copy.m_prefab = false;
            s_scene.Add(copy);
            foreach (Component c in m_components)
            {
                var clone = c is Transform t ? new Transform { localPosition = t.localPosition, localRotation = t.localRotation, localScale = t.localScale } : (Component)c.CloneShallow();
                copy.Attach(clone);
            }
            copy.transform.SetParent(parent, false);
            foreach (Transform child in m_children) child.gameObject.CloneTree(copy.transform);
            return copy;
        }
        private List<Transform> m_children => transform.m_children;

        internal void Wake()
        {
            foreach (Component c in m_components.ToArray()) c.SendMessage("Awake");
            foreach (Transform child in m_children.ToArray()) child.gameObject.Wake();
        }

        internal void DestroyTree()
        {
            foreach (Transform child in m_children.ToArray()) child.gameObject.DestroyTree();
            transform.SetParent(null, true);
            foreach (Component c in m_components.ToArray()) c.DestroyComponent();
            s_scene.Remove(this);
            m_destroyed = true;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => m_gameObject.GetComponentsInChildren(includeInactive, result);
        public T GetComponentInParent<T>(bool includeInactive = false) => m_gameObject.GetComponentInParent<T>(includeInactive);

        /// <summary>Calls the named message method of this component, at any visibility, if it has one.</summary>
        public void SendMessage(string methodName, object value = null)
        {
            Type type = GetType();
            if (!Messages.TryGetValue((type, methodName), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == methodName && m.GetParameters().Length <= 1);
                Messages[(type, methodName)] = method;
            }
            // Only this component is called and a missing method is skipped silently, unlike
            // Unity, which calls every MonoBehaviour of the game object and by default logs an
            // error when none has the method.
            if (method == null) return;
            try { method.Invoke(this, method.GetParameters().Length == 0 ? null : new[] { value }); }
            catch (TargetInvocationException error) { Debug.LogError(error.InnerException?.ToString()); }
        }

        internal void DestroyComponent()
        {
            if (m_destroyed) return;
            if (this is Behaviour behaviour && behaviour.isActiveAndEnabled) SendMessage("OnDisable");
            SendMessage("OnDestroy");
            m_destroyed = true;
            if (!(this is Transform)) m_gameObject.m_components.RemoveAll(c => ReferenceEquals(c, this));
        }
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        private Transform m_parent;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => m_parent; set => SetParent(value, true); }

        public void SetParent(Transform value, bool worldPositionStays)
        {
            Vector3 world = position; Quaternion turn = rotation;
            if (m_parent) m_parent.m_children.Remove(this);
            m_parent = value;
            if (value) value.m_children.Add(this);
            if (worldPositionStays) SetPositionAndRotation(world, turn);
        }

        public Vector3 position
        {
            // Parent scale is ignored for world position, unlike Unity, where a scaled parent also
            // scales the child's offset.
            get => m_parent ? m_parent.position + m_parent.rotation * localPosition : localPosition;
            set => localPosition = m_parent ? Quaternion.Inverse(m_parent.rotation) * (value - m_parent.position) : value;
        }
        public Quaternion rotation
        {
            get => m_parent ? m_parent.rotation * localRotation : localRotation;
            set => localRotation = m_parent ? Quaternion.Inverse(m_parent.rotation) * value : value;
        }
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.rotation = rotation; this.position = position; }
        public bool IsChildOf(Transform ancestor) { for (Transform t = this; t; t = t.m_parent) if (t == ancestor) return true; return false; }
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;
        public bool enabled
        {
            get => m_enabled;
            set { if (m_enabled == value) return; bool was = isActiveAndEnabled; m_enabled = value; if (was && !value) SendMessage("OnDisable"); else if (!was && isActiveAndEnabled) SendMessage("OnEnable"); }
        }
        public bool isActiveAndEnabled => this && m_enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }
}
