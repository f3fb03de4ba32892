// Stand-in for the Unity engine (UnityEngine): objects, game objects, components, transforms and the
// MonoBehaviour messages, which PlayerLoop.Frame runs for the host. Nothing is rendered.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using N = System.Numerics;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; } = "";
        public static implicit operator bool(Object o) => o is object && !o.destroyed;

        /// <summary>
        /// Destroys at once in this stub, while Unity delays destruction until the end of the
        /// current frame.
        /// </summary>
        public static void Destroy(Object o) => DestroyImmediate(o);
        public static void DestroyImmediate(Object o)
        {
            if (!o) return;
            o.destroyed = true;
            if (o is GameObject go)
            {
                foreach (var child in go.transform.children.ToArray()) DestroyImmediate(child.gameObject);
                foreach (var c in go.components.Skip(1).ToArray()) DestroyImmediate(c);
                go.transform.destroyed = true;
                go.transform.Link(null);
            }
            else if (o is Component c)
            {
                c.gameObject.components.Remove(c);
                if (c is MonoBehaviour b && b.awake) { PlayerLoop.live.Remove(b); b.Send("OnDestroy"); }
            }
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);
        /// <summary>
        /// Copies a game object's hierarchy with its components; references into the copied
        /// hierarchy point at the copies, other references stay. A mesh is copied with its data.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (original is Mesh mesh) return (T)(Object)mesh.Copy();
            var map = new Dictionary<Object, Object>();
            // Only a mesh or a game object can be copied here, and any other object, a component
            // included, fails this cast; Unity also accepts a component, clones its whole game
            // object and returns the copied component.
            var copy = CopyTree((GameObject)(Object)original, map);
            foreach (var pair in map) if (pair.Key is Component c && !(c is Transform)) CopyFields(c, pair.Value, c.GetType(), map);
            copy.name = original.name + "(Clone)";
            copy.transform.SetParent(parent, false);
            return (T)(Object)copy;
        }

        static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { layer = source.layer, active = source.activeSelf };
            var t = copy.transform;
            t.localPosition = source.transform.localPosition; t.localRotation = source.transform.localRotation; t.localScale = source.transform.localScale;
            map[source] = copy; map[source.transform] = t;
            foreach (var c in source.components.Skip(1)) map[c] = copy.Attach((Component)Activator.CreateInstance(c.GetType(), true));
            foreach (var child in source.transform.children) CopyTree(child.gameObject, map).transform.Link(t);
            return copy;
        }

        /// <summary>
        /// Engine types keep all their state; scripts and serializable classes their public fields.
        /// </summary>
        static void CopyFields(object from, object to, Type type, Dictionary<Object, Object> map)
        {
            for (; type != null && type != typeof(Component) && type != typeof(object); type = type.BaseType)
            {
                if (type == typeof(MonoBehaviour)) continue;
                bool engine = type.Assembly == typeof(Object).Assembly;
                // For scripts only public fields are copied, so private fields marked
                // SerializeField keep their defaults in the copy, unlike Unity, which copies them.
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (engine || field.IsPublic) field.SetValue(to, Clone(field.GetValue(from), map));
            }
        }

        static object Clone(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var mapped) ? mapped : o;
                case string _: return value;
                case Array array:
                    var copy = (Array)array.Clone();
                    for (int i = 0; i < copy.Length; i++) copy.SetValue(Clone(array.GetValue(i), map), i);
                    return copy;
                case IList list when value.GetType().IsGenericType:
                    var items = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) items.Add(Clone(item, map));
                    return items;
            }
            var type = value.GetType();
            if (type.IsValueType || !type.IsSerializable) return value;
            var clone = Activator.CreateInstance(type, true);
            CopyFields(value, clone, type, map);
            return clone;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true;
        public GameObject(string name) { this.name = name; Attach(new Transform()); }
        public Transform transform => (Transform)components[0];
        public int layer { get; set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// This stub never sends OnEnable or OnDisable, here or elsewhere, whereas Unity sends them
        /// whenever activity changes.
        /// </summary>
        public void SetActive(bool value) { active = value; PlayerLoop.Awaken(this); }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var component = Attach((Component)Activator.CreateInstance(type, true));
            PlayerLoop.Awaken(this);
            return component;
        }
        internal Component Attach(Component component) { component.gameObject = this; components.Add(component); return component; }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }
        void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(components.OfType<T>());
            foreach (var child in transform.children) child.gameObject.Collect(found, includeInactive);
        }
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.gameObject.activeInHierarchy && t.GetComponent<T>() is T found) return found;
            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awake, started;
        internal void Send(string message)
        {
            try { GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
        }
    }

    /// <summary>
    /// The engine's frame loop, driven by the host.
    /// </summary>
    public static class PlayerLoop
    {
        internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
        internal static void Awaken(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (var b in go.GetComponentsInChildren<MonoBehaviour>())
                if (!b.awake) { b.awake = true; live.Add(b); b.Send("Awake"); }
        }
        /// <summary>
        /// One frame: Start for behaviours not started yet, then Update and LateUpdate.
        /// </summary>
        public static void Frame(float deltaTime)
        {
            Time.deltaTime = deltaTime; Time.time += deltaTime;
            foreach (var b in Ready()) if (!b.started) { b.started = true; b.Send("Start"); }
            foreach (var b in Ready()) b.Send("Update");
            foreach (var b in Ready()) b.Send("LateUpdate");
        }
        static List<MonoBehaviour> Ready() => live.Where(b => b && b.isActiveAndEnabled).ToList();
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public sealed class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get; private set; }
        public IEnumerator GetEnumerator() => children.GetEnumerator();
        /// <summary>
        /// Matches only a direct child's exact name; Unity also accepts a slash-separated path into
        /// deeper children.
        /// </summary>
        public Transform Find(string childName) => children.FirstOrDefault(c => c.name == childName);
        internal void Link(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            // Keeps world position and rotation but not scale, whereas Unity also adjusts the
            // local scale to keep the world scale.
            if (worldPositionStays)
            {
                Vector3 p = position; Quaternion r = rotation;
                Link(newParent);
                position = p; rotation = r;
            }
            else Link(newParent);
            PlayerLoop.Awaken(gameObject);
        }
        N.Matrix4x4 World => N.Matrix4x4.CreateScale(localScale.Num) * N.Matrix4x4.CreateFromQuaternion(localRotation.Num) * N.Matrix4x4.CreateTranslation(localPosition.Num) * (parent?.World ?? N.Matrix4x4.Identity);
        public Vector3 position
        {
            get => TransformPoint(Vector3.zero);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 TransformPoint(Vector3 point) => Vector3.From(N.Vector3.Transform(point.Num, World));
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            N.Matrix4x4.Invert(World, out var inverse);
            return Vector3.From(N.Vector3.Transform(point.Num, inverse));
        }
    }
}
