// Stand-in for the Unity engine (UnityEngine.dll): the members that the plug-ins and the other stand-ins use.
// Objects, components and a transform hierarchy live in memory; nothing is rendered or played.
// Engine is the host's frame loop: RunFrame advances Time, calls Update and then LateUpdate on every active
// behaviour, clears the keys pressed for that frame and carries out the Destroy calls that are due.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public string name;
        /// <summary>A destroyed object counts as null, as in Unity.</summary>
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => base.GetHashCode();
        /// <summary>
        /// Only a GameObject can be copied here, whereas Unity also clones a component's object.
        /// worldPositionStays is ignored. Copied behaviours are not handed to Engine, so they get
        /// no Awake or Update.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var copy = ((GameObject)(Object)original).Clone(parent);
            copy.name = original.name + "(Clone)";
            return (T)(Object)copy;
        }
        /// <summary>Destroys the object at the end of the frame in which the delay has passed.</summary>
        public static void Destroy(Object obj, float t = 0f) => Engine.pending.Add(new KeyValuePair<Object, float>(obj, Time.unscaledTime + t));
        public static void DestroyImmediate(Object obj) => obj.Kill();
        internal virtual void Kill() => destroyed = true;
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;
        public Transform transform { get; }
        public GameObject(string name) { this.name = name; transform = new Transform { gameObject = this }; }
        /// <summary>
        /// Turning an object on later never runs the Awake it missed, unlike Unity.
        /// </summary>
        public void SetActive(bool value) => active = value;
        public bool activeInHierarchy => active && (!transform.parent || transform.parent.gameObject.activeInHierarchy);
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        /// <summary>Awake runs at once on an active object; Update and LateUpdate run from the next frame.</summary>
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is MonoBehaviour b) { Engine.behaviours.Add(b); if (activeInHierarchy) b.Call("Awake"); }
            return c;
        }
        void Attach(Component c) { c.gameObject = this; components.Add(c); }
        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }
        void Collect<T>(List<T> found, bool includeInactive) where T : class
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(components.OfType<T>());
            foreach (var child in transform.children) child.gameObject.Collect(found, includeInactive);
        }
        internal GameObject Clone(Transform parent)
        {
            var copy = new GameObject(name) { active = active };
            copy.transform.parent = parent;
            copy.transform.localPosition = transform.localPosition;
            foreach (var c in components) copy.Attach(c.Copy());
            foreach (var child in transform.children.ToList()) child.gameObject.Clone(copy.transform);
            return copy;
        }
        internal override void Kill()
        {
            base.Kill();
            foreach (var c in components.ToList()) c.Kill();
            foreach (var child in transform.children.ToList()) child.gameObject.Kill();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        internal Component Copy() => (Component)MemberwiseClone();
        internal override void Kill() { base.Kill(); gameObject.components.Remove(this); }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;
        public Vector3 localPosition;
        public Transform parent
        {
            get => parentTransform;
            // Keeps the local position, so the world position shifts with the new parent, whereas
            // Unity's parent setter keeps the world position.
            set { parentTransform?.children.Remove(this); parentTransform = value; value?.children.Add(this); }
        }
        public Vector3 position
        {
            // Positions just add up along the parents, with no rotation or scale as in Unity.
            get => parent ? parent.position + localPosition : localPosition;
            set => localPosition = parent ? value - parent.position : value;
        }
    }

    public class Behaviour : Component { public bool enabled = true; }

    public class MonoBehaviour : Behaviour
    {
        internal void Call(string method) => GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
    }

    public enum LightType { Spot, Directional, Point }
    public struct Color { public float r, g, b, a; public Color(float r, float g, float b) { this.r = r; this.g = g; this.b = b; a = 1f; } }
    public class Light : Behaviour { public LightType type; public Color color; public float range, intensity; }
    public class AudioClip : Object { public float length; }
    public class AudioSource : Behaviour { public AudioClip clip; public bool playOnAwake = true; public float spatialBlend, volume = 1f, maxDistance = 500f; }
    public class Collider : Component { }
    public class Rigidbody : Component { }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static float Distance(Vector3 a, Vector3 b) { var d = a - b; return (float)Math.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z); }
    }

    public static class Mathf { public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value; }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float unscaledTime { get; internal set; }
    }

    public enum KeyCode { None = 0, I = 105, Y = 121 }

    /// <summary>The key state: a key pressed by the host is down during the next frame.</summary>
    public static class Input
    {
        internal static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);
        public static void Press(KeyCode key) => pressed.Add(key);
    }

    public static class Engine
    {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<KeyValuePair<Object, float>> pending = new List<KeyValuePair<Object, float>>();
        public static void RunFrame(float deltaTime = 0.02f)
        {
            Time.frameCount++;
            Time.unscaledTime += deltaTime;
            // Start, OnEnable and OnDestroy are never called here, unlike in Unity.
            foreach (var method in new[] { "Update", "LateUpdate" })
                foreach (var b in behaviours.ToList())
                    if (b && b.enabled && b.gameObject.activeInHierarchy)
                        try { b.Call(method); } catch (TargetInvocationException e) { Console.WriteLine(e.InnerException); }
            Input.pressed.Clear();
            foreach (var due in pending.Where(d => d.Value <= Time.unscaledTime).ToList()) { pending.Remove(due); due.Key.Kill(); }
            behaviours.RemoveAll(b => !b);
        }
        /// <summary>Forgets every object and pending key or destroy, for a new start in the same process.</summary>
        public static void Reset() { behaviours.Clear(); pending.Clear(); Input.pressed.Clear(); }
    }
}
