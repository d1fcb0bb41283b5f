// Stand-in of the Unity engine's object model: Object, GameObject, Component, Transform, MonoBehaviour and
// the frame loop (EngineLoop.Step) with which the host advances a frame. Messages are found by name as the
// engine does: Awake on AddComponent and Instantiate, then Start (and its coroutine), Update, coroutines,
// LateUpdate in DefaultExecutionOrder, and OnDestroy when a Destroy takes effect at the end of the frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static void Destroy(Object obj) { if (obj) EngineLoop.doomed.Add(obj); }

        /// <summary>A copy of the object's GameObject with its components and children; references
        /// inside the copied hierarchy point at the copies.</summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject copy = source.Copy(null, map);
            foreach (Component c in map.Values.OfType<Component>())
                for (Type t = c.GetType(); t != typeof(Component); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(c) is Object o && map.TryGetValue(o, out Object mapped))
                            f.SetValue(c, mapped);
            copy.transform.SetPositionAndRotation(position, rotation);
            // Every copy got all its fields through MemberwiseClone, private and unserialized ones
            // included, and a list or array field still points at the original's instance. Unity
            // copies only serialized fields, so other fields start at their defaults and copied
            // collections are new. Awake is sent here even to copies on inactive objects.
            foreach (MonoBehaviour b in map.Values.OfType<MonoBehaviour>().ToList()) b.Send("Awake");
            return (T)map[original];
        }
        internal Object Shallow() => (Object)MemberwiseClone();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (!transform.parent || transform.parent.gameObject.activeInHierarchy);
        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = new Transform { go = this };
            components.Add(transform);
            EngineLoop.objects.Add(this);
        }
        /// <summary>
        /// Only flips the flag. Unity also sends OnEnable or OnDisable and, on first activation,
        /// Awake; this stub never sends OnEnable or OnDisable at all.
        /// </summary>
        public void SetActive(bool value) { activeSelf = value; }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(r.type) == null) AddComponent(r.type);
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this; components.Add(c);
            (c as MonoBehaviour)?.Send("Awake");
            return c;
        }
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.Tree()
            .Where(t => includeInactive || t.gameObject.activeInHierarchy).SelectMany(t => t.gameObject.components.OfType<T>()).ToArray();
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t; t = t.parent) { T c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
            return default;
        }

        internal GameObject Copy(Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(parent ? name : name + "(Clone)") { layer = layer, activeSelf = activeSelf };
            map[this] = copy; map[transform] = copy.transform;
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            foreach (Component c in components.Where(c => !(c is Transform)))
            {
                var clone = (Component)c.Shallow();
                clone.go = copy; clone.Copied(); copy.components.Add(clone); map[c] = clone;
            }
            foreach (Transform child in transform.children.ToList()) child.gameObject.Copy(copy.transform, map);
            return copy;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }
        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
        internal virtual void Copied() { }
    }

    public sealed class Transform : Component
    {
        Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 p = position; Quaternion r = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) { position = p; rotation = r; }
        }
        public Vector3 position
        {
            get => parent ? parent.TransformPoint(localPosition) : localPosition;
            set => localPosition = parent ? parent.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => parent ? parent.rotation * localRotation : localRotation;
            set => localRotation = parent ? Quaternion.Inverse(parent.rotation) * value : value;
        }
        public Vector3 lossyScale => parent ? Vector3.Scale(parent.lossyScale, localScale) : localScale;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 p = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parent ? parent.TransformPoint(p) : p;
        }
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 p = Quaternion.Inverse(localRotation) * ((parent ? parent.InverseTransformPoint(point) : point) - localPosition);
            return new Vector3(p.x / localScale.x, p.y / localScale.y, p.z / localScale.z);
        }
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        internal IEnumerable<Transform> Tree() => new[] { this }.Concat(children.SelectMany(c => c.Tree()));
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting enabled sends no OnEnable or OnDisable, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        List<KeyValuePair<IEnumerator, int>> routines = new List<KeyValuePair<IEnumerator, int>>();
        static readonly Dictionary<string, MethodInfo> messages = new Dictionary<string, MethodInfo>();

        public void StopAllCoroutines() { routines.Clear(); }
        internal override void Copied() { started = false; routines = new List<KeyValuePair<IEnumerator, int>>(); }

        /// <summary>Calls the message method of that name, private or inherited, if the class has one.</summary>
        internal void Send(string message)
        {
            string key = GetType().FullName + "." + message;
            if (!messages.TryGetValue(key, out MethodInfo m))
            {
                for (Type t = GetType(); m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = m;
            }
            if (m == null) return;
            try { if (m.Invoke(this, null) is IEnumerator routine) Resume(routine); }
            catch (TargetInvocationException e) { Console.Error.WriteLine(GetType().Name + "." + message + ": " + e.InnerException); }
        }
        void Resume(IEnumerator routine)
        {
            if (routine.MoveNext()) routines.Add(new KeyValuePair<IEnumerator, int>(routine, EngineLoop.frame));
        }
        internal void StepCoroutines()
        {
            // Whatever a coroutine yields, it resumes in the next frame. Unity honours
            // WaitForSeconds, nested coroutines and the other yield instructions.
            var due = routines.Where(r => r.Value < EngineLoop.frame).ToList();
            routines.RemoveAll(due.Contains);
            foreach (var r in due)
                try { Resume(r.Key); }
                catch (Exception e) { Console.Error.WriteLine(GetType().Name + " coroutine: " + e); }
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public int order;
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type type;
        public RequireComponent(Type type) { this.type = type; }
    }

    /// <summary>The host's side of the engine: one call runs one frame.</summary>
    public static class EngineLoop
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Object> doomed = new List<Object>();
        public static int frame { get; private set; }

        public static void Step(float seconds = 1 / 60f)
        {
            frame++;
            Time.unscaledDeltaTime = seconds;
            Time.realtimeSinceStartup += seconds;
            var live = objects.SelectMany(o => o.components.OfType<MonoBehaviour>()).ToList();
            foreach (MonoBehaviour b in live.Where(b => !b.started && Runs(b))) { b.started = true; b.Send("Start"); }
            foreach (MonoBehaviour b in live.Where(Runs)) b.Send("Update");
            foreach (MonoBehaviour b in live.Where(b => b && b.gameObject.activeInHierarchy)) b.StepCoroutines();
            // Only LateUpdate is sorted by DefaultExecutionOrder here. Unity applies the order to
            // Awake, Start, Update and the other messages as well.
            foreach (MonoBehaviour b in live.Where(Runs).OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0))
                b.Send("LateUpdate");
            foreach (Object o in doomed.ToList()) Remove(o);
            doomed.Clear();
            Input.EndFrame();
        }
        /// <summary>Host side: every object goes, as when the engine loads a new scene.</summary>
        public static void NewScene()
        {
            foreach (GameObject o in objects.ToList()) Remove(o);
            doomed.Clear();
            Input.EndFrame(); Input.ReleaseAll();
        }
        static bool Runs(MonoBehaviour b) => b && b.enabled && b.gameObject.activeInHierarchy;

        static void Remove(Object o)
        {
            if (!o) return;
            if (o is GameObject g)
            {
                foreach (Transform child in g.transform.children.ToList()) Remove(child.gameObject);
                foreach (Component c in g.components.ToList()) Remove(c);
                g.transform.SetParent(null, false);
                objects.Remove(g);
            }
            else if (o is Component c)
            {
                // A destroyed Transform is only marked, while its GameObject keeps it. Unity
                // refuses to destroy a Transform and logs an error.
                if (c is Transform) { c.destroyed = true; return; }
                c.gameObject.components.Remove(c);
                (c as MonoBehaviour)?.Send("OnDestroy");
            }
            o.destroyed = true;
        }
    }

    public static class Time
    {
        public static float realtimeSinceStartup { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }
}
