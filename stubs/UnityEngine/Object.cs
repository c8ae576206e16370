// Stands in for part of Unity's UnityEngine assembly: objects, game objects, components, behaviours and their lifecycle.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsInactive { Exclude, Include }
    public enum FindObjectsSortMode { None, InstanceID }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;

        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    public class Object
    {
        // Every object not yet destroyed, in creation order: what the Find functions search. Destroyed ones are
        // dropped at the end of each frame.
        internal static readonly List<Object> Live = new List<Object>();
        private static int _lastId;

        [NonSerialized] private int _id;
        [NonSerialized] internal bool _dead;
        private string _name = "";

        public Object() { Register(); }

        private void Register() { _id = --_lastId; _dead = false; Live.Add(this); }

        public string name
        {
            get => this is Component { _go: { } go } ? ((Object)go)._name : _name;
            set { if (this is Component { _go: { } go }) ((Object)go)._name = value; else _name = value; }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => _id;

        public override string ToString() => $"{name} ({GetType().FullName})";
        public override bool Equals(object other) => other is Object o ? this == o : other is null && _dead;
        public override int GetHashCode() => _id;

        private static bool IsNull(Object o) => o is null || o._dead;
        public static implicit operator bool(Object exists) => !IsNull(exists);
        public static bool operator ==(Object x, Object y) => x is null || y is null ? IsNull(x) && IsNull(y) : ReferenceEquals(x, y);
        public static bool operator !=(Object x, Object y) => !(x == y);

        public static void Destroy(Object obj, float t = 0f)
        {
            if (!IsNull(obj)) EngineLoop.Doomed.Add((obj, Time.time + t));
        }

        public static void DestroyImmediate(Object obj) => Kill(obj);

        // There is one scene and it is never unloaded, so every object already survives.
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Clone(original, position, rotation);

        public static T FindFirstObjectByType<T>() where T : Object => Alive<T>(false).FirstOrDefault();
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode = FindObjectsSortMode.None)
            where T : Object => Alive<T>(findObjectsInactive == FindObjectsInactive.Include).ToArray();

        // Live objects of a type; components and game objects only when active, unless inactive ones are asked for.
        internal static IEnumerable<T> Alive<T>(bool includeInactive) => Live.ToArray().Where(o => !o._dead).OfType<T>().Where(o => o switch
        {
            GameObject go => includeInactive || go.activeInHierarchy,
            Component c => c._go is not null && (includeInactive || c._go.activeInHierarchy),
            _ => true,
        });

        internal static void Kill(Object obj)
        {
            if (IsNull(obj)) return;
            switch (obj)
            {
                case GameObject go:
                    if (go.activeInHierarchy) { go._activeSelf = false; GameObject.Propagate(go, false); }
                    foreach (var child in go.transform._children.ToArray()) Kill(child._go);
                    foreach (var c in go._components.Skip(1).ToArray()) Kill(c);
                    go.transform.Unparent();
                    go.transform._dead = true;
                    break;
                case Transform t:
                    Debug.LogError($"Destroying the transform component is not permitted; destroy the game object '{t.name}' instead.");
                    return;
                case Component c:
                    c.Disable();
                    if (c is MonoBehaviour { _awoken: true } mb) mb.Send(MonoBehaviour.Msg.OnDestroy);
                    c._go?._components.Remove(c);
                    break;
            }
            obj._dead = true;
        }

        // Instantiate: the copy gets every field of the original that Unity would carry over (see CopyFields), with
        // references into the copied hierarchy pointing at the copies; Awake/OnEnable run once all is copied.
        private static Object Clone(Object original, Vector3? position, Quaternion? rotation)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is Material m) return new Material(m) { name = m.name + "(Clone)" };
            GameObject src = original is Component oc ? oc._go : original as GameObject;
            var map = new Dictionary<Object, Object>();
            if (src is null)
            {
                var copy = (Object)typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(original, null);
                copy.Register();
                CopyFields(original, copy, map);
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var root = CloneTree(src, map);
            foreach (var (from, to) in map)
                if (from is Component) CopyFields(from, to, map);
            root.name = src.name + "(Clone)";
            if (position.HasValue) root.transform.SetPositionAndRotation(position.Value, rotation!.Value);
            if (src._activeSelf) root.SetActive(true);
            return map[original];
        }

        private static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(src.name, inactive: true) { layer = src.layer, tag = src.tag, hideFlags = src.hideFlags };
            if (src.transform is RectTransform) go.AddComponent<RectTransform>();
            map[src] = go;
            map[src.transform] = go.transform;
            foreach (var c in src._components.Skip(1))
            {
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(copy);
                map[c] = copy;
            }
            foreach (var child in src.transform._children)
            {
                var cc = CloneTree(child._go, map);
                cc._activeSelf = child._go._activeSelf;
                cc.transform.Reparent(go.transform);
            }
            return go;
        }

        private static readonly object Keep = new object();

        // Unity copies serialized fields: values, strings, object references, arrays and lists of those, and
        // [Serializable] classes of the game's own. Anything else (dictionaries, delegates, events, [NonSerialized]
        // and readonly fields) stays as the copy's constructor made it.
        private static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            for (var t = from.GetType(); t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                    var v = CopyValue(f.GetValue(from), map);
                    if (v != Keep) f.SetValue(to, v);
                }
        }

        private static object CopyValue(object v, Dictionary<Object, Object> map)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var mapped) ? mapped : o;
                case string: return v;
                case Delegate: return Keep;
                case Array a:
                    var arr = (Array)a.Clone();
                    if (!a.GetType().GetElementType()!.IsValueType)
                        for (int i = 0; i < arr.Length; i++) arr.SetValue(CopyValue(a.GetValue(i), map), i);
                    return arr;
            }
            var type = v.GetType();
            if (type.IsValueType) return v;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type)!;
                foreach (var item in (IList)v) list.Add(CopyValue(item, map));
                return list;
            }
            if (!type.IsDefined(typeof(SerializableAttribute), false) || type.Assembly == typeof(object).Assembly) return Keep;
            var copy = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(v, null);
            CopyFields(v, copy, map);
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> _components = new List<Component>();
        [NonSerialized] internal bool _activeSelf = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, false) { }
        public GameObject(string name, params Type[] components) : this(name, false) { foreach (var t in components) AddComponent(t); }

        internal GameObject(string name, bool inactive)
        {
            this.name = name;
            _activeSelf = !inactive;
            Attach(new Transform());
        }

        public Transform transform => (Transform)_components[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform._parent is null || transform._parent._go.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (value == _activeSelf) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            if (was != activeInHierarchy) Propagate(this, !was);
        }

        // Sends the activation change down to every component whose activeInHierarchy it changed.
        internal static void Propagate(GameObject go, bool on)
        {
            foreach (var c in go._components.ToArray())
            {
                if (c._dead || c._go != go) continue;
                if (on) c.Enable(); else c.Disable();
            }
            foreach (var child in go.transform._children.ToArray())
                if (child._go._activeSelf) Propagate(child._go, on);
        }

        internal void Attach(Component c)
        {
            c._go = this;
            _components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            foreach (RequireComponent r in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(r.m_Type0) is null) AddComponent(r.m_Type0);
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && !(transform is RectTransform)) transform.BecomeRect();
                return transform;
            }
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            if (activeInHierarchy) c.Enable();
            return c;
        }

        public Component GetComponent(Type type) => _components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Tree(includeInactive).SelectMany(g => g._components.OfType<T>()).ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) =>
            Tree(includeInactive).SelectMany(g => g._components.OfType<T>()).FirstOrDefault();

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t is not null; t = t._parent)
                if (includeInactive || t._go.activeInHierarchy)
                    foreach (var c in t._go._components)
                        if (c is T found) return found;
            return default;
        }

        // This object and its descendants, depth first; inactive ones (and all below them) only when asked for.
        internal IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var child in transform._children.ToArray())
                foreach (var g in child._go.Tree(includeInactive))
                    yield return g;
        }

        public static GameObject Find(string name) =>
            Alive<GameObject>(false).FirstOrDefault(g => g.name == name || name.Contains('/') && ("/" + g.transform.Path()).EndsWith("/" + name.TrimStart('/')));


        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = Material.Default;
            // Every shape but the sphere gets a BoxCollider in this stub, unlike Unity, which
            // gives capsules and cylinders a CapsuleCollider and planes and quads a MeshCollider.
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else go.AddComponent<BoxCollider>();
            return go;
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject _go;

        public GameObject gameObject => _go;
        public Transform transform => _go?.transform;

        public bool CompareTag(string tag) => _go.tag == tag;
        public T GetComponent<T>() => _go.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInChildren<T>(bool includeInactive = false) => _go.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => _go.GetComponentInParent<T>(includeInactive);

        // The component became active and enabled (or was added to an active object) / stopped being so.
        internal virtual void Enable() { }
        internal virtual void Disable() { }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (_go is null || !_go.activeInHierarchy) return;
                if (value) Enable(); else Disable();
            }
        }

        public bool isActiveAndEnabled => _enabled && _go is not null && _go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal enum Msg { Awake, OnEnable, Start, Update, LateUpdate, OnGUI, OnDisable, OnDestroy }

        private static readonly Dictionary<Type, MethodInfo[]> Messages = new Dictionary<Type, MethodInfo[]>();

        [NonSerialized] internal bool _awoken, _on, _started;

        internal bool Has(Msg m) => Find(GetType())[(int)m] != null;

        // Unity's messages are found by name on the class and its bases, private ones included.
        private static MethodInfo[] Find(Type type)
        {
            if (Messages.TryGetValue(type, out var found)) return found;
            found = new MethodInfo[8];
            foreach (Msg m in Enum.GetValues(typeof(Msg)))
                for (var t = type; t != null && t != typeof(MonoBehaviour) && found[(int)m] == null; t = t.BaseType)
                    found[(int)m] = t.GetMethod(m.ToString(), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
            return Messages[type] = found;
        }

        // An exception in a message is logged and the game goes on, as in Unity.
        internal void Send(Msg m)
        {
            var method = Find(GetType())[(int)m];
            if (method == null) return;
            try { method.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal override void Enable()
        {
            if (!_awoken)
            {
                _awoken = true;
                Send(Msg.Awake);
                if (_dead || !_go.activeInHierarchy) return;
            }
            if (enabled && !_on) { _on = true; Send(Msg.OnEnable); }
        }

        internal override void Disable()
        {
            if (_on) { _on = false; Send(Msg.OnDisable); }
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// The instance is only constructed here: Awake and OnEnable are not called, unlike Unity,
        /// which calls them on the new instance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public static class Resources
    {
        private static readonly Dictionary<(Type, string), Object> Builtin = new Dictionary<(Type, string), Object>();

        // Nothing is packed into Resources here: what the game has made and not destroyed is what is loaded.
        public static T[] LoadAll<T>(string path) where T : Object => Object.Alive<T>(true).ToArray();

        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Alive<T>(true).ToArray();

        /// <summary>
        /// Any path gives a new, empty instance of T named after the path, created once per type
        /// and path and then reused, unlike Unity, which loads the actual built-in asset of that
        /// name.
        /// </summary>
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (!Builtin.TryGetValue((typeof(T), path), out var found) || found == null)
            {
                found = (Object)Activator.CreateInstance(typeof(T), true);
                found.name = path;
                Builtin[(typeof(T), path)] = found;
            }
            return (T)found;
        }
    }
}
