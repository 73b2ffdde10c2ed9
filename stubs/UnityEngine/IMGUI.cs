// Stand-in for the Unity engine (immediate-mode GUI), written from the add-on's calls.
// Calls made during OnGUI record their strings and rects into per-frame lists (EngineLoop.GuiText, GuiRects); nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class RectOffset
    {
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
        public Texture2D background { get; set; }
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }
        /// <summary>
        /// Only hover and active are left out: they stay new default states here, while Unity's
        /// copy constructor copies every state of the source style.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name; alignment = other.alignment; fontSize = other.fontSize; fontStyle = other.fontStyle; wordWrap = other.wordWrap;
            richText = other.richText; clipping = other.clipping; font = other.font;
            normal.textColor = other.normal.textColor; normal.background = other.normal.background;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
        }
        public static GUIStyle none => new GUIStyle();
        public string name { get; set; } = "";
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public Font font { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public bool clipping { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
    }

    public sealed class GUISkin : Object
    {
        public GUIStyle label { get; set; } = new GUIStyle { name = "label", wordWrap = true };
        public GUIStyle box { get; set; } = new GUIStyle { name = "box", alignment = TextAnchor.UpperCenter };
        public GUIStyle button { get; set; } = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter };
        public GUIStyle textField { get; set; } = new GUIStyle { name = "textfield" };
        public GUIStyle window { get; set; } = new GUIStyle { name = "window" };
        public Font font { get; set; }
    }

    public class GUIContent
    {
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
        public GUIContent(Texture image) { this.image = image; }
        public static GUIContent none => new GUIContent("");
        public string text { get; set; } = "";
        public string tooltip { get; set; } = "";
        public Texture image { get; set; }
    }

    public static class GUI
    {
        internal static readonly List<string> s_frame = new List<string>();
        internal static List<string> s_lastFrame = new List<string>();
        internal static readonly List<Rect> s_frameRects = new List<Rect>();
        internal static List<Rect> s_lastFrameRects = new List<Rect>();
        internal static string s_click;
        static string s_clickThisFrame;
        static GUISkin s_skin;

        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static int depth { get; set; }
        public static GUISkin skin { get => s_skin ??= new GUISkin(); set => s_skin = value; }

        internal static void BeginFrame()
        {
            s_frame.Clear();
            s_frameRects.Clear();
            s_clickThisFrame = s_click;
            s_click = null;
        }
        internal static void EndFrame()
        {
            s_lastFrame = new List<string>(s_frame);
            s_lastFrameRects = new List<Rect>(s_frameRects);
        }
        internal static void Clear()
        {
            s_frame.Clear(); s_lastFrame = new List<string>(); s_frameRects.Clear(); s_lastFrameRects = new List<Rect>(); s_click = null; s_skin = null;
            color = backgroundColor = Color.white; enabled = true;
        }
        static void Record(Rect position, string text) { if (!string.IsNullOrEmpty(text)) { s_frame.Add(text); s_frameRects.Add(position); } }

        public static void Label(Rect position, string text) => Record(position, text);
        /// <summary>
        /// The style is ignored here and in every other styled Label and Box overload: only the
        /// text and rect are recorded, whereas Unity draws the content laid out by that style.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Record(position, text);
        public static void Label(Rect position, GUIContent content) => Record(position, content?.text);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Record(position, content?.text);
        public static void Box(Rect position, string text) => Record(position, text);
        public static void Box(Rect position, string text, GUIStyle style) => Record(position, text);
        public static void Box(Rect position, GUIContent content) => Record(position, content?.text);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Record(position, content?.text);
        /// <summary>Records the label; true when the host clicked a button with this text (EngineLoop.ClickGui) for this frame.</summary>
        public static bool Button(Rect position, string text) => Button(position, new GUIContent(text), skin.button);
        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);
        public static bool Button(Rect position, GUIContent content) => Button(position, content, skin.button);
        /// <summary>
        /// Neither position nor style affects the result here; Unity instead returns true when the
        /// user clicks inside position.
        /// </summary>
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            Record(position, content?.text);
            if (!enabled || content?.text == null || content.text != s_clickThisFrame) return false;
            s_clickThisFrame = null;
            return true;
        }
        /// <summary>
        /// Empty in this stub, so a texture is neither drawn nor recorded; Unity draws it into
        /// position.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
    }
}
