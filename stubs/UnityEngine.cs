// Stand-in for the Unity engine (UnityEngine): only what src/Plugin.cs calls, as plain objects.
// The UI is flat 2D on an overlay canvas with no camera, so world and screen coordinates are the same.
// Rendering is not rebuilt. Engine is the host's frame loop: Update on the live behaviours, then the
// coroutines, on a simulated clock that each frame moves on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None }
    public enum KeyCode { None, Escape }

    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        private bool destroyed;
        public Object() => Live.Add(this);
        public virtual string name { get; set; }
        public override string ToString() => name;
        public static implicit operator bool(Object value) => (object)value != null && !value.destroyed;

        /// <summary>
        /// Destroys at once, with children and components, so the object tests false and drops out
        /// of FindObjectsByType right away; Unity delays the actual destruction until after the
        /// current frame's update loop.
        /// </summary>
        public static void Destroy(Object value)
        {
            if (!value) return;
            if (value is GameObject gameObject)
            {
                foreach (Transform child in gameObject.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (Component component in gameObject.components.ToArray()) Destroy(component);
                gameObject.transform.SetParent(null, false);
            }
            else if (value is Component component)
            {
                (component as MonoBehaviour)?.Send("OnDestroy");
                component.gameObject.components.Remove(component);
            }
            value.destroyed = true;
            Live.Remove(value);
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            Live.OfType<T>().Where(found => !(found is Component component) || component.gameObject.activeInHierarchy).ToArray();

        // A clone copies the components' fields and the children, as the engine does for a prefab.
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject clone = Clone(original, null);
            clone.transform.position = position;
            clone.transform.rotation = rotation;
            return clone;
        }

        private static GameObject Clone(GameObject original, Transform parent)
        {
            GameObject clone = new GameObject(parent ? original.name : original.name + "(Clone)", original.transform.GetType());
            clone.transform.SetParent(parent, false);
            clone.SetActive(original.activeSelf);
            foreach (Component component in original.components.Where(component => !(component is Transform)))
            {
                // Copies every field shallowly, private ones too, so a list or class-typed field
                // is shared with the original and a reference into the copied hierarchy still
                // points at the original; Unity copies only serialized fields and redirects such
                // references to the clone.
                Component copy = (Component)component.MemberwiseClone();
                copy.gameObject = clone; copy.destroyed = false;
                // Awake runs on each copy as it is added, even on an inactive clone and before its
                // children exist; Unity calls Awake only on active objects, after the whole
                // hierarchy is built.
                clone.components.Add(copy); Live.Add(copy);
                (copy as MonoBehaviour)?.Send("Awake");
            }
            foreach (Transform child in original.transform.children) Clone(child.gameObject, clone.transform);
            return clone;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            transform = (Transform)AddComponent(types.FirstOrDefault(type => typeof(Transform).IsAssignableFrom(type)) ?? typeof(Transform));
            foreach (Type type in types.Where(type => !typeof(Transform).IsAssignableFrom(type))) AddComponent(type);
        }

        public Transform transform { get; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (!transform.parent || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Sets the flag only: no OnEnable or OnDisable is sent, unlike Unity.
        /// </summary>
        public void SetActive(bool value) => active = value;

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            // Awake is sent at once even on an inactive object; Unity defers it until the object
            // becomes active.
            components.Add(component);
            (component as MonoBehaviour)?.Send("Awake");
            return component;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree(includeInactive).SelectMany(found => found.components.OfType<T>()).ToArray();

        private IEnumerable<GameObject> Tree(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (Transform child in transform.children)
                foreach (GameObject found in child.gameObject.Tree(includeInactive)) yield return found;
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
        public T GetComponentInParent<T>() => GetComponentsInParent<T>().FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            for (Transform at = transform; at; at = at.parent)
                if (includeInactive || at.gameObject.activeInHierarchy) found.AddRange(at.gameObject.components.OfType<T>());
            return found.ToArray();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public void StartCoroutine(IEnumerator routine) => Engine.Start(this, routine);

        // Unity calls its messages (Awake, Update, OnDestroy) by name, whatever their access.
        internal void Send(string message)
        {
            try { GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(this, null); }
            catch (TargetInvocationException error) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(error.InnerException); }
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public virtual Vector3 localPosition { get; set; }
        /// <summary>
        /// Kept per object and never combined with the parent's, so it acts as a local rotation; in
        /// Unity this is the world rotation.
        /// </summary>
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 position
        {
            // Parent positions are only added up: parents' rotation and scale do not enter, unlike
            // Unity's world position.
            get => (parent ? parent.position : Vector3.zero) + localPosition;
            set => localPosition = value - (parent ? parent.position : Vector3.zero);
        }
        public Vector3 forward => rotation * new Vector3(0f, 0f, 1f);
        public Vector3 right => rotation * new Vector3(1f, 0f, 0f);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 world = position;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) position = world;
        }
        /// <summary>
        /// Matches a direct child's name only; Unity's Find also takes a slash-separated path.
        /// </summary>
        public Transform Find(string childName) => children.FirstOrDefault(child => child.name == childName);
    }

    // Plain 2D layout: the pivot sits at anchoredPosition from the anchors' reference point in the parent's rect.
    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f), pivot = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta = new Vector2(100f, 100f), anchoredPosition;

        private Rect ParentRect => parent is RectTransform rectParent ? rectParent.rect : new Rect(0f, 0f, 0f, 0f);
        private Vector2 AnchorPoint
        {
            get
            {
                Rect area = ParentRect;
                return new Vector2(area.x + area.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x), area.y + area.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y));
            }
        }
        public Rect rect
        {
            get
            {
                Rect area = ParentRect;
                float width = sizeDelta.x + (anchorMax.x - anchorMin.x) * area.width, height = sizeDelta.y + (anchorMax.y - anchorMin.y) * area.height;
                return new Rect(-pivot.x * width, -pivot.y * height, width, height);
            }
        }
        public override Vector3 localPosition { get => AnchorPoint + anchoredPosition; set => anchoredPosition = (Vector2)value - AnchorPoint; }

        // Bottom left, top left, top right, bottom right.
        public void GetWorldCorners(Vector3[] corners)
        {
            // Corners come from position and rect alone, without the rotation or scale Unity
            // applies.
            Rect area = rect; Vector3 at = position;
            corners[0] = at + new Vector3(area.x, area.y); corners[1] = at + new Vector3(area.x, area.yMax);
            corners[2] = at + new Vector3(area.xMax, area.yMax); corners[3] = at + new Vector3(area.xMax, area.y);
        }
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            if (axis == Axis.Horizontal) sizeDelta.x = size - (anchorMax.x - anchorMin.x) * ParentRect.width;
            else sizeDelta.y = size - (anchorMax.y - anchorMin.y) * ParentRect.height;
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static implicit operator Vector3(Vector2 value) => new Vector3(value.x, value.y, 0f);
        public static implicit operator Vector2(Vector3 value) => new Vector2(value.x, value.y);
        public override string ToString() => $"({x:F2}, {y:F2})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z = 0f) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
        public Vector3 normalized => magnitude > 0f ? this / magnitude : zero;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public float sqrMagnitude => x * x + y * y + z * z + w * w;
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);
        private static Quaternion AngleAxis(float degrees, Vector3 axis)
        {
            float half = degrees * MathF.PI / 360f;
            return new Quaternion(axis.x * MathF.Sin(half), axis.y * MathF.Sin(half), axis.z * MathF.Sin(half), MathF.Cos(half));
        }
        // Turns about z, then x, then y, in degrees.
        public static Quaternion Euler(float x, float y, float z) => AngleAxis(y, Vector3.up) * AngleAxis(x, new Vector3(1f, 0f, 0f)) * AngleAxis(z, new Vector3(0f, 0f, 1f));
        // Looks along forward with no roll; every caller passes world up, so upwards is taken as that.
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            Vector3 look = forward.normalized;
            return Euler(-MathF.Asin(look.y) * 180f / MathF.PI, MathF.Atan2(look.x, look.z) * 180f / MathF.PI, 0f);
        }
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y, a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w, a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public static Vector3 operator *(Quaternion rotation, Vector3 point)
        {
            Vector3 axis = new Vector3(rotation.x, rotation.y, rotation.z), twice = 2f * Vector3.Cross(axis, point);
            return point + rotation.w * twice + Vector3.Cross(axis, twice);
        }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMax => x + width;
        public float yMax => y + height;
    }

    public sealed class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public static class Mathf
    {
        public static float Abs(float value) => Math.Abs(value);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    }

    public sealed class Canvas : Behaviour
    {
        public Canvas rootCanvas => GetComponentsInParent<Canvas>(true).Last();
        public Camera worldCamera;
        public float scaleFactor = 1f;
    }
    public sealed class CanvasGroup : Behaviour { public float alpha = 1f; public bool interactable = true, blocksRaycasts = true; }
    public sealed class CanvasRenderer : Component { }
    public sealed class Camera : Behaviour { }
    public sealed class Sprite : Object { public Vector4 border; }
    public sealed class Material : Object { }
    public sealed class Rigidbody : Component { public Vector3 position, linearVelocity; }

    // Only the overlay canvas with no camera is stood in for: a screen point is the world point.
    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera camera, Vector3 world) => world;
        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screen, Camera camera, out Vector3 world)
        {
            world = new Vector3(screen.x, screen.y, rect.position.z);
            return true;
        }
    }

    /// <summary>
    /// Fixed at 1080 whatever the display; Unity reports the real height.
    /// </summary>
    public static class Screen { public static int height = 1080; }
    public static class Application { public static bool runInBackground; }
    public static class Time
    {
        public static float unscaledTime => Engine.Frames * Engine.FrameTime;
        public static float realtimeSinceStartup => unscaledTime;
    }
    public sealed class WaitForSecondsRealtime
    {
        public WaitForSecondsRealtime(float time) => waitTime = time;
        public float waitTime;
    }
    public static class Input
    {
        internal static KeyCode Down;
        /// <summary>
        /// Only the one key given to Engine.Frame can be down in a frame; Unity can report several.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) => key == Down;
    }
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine("[Unity] " + message);
        public static void LogWarning(object message) => Console.WriteLine("[Unity warning] " + message);
    }
    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    // The host's frame loop: each frame moves the clock on, calls Update on the live behaviours,
    // then resumes the coroutines whose wait is over.
    public static class Engine
    {
        public const float FrameTime = 0.02f;
        internal static int Frames;
        private sealed class Routine { public MonoBehaviour Owner; public IEnumerator Steps; public float Resume; }
        private static readonly List<Routine> Routines = new List<Routine>();

        internal static void Start(MonoBehaviour owner, IEnumerator steps) => Step(new Routine { Owner = owner, Steps = steps });

        private static void Step(Routine routine)
        {
            Routines.Remove(routine);
            // A routine ends only when its owner is destroyed; Unity also stops a behaviour's
            // coroutines when its GameObject is deactivated.
            if (!routine.Owner || !routine.Steps.MoveNext()) return;
            routine.Resume = Time.realtimeSinceStartup + (routine.Steps.Current is WaitForSecondsRealtime wait ? wait.waitTime : 0f);
            Routines.Add(routine);
        }

        public static void Frame(KeyCode key = KeyCode.None)
        {
            Frames++;
            Input.Down = key;
            // Update is sent with no Start before it and no LateUpdate after, both of which Unity
            // also calls.
            foreach (MonoBehaviour behaviour in Object.Live.OfType<MonoBehaviour>().ToArray())
                if (behaviour && behaviour.enabled && behaviour.gameObject.activeInHierarchy) behaviour.Send("Update");
            foreach (Routine routine in Routines.ToArray())
                if (Time.realtimeSinceStartup >= routine.Resume) Step(routine);
            Input.Down = KeyCode.None;
        }

        public static void Run(float seconds)
        {
            for (float end = Time.unscaledTime + seconds; Time.unscaledTime < end - FrameTime / 2f;) Frame();
        }

        // Destroys every object and coroutine of an earlier run, so that each run starts afresh.
        public static void Clear()
        {
            Routines.Clear();
            foreach (GameObject gameObject in Object.Live.OfType<GameObject>().Where(found => !found.transform.parent).ToArray()) Object.Destroy(gameObject);
        }
    }
}
