// Stand-in for UnityEngine, UnityEngine.UI and UnityEngine.InputSystem: not an engine, only the
// members that src/, the example and the tests call, in plain C#. World positions follow parents
// with no rotation or scale, and a screen-space-overlay canvas maps screen points one to one.
// Members marked "stand-in-only" are not Unity's: the host (example, tests) uses them.
#pragma warning disable CS0660, CS0661
using System.Reflection;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    /// <summary>
    /// Equality here is the record's exact field comparison; Unity's == on vectors treats nearly
    /// equal vectors as equal.
    /// </summary>
    public record struct Vector2(float x, float y)
    {
        public static Vector2 zero => default;
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
        public static Vector2 Min(Vector2 a, Vector2 b) => new(Math.Min(a.x, b.x), Math.Min(a.y, b.y));
        public static Vector2 Max(Vector2 a, Vector2 b) => new(Math.Max(a.x, b.x), Math.Max(a.y, b.y));
        public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0f);
        public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
    }

    public record struct Vector3(float x, float y, float z)
    {
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    }

    public record struct Color(float r, float g, float b, float a)
    {
        public static Color white => new(1f, 1f, 1f, 1f);
    }

    public record struct Rect(float x, float y, float width, float height)
    {
        public Vector2 center => new(x + width / 2f, y + height / 2f);
    }

    public static class Mathf
    {
        public const float Infinity = float.PositiveInfinity;
        public const float Deg2Rad = MathF.PI / 180f;
        public static float Abs(float f) => Math.Abs(f);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        /// <summary>
        /// Both overloads use Math.Clamp, which throws ArgumentException when min exceeds max;
        /// Unity's Mathf.Clamp returns one of the bounds instead.
        /// </summary>
        public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Tan(float f) => MathF.Tan(f);
        public static bool Approximately(float a, float b) =>
            Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8f);

        /// <summary>A critically damped spring towards target, its speed capped at maxSpeed.</summary>
        public static float SmoothDamp(float current, float target, ref float currentVelocity, float smoothTime, float maxSpeed, float deltaTime)
        {
            smoothTime = Math.Max(0.0001f, smoothTime);
            var omega = 2f / smoothTime;
            var x = omega * deltaTime;
            var decay = 1f / (1f + x + 0.48f * x * x + 0.235f * x * x * x);
            var maxChange = maxSpeed * smoothTime;
            var change = Math.Clamp(current - target, -maxChange, maxChange);
            var temp = (currentVelocity + omega * change) * deltaTime;
            currentVelocity = (currentVelocity - omega * temp) * decay;
            var output = current - change + (change + temp) * decay;
            // The spring never overshoots: past the target it stops there.
            if (target - current > 0f == output > target)
            {
                output = target;
                currentVelocity = 0f;
            }
            return output;
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Settable in this stub; Unity's Screen.width and Screen.height are read-only and follow
        /// the actual window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Application
    {
        /// <summary>
        /// Settable in this stub; Unity's isFocused is read-only.
        /// </summary>
        public static bool isFocused { get; set; } = true;
        public static Action? onBeforeRender;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder(int order) : Attribute
    {
        public int order { get; } = order;
    }

    /// <summary>Compares equal to null once destroyed, as Unity's objects do.</summary>
    public class Object
    {
        public string name { get; set; } = "";
        internal bool destroyed;

        public static bool operator ==(Object? a, Object? b) =>
            a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object? a, Object? b) => !(a == b);

        /// <summary>
        /// Destruction takes effect at once here; Unity's Destroy is delayed until after the
        /// current frame's Update loop.
        /// </summary>
        public static void Destroy(Object? obj)
        {
            if (obj is not null && !obj.destroyed)
                obj.OnDestroyed();
        }

        private protected virtual void OnDestroyed() => destroyed = true;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        public Transform transform { get; }
        /// <summary>Nothing here deactivates a GameObject: it is active until destroyed.</summary>
        public bool activeInHierarchy => !destroyed;

        public GameObject(string name = "", params Type[] components)
        {
            this.name = name;
            // Of the component types, only RectTransform is honoured; Unity's constructor also
            // adds every other listed type.
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = Attach(new T());
            (component as Behaviour)?.Added();
            return component;
        }

        private T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        private protected override void OnDestroyed()
        {
            foreach (var child in transform.children.ToArray())
                Destroy(child.gameObject);
            foreach (var component in components.ToArray())
                Destroy(component);
            transform.SetParent(null);
            base.OnDestroyed();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; } = null!;
        public Transform transform => gameObject.transform;

        public T? GetComponent<T>() => gameObject.components.OfType<T>().FirstOrDefault();

        public T? GetComponentInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            GetComponentsInChildren(includeInactive, found);
            return found.FirstOrDefault();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            Collect(transform, result);
        }

        private static void Collect<T>(Transform transform, List<T> result)
        {
            result.AddRange(transform.gameObject.components.OfType<T>());
            foreach (var child in transform.children)
                Collect(child, result);
        }

        public T? GetComponentInParent<T>()
        {
            for (var transform = this.transform; transform is not null; transform = transform.parent)
                if (transform.GetComponent<T>() is { } found)
                    return found;
            return default;
        }

        private protected override void OnDestroyed()
        {
            gameObject.components.Remove(this);
            base.OnDestroyed();
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new();
        public Transform? parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = new(1f, 1f, 1f);

        public Vector3 position
        {
            get => parent is null ? localPosition : parent.position + localPosition;
            set => localPosition = parent is null ? value : value - parent.position;
        }

        /// <summary>
        /// The local position is kept, so the world position moves with the new parent; Unity's
        /// SetParent(parent) keeps the world position by default.
        /// </summary>
        public void SetParent(Transform? newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        public Vector3 TransformPoint(Vector3 point) => position + point;
    }

    /// <summary>The pivot is the rect's centre.</summary>
    public sealed class RectTransform : Transform
    {
        public Vector3 anchoredPosition3D { get => localPosition; set => localPosition = value; }
        public Vector2 sizeDelta { get; set; }
        public Rect rect => new(-sizeDelta.x / 2f, -sizeDelta.y / 2f, sizeDelta.x, sizeDelta.y);

        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = TransformPoint(new Vector2(r.x, r.y));
            corners[1] = TransformPoint(new Vector2(r.x, r.y + r.height));
            corners[2] = TransformPoint(new Vector2(r.x + r.width, r.y + r.height));
            corners[3] = TransformPoint(new Vector2(r.x + r.width, r.y));
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// The camera is ignored and the point returned as is; Unity projects it through the camera
        /// when one is given.
        /// </summary>
        public static Vector2 WorldToScreenPoint(Camera camera, Vector3 worldPoint) => worldPoint;

        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera camera, out Vector3 worldPoint)
        {
            // Always succeeds with the rect's depth; Unity returns false when the screen ray
            // misses the rect's plane.
            worldPoint = new Vector3(screenPoint.x, screenPoint.y, rect.position.z);
            return true;
        }
    }

    /// <summary>Sends Unity's messages (Awake, OnEnable, Update, ...) to the methods of those names.</summary>
    public class Behaviour : Component
    {
        private static readonly List<Behaviour> Live = new();
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value)
                    return;
                _enabled = value;
                if (!destroyed)
                    Send(value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => _enabled && !destroyed;

        internal void Added()
        {
            Live.Add(this);
            Send("Awake");
            if (isActiveAndEnabled)
                Send("OnEnable");
        }

        private void Send(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null);

        private protected override void OnDestroyed()
        {
            if (isActiveAndEnabled)
                Send("OnDisable");
            Send("OnDestroy");
            Live.Remove(this);
            base.OnDestroyed();
        }

        /// <summary>Stand-in-only: runs one frame in Unity's order.</summary>
        public static void RunFrame(float deltaTime)
        {
            Time.frameCount++;
            Time.deltaTime = Time.unscaledDeltaTime = deltaTime;
            Mouse.current.leftButton.Advance();
            Mouse.current.rightButton.Advance();
            var ordered = Live.OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0).ToList();
            void SendAll(string message) => ordered.ForEach(b => { if (b.isActiveAndEnabled) b.Send(message); });
            // Start is never sent in this stub; Unity calls it once before a behaviour's first
            // Update.
            SendAll("Update");
            SendAll("LateUpdate");
            Application.onBeforeRender?.Invoke();
            Canvas.willRenderCanvases?.Invoke();
            GUI.drawn.Clear();
            // OnGUI runs once per frame here; Unity may call it several times a frame, once per
            // GUI event.
            SendAll("OnGUI");
            Mouse.current.delta = Vector2.zero;
            Mouse.current.scroll = 0f;
        }
    }

    public class MonoBehaviour : Behaviour { }

    public class Renderer : Component
    {
        public bool forceRenderingOff { get; set; }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer { }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera,
    }

    public sealed class Canvas : Behaviour
    {
        public static Action? willRenderCanvases;
        public RenderMode renderMode { get; set; }
        public Camera? worldCamera { get; set; }

        public Canvas rootCanvas
        {
            get
            {
                var root = this;
                for (var parent = transform.parent; parent is not null; parent = parent.parent)
                    root = parent.GetComponent<Canvas>() ?? root;
                return root;
            }
        }
    }

    public class Texture : Object { }

    public sealed class Texture2D : Texture
    {
        /// <summary>
        /// Width and height are ignored and no pixels are held; Unity allocates a texture of that
        /// size.
        /// </summary>
        public Texture2D(int width, int height) { }
    }

    public static class ImageConversion
    {
        // The PNG signature, then the length and type of the IHDR chunk that must follow it.
        private static readonly byte[] PngHeader = { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82 };

        /// <summary>Accepts PNG bytes with a whole header; nothing is decoded.</summary>
        public static bool LoadImage(this Texture2D texture, byte[] data) =>
            data.Length >= 33 && data.AsSpan(0, PngHeader.Length).SequenceEqual(PngHeader);
    }

    public static class GUI
    {
        public static Color color { get; set; } = Color.white;

        /// <summary>Stand-in-only: what this frame's OnGUI pass drew.</summary>
        public static readonly List<(Texture texture, Rect position, Color color)> drawn = new();

        public static void DrawTexture(Rect position, Texture image) => drawn.Add((image, position, color));
    }
}

namespace UnityEngine.UI
{
    public sealed class Image : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public Canvas? canvas => GetComponentInParent<Canvas>();
        public RectTransform rectTransform => (RectTransform)transform;
    }
}

namespace UnityEngine.InputSystem
{
    public class InputControl
    {
        public virtual InputDevice? device => null;
    }

    public class InputDevice : InputControl
    {
        public override InputDevice device => this;
    }

    public sealed class ButtonControl : InputControl
    {
        /// <summary>Stand-in-only: the button's state as the host set it; the next frame reads it.</summary>
        public bool down;
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }
        public bool wasReleasedThisFrame { get; private set; }

        internal void Advance()
        {
            wasPressedThisFrame = down && !isPressed;
            wasReleasedThisFrame = !down && isPressed;
            isPressed = down;
        }
    }

    public sealed class Mouse : InputDevice
    {
        /// <summary>
        /// Always a device here; in Unity Mouse.current is null when no mouse is present.
        /// </summary>
        public static Mouse current { get; set; } = new();
        public ButtonControl leftButton { get; } = new();
        public ButtonControl rightButton { get; } = new();
        /// <summary>Stand-in-only: this frame's movement and wheel steps, back to zero after it.</summary>
        public Vector2 delta;
        public float scroll;
    }

    /// <summary>Stand-in-only: another look device, its stick held where the host puts it.</summary>
    public sealed class Gamepad : InputDevice
    {
        public static Gamepad current { get; set; } = new();
        public Vector2 rightStick;
    }

    public sealed class InputAction
    {
        public InputControl? activeControl { get; set; }
    }
}
