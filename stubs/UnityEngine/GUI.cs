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
        public Vector2 delta { get; set; }
        public int button { get; set; }
        public int clickCount { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public EventModifiers modifiers { get; set; }
        public bool shift => (modifiers & EventModifiers.Shift) != 0;
        public bool control => (modifiers & EventModifiers.Control) != 0;
        public bool alt => (modifiers & EventModifiers.Alt) != 0;
        public bool isKey => type == EventType.KeyDown || type == EventType.KeyUp;
        public bool isMouse => type <= EventType.MouseDrag || type == EventType.ContextClick;
        public bool isScrollWheel => type == EventType.ScrollWheel;
        public EventType rawType => type;
        public void Use() => type = EventType.Used;
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public class Font : Object { public int fontSize = 14; public Font() { } public Font(string name) { this.name = name; } }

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
        internal int Size => fontSize > 0 ? fontSize : font != null ? font.fontSize : 14;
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
        /// <summary>Width from the longest line's length times about half the font size, height from the line count.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = (richText ? Plain(content?.text) : content?.text ?? "").Split('\n');
            int longest = 0; foreach (string l in lines) longest = Math.Max(longest, l.Length);
            return new Vector2(longest * Size * 0.55f + padding.horizontal, lines.Length * Size * 1.2f + padding.vertical);
        }
        public float CalcHeight(GUIContent content, float width)
        {
            Vector2 s = CalcSize(content);
            float inner = Math.Max(1f, width - padding.horizontal);
            int rows = wordWrap ? Math.Max(1, (int)Math.Ceiling((s.x - padding.horizontal) / inner)) : 1;
            return (s.y - padding.vertical) * rows + padding.vertical;
        }
        public void CalcMinMaxWidth(GUIContent content, out float minWidth, out float maxWidth) { minWidth = maxWidth = CalcSize(content).x; }
        public float lineHeight => Size * 1.2f;
        public static implicit operator GUIStyle(string str) => new GUIStyle { name = str };
    }

    public class GUIContent
    {
        public string text = "", tooltip = "";
        public Texture image;
        public static GUIContent none => new GUIContent("");
        public GUIContent() { }
        public GUIContent(string text) { this.text = text ?? ""; }
        public GUIContent(string text, string tooltip) : this(text) { this.tooltip = tooltip ?? ""; }
        public GUIContent(Texture image) { this.image = image; }
        public GUIContent(string text, Texture image) : this(text) { this.image = image; }
        public GUIContent(GUIContent src) { text = src.text; tooltip = src.tooltip; image = src.image; }
    }

    public sealed class GUISkin : Object
    {
        public Font font;
        public GUIStyle box = S("box"), label = S("label"), textField = S("textfield"), textArea = S("textarea"), button = S("button"), toggle = S("toggle"), window = S("window"),
            horizontalSlider = S("horizontalslider"), horizontalSliderThumb = S("horizontalsliderthumb"), verticalSlider = S("verticalslider"), verticalSliderThumb = S("verticalsliderthumb"),
            horizontalScrollbar = S("horizontalscrollbar"), verticalScrollbar = S("verticalscrollbar"), scrollView = S("scrollview");
        private static GUIStyle S(string n) => new GUIStyle { name = n, normal = { textColor = new Color(0.9f, 0.9f, 0.9f, 1f) }, wordWrap = n == "label" || n == "textarea", alignment = n == "button" || n == "box" ? TextAnchor.MiddleCenter : TextAnchor.UpperLeft };
        public GUIStyle GetStyle(string styleName) => FindStyle(styleName) ?? new GUIStyle { name = styleName };
        public GUIStyle FindStyle(string styleName)
        {
            foreach (GUIStyle s in new[] { box, label, textField, textArea, button, toggle, window, scrollView }) if (string.Equals(s.name, styleName, StringComparison.OrdinalIgnoreCase)) return s;
            return null;
        }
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
        public static bool enabled = true, changed;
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

        public static void Label(Rect position, string text) => Record(position, text);
        public static void Label(Rect position, string text, GUIStyle style) => Record(position, text);
        public static void Label(Rect position, GUIContent content) => Record(position, content?.text);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Record(position, content?.text);
        public static void Label(Rect position, Texture image) { }
        public static void Box(Rect position, string text) => Record(position, text);
        public static void Box(Rect position, string text, GUIStyle style) => Record(position, text);
        public static void Box(Rect position, GUIContent content) => Record(position, content?.text);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Record(position, content?.text);
        private static bool Click(Rect r)
        {
            Event e = Event.current;
            if (e == null || e.type != EventType.MouseDown || !enabled || !Place(r).Contains(e.mousePosition)) return false;
            e.Use(); changed = true; return true;
        }
        public static bool Button(Rect position, string text) { Record(position, text); return Click(position); }
        public static bool Button(Rect position, string text, GUIStyle style) { Record(position, text); return Click(position); }
        public static bool Button(Rect position, GUIContent content) { Record(position, content?.text); return Click(position); }
        public static bool Button(Rect position, GUIContent content, GUIStyle style) { Record(position, content?.text); return Click(position); }
        public static bool Toggle(Rect position, bool value, string text) { Record(position, text); return Click(position) ? !value : value; }
        public static string TextField(Rect position, string text) { Record(position, text); return text; }
        public static string TextField(Rect position, string text, GUIStyle style) { Record(position, text); return text; }
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) => value;
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
        public static void BeginGroup(Rect position) => _groups.Push(position.position);
        public static void EndGroup() { if (_groups.Count > 0) _groups.Pop(); }
        public static Rect Window(int id, Rect clientRect, GUI.WindowFunction func, string text) { Record(clientRect, text); _groups.Push(clientRect.position); try { func?.Invoke(id); } finally { _groups.Pop(); } return clientRect; }
        public delegate void WindowFunction(int id);
        public static void DragWindow() { }
        public static void FocusControl(string name) { }
        public static void SetNextControlName(string name) { }
    }


}
