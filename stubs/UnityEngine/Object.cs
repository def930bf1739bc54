/*
 * Stand-in for the Unity engine's object model (UnityEngine): not the engine, only what the
 * plugin, the game's stand-in and the host run through. A destroyed Object equals null;
 * Instantiate copies a hierarchy as the engine does; Destroy waits for the end of the frame and
 * DestroyImmediate acts at once. MonoBehaviour gets Awake, Start, Update and OnDestroy from
 * HostLoop, the frame runner, which is the host's and not an engine API.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        // Every object not yet destroyed, in creation order.
        internal static readonly List<Object> Live = new List<Object>();
        static readonly List<Object> PendingDestroy = new List<Object>();
        bool _destroyed;
        string _name;

        protected Object() { Live.Add(this); }

        /// <summary>
        /// Unity throws when a destroyed object is used. In this stub a destroyed object's name and
        /// members stay readable, and only the equality operators and the bool conversion treat it
        /// as null.
        /// </summary>
        public virtual string name { get => _name; set => _name = value; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a._destroyed, bNull = (object)b == null || b._destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => o != null;

        public override bool Equals(object other) => other is Object o && this == o;

        public override int GetHashCode() => base.GetHashCode();

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Clone(original, t => { t.position = position; t.rotation = rotation; });

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            Clone(original, t => t.SetParent(parent, worldPositionStays));

        public static void Destroy(Object obj)
        {
            // Unity refuses to destroy a Transform component and logs an error, but this stub
            // queues a Transform like any other object.
            if (obj && !PendingDestroy.Contains(obj)) PendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj) obj.Release();
        }

        // The stand-in loads no scenes, so nothing is ever unloaded.
        public static void DontDestroyOnLoad(Object target) { }

        // Components of active objects only, as the engine's search does.
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Live.OfType<T>().Where(o => !(o is Component c) || c.gameObject.activeInHierarchy).ToArray();

        internal virtual void Release()
        {
            _destroyed = true;
            Live.Remove(this);
        }

        internal static void DestroyPending()
        {
            var pending = PendingDestroy.ToList();
            PendingDestroy.Clear();
            foreach (var obj in pending) DestroyImmediate(obj);
        }

        // The copy is built whole before anything in it wakes: the root is named "<name>(Clone)",
        // each object keeps its activeSelf, and references into the copied hierarchy point at
        // the copies.
        static T Clone<T>(T original, Action<Transform> place) where T : Object
        {
            var source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            var pairs = new List<(Component from, Component to)>();
            var copy = CopyTree(source, map, pairs);
            foreach (var (from, to) in pairs) CopyFields(from, to, map);
            copy.name = source.name + "(Clone)";
            place(copy.transform);
            MonoBehaviour.AwakeTree(copy);
            return (T)map[original];
        }

        static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var copy = new GameObject(source.name) { layer = source.layer, ActiveSelf = source.activeSelf };
            Transform from = source.transform, to = copy.transform;
            to.localPosition = from.localPosition;
            to.localRotation = from.localRotation;
            to.localScale = from.localScale;
            map[source] = copy;
            map[from] = to;
            foreach (var component in source.Components.Where(c => !(c is Transform)))
            {
                var clone = copy.Attach((Component)Activator.CreateInstance(component.GetType(), true));
                map[component] = clone;
                pairs.Add((component, clone));
            }
            foreach (var child in from.Children) CopyTree(child.gameObject, map, pairs).transform.SetParent(to, false);
            return copy;
        }

        // What the engine serializes: public fields and [SerializeField] ones.
        static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            // Unity skips public fields marked [NonSerialized] and public readonly fields, but
            // this loop copies them too.
            for (var type = from.GetType(); type != typeof(Component) && type != typeof(object); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (field.IsPublic || field.IsDefined(typeof(SerializeField)))
                        field.SetValue(to, CopyValue(field.GetValue(from), map));
        }

        static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object obj:
                    return map.TryGetValue(obj, out var copied) ? copied : obj;
                case Array array:
                    var arrayCopy = (Array)array.Clone();
                    for (int i = 0; i < array.Length; i++) arrayCopy.SetValue(CopyValue(array.GetValue(i), map), i);
                    return arrayCopy;
                case IList list when list.GetType().IsGenericType:
                    var listCopy = (IList)Activator.CreateInstance(list.GetType());
                    foreach (var item in list) listCopy.Add(CopyValue(item, map));
                    return listCopy;
                case string _:
                    return value;
                case object _ when value.GetType().IsClass && value.GetType().IsDefined(typeof(SerializableAttribute), false):
                    var instance = Activator.CreateInstance(value.GetType(), true);
                    CopyFields(value, instance, map);
                    return instance;
                // A null value ends up here and stays null in the copy, because no case above
                // matches null; Unity would instead give a null [Serializable] class field a new
                // instance.
                default:
                    return value;
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        internal bool ActiveSelf = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = (Transform)Attach(new Transform());
        }

        public Transform transform { get; }

        public int layer { get; set; }

        public bool activeSelf => ActiveSelf;

        public bool activeInHierarchy => ActiveSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            ActiveSelf = value;
            if (value) MonoBehaviour.AwakeTree(this);
        }

        public T AddComponent<T>() where T : Component
        {
            var component = (T)Attach((Component)Activator.CreateInstance(typeof(T), true));
            if (component is MonoBehaviour behaviour && activeInHierarchy) behaviour.RunAwake();
            return component;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            Tree(includeInactive).SelectMany(go => go.Components.OfType<T>()).ToArray();

        internal Component Attach(Component component)
        {
            component.Owner = this;
            Components.Add(component);
            return component;
        }

        IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (var child in transform.Children.ToList())
                foreach (var go in child.gameObject.Tree(includeInactive)) yield return go;
        }

        internal override void Release()
        {
            foreach (var child in transform.Children.ToList()) child.gameObject.Release();
            foreach (var component in Components.ToList()) component.Release();
            base.Release();
        }
    }

    public class Component : Object
    {
        internal GameObject Owner;

        public GameObject gameObject => Owner;

        public Transform transform => Owner.transform;

        public override string name { get => Owner.name; set => Owner.name = value; }

        public T GetComponent<T>() => Owner.GetComponent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => Owner.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>()
        {
            // Unity's GetComponentInParent without arguments skips inactive GameObjects, but this
            // loop also returns components on inactive ones.
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal override void Release()
        {
            Owner.Components.Remove(this);
            base.Release();
        }
    }

    public class Behaviour : Component
    {
        [SerializeField] bool _enabled = true;

        public bool enabled { get => _enabled; set => _enabled = value; }
    }

    public class MonoBehaviour : Behaviour
    {
        bool _awoken, _started;
        Action _update;

        internal bool Runs => _awoken && enabled && this != null && gameObject.activeInHierarchy;

        internal static void AwakeTree(GameObject root)
        {
            foreach (var behaviour in root.GetComponentsInChildren<MonoBehaviour>(false)) behaviour.RunAwake();
        }

        internal void RunAwake()
        {
            if (_awoken) return;
            _awoken = true;
            // Unity also sends OnEnable after Awake, and OnDisable when a behaviour is disabled or
            // its object deactivated; this stub sends neither, and setting enabled or calling
            // SetActive sends nothing.
            Message("Awake")?.Invoke();
        }

        internal void RunStart()
        {
            if (_started) return;
            _started = true;
            Message("Start")?.Invoke();
            _update = Message("Update");
        }

        internal void RunUpdate() => _update?.Invoke();

        internal override void Release()
        {
            if (_awoken) Message("OnDestroy")?.Invoke();
            base.Release();
        }

        // The engine finds its messages by name, whatever their access.
        Action Message(string name)
        {
            for (var type = GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                var method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null) return (Action)Delegate.CreateDelegate(typeof(Action), this, method);
            }
            return null;
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        Transform _parent;

        internal Transform() { }

        public Vector3 localPosition { get; set; }

        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => _parent;

        public int childCount => Children.Count;

        public Transform GetChild(int index) => Children[index];

        /// <summary>
        /// Unity's Find also takes a path through the hierarchy such as "a/b", but this stub only
        /// matches the name of a direct child.
        /// </summary>
        public Transform Find(string n) => Children.FirstOrDefault(child => child.name == n);

        public int GetSiblingIndex() => _parent != null ? _parent.Children.IndexOf(this) : 0;

        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            _parent.Children.Remove(this);
            _parent.Children.Insert(index, this);
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
            // With worldPositionStays Unity also adjusts localScale to keep the world scale; this
            // stub keeps only position and rotation.
            if (!worldPositionStays) return;
            position = worldPosition;
            rotation = worldRotation;
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = _parent == null ? value : _parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;

        public Matrix4x4 localToWorldMatrix =>
            (_parent == null ? Matrix4x4.identity : _parent.localToWorldMatrix) * Matrix4x4.TRS(localPosition, localRotation, localScale);

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 InverseTransformVector(Vector3 vector) => worldToLocalMatrix.MultiplyVector(vector);

        internal override void Release()
        {
            _parent?.Children.Remove(this);
            base.Release();
        }
    }

    public static class Resources
    {
        // Every object not destroyed, inactive ones and prefabs included.
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.Live.Where(type.IsInstanceOfType).ToArray();
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    // Not an engine API: the host's frame runner, doing what the engine's player loop does in a
    // frame: Start for new behaviours, Update for all, then the destroys that were asked for.
    public static class HostLoop
    {
        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            var behaviours = Object.Live.OfType<MonoBehaviour>().Where(b => b.Runs).ToList();
            foreach (var behaviour in behaviours) behaviour.RunStart();
            foreach (var behaviour in behaviours)
                if (behaviour.Runs) behaviour.RunUpdate();
            Object.DestroyPending();
        }
    }
}
