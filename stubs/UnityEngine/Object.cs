// Stand-in for Unity's object model: Object (with Unity's == null and bool semantics for destroyed
// objects, Instantiate, Destroy, FindObjectsOfType), GameObject, Component, Behaviour,
// MonoBehaviour, ScriptableObject and Transform (a real hierarchy with local/world math).
// Lifecycle messages (Awake, OnEnable, OnDisable, OnDestroy) follow Unity's rules; the frame loop
// that calls Start/Update and runs coroutines is in Loop.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string m_name = "";
        internal bool m_destroyed;
        private static readonly List<(Object obj, double due)> s_pending = new List<(Object, double)>();

        public string name
        {
            get => this is Component c && c.m_gameObject != null ? c.m_gameObject.m_name : m_name;
            set { if (this is Component c && c.m_gameObject != null) c.m_gameObject.m_name = value; else m_name = value; }
        }

        internal static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.m_destroyed;
        public static implicit operator bool(Object o) => Alive(o);

        public static bool operator ==(Object a, Object b)
        {
            if (ReferenceEquals(a, null)) return !Alive(b);
            if (ReferenceEquals(b, null)) return !Alive(a);
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => $"{name} ({GetType().FullName})";

        /// <summary>Takes effect at the end of the frame in which <paramref name="t"/> seconds
        /// have passed (the current frame for 0).</summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (!ReferenceEquals(obj, null)) s_pending.Add((obj, Time.s_time + t));
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!ReferenceEquals(obj, null)) obj.DestroyNow();
        }

        internal virtual void DestroyNow() { m_destroyed = true; }

        internal static void ApplyPendingDestroys()
        {
            var due = s_pending.FindAll(p => p.due <= Time.s_time + 1e-5);
            s_pending.RemoveAll(p => p.due <= Time.s_time + 1e-5);
            foreach (var p in due) p.obj.DestroyNow();
        }

        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None);

        /// <summary>Live GameObjects or components on objects active in hierarchy.</summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var list = new List<T>();
            // Only GameObjects in s_all and their components are searched, so a ScriptableObject,
            // material or other loaded object of type T is never returned here. Unity's version
            // returns any loaded object of the type.
            foreach (GameObject go in GameObject.s_all)
            {
                if (!go.activeInHierarchy) continue;
                if (go is T g) list.Add(g);
                foreach (Component c in go.m_components) if (c is T tc) list.Add(tc);
            }
            return list.ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object =>
            (T)Clone(original, t => { Transform s = Root(original); t.position = s.position; t.rotation = s.rotation; });

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Clone(original, t => { t.position = position; t.rotation = rotation; });

        /// <summary>Under <paramref name="parent"/>: with the original's local placement, or its world
        /// placement when <paramref name="worldPositionStays"/>.</summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays = false) where T : Object =>
            (T)Clone(original, t =>
            {
                Transform s = Root(original);
                Vector3 p = s.position; Quaternion r = s.rotation;
                t.SetParentRaw(parent);
                if (worldPositionStays) { t.position = p; t.rotation = r; }
            });

        private static Transform Root(Object o) => o is Component c ? c.transform : ((GameObject)o).transform;

        private static Object Clone(Object original, Action<Transform> place)
        {
            var cl = new Cloner();
            if (original is Material m) return new Material(m) { name = m.name + "(Clone)" };
            if (!(original is GameObject) && !(original is Component)) return cl.CloneAsset(original);
            GameObject src = original is Component oc ? oc.m_gameObject : (GameObject)original;
            GameObject go = cl.CloneTree(src, null);
            go.name = src.name + "(Clone)";
            cl.CopyFields();
            place(go.m_transform);
            if (go.activeInHierarchy) GameObject.Changed(go, true);
            return (Object)cl.Map(original);
        }
    }

    /// <summary>Instantiate's copy: every field of each component is copied (but [NonSerialized]
    /// ones, which keep the new component's own values), references to objects
    /// inside the cloned hierarchy go to their clones; arrays, lists and [Serializable] classes are
    /// copied (as Unity's serializer does), UnityEvents keep only their persistent calls, and
    /// System collections other than lists and delegates keep the new component's own values.</summary>
    internal sealed class Cloner
    {
        private static readonly object Keep = new object();
        private static readonly MethodInfo s_memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly Dictionary<(Type, Type), List<FieldInfo>> s_fields = new Dictionary<(Type, Type), List<FieldInfo>>();
        private readonly Dictionary<object, object> m_map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
        private readonly List<(object src, object dst, Type stop)> m_pairs = new List<(object, object, Type)>();

        internal object Map(object o) => o != null && m_map.TryGetValue(o, out object m) ? m : o;

        internal GameObject CloneTree(GameObject src, Transform parent)
        {
            Transform st = src.m_transform;
            var go = new GameObject(src, st is RectTransform);
            Transform t = go.m_transform;
            m_map[src] = go; m_map[st] = t;
            t.m_localPosition = st.m_localPosition; t.m_localRotation = st.m_localRotation; t.m_localScale = st.m_localScale;
            if (parent != null) t.SetParentRaw(parent);
            m_pairs.Add((st, t, typeof(Transform)));
            foreach (Component c in src.m_components)
            {
                if (c is Transform) continue;
                var k = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(k);
                m_map[c] = k;
                m_pairs.Add((c, k, typeof(Component)));
            }
            foreach (Transform child in st.m_children) CloneTree(child.m_gameObject, t);
            return go;
        }

        internal Object CloneAsset(Object original)
        {
            var n = (Object)Activator.CreateInstance(original.GetType(), true);
            m_map[original] = n;
            m_pairs.Add((original, n, typeof(Object)));
            CopyFields();
            n.name = original.name + "(Clone)";
            return n;
        }

        internal void CopyFields()
        {
            foreach (var (s, d, stop) in m_pairs) CopyFields(s, d, s.GetType(), stop);
            m_pairs.Clear();
        }

        private void CopyFields(object s, object d, Type type, Type stop)
        {
            foreach (FieldInfo f in Fields(type, stop))
            {
                object v = Copy(f.GetValue(s));
                if (v != Keep) f.SetValue(d, v);
            }
        }

        private static List<FieldInfo> Fields(Type type, Type stop)
        {
            if (s_fields.TryGetValue((type, stop), out var list)) return list;
            list = new List<FieldInfo>();
            // This collects every instance field not marked [NonSerialized], including private and
            // readonly ones and auto-property backing fields. Unity's Instantiate copies only the
            // fields its serializer handles, which are public or [SerializeField] fields that are
            // not readonly. Any other private field of a Unity clone keeps the value its
            // constructor gives it.
            for (Type t = type; t != null && t != stop && t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((f.Attributes & FieldAttributes.NotSerialized) == 0) list.Add(f);
            return s_fields[(type, stop)] = list;
        }

        private object Copy(object v)
        {
            if (v == null) return null;
            if (v is Object o) return Map(o);
            Type t = v.GetType();
            if (t.IsValueType || v is string) return v;
            if (m_map.TryGetValue(v, out object done)) return done;
            object n;
            if (v is Events.UnityEventBase e) n = e.Fresh();
            else if (v is Array a)
            {
                var na = (Array)a.Clone();
                if (!t.GetElementType().IsValueType) for (int i = 0; i < a.Length; i++) na.SetValue(Same(Copy(a.GetValue(i)), a.GetValue(i)), i);
                n = na;
            }
            else if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(t);
                foreach (object x in (IList)v) nl.Add(Same(Copy(x), x));
                n = nl;
            }
            else if (v is Delegate || t.Namespace == "System" || (t.Namespace ?? "").StartsWith("System.")) return Keep;
            else if ((t.Attributes & TypeAttributes.Serializable) != 0)
            {
                n = s_memberwise.Invoke(v, null);
                m_map[v] = n;
                CopyFields(v, n, t, typeof(object));
            }
            else return v;
            return m_map[v] = n;
        }

        private static object Same(object copy, object original) => copy == Keep ? original : copy;
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        internal Transform m_transform;
        internal bool m_activeSelf = true;
        private int m_layer;

        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(Array.Exists(components, t => typeof(RectTransform).IsAssignableFrom(t)) ? new RectTransform() : new Transform());
            s_all.Add(this);
            foreach (Type t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        internal GameObject(GameObject src, bool rect)
        {
            name = src.name; m_activeSelf = src.m_activeSelf; m_layer = src.m_layer;
            Attach(rect ? new RectTransform() : new Transform());
            s_all.Add(this);
        }

        public Transform transform => m_transform;
        public int layer { get => m_layer; set => m_layer = value; }
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => m_activeSelf && (m_transform.m_parent == null || m_transform.m_parent.m_gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            bool was = activeInHierarchy;
            m_activeSelf = value;
            if (activeInHierarchy != was) Changed(this, !was);
        }

        /// <summary>Runs Awake/OnEnable (or OnDisable) on a subtree whose activeInHierarchy just
        /// became <paramref name="now"/>.</summary>
        internal static void Changed(GameObject go, bool now)
        {
            foreach (Component c in go.m_components.ToArray())
            {
                if (go.m_destroyed || go.activeInHierarchy != now) return;
                if (c.m_destroyed) continue;
                if (now) c.Wake(); else c.Sleep();
            }
            foreach (Transform ch in go.m_transform.m_children.ToArray())
                if (ch.m_gameObject.m_activeSelf && ch.m_parent == go.m_transform) Changed(ch.m_gameObject, now);
        }

        internal void Attach(Component c)
        {
            c.m_gameObject = this;
            if (c is Transform t) m_transform = t;
            m_components.Add(c);
            if (c is MonoBehaviour mb) EngineLoop.s_behaviours.Add(mb);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        internal Component AddComponent(Type type)
        {
            // No [RequireComponent] attribute is read here. The only extra component this adds is
            // the RectTransform that NeedsRect types ask for, while Unity also adds each component
            // the new type requires.
            var c = (Component)Activator.CreateInstance(type, true);
            if (c.NeedsRect) UseRect();
            Attach(c);
            if (activeInHierarchy) c.Wake();
            return c;
        }

        /// <summary>UI components need a RectTransform: it replaces the plain Transform in place.</summary>
        private void UseRect()
        {
            if (m_transform is RectTransform) return;
            Transform old = m_transform;
            var rt = new RectTransform { m_gameObject = this, m_localRotation = old.m_localRotation, m_localScale = old.m_localScale };
            rt.m_parent = old.m_parent;
            if (old.m_parent != null) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = rt;
            rt.m_children.AddRange(old.m_children);
            foreach (Transform ch in rt.m_children) ch.m_parent = rt;
            rt.localPosition = old.m_localPosition;
            m_components[m_components.IndexOf(old)] = rt;
            m_transform = rt;
            old.m_destroyed = true;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components) if (c is T t) return t;
            return default;
        }

        internal T[] GetComponents<T>()
        {
            var l = new List<T>();
            foreach (Component c in m_components) if (c is T t) l.Add(t);
            return l.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var l = new List<T>();
            Collect(this, includeInactive, l, true);
            return l.Count > 0 ? l[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var l = new List<T>();
            Collect(this, includeInactive, l, false);
            return l.ToArray();
        }

        private static bool Collect<T>(GameObject go, bool inactive, List<T> into, bool first)
        {
            if (!inactive && !go.activeInHierarchy) return false;
            foreach (Component c in go.m_components) if (c is T t) { into.Add(t); if (first) return true; }
            foreach (Transform ch in go.m_transform.m_children) if (Collect(ch.m_gameObject, inactive, into, first)) return true;
            return false;
        }

        internal override void DestroyNow()
        {
            if (m_destroyed) return;
            bool active = activeInHierarchy;
            foreach (Transform ch in m_transform.m_children.ToArray()) ch.m_gameObject.DestroyNow();
            foreach (Component c in m_components.ToArray()) c.Teardown(active);
            m_transform.SetParentRaw(null);
            m_destroyed = true;
            s_all.Remove(this);
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        internal bool m_awoken, m_started;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.m_transform;
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.m_parent)
            {
                T c = t.m_gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        internal virtual bool NeedsRect => false;

        internal void Wake()
        {
            if (!m_awoken) { m_awoken = true; if (this is MonoBehaviour) EngineLoop.Send(this, "Awake"); }
            if (this is Behaviour b && b.m_enabled && !m_destroyed && m_gameObject.activeInHierarchy && this is MonoBehaviour)
                EngineLoop.Send(this, "OnEnable");
        }

        internal void Sleep()
        {
            if (m_awoken && this is MonoBehaviour mb && mb.m_enabled) EngineLoop.Send(this, "OnDisable");
        }

        internal void Teardown(bool active)
        {
            if (m_destroyed) return;
            if (m_awoken && this is MonoBehaviour mb)
            {
                if (active && mb.m_enabled) EngineLoop.Send(this, "OnDisable");
                EngineLoop.Send(this, "OnDestroy");
            }
            m_destroyed = true;
        }

        internal override void DestroyNow()
        {
            // A request to destroy a Transform is ignored here with no message. Unity also refuses
            // it, but it logs an error.
            if (m_destroyed || this is Transform) return;
            Teardown(m_gameObject.activeInHierarchy);
            m_gameObject.m_components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        internal bool m_enabled = true;

        public bool enabled
        {
            get => m_enabled;
            set
            {
                if (m_enabled == value) return;
                m_enabled = value;
                if (m_awoken && !m_destroyed && this is MonoBehaviour && m_gameObject.activeInHierarchy)
                    EngineLoop.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartRoutine(this, routine);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var o = (T)Activator.CreateInstance(typeof(T), true);
            EngineLoop.Send(o, "Awake");
            EngineLoop.Send(o, "OnEnable");
            return o;
        }
    }

    public enum FindObjectsSortMode { None }

    public class Transform : Component, IEnumerable
    {
        internal Vector3 m_localPosition;
        internal Quaternion m_localRotation = Quaternion.identity;
        internal Vector3 m_localScale = Vector3.one;
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();

        internal Transform() { }

        public virtual Vector3 localPosition { get => m_localPosition; set => m_localPosition = value; }
        public Quaternion localRotation { get => m_localRotation; set => m_localRotation = value; }
        public Vector3 localScale { get => m_localScale; set => m_localScale = value; }
        public Transform parent { get => m_parent; set => SetParent(value, true); }

        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.TransformPoint(localPosition);
            set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => m_parent == null ? m_localRotation : m_parent.rotation * m_localRotation;
            set => m_localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value.x, value.y, value.z); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        /// <summary>
        /// This multiplies the scales axis by axis and ignores rotation. With a rotated parent and
        /// non-uniform scale, the result differs from Unity's lossyScale, which takes the parent
        /// rotations into account.
        /// </summary>
        public Vector3 lossyScale => m_parent == null ? m_localScale : Vector3.Scale(m_parent.lossyScale, m_localScale);

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 l = localPosition + m_localRotation * Vector3.Scale(m_localScale, p);
            return m_parent == null ? l : m_parent.TransformPoint(l);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 l = m_parent == null ? p : m_parent.InverseTransformPoint(p);
            return Div(Quaternion.Inverse(m_localRotation) * (l - localPosition), m_localScale);
        }

        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        private static Vector3 Div(Vector3 a, Vector3 b) =>
            new Vector3(b.x == 0f ? a.x : a.x / b.x, b.y == 0f ? a.y : a.y / b.y, b.z == 0f ? a.z : a.z / b.z);

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t.m_parent) if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        /// <summary>A direct child by name, or a path of names separated by '/'.</summary>
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = t.m_children.Find(c => c.m_gameObject.name == part);
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public IEnumerator GetEnumerator() => m_children.ToArray().GetEnumerator();

        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            if (ReferenceEquals(parent, m_parent) || (parent != null && parent.IsChildOf(this))) return;
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            bool was = m_gameObject.activeInHierarchy;
            SetParentRaw(parent);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                m_localScale = parent == null ? ws : Div(ws, parent.lossyScale);
            }
            if (m_gameObject.activeInHierarchy != was) GameObject.Changed(m_gameObject, !was);
        }

        internal void SetParentRaw(Transform parent)
        {
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
        }
    }
}
