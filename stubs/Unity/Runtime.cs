// Stand-in for the Unity engine's clock, screen and input (UnityEngine.Time, Screen, Input, KeyCode):
// the host advances the clock frame by frame and sets keys and axes for the next frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum KeyCode { None = 0, Space = 32, F8 = 289 }

    public static class Input
    {
        static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        static readonly Dictionary<string, float> Axes = new Dictionary<string, float>();

        /// <summary>The key is down in the next frame.</summary>
        public static void PressForNextFrame(KeyCode key) => Down.Add(key);
        /// <summary>The axis is held at the value in the next frame.</summary>
        public static void HoldAxisForNextFrame(string axis, float value) => Axes[axis] = value;

        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static float GetAxis(string axisName) => Axes.TryGetValue(axisName, out var v) ? v : 0f;
        // The default input manager's "Jump" button is the space bar.
        public static bool GetButtonDown(string buttonName) => buttonName == "Jump" && Down.Contains(KeyCode.Space);

        internal static void EndFrame()
        {
            Down.Clear();
            Axes.Clear();
        }
    }
}
