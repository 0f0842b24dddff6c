// Stand-in for the game's engine (UnityEngine): only the members the mod calls, written from its calls.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    /// <summary>Base of every engine object. A null reference tests false.</summary>
    public partial class Object
    {
        public string name { get; set; } = string.Empty;

        /// <summary>
        /// In this stub only a null reference tests false. Unity also gives false for an object
        /// that has been destroyed.
        /// </summary>
        public static implicit operator bool(Object o) => o is not null;

        public override string ToString() => name;
    }

    /// <summary>A named object carrying components.</summary>
    public sealed partial class GameObject : Object
    {
        readonly List<Component> _components = new List<Component>();

        public GameObject(string name) { this.name = name; }

        public T GetComponent<T>() where T : class
        {
            foreach (Component c in _components)
                if (c is T t) return t;
            return null;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T();
            c.gameObject = this;
            _components.Add(c);
            return c;
        }
    }

    /// <summary>A part of a GameObject; its name is its object's name.</summary>
    public partial class Component : Object
    {
        GameObject _gameObject;

        public GameObject gameObject
        {
            get => _gameObject;
            // The name is copied once, when the component is attached. In Unity a component's name
            // always reads and writes its GameObject's name, so a later rename shows there but not
            // here.
            internal set { _gameObject = value; if (value != null) name = value.name; }
        }

        public T GetComponent<T>() where T : class => gameObject != null ? gameObject.GetComponent<T>() : this as T;
    }

    public partial class MonoBehaviour : Component { }

    /// <summary>An image; only carried along (a container's background).</summary>
    public partial class Sprite : Object { }

    public partial struct Vector3 : IEquatable<Vector3>
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);

        public static float SqrMagnitude(Vector3 v) => v.sqrMagnitude;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);

        public bool Equals(Vector3 other) => x.Equals(other.x) && y.Equals(other.y) && z.Equals(other.z);
        public override bool Equals(object obj) => obj is Vector3 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y, z);

        public override string ToString() => ToString("F2");

        public string ToString(string format) =>
            "(" + x.ToString(format, CultureInfo.InvariantCulture) + ", " + y.ToString(format, CultureInfo.InvariantCulture) +
            ", " + z.ToString(format, CultureInfo.InvariantCulture) + ")";
    }

    public partial struct Quaternion : IEquatable<Quaternion>
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        /// <summary>Rotates a vector (q v q*).</summary>
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            float tx = 2f * (q.y * v.z - q.z * v.y);
            float ty = 2f * (q.z * v.x - q.x * v.z);
            float tz = 2f * (q.x * v.y - q.y * v.x);
            return new Vector3(
                v.x + q.w * tx + (q.y * tz - q.z * ty),
                v.y + q.w * ty + (q.z * tx - q.x * tz),
                v.z + q.w * tz + (q.x * ty - q.y * tx));
        }

        public bool Equals(Quaternion o) => x.Equals(o.x) && y.Equals(o.y) && z.Equals(o.z) && w.Equals(o.w);
        public override bool Equals(object obj) => obj is Quaternion q && Equals(q);
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);
        /// <summary>
        /// Equality here is exact in every component. Unity's Quaternion == treats rotations whose
        /// dot product is within a small epsilon of 1 as equal.
        /// </summary>
        public static bool operator ==(Quaternion a, Quaternion b) => a.Equals(b);
        public static bool operator !=(Quaternion a, Quaternion b) => !a.Equals(b);

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "({0:F5}, {1:F5}, {2:F5}, {3:F5})", x, y, z, w);
    }

    public static partial class Mathf
    {
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Pow(float f, float p) => MathF.Pow(f, p);
        public static float Sqrt(float f) => MathF.Sqrt(f);
    }

    /// <summary>
    /// The engine clock. It stands still until the host advances it (GameHost.Advance); every advance
    /// is one frame.
    /// </summary>
    public static partial class Time
    {
        internal static double s_now;
        static int s_frames;

        /// <summary>Seconds since the world started.</summary>
        public static float time => (float)s_now;

        public static int frameCount => s_frames;

        internal static void Reset() { s_now = 0; s_frames = 0; }

        internal static void Advance(double seconds)
        {
            if (seconds < 0) throw new ArgumentOutOfRangeException(nameof(seconds));
            s_now += seconds;
            s_frames++;
        }
    }
}
