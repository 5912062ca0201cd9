/*
 * Stand-in for the Unity engine's maths, random numbers and log, written from what src/ calls.
 * Rotations turn only about the vertical axis, the only turns the project makes.
 */
namespace UnityEngine {
    public struct Vector3 {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 down => new Vector3(0, -1, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)System.Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : default;
        public float this[int axis] => axis == 0 ? x : axis == 1 ? y : z;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static float Angle(Vector3 from, Vector3 to) {
            float lengths = from.magnitude * to.magnitude;
            if(lengths < 1e-10f) return 0f;
            float cos = (from.x * to.x + from.y * to.y + from.z * to.z) / lengths;
            return (float)(System.Math.Acos(System.Math.Clamp(cos, -1f, 1f)) * 180 / System.Math.PI);
        }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
    }

    /// <summary>
    /// Only a turn about the vertical axis, kept as degrees.
    /// </summary>
    public struct Quaternion {
        public float yaw;
        /// <summary>
        /// Here default is the identity, a yaw of 0. In Unity, default(Quaternion) is all zeros,
        /// which is not a valid rotation.
        /// </summary>
        public static Quaternion identity => default;
        public static Quaternion Euler(float x, float y, float z) => new Quaternion { yaw = y };
        public static Quaternion LookRotation(Vector3 forward) => new Quaternion { yaw = (float)(System.Math.Atan2(forward.x, forward.z) * 180 / System.Math.PI) };
        public static Quaternion Inverse(Quaternion rotation) => new Quaternion { yaw = -rotation.yaw };
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion { yaw = a.yaw + b.yaw };
        public static Vector3 operator *(Quaternion rotation, Vector3 point) {
            double radians = rotation.yaw * System.Math.PI / 180, sin = System.Math.Sin(radians), cos = System.Math.Cos(radians);
            return new Vector3((float)(point.x * cos + point.z * sin), point.y, (float)(point.z * cos - point.x * sin));
        }
    }

    public static class Mathf {
        public const float PI = (float)System.Math.PI;
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Abs(float f) => System.Math.Abs(f);
        public static float Sin(float f) => (float)System.Math.Sin(f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * System.Math.Clamp(t, 0f, 1f);
    }

    public static class Random {
        static readonly System.Random generator = new System.Random();
        /// <summary>
        /// The upper bound is exclusive.
        /// </summary>
        public static int Range(int minInclusive, int maxExclusive) => generator.Next(minInclusive, maxExclusive);
        /// <summary>
        /// NextDouble stays below 1, so this stub never returns maxInclusive. Unity's float
        /// Random.Range can return its maximum.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)generator.NextDouble() * (maxInclusive - minInclusive);
    }

    /// <summary>
    /// This enum has only two members, so Log is 1. Unity's LogType also has Assert, Warning and
    /// Exception, and its Log is 3.
    /// </summary>
    public enum LogType { Error, Log }
    public delegate void LogCallback(string condition, string stackTrace, LogType type);
    public static class Application {
        /// <summary>
        /// Where the host hears the log; without a listener it goes to the console.
        /// </summary>
        public static event LogCallback logMessageReceived;
        internal static void Log(object message, LogType type) {
            if(logMessageReceived != null) logMessageReceived(message?.ToString(), "", type);
            else if(type == LogType.Error) System.Console.Error.WriteLine(message);
            else System.Console.WriteLine(message);
        }
        internal static void ClearListeners() => logMessageReceived = null;
    }
    public static class Debug {
        public static void Log(object message) => Application.Log(message, LogType.Log);
        public static void LogError(object message) => Application.Log(message, LogType.Error);
    }
}
