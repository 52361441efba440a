// Stand-in for the Unity engine (UnityEngine): immediate-mode GUI that records drawn text instead of drawing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip }
    public enum ImagePosition { ImageLeft, ImageAbove, ImageOnly, TextOnly }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, DragUpdated = 9, DragPerform = 10, Ignore = 11, Used = 12, ValidateCommand = 13, ExecuteCommand = 14, DragExited = 15, ContextClick = 16, MouseEnterWindow = 20, MouseLeaveWindow = 21 }
    [Flags] public enum EventModifiers { None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8, Numeric = 16, CapsLock = 32, FunctionKey = 64 }

    public sealed class Event
    {
        public static Event current { get; set; }
        public EventType type { get; set; } = EventType.Ignore;
        public Vector2 mousePosition { get; set; }
        public int button { get; set; }
        public char character { get; set; }
        public void Use() => type = EventType.Used;
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class Font : Object { public Font() { } }

    public class GUIStyleState { public Color textColor = Color.black; public Texture2D background; }

    public class GUIStyle
    {
        public string name = "";
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState(),
            onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState(), onFocused = new GUIStyleState();
        public RectOffset padding = new RectOffset(), margin = new RectOffset(), border = new RectOffset(), overflow = new RectOffset();
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText = true, stretchWidth = true, stretchHeight;
        public TextClipping clipping;
        public ImagePosition imagePosition;
        public Vector2 contentOffset;
        public float fixedWidth, fixedHeight;
        public Font font;
        public static GUIStyle none => new GUIStyle();
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap; richText = other.richText;
            clipping = other.clipping; imagePosition = other.imagePosition; contentOffset = other.contentOffset; fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            font = other.font; stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
            GUIStyleState C(GUIStyleState s) => new GUIStyleState { textColor = s.textColor, background = s.background };
            normal = C(other.normal); hover = C(other.hover); active = C(other.active); focused = C(other.focused);
            onNormal = C(other.onNormal); onHover = C(other.onHover); onActive = C(other.onActive); onFocused = C(other.onFocused);
            RectOffset R(RectOffset r) => new RectOffset(r.left, r.right, r.top, r.bottom);
            padding = R(other.padding); margin = R(other.margin); border = R(other.border); overflow = R(other.overflow);
        }
        /// <summary>
        /// Unity has no such member and renders these tags as formatting when richText is on. This
        /// helper instead removes any tag whose name, after a leading slash, begins with b, i,
        /// color or size, so recorded text holds only the visible characters.
        /// </summary>
        internal static string Plain(string t)
        {
            if (t == null) return "";
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < t.Length; i++)
            {
                if (t[i] == '<')
                {
                    int e = t.IndexOf('>', i);
                    string tag = e > i ? t.Substring(i + 1, e - i - 1).TrimStart('/') : "";
                    if (e > i && (tag.StartsWith("b") || tag.StartsWith("i") || tag.StartsWith("color") || tag.StartsWith("size"))) { i = e; continue; }
                }
                sb.Append(t[i]);
            }
            return sb.ToString();
        }
    }


    public sealed class GUISkin : Object
    {
        /// <summary>
        /// Unity's GUISkin also carries text fields, scroll bars, sliders and custom styles, but
        /// this stub defines only these five styles.
        /// </summary>
        public GUIStyle box = S("box"), label = S("label"), button = S("button"), toggle = S("toggle"), window = S("window");
        private static GUIStyle S(string n) => new GUIStyle { name = n, normal = { textColor = new Color(0.9f, 0.9f, 0.9f, 1f) }, wordWrap = n == "label" || n == "textarea", alignment = n == "button" || n == "box" ? TextAnchor.MiddleCenter : TextAnchor.UpperLeft };
    }

    /// <summary>Immediate-mode GUI. Each text drawn during the frame's repaint lands in Drawn (stand-in API).</summary>
    public static class GUI
    {
        private static GUISkin _default;
        private static readonly Stack<Vector2> _groups = new Stack<Vector2>();
        public static List<(Rect rect, string text)> Drawn { get; private set; } = new List<(Rect rect, string text)>();
        public static GUISkin skin { get => _skin ??= _default ??= new GUISkin { name = "GameSkin" }; set => _skin = value; }
        private static GUISkin _skin;
        public static Color color = Color.white, backgroundColor = Color.white, contentColor = Color.white;
        public static int depth;
        public static bool enabled = true;
        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static string tooltip = "";

        internal static void BeginFrame() { Drawn = new List<(Rect rect, string text)>(); }
        internal static void ResetState() { color = backgroundColor = contentColor = Color.white; matrix = Matrix4x4.identity; depth = 0; enabled = true; _groups.Clear(); _skin = null; }
        private static bool Repaint => Event.current == null || Event.current.type == EventType.Repaint;
        private static Rect Place(Rect r)
        {
            foreach (Vector2 g in _groups) { r.x += g.x; r.y += g.y; }
            Vector3 p = matrix.MultiplyPoint3x4(new Vector3(r.x, r.y, 0f)), s = matrix.MultiplyVector(new Vector3(r.width, r.height, 0f));
            return new Rect(p.x, p.y, s.x, s.y);
        }
        internal static void Record(Rect r, string text) { if (Repaint && !string.IsNullOrEmpty(text)) Drawn.Add((Place(r), GUIStyle.Plain(text))); }

        /// <summary>
        /// Unity's GUI.Label draws the text with the given style's font, alignment, colour and
        /// clipping, but this stub ignores the style and only records the placed rectangle and
        /// tag-stripped text, and only while no event is current or the current event is a repaint.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Record(position, text);
        /// <summary>
        /// Unity's GUI.DrawTexture draws the texture into the rectangle, but this stub's body is
        /// empty, so nothing is drawn or recorded.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
    }


}
