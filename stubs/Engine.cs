/*
 * Stand-in of the engine's core (objects, components, transforms, maths, time, log, screen and
 * mouse), written for this plug-in's calls alone. Transforms have a world position and a parent,
 * but no rotation or scale. The component lifecycle is driven by Host.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; } = "";

        /// <summary>
        /// Only a GameObject is destroyed here, and at once; any other object, such as a lone
        /// component, is left as it is. Unity also destroys a component passed alone, and it puts
        /// destruction off until the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            (obj as GameObject)?.DestroyNow();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        internal readonly List<GameObject> Children = new List<GameObject>();

        public int layer;
        public string tag = "Untagged";
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = Attach(new Transform());
            All.Add(this);
        }

        public T AddComponent<T>() where T : Component
        {
            var component = Attach((T)Activator.CreateInstance(typeof(T), true));
            if (component is MonoBehaviour behaviour) { Host.Awake(behaviour); }
            return component;
        }

        T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            Components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (var c in Components) { if (c is T t) { return t; } }
            return null;
        }

        public T GetComponentInParent<T>() where T : class
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) { return found; }
            }
            return null;
        }

        // Every object here is active, so includeInactive changes nothing.
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) where T : class
        {
            foreach (var c in Components) { if (c is T t) { results.Add(t); } }
            foreach (var child in Children) { child.GetComponentsInChildren(includeInactive, results); }
        }

        internal void DestroyNow()
        {
            if (!All.Remove(this)) { return; }
            foreach (var child in Children.ToArray()) { child.DestroyNow(); }
            foreach (var c in Components.ToArray()) { if (c is MonoBehaviour behaviour) { Host.Destroyed(behaviour); } }
            Components.Clear();
            transform.parent = null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        public T GetComponent<T>() where T : class { return gameObject.GetComponent<T>(); }
        public T GetComponentInParent<T>() where T : class { return gameObject.GetComponentInParent<T>(); }
        public bool CompareTag(string tag) { return gameObject.tag == tag; }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public sealed class Transform : Component
    {
        Transform parentTransform;

        public Vector3 position;

        public Transform parent
        {
            get { return parentTransform; }
            set
            {
                if (parentTransform != null) { parentTransform.gameObject.Children.Remove(gameObject); }
                parentTransform = value;
                if (value != null) { value.gameObject.Children.Add(gameObject); }
            }
        }

        /// <summary>
        /// Unity also undoes the transform's rotation and scale, and InverseTransformDirection
        /// undoes the rotation. Neither is kept here, so a local point is just the offset from
        /// position, and a direction comes back unchanged.
        /// </summary>
        public Vector3 InverseTransformPoint(Vector3 point) { return point - position; }
        public Vector3 InverseTransformDirection(Vector3 direction) { return direction; }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public float magnitude { get { return (float)Math.Sqrt(x * x + y * y); } }

        public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.x - b.x, a.y - b.y); }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }
        public static Vector3 one { get { return new Vector3(1f, 1f, 1f); } }
        public static Vector3 up { get { return new Vector3(0f, 1f, 0f); } }

        public float sqrMagnitude { get { return x * x + y * y + z * z; } }
        public float magnitude { get { return (float)Math.Sqrt(sqrMagnitude); } }

        public Vector3 normalized
        {
            get
            {
                var m = magnitude;
                return m > 1e-5f ? this / m : zero;
            }
        }

        public static float Dot(Vector3 a, Vector3 b) { return a.x * b.x + a.y * b.y + a.z * b.z; }

        // Degrees between two directions, 0 to 180.
        public static float Angle(Vector3 from, Vector3 to)
        {
            // Here a zero-length vector normalises to zero, so the dot product is 0 and the result
            // is 90 degrees. Unity returns 0 when either vector is near zero length.
            var d = Mathf.Clamp(Dot(from.normalized, to.normalized), -1f, 1f);
            return (float)(Math.Acos(d) * 180.0 / Math.PI);
        }

        public static Vector3 Min(Vector3 a, Vector3 b) { return new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z)); }
        public static Vector3 Max(Vector3 a, Vector3 b) { return new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z)); }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator -(Vector3 a) { return new Vector3(-a.x, -a.y, -a.z); }
        public static Vector3 operator *(Vector3 a, float f) { return new Vector3(a.x * f, a.y * f, a.z * f); }
        public static Vector3 operator *(float f, Vector3 a) { return a * f; }
        public static Vector3 operator /(Vector3 a, float f) { return new Vector3(a.x / f, a.y / f, a.z / f); }

        /// <summary>
        /// Each component is printed at full float precision. Unity rounds to a fixed number of
        /// decimals, so log lines read differently from the game's.
        /// </summary>
        public override string ToString() { return "(" + x + ", " + y + ", " + z + ")"; }
    }

    public struct Bounds
    {
        public Vector3 center;
        public Vector3 extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            extents = size * 0.5f;
        }

        public Vector3 min { get { return center - extents; } }
        public Vector3 max { get { return center + extents; } }
    }

    public struct Ray
    {
        public Vector3 origin;
        public Vector3 direction;

        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction.normalized;
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x; this.y = y; this.width = width; this.height = height;
        }

        public bool Contains(Vector2 point)
        {
            return point.x >= x && point.x < x + width && point.y >= y && point.y < y + height;
        }
    }

    public static class Mathf
    {
        public static float Min(float a, float b) { return a < b ? a : b; }
        public static int Min(int a, int b) { return a < b ? a : b; }
        public static float Max(float a, float b) { return a > b ? a : b; }
        public static float Abs(float v) { return Math.Abs(v); }
        public static float Sqrt(float v) { return (float)Math.Sqrt(v); }
        public static float Pow(float v, float p) { return (float)Math.Pow(v, p); }
        public static float Clamp(float v, float min, float max) { return v < min ? min : (v > max ? max : v); }
    }

    // Advanced by Host.Frame: game time follows timeScale, real time does not.
    public static class Time
    {
        public static float time { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static float timeScale = 1f;
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine("[LOG] " + message); }
        public static void LogWarning(object message) { Console.WriteLine("[WRN] " + message); }
        public static void LogError(object message) { Console.WriteLine("[ERR] " + message); }
    }

    public static class Screen
    {
        /// <summary>
        /// The screen size is fixed at 1920 by 1080, while Unity reports the real window size.
        /// </summary>
        public static int width = 1920;
        public static int height = 1080;
    }

    // Set by the caller playing the player; y runs up from the bottom of the screen.
    public static class Input
    {
        public static Vector3 mousePosition;
    }
}
