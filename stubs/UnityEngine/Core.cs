// Stand-in for the Unity engine (UnityEngine core): Object, GameObject, Component, Transform, MonoBehaviour,
// coroutines and the frame loop; only the members the project's scripts call.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's object model and frame loop in managed code: GameObjects, behaviours,
    /// coroutines and pending destroys sit in EngineLoop's shared lists guarded by EngineLoop.Sync,
    /// and each RunFrame call walks them in Unity's message order. Lifecycle messages such as
    /// Awake, Start and Update are looked up by reflection and invoked by name.
    /// </summary>
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum SendMessageOptions { RequireReceiver = 0, DontRequireReceiver = 1 }

    public class Object
    {
        static int s_nextId;
        readonly int m_id = Interlocked.Increment(ref s_nextId);
        string m_name = "";
        internal bool m_destroyed, m_pendingDestroy;

        public virtual string name { get => m_name; set => m_name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_id;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override int GetHashCode() => m_id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);

        static bool Alive(Object o) => (object)o != null && !o.m_destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b)
        {
            bool aa = Alive(a), ba = Alive(b);
            return aa && ba ? ReferenceEquals(a, b) : aa == ba;
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        // Marks the object; it is destroyed at the end of the current frame.
        public static void Destroy(Object obj)
        {
            if (!Alive(obj) || obj.m_pendingDestroy) return;
            obj.m_pendingDestroy = true;
            lock (EngineLoop.Sync) EngineLoop.s_destroyQueue.Add(obj);
        }
        public static void DestroyImmediate(Object obj) => DestroyNow(obj);
        /// <summary>
        /// Does nothing here; Unity moves the object to a scene that survives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        internal static void DestroyNow(Object obj)
        {
            if (!Alive(obj)) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Transform) Debug.LogError("Can't destroy Transform component of '" + obj.name + "'.");
            else if (obj is Component c) c.gameObject.RemoveComponent(c);
            else obj.m_destroyed = true;
        }

        public static T FindFirstObjectByType<T>() where T : Object => FindAll<T>(false).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindAll<T>(false).ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindAll<T>(includeInactive).ToArray();

        static IEnumerable<T> FindAll<T>(bool includeInactive) where T : Object
        {
            foreach (var go in EngineLoop.Snap(EngineLoop.s_gameObjects))
            {
                if (!go || (!includeInactive && !go.activeInHierarchy)) continue;
                if (go is T g) yield return g;
                foreach (var c in go.m_comps.ToArray()) if (c is T t && c) yield return t;
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_comps = new List<Component>();
        bool m_activeSelf = true;
        public Transform transform { get; private set; }
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag here, while Unity throws when the tag is not defined in
        /// the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, null) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = new Transform();
            transform.m_gameObject = this;
            m_comps.Add(transform);
            lock (EngineLoop.Sync) EngineLoop.s_gameObjects.Add(this);
            if (components != null) foreach (var t in components) AddComponent(t);
        }

        public GameObject gameObject => this;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => m_activeSelf && !m_destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            m_activeSelf = value;
            RefreshTree();
        }

        /// <summary>
        /// Only a name equal to the whole string matches here; Unity also accepts a slash-separated
        /// hierarchy path.
        /// </summary>
        public static GameObject Find(string name)
        {
            foreach (var go in EngineLoop.Snap(EngineLoop.s_gameObjects))
                if (go && go.activeInHierarchy && go.name == name) return go;
            return null;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (m_destroyed || type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
            {
                Debug.LogError("AddComponent failed for type '" + type + "' on '" + name + "'.");
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type == typeof(RectTransform) && !(transform is RectTransform)) ReplaceTransform(new RectTransform());
                return transform;
            }
            if (type.GetCustomAttributes(typeof(DisallowMultipleComponent), true).Length > 0 && m_comps.Any(c => c.GetType() == type))
            {
                Debug.LogError("Can't add component '" + type.Name + "' to " + name + " because such a component is already added.");
                return null;
            }
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var req in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                    if (req != null && GetComponent(req) == null) AddComponent(req);

            var comp = (Component)Activator.CreateInstance(type, true);
            comp.m_gameObject = this;
            m_comps.Add(comp);
            if (comp is Behaviour b) lock (EngineLoop.Sync) EngineLoop.s_behaviours.Add(b);
            comp.OnAttached();
            if (comp is MonoBehaviour mb) mb.Refresh();
            return comp;
        }

        void ReplaceTransform(Transform nt)
        {
            var old = transform;
            nt.m_gameObject = this;
            nt.localPosition = old.localPosition; nt.localRotation = old.localRotation; nt.localScale = old.localScale;
            nt.m_parent = old.m_parent;
            if (old.m_parent != null) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = nt;
            nt.m_children.AddRange(old.m_children);
            foreach (var ch in nt.m_children) ch.m_parent = nt;
            m_comps[m_comps.IndexOf(old)] = nt;
            transform = nt;
            old.m_destroyed = true;
        }

        public T GetComponent<T>() { foreach (var c in m_comps) if (c is T t) return t; return default; }
        public Component GetComponent(Type type) { foreach (var c in m_comps) if (type.IsInstanceOfType(c)) return c; return null; }
        public T[] GetComponents<T>() => m_comps.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            foreach (var go in Subtree())
                if (includeInactive || go.activeInHierarchy) list.AddRange(go.m_comps.OfType<T>());
            return list.ToArray();
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }

        public void SendMessage(string methodName) => SendMessage(methodName, null, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, object value) => SendMessage(methodName, value, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, SendMessageOptions options) => SendMessage(methodName, null, options);
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            bool received = false;
            if (activeInHierarchy)
                foreach (var mb in m_comps.OfType<MonoBehaviour>().ToArray())
                {
                    MethodInfo one = null, zero = null;
                    for (var t = mb.GetType(); t != null && t != typeof(MonoBehaviour) && one == null; t = t.BaseType)
                        foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        {
                            if (m.Name != methodName) continue;
                            var ps = m.GetParameters();
                            if (ps.Length == 0) zero ??= m;
                            else if (ps.Length == 1 && (value == null ? !ps[0].ParameterType.IsValueType : ps[0].ParameterType.IsInstanceOfType(value))) { one = m; break; }
                        }
                    var target = one ?? zero;
                    if (target == null) continue;
                    received = true;
                    try { target.Invoke(mb, target == one ? new[] { value } : null); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                }
            if (!received && options == SendMessageOptions.RequireReceiver)
                Debug.LogError("SendMessage " + methodName + " has no receiver!");
        }

        internal IEnumerable<GameObject> Subtree()
        {
            yield return this;
            foreach (var ch in transform.m_children.ToArray())
                foreach (var g in ch.gameObject.Subtree()) yield return g;
        }

        internal void RefreshTree()
        {
            foreach (var go in Subtree().ToArray())
                foreach (var mb in go.m_comps.OfType<MonoBehaviour>().ToArray()) mb.Refresh();
        }

        internal void RemoveComponent(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                if (mb.m_onEnabled) { mb.m_onEnabled = false; mb.Invoke("OnDisable"); }
                if (mb.m_awoken) mb.Invoke("OnDestroy");
            }
            c.m_destroyed = true;
            m_comps.Remove(c);
            if (c is Behaviour b) lock (EngineLoop.Sync) EngineLoop.s_behaviours.Remove(b);
        }

        internal void DestroyTree()
        {
            var all = Subtree().ToArray();
            foreach (var go in all)
                foreach (var mb in go.m_comps.OfType<MonoBehaviour>().ToArray())
                    if (mb.m_onEnabled) { mb.m_onEnabled = false; mb.Invoke("OnDisable"); }
            foreach (var go in all)
                foreach (var mb in go.m_comps.OfType<MonoBehaviour>().ToArray())
                    if (mb.m_awoken && !mb.m_destroyed) mb.Invoke("OnDestroy");
            transform.Detach();
            lock (EngineLoop.Sync)
                foreach (var go in all)
                {
                    foreach (var c in go.m_comps) { c.m_destroyed = true; if (c is Behaviour b) EngineLoop.s_behaviours.Remove(b); }
                    go.m_destroyed = true;
                    EngineLoop.s_gameObjects.Remove(go);
                }
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        public override string name { get => m_gameObject?.name ?? ""; set { if (m_gameObject != null) m_gameObject.name = value; } }
        internal virtual void OnAttached() { }

        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_gameObject.GetComponent(type);
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => m_gameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Transform : Component
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => m_parent; set => SetParent(value, true); }
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            for (var t = p; t != null; t = t.m_parent) if (t == this) { Debug.LogError("SetParent: cannot parent '" + name + "' under itself."); return; }
            Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
            Detach();
            m_parent = p;
            p?.m_children.Add(this);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                var ps = p != null ? p.lossyScale : Vector3.one;
                localScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
            }
            gameObject.RefreshTree();
        }
        internal void Detach() { m_parent?.m_children.Remove(this); m_parent = null; }

        /// <summary>
        /// Root transforms always give 0 here and SetSiblingIndex ignores them, whereas Unity
        /// orders root objects within their scene.
        /// </summary>
        public int GetSiblingIndex() => m_parent != null ? m_parent.m_children.IndexOf(this) : 0;
        public void SetSiblingIndex(int index)
        {
            if (m_parent == null) return;
            var l = m_parent.m_children;
            l.Remove(this);
            l.Insert(Math.Clamp(index, 0, l.Count), this);
        }

        public Vector3 position
        {
            get => m_parent == null ? localPosition : m_parent.TransformPoint(localPosition);
            set => localPosition = m_parent == null ? value : m_parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_parent == null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent == null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }
        public Vector3 lossyScale => m_parent == null ? localScale : Vector3.Scale(m_parent.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p)
        {
            var r = localRotation * Vector3.Scale(localScale, p) + localPosition;
            return m_parent == null ? r : m_parent.TransformPoint(r);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (m_parent != null) p = m_parent.InverseTransformPoint(p);
            p = Quaternion.Inverse(localRotation) * (p - localPosition);
            return new Vector3(Div(p.x, localScale.x), Div(p.y, localScale.y), Div(p.z, localScale.z));
        }
        static float Div(float a, float b) => Math.Abs(b) < 1e-12f ? 0f : a / b;
    }

    public class Behaviour : Component
    {
        bool m_enabled = true;
        public bool enabled { get => m_enabled; set { if (m_enabled == value) return; m_enabled = value; (this as MonoBehaviour)?.Refresh(); } }
        public bool isActiveAndEnabled => m_enabled && !m_destroyed && gameObject != null && gameObject.activeInHierarchy;
        internal virtual void EngineUpdate() { }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken, m_onEnabled, m_started;
        static readonly ConcurrentDictionary<(Type, string), MethodInfo> s_methods = new ConcurrentDictionary<(Type, string), MethodInfo>();

        static MethodInfo FindMessage(Type type, string name) => s_methods.GetOrAdd((type, name), k =>
        {
            for (var t = k.Item1; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(k.Item2, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        });

        internal object Invoke(string message)
        {
            var m = FindMessage(GetType(), message);
            if (m == null) return null;
            try { return m.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            return null;
        }

        // Brings Awake/OnEnable/OnDisable in line with the object's active state.
        internal void Refresh()
        {
            if (m_destroyed || gameObject == null) return;
            bool active = gameObject.activeInHierarchy;
            if (active && !m_awoken) { m_awoken = true; Invoke("Awake"); if (m_destroyed) return; }
            bool want = active && enabled && m_awoken && !gameObject.m_destroyed;
            if (want && !m_onEnabled) { m_onEnabled = true; Invoke("OnEnable"); }
            else if (!want && m_onEnabled) { m_onEnabled = false; Invoke("OnDisable"); }
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            var c = new Coroutine(this, routine);
            c.Step();
            if (!c.m_done) lock (EngineLoop.Sync) EngineLoop.s_coroutines.Add(c);
            return c;
        }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float m_seconds; public WaitForSeconds(float seconds) { m_seconds = seconds; } }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_owner;
        readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal bool m_done;
        Coroutine m_waitFor;
        float m_until;
        int m_resumeFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { m_owner = owner; m_stack.Push(routine); }

        internal bool Ready()
        {
            if (m_waitFor != null) return m_waitFor.m_done;
            return Time.frameCount >= m_resumeFrame && Time.time >= m_until;
        }

        // Runs the routine until its next yield.
        internal void Step()
        {
            m_waitFor = null; m_until = 0;
            while (!m_done && m_stack.Count > 0)
            {
                var top = m_stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); m_done = true; return; }
                if (!moved) { m_stack.Pop(); continue; }
                var y = top.Current;
                if (y is IEnumerator inner) { m_stack.Push(inner); continue; }
                if (y is Coroutine c) { if (c.m_done) continue; m_waitFor = c; return; }
                m_resumeFrame = Time.frameCount + 1;
                if (y is WaitForSeconds w) m_until = Time.time + w.m_seconds;
                return;
            }
            m_done = true;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
        public static float realtimeSinceStartup => (float)EngineLoop.s_clock.Elapsed.TotalSeconds;
    }

    // One call runs one frame: Start, Update, coroutines, LateUpdate, then the end-of-frame destroys.
    public static class EngineLoop
    {
        internal static readonly object Sync = new object();
        internal static readonly List<GameObject> s_gameObjects = new List<GameObject>();
        internal static readonly List<Behaviour> s_behaviours = new List<Behaviour>();
        internal static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        internal static readonly List<Object> s_destroyQueue = new List<Object>();
        internal static readonly Stopwatch s_clock = Stopwatch.StartNew();
        static double s_lastFrame;
        static bool s_inFrame;

        // Set by Application.Quit(); the player stops its loop when it sees it.
        public static bool QuitRequested { get; internal set; }

        internal static T[] Snap<T>(List<T> list) { lock (Sync) return list.ToArray(); }

        public static void RunFrame() => Frame(-1);
        public static void RunFrame(float deltaSeconds) => Frame(Math.Max(0f, deltaSeconds));

        /// <summary>
        /// No FixedUpdate, OnGUI or other messages beyond Start, Update, LateUpdate and coroutines
        /// are sent here, unlike Unity's player loop.
        /// </summary>
        static void Frame(double fixedDelta)
        {
            if (s_inFrame) return;
            s_inFrame = true;
            try
            {
                double now = s_clock.Elapsed.TotalSeconds;
                float dt = (float)(fixedDelta >= 0 ? fixedDelta : now - s_lastFrame);
                s_lastFrame = now;
                Time.frameCount++;
                Time.deltaTime = dt; Time.time += dt;

                foreach (var b in Snap(s_behaviours))
                    if (b is MonoBehaviour mb && mb.m_onEnabled && !mb.m_started && !mb.m_destroyed)
                    {
                        mb.m_started = true;
                        if (mb.Invoke("Start") is IEnumerator e && mb && mb.gameObject.activeInHierarchy) mb.StartCoroutine(e);
                    }
                foreach (var b in Snap(s_behaviours))
                {
                    if (b is MonoBehaviour mb) { if (mb.m_onEnabled && mb.m_started && !mb.m_destroyed) mb.Invoke("Update"); }
                    else if (b.isActiveAndEnabled) { try { b.EngineUpdate(); } catch (Exception ex) { Debug.LogException(ex); } }
                }
                ResumeCoroutines();
                foreach (var b in Snap(s_behaviours))
                    if (b is MonoBehaviour mb && mb.m_onEnabled && mb.m_started && !mb.m_destroyed) mb.Invoke("LateUpdate");
                FlushDestroyQueue();
            }
            finally { s_inFrame = false; }
        }

        static void ResumeCoroutines()
        {
            foreach (var c in Snap(s_coroutines))
            {
                if (!c.m_done && (!c.m_owner || !c.m_owner.gameObject.activeInHierarchy)) c.m_done = true;
                if (!c.m_done && c.Ready()) c.Step();
            }
            lock (Sync) s_coroutines.RemoveAll(c => c.m_done);
        }

        internal static void FlushDestroyQueue()
        {
            for (int pass = 0; pass < 64; pass++)
            {
                Object[] queue;
                lock (Sync) { if (s_destroyQueue.Count == 0) return; queue = s_destroyQueue.ToArray(); s_destroyQueue.Clear(); }
                foreach (var o in queue) Object.DestroyNow(o);
            }
        }

        // Calls OnApplicationQuit on every live behaviour; the caller then destroys what it wants.
        public static void Quit()
        {
            foreach (var b in Snap(s_behaviours))
                if (b is MonoBehaviour mb && mb.m_awoken && !mb.m_destroyed) mb.Invoke("OnApplicationQuit");
        }
    }

    public struct LayerMask
    {
        static readonly string[] s_builtin = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI" };
        /// <summary>
        /// Only Unity's built-in layer names resolve here and any other name gives -1, while Unity
        /// also resolves layers defined in the project settings.
        /// </summary>
        public static int NameToLayer(string layerName) => Array.IndexOf(s_builtin, layerName);
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public class HeaderAttribute : Attribute { public readonly string header; public HeaderAttribute(string header) { this.header = header; } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public readonly float min, max; public RangeAttribute(float min, float max) { this.min = min; this.max = max; } }
    [AttributeUsage(AttributeTargets.Field)] public class TooltipAttribute : Attribute { public readonly string tooltip; public TooltipAttribute(string tooltip) { this.tooltip = tooltip; } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TextAreaAttribute : Attribute { public TextAreaAttribute() { } public TextAreaAttribute(int minLines, int maxLines) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) : this(requiredComponent) { m_Type1 = requiredComponent2; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) : this(requiredComponent, requiredComponent2) { m_Type2 = requiredComponent3; }
    }
}
