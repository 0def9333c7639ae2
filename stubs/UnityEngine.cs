// Stand-in for the Unity engine: only the members that the mod calls, plus a frame loop and input
// that the example host sets. It renders nothing and runs no physics.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using N = System.Numerics;

namespace UnityEngine
{
    public enum KeyCode
    {
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);

        internal N.Vector3 Numerics => new N.Vector3(x, y, z);

        internal static Vector3 From(N.Vector3 v) => new Vector3(v.X, v.Y, v.Z);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        /// <summary>
        /// Equality is exact here, while Unity's == treats vectors closer than a tiny distance as
        /// equal.
        /// </summary>
        public static bool operator ==(Vector3 a, Vector3 b) => a.Numerics == b.Numerics;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        public override bool Equals(object other) => other is Vector3 v && this == v;
        public override int GetHashCode() => Numerics.GetHashCode();
        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
    }

    public struct Quaternion
    {
        private readonly N.Quaternion value;

        private Quaternion(N.Quaternion value)
        {
            this.value = value;
        }

        public static Quaternion identity => new Quaternion(N.Quaternion.Identity);

        // Degrees, turned around Z, then X, then Y.
        public static Quaternion Euler(float x, float y, float z) =>
            new Quaternion(N.Quaternion.CreateFromYawPitchRoll(y * Mathf.Deg2Rad, x * Mathf.Deg2Rad, z * Mathf.Deg2Rad));

        public static Quaternion AngleAxis(float angle, Vector3 axis) =>
            new Quaternion(N.Quaternion.CreateFromAxisAngle(N.Vector3.Normalize(axis.Numerics), angle * Mathf.Deg2Rad));

        internal static Quaternion Inverse(Quaternion q) => new Quaternion(N.Quaternion.Inverse(q.value));

        // The angles that Euler takes to build this rotation, each in 0..360.
        public Vector3 eulerAngles
        {
            get
            {
                N.Quaternion q = value;
                float x = MathF.Asin(Math.Clamp(2f * (q.W * q.X - q.Y * q.Z), -1f, 1f));
                float y = MathF.Atan2(2f * (q.W * q.Y + q.X * q.Z), 1f - 2f * (q.X * q.X + q.Y * q.Y));
                float z = MathF.Atan2(2f * (q.W * q.Z + q.X * q.Y), 1f - 2f * (q.X * q.X + q.Z * q.Z));
                return new Vector3(Degrees(x), Degrees(y), Degrees(z));
            }
        }

        private static float Degrees(float radians) => (radians / Mathf.Deg2Rad % 360f + 360f) % 360f;

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(a.value * b.value);
        public static Vector3 operator *(Quaternion q, Vector3 v) => Vector3.From(N.Vector3.Transform(v.Numerics, q.value));
        /// <summary>
        /// Exact here too, while Unity's == compares rotations through their dot product with a
        /// small tolerance.
        /// </summary>
        public static bool operator ==(Quaternion a, Quaternion b) => a.value == b.value;
        public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);

        public override bool Equals(object other) => other is Quaternion q && this == q;
        public override int GetHashCode() => value.GetHashCode();
    }

    public static class Mathf
    {
        public const float Deg2Rad = MathF.PI / 180f;

        public static float Abs(float f) => Math.Abs(f);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Exp(float f) => MathF.Exp(f);
        public static float Sin(float f) => MathF.Sin(f);
        public static float Cos(float f) => MathF.Cos(f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Math.Clamp(t, 0f, 1f);

        // The gap is wrapped into -180..180, so an angle takes the short way round.
        public static float DeltaAngle(float current, float target)
        {
            float delta = (target - current) % 360f;
            return delta - (delta > 180f ? 360f : delta < -180f ? -360f : 0f);
        }

        public static float LerpAngle(float a, float b, float t) => Lerp(a, a + DeltaAngle(a, b), t);
    }

    public static class Time
    {
        public static float unscaledDeltaTime;
    }

    public static class Input
    {
        // Set by the host for the next frame, and cleared after it.
        public static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();
        public static Vector2 mouseDelta;

        public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);
    }

    public static class Physics
    {
        // The stand-in has no physics engine, so there is nothing to sync.
        public static void SyncTransforms()
        {
        }
    }

    // The engine's part that the host drives: every component that was added, woken and then run
    // frame by frame.
    public static class Engine
    {
        public static readonly List<Component> components = new List<Component>();

        public static void RunFrame(float deltaTime)
        {
            Time.unscaledDeltaTime = deltaTime;
            foreach (Component component in components) Call(component, "Update");
            foreach (Component component in components) Call(component, "LateUpdate");
            Input.keysDown.Clear();
            Input.mouseDelta = new Vector2(0f, 0f);
        }

        // Private methods are called as the engine calls them, and their exceptions pass on unwrapped.
        internal static void Call(Component component, string name)
        {
            MethodInfo method = component.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // Unlike Unity, which logs an exception from Update and goes on with other scripts, an
            // exception here ends the frame, skips the input reset and reaches the caller.
            method?.Invoke(component, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }

    public class GameObject
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject()
        {
            // The Transform is not put in the components list, so GetComponent<Transform>() gives
            // null here, unlike Unity.
            transform = new Transform { gameObject = this };
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            components.Add(component);
            Engine.components.Add(component);
            Engine.Call(component, "Awake");
            return component;
        }
    }

    public class Component
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.components.OfType<T>().FirstOrDefault();
    }

    public class MonoBehaviour : Component
    {
    }

    public class Rigidbody : Component
    {
        public bool isKinematic;
        public Vector3 linearVelocity;
        public Vector3 angularVelocity;
    }

    // Positions and rotations are kept local to the parent, with no scale.
    public class Transform : Component
    {
        private readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;

        private Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;

        public Transform parent
        {
            get => parentTransform;
            // Setting the parent keeps the local position and rotation, so the world pose moves
            // with the new parent; Unity's parent setter keeps the world pose instead.
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;

        public Transform GetChild(int index) => children[index];

        public bool IsChildOf(Transform other) => this == other || (parent != null && parent.IsChildOf(other));

        public Vector3 TransformPoint(Vector3 point) => position + rotation * point;

        public Vector3 InverseTransformPoint(Vector3 point) => Quaternion.Inverse(rotation) * (point - position);

        public void SetPositionAndRotation(Vector3 newPosition, Quaternion newRotation)
        {
            position = newPosition;
            rotation = newRotation;
        }
    }
}
