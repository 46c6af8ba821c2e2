// Stand-in for the Unity engine; the host sets keys and focus.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        /// <summary>
        /// This is only a null test here; Unity also treats destroyed objects as false.
        /// </summary>
        public static implicit operator bool(Object o) => o != null;
    }

    public class MonoBehaviour : Object
    {
        public bool enabled { get; set; } = true;

        /// <summary>
        /// A missing method makes this throw here, whereas Unity's SendMessage logs an error by
        /// default.
        /// </summary>
        public void SendMessage(string methodName) =>
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(this, null);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 0f ? new Vector3(x / magnitude, y / magnitude, z / magnitude) : this;

        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
    }

    public enum KeyCode { None, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt }

    public static class Input
    {
        public static readonly HashSet<KeyCode> KeysDown = new HashSet<KeyCode>(), KeysHeld = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => KeysDown.Contains(key);
        public static bool GetKey(KeyCode key) => KeysHeld.Contains(key) || KeysDown.Contains(key);
    }

    public static class Application
    {
        public static bool isFocused = true;
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;
    }
}
