// Stand-in for UnityEngine's object model and player loop: objects, components, the transform hierarchy,
// the frame loop (Awake, Start, Update, LateUpdate, OnGUI, OnDestroy, coroutines), Time and Debug.
// Written from the callers in src/; Engine is the stand-in's own entry that the example's frames call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        string objectName = "";
        internal bool destroyed;
        public virtual string name { get => objectName; set => objectName = value; }
        public static bool operator ==(Object a, Object b)
        {
            bool none = a is null || a.destroyed, other = b is null || b.destroyed;
            return none || other ? none && other : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        internal virtual void Release() { destroyed = true; }
        /// <summary>
        /// Releases the target at once, whereas Unity defers destruction to the end of the current
        /// frame, so code after this call already sees the object as null.
        /// </summary>
        public static void Destroy(Object target) { if (!(target is null) && !target.destroyed) target.Release(); }
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = new GameObject(original.name + "(Clone)");
            copy.transform.position = position; copy.transform.rotation = rotation;
            // Only the component types are copied, each with default fields and its own Awake
            // call; Unity also copies field values and the original's children.
            foreach (Component part in original.components.Where(c => !(c is Transform))) copy.AddComponent(part.GetType());
            return copy;
        }
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Engine.Objects.Where(o => o.activeInHierarchy).SelectMany(o => o.components).OfType<T>().ToArray();
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public int layer;
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }
        public GameObject gameObject => this;
        public GameObject(string name = "New Game Object")
        {
            this.name = name; transform = new Transform(); Attach(transform); Engine.Objects.Add(this);
        }
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// No OnEnable or OnDisable is sent here, unlike Unity, which calls them on the object's
        /// behaviours when its active state changes.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;
        void Attach(Component part) { part.owner = this; components.Add(part); }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            Component part = (Component)Activator.CreateInstance(type, true);
            Attach(part);
            Engine.Call(part, "Awake");
            return part;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }
        static void Collect<T>(Transform node, bool inactive, List<T> found)
        {
            if (!inactive && !node.gameObject.activeSelf) return;
            found.AddRange(node.gameObject.components.OfType<T>());
            for (int i = 0; i < node.childCount; i++) Collect(node.GetChild(i), inactive, found);
        }
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject shape = new GameObject(type.ToString());
            shape.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            shape.AddComponent<MeshRenderer>();
            // Every shape but the capsule gets a BoxCollider; Unity gives a sphere a
            // SphereCollider, a cylinder a CapsuleCollider and a plane or quad a MeshCollider.
            if (type == PrimitiveType.Capsule) shape.AddComponent<CapsuleCollider>(); else shape.AddComponent<BoxCollider>();
            return shape;
        }
        internal override void Release()
        {
            for (int i = transform.childCount - 1; i >= 0; i--) Destroy(transform.GetChild(i).gameObject);
            foreach (Component part in components.ToArray()) part.Release();
            transform.SetParent(null, false);
            Engine.Objects.Remove(this);
            base.Release();
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner.name; set => owner.name = value; }
        public T GetComponent<T>() => owner.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        internal override void Release()
        {
            if (this is Transform) return;
            if (this is Behaviour b && b.enabled) Engine.Call(this, "OnDisable");
            Engine.Call(this, "OnDestroy");
            owner.components.Remove(this);
            base.Release();
        }
    }

    public class Behaviour : Component
    {
        bool on = true;
        public bool enabled
        {
            get => on;
            set { if (on == value) return; on = value; Engine.Call(this, value ? "OnEnable" : "OnDisable"); }
        }
        internal bool started;
    }

    public sealed class Coroutine
    {
        internal readonly IEnumerator steps;
        internal Coroutine(IEnumerator routine) { steps = routine; }
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> routines = new List<Coroutine>();
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine running = new Coroutine(routine);
            routines.Add(running);
            // Each later step comes once per frame from Engine.Frame, and the yielded value is
            // never read, so a yield of WaitForSeconds or of a nested routine waits one frame
            // only, unlike Unity.
            Engine.Step(this, running);
            return running;
        }
        public void StopAllCoroutines() => routines.Clear();
    }

    public sealed class Transform : Component
    {
        Transform up;
        readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent => up;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public Vector3 lossyScale => up == null ? localScale : Vector3.Scale(up.lossyScale, localScale);
        public Vector3 position
        {
            get => up == null ? localPosition : up.TransformPoint(localPosition);
            set => localPosition = up == null ? value : up.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => up == null ? localRotation : up.rotation * localRotation;
            set => localRotation = up == null ? value : Quaternion.Inverse(up.rotation) * value;
        }
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (point - position), scale = lossyScale;
            return new Vector3(local.x / scale.x, local.y / scale.y, local.z / scale.z);
        }
        public void SetParent(Transform next, bool worldPositionStays = true)
        {
            Vector3 place = position, scale = lossyScale;
            Quaternion turn = rotation;
            if (up != null) up.children.Remove(this);
            up = next;
            if (next != null) next.children.Add(this);
            if (!worldPositionStays) return;
            position = place; rotation = turn;
            Vector3 outer = next == null ? Vector3.one : next.lossyScale;
            localScale = new Vector3(scale.x / outer.x, scale.y / outer.y, scale.z / outer.z);
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("[Warning] " + message);
        public static void LogError(object message) => Console.WriteLine("[Error] " + message);
    }

    /// <summary>The stand-in's player loop: the example (or a test) calls Frame once a frame.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Call(Component part, string method)
        {
            Type type = part.GetType();
            if (!methods.TryGetValue((type, method), out MethodInfo found))
            {
                for (Type t = type; t != null && found == null; t = t.BaseType)
                    found = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(type, method)] = found;
            }
            if (found == null) return;
            try { found.Invoke(part, null); }
            catch (TargetInvocationException error) { Debug.LogError(error.InnerException); }
        }

        internal static void Step(MonoBehaviour owner, Coroutine routine)
        {
            bool more;
            try { more = routine.steps.MoveNext(); }
            catch (Exception error) { Debug.LogError(error); more = false; }
            if (!more) owner.routines.Remove(routine);
        }

        public static void Frame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Behaviour[] live = Objects.Where(o => o.activeInHierarchy).SelectMany(o => o.components)
                .OfType<Behaviour>().Where(b => b.enabled).ToArray();
            foreach (Behaviour part in live) if (!part.destroyed && !part.started) { part.started = true; Call(part, "Start"); }
            foreach (Behaviour part in live) if (!part.destroyed) Call(part, "Update");
            foreach (MonoBehaviour part in live.OfType<MonoBehaviour>())
                foreach (Coroutine routine in part.routines.ToArray()) if (!part.destroyed) Step(part, routine);
            foreach (Behaviour part in live) if (!part.destroyed) Call(part, "LateUpdate");
            GUI.Shown.Clear();
            // OnGUI is called once a frame here; Unity calls it once for each GUI event, often
            // several times a frame.
            foreach (Behaviour part in live) if (!part.destroyed) Call(part, "OnGUI");
            InputSystem.InputState.Pressed.Clear();
        }

        /// <summary>Destroys every object and sets the clock back to zero, for a new run in the same process.</summary>
        public static void Reset()
        {
            foreach (GameObject item in Objects.Where(o => o.transform.parent == null).ToArray()) Object.Destroy(item);
            Time.time = 0f; Time.deltaTime = 0f;
        }
    }
}
