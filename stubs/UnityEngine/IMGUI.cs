// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUISkin, GUIUtility): each call
// records what it draws this frame, and a button or toggle answers a click the host asked for.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Each frame GUI.BeginFrame clears the record and resets color, matrix and layout. Every
    /// drawing call appends a Drawn entry. Clicked counts controls that show the host's text, so
    /// only the chosen one reports a click, and EndFrame then drops the click.
    /// </summary>
    public enum TextAnchor { UpperLeft, MiddleCenter }

    public sealed class GUIStyleState
    {
        public Color textColor = Color.white;
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            richText = other.richText;
            alignment = other.alignment;
            normal.textColor = other.normal.textColor;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
        }

        public int fontSize { get; set; }
        public bool richText { get; set; }
        public TextAnchor alignment { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
        public GUIStyle box { get; } = new GUIStyle();
    }

    public sealed class GUILayoutOption
    {
        internal float Width;
    }

    public static class GUI
    {
        /// <summary>One thing drawn this frame.</summary>
        public sealed class Drawn
        {
            public string Kind, Text;
            public Rect Rect;
            public Color Color;
            public bool On;
            public bool Control => Kind == "button" || Kind == "toggle";
        }

        public static readonly List<Drawn> Frame = new List<Drawn>();
        private static string _clickText;
        private static int _clickIndex, _seen;

        public static GUISkin skin { get; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        /// <summary>The host's click: in the next frame, the n-th control (from 1) showing this text is clicked.</summary>
        public static void Click(string text, int n)
        {
            _clickText = text;
            _clickIndex = n;
        }

        internal static void BeginFrame()
        {
            Frame.Clear();
            _seen = 0;
            color = Color.white;
            matrix = Matrix4x4.identity;
            GUILayout.Reset();
        }

        internal static void EndFrame() { _clickText = null; }

        internal static void Record(string kind, string text, Rect rect, bool on = false) =>
            Frame.Add(new Drawn { Kind = kind, Text = text, Rect = rect, Color = color, On = on });

        internal static bool Clicked(string kind, string text, Rect rect, bool on = false)
        {
            Record(kind, text, rect, on);
            return text == _clickText && ++_seen == _clickIndex;
        }

        /// <summary>
        /// The style is ignored here, unlike Unity, which draws the text with it.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) { Record("label", text, position); }
        public static void DrawTexture(Rect position, Texture image) { Record("fill", null, position); }
    }

    public static class GUIUtility
    {
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            Vector3 pivot = pivotPoint;
            GUI.matrix = Matrix4x4.TRS(pivot, Quaternion.Euler(0f, 0f, angle), Vector3.one)
                         * Matrix4x4.TRS(-pivot, Quaternion.identity, Vector3.one) * GUI.matrix;
        }
    }

    /// <summary>Lays controls out top to bottom in the current area, side by side inside a horizontal group.</summary>
    public static class GUILayout
    {
        private const float Row = 20f;
        private static Rect _area;
        private static float _x, _y;
        private static int _horizontal;

        internal static void Reset()
        {
            _area = new Rect(0, 0, Screen.width, Screen.height);
            _x = _y = 0f;
            _horizontal = 0;
        }

        private static Rect Next(string text, GUILayoutOption[] options)
        {
            // Sizes come from no style here. Rows are 20 high, and in a horizontal group a control
            // is 8 per character plus 12 wide, so "OK" is 28 wide and the next control starts 32
            // further right.
            float w = options.Length > 0 ? options[0].Width : _horizontal > 0 ? 8f * (text ?? "").Length + 12f : _area.width;
            var r = new Rect(_area.x + _x, _area.y + _y, w, Row);
            if (_horizontal > 0) _x += w + 4f; else _y += Row;
            return r;
        }

        public static GUILayoutOption Width(float width) => new GUILayoutOption { Width = width };

        public static void BeginArea(Rect screenRect, GUIStyle style)
        {
            GUI.Record("box", null, screenRect);
            _area = screenRect;
            _x = _y = 0f;
        }

        public static void EndArea() { Reset(); }

        public static void BeginHorizontal() { _horizontal++; }

        public static void EndHorizontal()
        {
            if (--_horizontal > 0) return;
            _x = 0f;
            _y += Row;
        }

        /// <summary>
        /// Returns the position it is given and clips nothing, unlike Unity, which can change it on
        /// scroll input.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition) => scrollPosition;
        public static void EndScrollView() { }

        public static void Label(string text, params GUILayoutOption[] options) { GUI.Record("label", text, Next(text, options)); }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { Label(text, options); }

        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Clicked("button", text, Next(text, options));

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) =>
            GUI.Clicked("toggle", text, Next(text, options), value) ? !value : value;
    }
}
