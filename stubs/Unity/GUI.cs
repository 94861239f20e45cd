// Stand-in for the Unity engine's immediate-mode GUI (UnityEngine.GUI, GUILayout, GUIStyle): nothing
// is drawn on a screen; the text labels of the current frame are recorded with their colour so the
// host can show what the overlay drew.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public class GUIStyleState
    {
        public Color textColor = Color.black;
    }

    public class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public GUIStyleState normal = new GUIStyleState();
    }

    public static class GUI
    {
        /// <summary>One label drawn this frame: its text and the colour it was tinted with.</summary>
        public struct Drawn
        {
            public string text;
            public Color tint;
            public Color textColor;
        }

        static readonly List<Drawn> _frame = new List<Drawn>();
        public static IReadOnlyList<Drawn> LastFrame { get; private set; } = new List<Drawn>();
        public static Color color = Color.white;

        internal static void BeginFrame()
        {
            _frame.Clear();
            color = Color.white;
        }

        internal static void EndFrame() => LastFrame = _frame.ToArray();

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }

        public static void Label(Rect position, string text, GUIStyle style) => Record(text, style);

        internal static void Record(string text, GUIStyle style) =>
            _frame.Add(new Drawn { text = text, tint = color, textColor = style != null ? style.normal.textColor : Color.black });
    }

    public static class GUILayout
    {
        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        public static void Label(string text, GUIStyle style) => GUI.Record(text, style);
    }
}
