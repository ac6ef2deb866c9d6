// Stand-in for the Unity engine: the UnityEngine types the plug-in uses, and a player loop that the
// host runs once a frame. It keeps objects, transforms and messages; it draws nothing and reads no
// device. Rotation stays at identity.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public string name { get; set; }

        // Destroys at once: a behaviour gets OnDisable and OnDestroy, a GameObject takes its
        // children and components with it.
        public static void Destroy(Object obj)
        {
            // Unity puts the actual destruction off until after the current frame's updates, so
            // there the object keeps working for the rest of the frame; this stub tears it down
            // before Destroy returns.
            if (obj == null) return;
            if (obj is GameObject gameObject)
            {
                foreach (Transform child in gameObject.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (Component component in gameObject.components.ToArray()) Destroy(component);
                gameObject.transform.SetParent(null, false);
            }
            else if (obj is Component component)
            {
                if (component is MonoBehaviour behaviour)
                {
                    if (behaviour.enabled) PlayerLoop.Send(behaviour, "OnDisable");
                    PlayerLoop.Send(behaviour, "OnDestroy");
                }
                component.gameObject.components.Remove(component);
            }
            obj.destroyed = true;
        }

        // A destroyed object equals null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            return ReferenceEquals(a, b) || (a is null || a.destroyed) && (b is null || b.destroyed);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this; this.components.Add(transform);
            foreach (Type type in components) if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public Transform transform { get; }
        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this; components.Add(component);
            // Only Awake is sent; Unity also sends OnEnable right after Awake for a component
            // added to an active object, so an OnEnable method never runs in this stub.
            if (component is MonoBehaviour behaviour) PlayerLoop.Add(behaviour);
            return component;
        }
        public T GetComponent<T>() { return components.OfType<T>().FirstOrDefault(); }
        public T GetComponentInChildren<T>(bool includeInactive) { return Family(transform).SelectMany(t => t.gameObject.components).OfType<T>().FirstOrDefault(); }

        private static IEnumerable<Transform> Family(Transform root)
        {
            return new[] { root }.Concat(root.children.SelectMany(Family));
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive) { return gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            var found = new List<T>();
            for (Transform t = transform; t != null; t = t.parent) found.AddRange(t.gameObject.components.OfType<T>());
            return found.ToArray();
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain property: setting it sends neither OnEnable nor OnDisable, unlike Unity's
        /// enabled setter, which does; here it only decides whether the player loop sends Start,
        /// Update and LateUpdate.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public virtual Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion localRotation { get; set; }

        /// <summary>
        /// worldPositionStays is ignored and the local values are kept as they are, unlike Unity,
        /// which with true changes them so the world position does not move.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 local = localPosition + Vector3.Scale(localScale, point);
            return parent == null ? local : parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = (parent == null ? point : parent.InverseTransformPoint(point)) - localPosition;
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        // The offsets are the rect's corners measured from its anchors.
        public Vector2 offsetMin
        {
            get { return anchoredPosition - Vector2.Scale(sizeDelta, pivot); }
            set { Vector2 move = value - offsetMin; sizeDelta -= move; anchoredPosition += Vector2.Scale(move, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get { return anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); }
            set { Vector2 move = value - offsetMax; sizeDelta += move; anchoredPosition += Vector2.Scale(move, pivot); }
        }

        // A root's size is its sizeDelta; a child's is its anchors' share of the parent plus sizeDelta.
        public Rect rect
        {
            get
            {
                Vector2 size = Vector2.Scale(ParentRect.size, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        /// <summary>
        /// Only the getter is overridden, so a value written to localPosition goes to the base
        /// property and is never read back, unlike Unity, where setting a RectTransform's
        /// localPosition moves its anchoredPosition.
        /// </summary>
        public override Vector3 localPosition
        {
            get
            {
                Rect area = ParentRect;
                Vector2 anchor = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot);
                return new Vector3(area.x + area.width * anchor.x + anchoredPosition.x, area.y + area.height * anchor.y + anchoredPosition.y, 0f);
            }
        }

        private Rect ParentRect { get { return parent is RectTransform area ? area.rect : default(Rect); } }

        // Bottom-left, top-left, top-right, bottom-right.
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin)); corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax)); corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }
    }

    public sealed class Material : Object { }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero { get { return new Vector2(0f, 0f); } }
        public static Vector2 one { get { return new Vector2(1f, 1f); } }
        public static Vector2 Scale(Vector2 a, Vector2 b) { return new Vector2(a.x * b.x, a.y * b.y); }
        public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.x + b.x, a.y + b.y); }
        public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.x - b.x, a.y - b.y); }
        public override string ToString() { return "(" + x + ", " + y + ")"; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z = 0f) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one { get { return new Vector3(1f, 1f, 1f); } }
        public static Vector3 Scale(Vector3 a, Vector3 b) { return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z); }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
    }

    public struct Quaternion
    {
        /// <summary>
        /// Unity's identity is the rotation (0, 0, 0, 1); this struct has no fields, so it holds no
        /// rotation at all.
        /// </summary>
        public static Quaternion identity { get { return default(Quaternion); } }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white { get { return new Color(1f, 1f, 1f); } }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin { get { return x; } }
        public float yMin { get { return y; } }
        public float xMax { get { return x + width; } }
        public float yMax { get { return y + height; } }
        public Vector2 size { get { return new Vector2(width, height); } }
        public Vector2 center { get { return new Vector2(x + width / 2f, y + height / 2f); } }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) { return Math.Max(a, b); }
        public static float Abs(float value) { return Math.Abs(value); }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    // The engine's frame: Start before a behaviour's first Update, then Update and LateUpdate on
    // every live, enabled behaviour. An exception in a message is logged and the frame goes on.
    public static class PlayerLoop
    {
        private static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();

        internal static void Add(MonoBehaviour behaviour) { Behaviours.Add(behaviour); Send(behaviour, "Awake"); }

        public static void Frame(float seconds)
        {
            Time.unscaledTime += seconds; Time.frameCount++;
            foreach (MonoBehaviour behaviour in Live()) if (!behaviour.started) { behaviour.started = true; Send(behaviour, "Start"); }
            foreach (MonoBehaviour behaviour in Live()) Send(behaviour, "Update");
            foreach (MonoBehaviour behaviour in Live()) Send(behaviour, "LateUpdate");
            Behaviours.RemoveAll(behaviour => behaviour.destroyed);
        }

        private static IEnumerable<MonoBehaviour> Live() { return Behaviours.ToArray().Where(behaviour => behaviour != null && behaviour.enabled); }

        internal static void Send(MonoBehaviour behaviour, string message)
        {
            MethodInfo method = behaviour.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            try { method?.Invoke(behaviour, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine(message + " of " + behaviour.GetType().Name + ": " + e.InnerException); }
        }
    }
}
