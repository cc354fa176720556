// Stand-in for the core of Unity (UnityEngine.CoreModule): objects, game objects, components, transforms, vectors
// and the frame clock. A plain in-process scene graph, enough for ForgeAudio's code to run; nothing is rendered.
using System.Diagnostics;
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    /// <summary>A Unity object: named, destroyable; a destroyed one compares equal to null.</summary>
    public class Object : Il2CppObjectBase
    {
        public string name { get; set; } = "";

        /// <summary>
        /// Destruction happens at once in this stub, whereas Unity's Destroy defers it until the
        /// end of the current frame.
        /// </summary>
        public static void Destroy(Object obj) => obj?.OnDestroy();

        /// <summary>
        /// The body is empty here, whereas Unity marks the object so that loading a new scene does
        /// not destroy it.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj) { }

        internal virtual void OnDestroy() => Collect();

        /// <summary>The live objects of a type, as Unity's scene query answers: inactive ones left out.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            List<T> found = new();
            lock (Live)
                foreach (Il2CppObjectBase o in Live.Values)
                    if (o is T t && (t is not Component c || c.gameObject.activeInHierarchy)) found.Add(t);
            return found.ToArray();
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aGone = a is null || a.WasCollected, bGone = b is null || b.WasCollected;
            return aGone || bGone ? aGone && bGone : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other is null && WasCollected;

        public override int GetHashCode() => Pointer.GetHashCode();

        public override string ToString() => name;
    }

    /// <summary>A thing in the scene, holding components; its transform is always the first.</summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new();

        public GameObject() : this("GameObject") { }

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
        }

        public Transform transform => (Transform)Components[0];

        public bool activeSelf { get; private set; } = true;

        public int layer { get; set; }

        public bool activeInHierarchy => activeSelf && (transform.parent is not { } p || p.gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes in this stub, whereas Unity also sends OnEnable or OnDisable to
        /// the object's behaviours.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new() => (T)Attach(new T());

        public Component AddComponent(Il2CppSystem.Type type) => Attach((Component)Activator.CreateInstance(type.Managed));

        private Component Attach(Component component)
        {
            component.gameObject = this;
            component.name = name;
            Components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault(c => !c.WasCollected);

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            List<T> found = new();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found) where T : Component
        {
            if (go.WasCollected || !includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.Components.OfType<T>().Where(c => !c.WasCollected));
            foreach (Transform child in go.transform.Children.ToArray()) Collect(child.gameObject, includeInactive, found);
        }

        internal override void OnDestroy()
        {
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.OnDestroy();
            transform.parent?.Children.Remove(transform);
            foreach (Component component in Components) component.Collect();
            base.OnDestroy();
        }
    }

    /// <summary>A part of a game object.</summary>
    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

        internal override void OnDestroy()
        {
            // Destroying a transform takes its whole game object down here, whereas Unity refuses
            // to destroy a Transform component and logs an error.
            if (this is Transform) { gameObject.OnDestroy(); return; }
            gameObject.Components.Remove(this);
            base.OnDestroy();
        }
    }

    /// <summary>A component that can be switched off.</summary>
    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;

        public bool isActiveAndEnabled => !WasCollected && enabled && gameObject.activeInHierarchy;
    }

    /// <summary>Where a game object is: a position under its parent, and a rotation.</summary>
    public sealed class Transform : Component
    {
        internal readonly List<Transform> Children = new();
        private Vector3 _local;

        public Transform parent { get; private set; }

        public Vector3 localPosition { get => _local; set => _local = value; }

        /// <summary>
        /// World position is the parent's position plus the local offset, ignoring the parent's
        /// rotation and scale, unlike Unity.
        /// </summary>
        public Vector3 position
        {
            get => parent is null ? _local : parent.position + _local;
            set => _local = parent is null ? value : value - parent.position;
        }

        /// <summary>
        /// Rotation is a plain value with no link to the parent, whereas Unity's rotation is a
        /// world rotation combined with the parent's.
        /// </summary>
        public Quaternion rotation { get; set; } = Quaternion.identity;

        public Vector3 right => rotation * Vector3.right;

        public Vector3 forward => rotation * Vector3.forward;

        public void SetParent(Transform newParent)
        {
            Vector3 world = position;
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
            position = world;
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t is not null; t = t.parent)
                if (ReferenceEquals(t, other)) return true;
            return false;
        }
    }

    public struct Vector3 : IEquatable<Vector3>
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 right => new(1, 0, 0);
        public static Vector3 forward => new(0, 0, 1);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        public bool Equals(Vector3 other) => x == other.x && y == other.y && z == other.z;
        public override bool Equals(object obj) => obj is Vector3 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new(0, 0, 0, 1);

        /// <summary>A turn of <paramref name="degrees"/> about the vertical axis.</summary>
        public static Quaternion Yaw(float degrees)
        {
            float half = degrees * MathF.PI / 360f;
            return new Quaternion(0, MathF.Sin(half), 0, MathF.Cos(half));
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            Vector3 u = new(q.x, q.y, q.z);
            Vector3 t = 2f * Cross(u, v);
            return v + q.w * t + Cross(u, t);
        }

        private static Vector3 Cross(Vector3 a, Vector3 b)
            => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
    }

    /// <summary>The frame clock: real time, advanced by the host's frames.</summary>
    public static class Time
    {
        internal static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static float _last;

        public static int frameCount { get; private set; }
        public static float unscaledTime => (float)Clock.Elapsed.TotalSeconds;
        public static float unscaledDeltaTime { get; private set; }

        internal static void Advance()
        {
            float now = unscaledTime;
            unscaledDeltaTime = frameCount == 0 ? 0 : now - _last;
            _last = now;
            frameCount++;
        }
    }
}

namespace StandIn
{
    /// <summary>What the game's host does around the plug-in: runs frames and quits.</summary>
    public static partial class Host
    {
        /// <summary>What runs once per frame (MonoBehaviour updates), and at quit.</summary>
        internal static event Action Update, Quitting;

        /// <summary>Runs one frame.</summary>
        public static void Step()
        {
            UnityEngine.Time.Advance();
            Update?.Invoke();
        }

        /// <summary>Runs frames for <paramref name="seconds"/> of real time, about 60 a second.</summary>
        public static void Run(double seconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            do { Step(); Thread.Sleep(16); } while (watch.Elapsed.TotalSeconds < seconds);
        }

        /// <summary>The application quits.</summary>
        public static void Quit() => Quitting?.Invoke();
    }
}
