// Stand-in for the Unity engine: objects, components, hierarchy and the message loop.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DisallowMultipleComponent : Attribute { }

    public class Object
    {
        static int lastId;
        int id = System.Threading.Interlocked.Increment(ref lastId);
        string objectName = "";
        internal bool destroyed;

        public string name
        {
            get => this is Component c && c.go is not null ? c.go.name : objectName;
            set { if (this is Component c && c.go is not null) c.go.name = value; else objectName = value ?? ""; }
        }
        public int GetInstanceID() => id;

        static bool Dead(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object x, Object y) => Dead(x) || Dead(y) ? Dead(x) && Dead(y) : ReferenceEquals(x, y);
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => !Dead(exists);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        /// <summary>
        /// A Transform is queued and later removed from its object like any other component here,
        /// unlike Unity, which refuses to destroy a Transform.
        /// </summary>
        public static void Destroy(Object obj) { if (obj) Runtime.Doom(obj); }

        public static GameObject Instantiate(GameObject original) => Instantiate(original, null);
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            return original.CloneTree(parent, true);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true, asset;

        public GameObject(string name) : this(name, false) { }
        internal GameObject(string name, bool asset)
        {
            this.name = name;
            this.asset = asset;
            if (asset) active = false;
            Attach(new Transform());
            if (!asset) Runtime.objects.Add(this);
        }

        public Transform transform => (Transform)components[0];
        /// <summary>
        /// Any int is stored in this stub, while Unity accepts only layers 0 to 31.
        /// </summary>
        public int layer { get; set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent is null || transform.parent.go.activeInHierarchy);
        public SceneManagement.Scene scene => new SceneManagement.Scene(asset ? 0 : 1);

        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            Runtime.Sync(this);
        }

        void Attach(Component c)
        {
            c.go = this;
            components.Add(c);
            if (c is MonoBehaviour b) Runtime.behaviours.Add(b);
        }

        /// <summary>
        /// DisallowMultipleComponent is ignored here, so a second copy of such a component is
        /// always added, unlike Unity, which refuses it.
        /// </summary>
        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), true);
            Attach(c);
            Runtime.Sync(c);
            return c;
        }

        public T GetComponent<T>() { foreach (Component c in components) if (c is T t) return t; return default; }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            Collect(this, includeInactive, results);
        }
        static void Collect<T>(GameObject go, bool includeInactive, List<T> results)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            results.AddRange(go.components.OfType<T>());
            foreach (Transform child in go.transform.children) Collect(child.go, includeInactive, results);
        }

        internal GameObject CloneTree(Transform parent, bool top)
        {
            var copy = new GameObject(top ? name + "(Clone)" : name) { layer = layer };
            copy.active = false;
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            for (int i = 1; i < components.Count; i++)
            {
                Component from = components[i];
                var to = (Component)Activator.CreateInstance(from.GetType(), true);
                copy.Attach(to);
                Runtime.CopyFields(from, to);
            }
            foreach (Transform child in transform.children.ToArray()) child.go.CloneTree(copy.transform, false);
            bool want = top && asset || active;
            if (top) copy.SetActive(want); else copy.active = want;
            return copy;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        internal bool awoken, enabledCalled, started;
        internal int guiSlot;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public T GetComponent<T>() => go.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        internal bool isEnabled = true;
        public bool enabled
        {
            get => isEnabled;
            set { if (isEnabled == value) return; isEnabled = value; Runtime.Sync(this); }
        }
        public bool isActiveAndEnabled => isEnabled && enabledCalled && !destroyed;
    }

    public class MonoBehaviour : Behaviour
    {
        public bool useGUILayout { get; set; } = true;
    }

    // Nothing scales an object, so every scale is one and the transform keeps none.
    public class Transform : Component
    {
        Vector3 localPos;
        Quaternion localRot = Quaternion.identity;
        Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get => localPos; set => localPos = value; }
        public Quaternion localRotation { get => localRot; set => localRot = value; }
        public Transform parent => parentT;

        // A root returns exactly the floats written: no round trip through matrices.
        public Vector3 position
        {
            get => parentT is null ? localPos : parentT.TransformPoint(localPos);
            set => localPos = parentT is null ? value : parentT.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentT is null ? localRot : parentT.rotation * localRot;
            set => localRot = parentT is null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }
        public Vector3 forward => rotation * Vector3.forward;
        public Matrix4x4 localToWorldMatrix => parentT is null ? Matrix4x4.TRS(localPos, localRot, Vector3.one)
            : parentT.localToWorldMatrix * Matrix4x4.TRS(localPos, localRot, Vector3.one);

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 w = localRot * p + localPos;
            return parentT is null ? w : parentT.TransformPoint(w);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
            => Quaternion.Inverse(localRot) * ((parentT is null ? p : parentT.InverseTransformPoint(p)) - localPos);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (!parent) parent = null;
            for (Transform t = parent; t is not null; t = t.parentT) if (t == this) return;
            Vector3 wp = position; Quaternion wr = rotation;
            parentT?.children.Remove(this);
            parentT = parent;
            parentT?.children.Add(this);
            if (worldPositionStays) { position = wp; rotation = wr; }
            Runtime.Sync(go);
        }
        internal void Detach() { parentT?.children.Remove(this); parentT = null; }
    }

    static class Runtime
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Object> doomed = new List<Object>();
        static readonly Dictionary<Type, MethodInfo[]> messages = new Dictionary<Type, MethodInfo[]>();
        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();
        internal enum Msg { Awake, Start, Update, LateUpdate, OnGUI, OnEnable, OnDisable, OnDestroy, OnApplicationFocus, OnApplicationPause, OnApplicationQuit }
        static readonly string[] names = Enum.GetNames(typeof(Msg));

        static MethodInfo[] Methods(Type type)
        {
            if (messages.TryGetValue(type, out MethodInfo[] found)) return found;
            found = new MethodInfo[names.Length];
            for (int i = 0; i < names.Length; i++)
                for (Type t = type; found[i] == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    found[i] = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == names[i] && m.GetParameters().Length == (i >= (int)Msg.OnApplicationFocus && i <= (int)Msg.OnApplicationPause ? 1 : 0));
            return messages[type] = found;
        }

        internal static bool Has(Component c, Msg msg) => c is MonoBehaviour && Methods(c.GetType())[(int)msg] != null;

        internal static void Call(Component c, Msg msg, object arg = null)
        {
            if (!(c is MonoBehaviour)) return;
            MethodInfo m = Methods(c.GetType())[(int)msg];
            if (m == null) return;
            try { m.Invoke(c, m.GetParameters().Length == 0 ? null : new[] { arg }); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        internal static int Order(Type t)
        {
            if (!orders.TryGetValue(t, out int o))
                orders[t] = o = (t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order) ?? 0;
            return o;
        }

        // Brings a component's Awake/OnEnable/OnDisable state in line with its object's state.
        internal static void Sync(Component c)
        {
            if (c.destroyed || c.go is null) return;
            bool active = c.go.activeInHierarchy;
            if (active && !c.awoken) { c.awoken = true; Call(c, Msg.Awake); if (c.destroyed) return; active = c.go.activeInHierarchy; }
            bool on = active && c.awoken && (!(c is Behaviour b) || b.isEnabled);
            if (on != c.enabledCalled) { c.enabledCalled = on; Call(c, on ? Msg.OnEnable : Msg.OnDisable); }
        }

        internal static void Sync(GameObject go)
        {
            foreach (Component c in go.components.ToArray()) Sync(c);
            foreach (Transform t in go.transform.children.ToArray()) Sync(t.go);
        }

        internal static void Doom(Object o) => doomed.Add(o);

        internal static void Kill(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject go)
            {
                var tree = new List<GameObject>();
                Tree(go, tree);
                foreach (GameObject g in tree) foreach (Component c in g.components.ToArray()) if (c.enabledCalled) { c.enabledCalled = false; Call(c, Msg.OnDisable); }
                foreach (GameObject g in tree) foreach (Component c in g.components.ToArray()) if (c.awoken) Call(c, Msg.OnDestroy);
                go.transform.Detach();
                foreach (GameObject g in tree)
                {
                    foreach (Component c in g.components) c.destroyed = true;
                    g.destroyed = true;
                    objects.Remove(g);
                }
                return;
            }
            if (o is Component comp)
            {
                if (comp.enabledCalled) { comp.enabledCalled = false; Call(comp, Msg.OnDisable); }
                if (comp.awoken) Call(comp, Msg.OnDestroy);
                comp.go.components.Remove(comp);
            }
            o.destroyed = true;
        }

        static void Tree(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            foreach (Transform t in go.transform.children) Tree(t.go, into);
        }

        /// <summary>
        /// For script types this copies only public fields that are not readonly, and it copies
        /// them by reference, including public fields of types Unity does not serialize. Unity's
        /// Instantiate instead also copies private fields marked for serialization, gives the clone
        /// its own copies of serialized arrays and lists, and redirects references that point into
        /// the cloned hierarchy to the matching clones.
        /// </summary>
        internal static void CopyFields(Component from, Component to)
        {
            for (Type t = from.GetType(); t != typeof(Component); t = t.BaseType)
            {
                bool engine = t.Assembly == typeof(Object).Assembly;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!engine && (f.IsInitOnly || !f.IsPublic)) continue;
                    object v = f.GetValue(from);
                    f.SetValue(to, engine && v is Array a ? a.Clone() : v);
                }
            }
        }

        static List<MonoBehaviour> Live()
        {
            behaviours.RemoveAll(b => b.destroyed);
            return behaviours.OrderBy(b => Order(b.GetType())).ToList();
        }

        internal static void Frame(List<Event> events)
        {
            List<MonoBehaviour> list = Live();
            foreach (MonoBehaviour b in list)
                if (!b.started && b.isActiveAndEnabled) { b.started = true; Call(b, Msg.Start); }
            foreach (MonoBehaviour b in list) if (b.started && b.isActiveAndEnabled) Call(b, Msg.Update);
            foreach (MonoBehaviour b in list) if (b.started && b.isActiveAndEnabled) Call(b, Msg.LateUpdate);
            var passes = new List<Event> { new Event { type = EventType.Layout } };
            passes.AddRange(events);
            passes.Add(new Event { type = EventType.Repaint });
            List<MonoBehaviour> gui = list.Where(b => Has(b, Msg.OnGUI)).ToList();
            foreach (Event e in passes)
            {
                e.screenMouse = e.isMouse ? e.screenMouse : Player.mouse;
                Event.current = e;
                foreach (MonoBehaviour b in gui)
                {
                    if (!b.started || !b.isActiveAndEnabled || e.type == EventType.Layout && !b.useGUILayout) continue;
                    GUI.Begin(b);
                    Call(b, Msg.OnGUI);
                }
            }
            Event.current = null;
            GUI.Begin(null);
        }

        internal static void EndFrame()
        {
            for (int round = 0; round < 8 && doomed.Count > 0; round++)
            {
                var due = doomed.ToList();
                doomed.Clear();
                foreach (Object o in due) Kill(o);
            }
        }

        internal static void Broadcast(Msg msg, object arg)
        {
            foreach (MonoBehaviour b in Live()) if (b.isActiveAndEnabled || msg == Msg.OnApplicationQuit && !b.destroyed) Call(b, msg, arg);
        }

        internal static void Clear()
        {
            foreach (GameObject go in objects.Where(g => g.transform.parent is null).ToList()) Kill(go);
            objects.Clear();
            behaviours.Clear();
            doomed.Clear();
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        readonly int handle;
        internal Scene(int handle) { this.handle = handle; }
        // Roots in creation order, inactive and pending-destroy ones included.
        public GameObject[] GetRootGameObjects()
            => handle == 0 ? new GameObject[0] : Runtime.objects.Where(g => !g.destroyed && g.transform.parent is null).ToArray();
    }
}
