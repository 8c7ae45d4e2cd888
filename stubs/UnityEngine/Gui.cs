// Stand-in for the Unity engine: immediate-mode GUI that records what it would draw instead of drawing.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5,
        Repaint = 7, Layout = 8, Used = 12
    }
    public enum FocusType { Keyboard = 1, Passive = 2 }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip, Ellipsis }

    public sealed class Event
    {
        internal Vector2 screenMouse;
        public static Event current { get; set; }
        public EventType type { get; set; }
        // GUI space: the screen point through the inverse of GUI.matrix and the open groups.
        public Vector2 mousePosition { get => GUI.ToLocal(screenMouse); set => screenMouse = GUI.ToScreen(value); }
        public int button { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public bool isMouse => type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseMove || type == EventType.MouseDrag;
        public void Use() => type = EventType.Used;
    }

    public class GUIContent
    {
        public GUIContent(string text) { this.text = text; }
        public static GUIContent none { get; } = new GUIContent("");
        public string text { get; set; } = "";
    }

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
        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
        public Texture2D background { get; set; }
        internal GUIStyleState Copy() => (GUIStyleState)MemberwiseClone();
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle;
            alignment = other.alignment; wordWrap = other.wordWrap; clipping = other.clipping;
            padding = other.padding.Copy(); margin = other.margin.Copy();
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
        }
        public static GUIStyle none { get; } = new GUIStyle();
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public TextClipping clipping { get; set; }
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();

        /// <summary>
        /// A fontSize of 0 falls back to 13 here, whatever the font: a plain character then counts
        /// as 6.76 wide and a line as round(15.6) = 16 high.
        /// </summary>
        int Size => fontSize > 0 ? fontSize : 13;
        float CharWidth => Size * (fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic ? 0.58f : 0.52f);
        float LineHeight => (float)Math.Round(Size * 1.2f);

        // Text size estimated from the font size: a fixed average character width and line height.
        public Vector2 CalcSize(GUIContent content)
        {
            // Unity measures the real glyphs of the style's font, but this only counts characters
            // and never reads the font. For "Play" in the skin's label style the width is ceil(4 ×
            // 6.76 = 27.04) = 28 plus 4 padding, giving 32. The height is 16 plus 3 padding,
            // giving 19.
            string[] lines = (content?.text ?? "").Split('\n');
            float w = lines.Max(l => l.Length) * CharWidth, h = lines.Length * LineHeight;
            return new Vector2((float)Math.Ceiling(w) + padding.horizontal, h + padding.vertical);
        }
    }

    public class GUISkin : Object
    {
        public GUIStyle label { get; set; } = new GUIStyle { wordWrap = true, padding = new RectOffset(2, 2, 1, 2) };
        public GUIStyle button { get; set; } = new GUIStyle { alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 3, 3), margin = new RectOffset(4, 4, 4, 4) };
    }

    public static class GUIUtility
    {
        internal static readonly Dictionary<int, KeyValuePair<string, long>> names = new Dictionary<int, KeyValuePair<string, long>>();
        internal static string nextName, focusRequest;
        static int slots;
        static long issued;
        public static int hotControl { get; set; }
        public static int keyboardControl { get; set; }
        public static string systemCopyBuffer { get; set; } = "";

        public static int GetControlID(FocusType focus) => GetControlID(0, focus);
        // IDs go by call order within each behaviour's OnGUI, so they match across the passes of a frame.
        public static int GetControlID(int hint, FocusType focus)
        {
            MonoBehaviour b = GUI.owner;
            if (b != null && b.guiSlot == 0) b.guiSlot = ++slots;
            int id = (b?.guiSlot ?? 0) * 10000 + ++GUI.controls;
            if (nextName != null)
            {
                names[id] = new KeyValuePair<string, long>(nextName, ++issued);
                if (focusRequest == nextName) { keyboardControl = id; focusRequest = null; }
                nextName = null;
            }
            else names.Remove(id);
            return id;
        }
        internal static void Reset() { names.Clear(); nextName = focusRequest = null; hotControl = keyboardControl = 0; systemCopyBuffer = ""; }
    }

    public static class GUI
    {
        struct Clip { public Vector2 offset; public Rect visible; }
        static readonly Stack<Clip> clips = new Stack<Clip>();
        static Clip clip;
        static Matrix4x4 mat = Matrix4x4.identity, inv = Matrix4x4.identity;
        internal static MonoBehaviour owner;
        internal static int controls;

        public static GUISkin skin { get; set; } = new GUISkin();
        public static Matrix4x4 matrix { get => mat; set { mat = value; inv = value.inverse; } }
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;

        internal static void Begin(MonoBehaviour b)
        {
            owner = b; controls = 0;
            matrix = Matrix4x4.identity; color = backgroundColor = contentColor = Color.white; enabled = true;
            clips.Clear();
            clip = new Clip { visible = new Rect(-1e7f, -1e7f, 2e7f, 2e7f) };
        }

        internal static Vector2 ToLocal(Vector2 screen) => (Vector2)inv.MultiplyPoint(screen) - clip.offset;
        internal static Vector2 ToScreen(Vector2 local) => mat.MultiplyPoint(local + clip.offset);
        static bool Hit(Rect r, Event e) { Vector2 p = e.mousePosition; return r.Contains(p) && clip.visible.Contains(p + clip.offset); }
        static bool Repainting => Event.current != null && Event.current.type == EventType.Repaint;

        static void Record(string kind, string text, Texture texture, Rect r)
        {
            if (!Repainting) return;
            Rect shifted = new Rect(r.x + clip.offset.x, r.y + clip.offset.y, r.width, r.height);
            if (r.width > 0 && r.height > 0 && !clip.visible.Overlaps(shifted)) return;
            Vector2 a = mat.MultiplyPoint(shifted.min), b = mat.MultiplyPoint(shifted.max);
            Player.Record(new DrawnItem(kind, text ?? "", texture ? texture.name : null,
                Rect.MinMaxRect(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Max(a.x, b.x), Math.Max(a.y, b.y))));
        }

        static void Push(Rect position, Vector2 scroll)
        {
            clips.Push(clip);
            Rect shown = new Rect(position.x + clip.offset.x, position.y + clip.offset.y, position.width, position.height);
            clip.visible = Rect.MinMaxRect(Math.Max(shown.xMin, clip.visible.xMin), Math.Max(shown.yMin, clip.visible.yMin),
                Math.Min(shown.xMax, clip.visible.xMax), Math.Min(shown.yMax, clip.visible.yMax));
            clip.offset += position.position - scroll;
        }
        static void Pop() { if (clips.Count > 0) clip = clips.Pop(); }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            // Unlike Unity, no scrollbars are drawn and neither the wheel nor drags scroll. The
            // position is only clamped to the content's overhang, so a 300-high view over 500-high
            // content allows y from 0 to 200.
            scrollPosition.x = Mathf.Clamp(scrollPosition.x, 0f, Math.Max(0f, viewRect.width - position.width));
            scrollPosition.y = Mathf.Clamp(scrollPosition.y, 0f, Math.Max(0f, viewRect.height - position.height));
            Push(position, scrollPosition);
            return scrollPosition;
        }
        public static void EndScrollView() => Pop();

        /// <summary>
        /// The style is ignored, so no font, colour or alignment is recorded, while Unity draws the
        /// label with it.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => Record("Label", text, null, position);

        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode)
            => DrawTexture(position, image, scaleMode, true, 0f, color, 0f, 0f);
        /// <summary>
        /// Scale mode, blending, aspect, tint, border and radius are ignored and the whole position
        /// is recorded. Unity fits the image into that position by its aspect for ScaleToFit and
        /// ScaleAndCrop.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect, Color color, float borderWidth, float borderRadius)
        {
            Record("Texture", "", image, position);
        }

        public static bool Button(Rect position, string text, GUIStyle style) => Press(position, text, false);
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => Press(position, content.text, false);
        public static bool RepeatButton(Rect position, string text, GUIStyle style) => Press(position, text, true);

        // A button is true once: on the MouseUp inside the rect after a MouseDown on it (or Space/Return while it
        // holds focus). A repeat button is also true on each Repaint while that press is held inside it.
        static bool Press(Rect position, string text, bool repeat)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive);
            Event e = Event.current;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (enabled && Hit(position, e)) { GUIUtility.hotControl = id; e.Use(); }
                    return false;
                case EventType.MouseDrag:
                    if (!repeat && GUIUtility.hotControl == id) e.Use();
                    return false;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl != id) return false;
                    GUIUtility.hotControl = 0;
                    e.Use();
                    return enabled && Hit(position, e);
                case EventType.KeyDown:
                    if (repeat || !enabled || GUIUtility.keyboardControl != id
                        || e.keyCode != KeyCode.Space && e.keyCode != KeyCode.Return && e.keyCode != KeyCode.KeypadEnter) return false;
                    e.Use();
                    return true;
                case EventType.Repaint:
                    Record("Button", text, null, position);
                    return repeat && GUIUtility.hotControl == id && Hit(position, e);
            }
            return false;
        }

        // Takes typed characters and Backspace while it holds keyboard focus; a click inside focuses it.
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            int id = GUIUtility.GetControlID(FocusType.Keyboard);
            text = text ?? "";
            if (maxLength >= 0 && text.Length > maxLength) text = text.Substring(0, maxLength);
            Event e = Event.current;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (enabled && Hit(position, e)) { GUIUtility.keyboardControl = id; GUIUtility.hotControl = id; e.Use(); }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
                    break;
                case EventType.KeyDown:
                    // Editing happens only at the end of the text. There is no caret, selection,
                    // arrow keys, Delete or clipboard, all of which Unity's text field has, and
                    // the style is not read.
                    if (!enabled || GUIUtility.keyboardControl != id) break;
                    if (e.keyCode == KeyCode.Backspace)
                    {
                        if (text.Length > 0) text = text.Substring(0, text.Length - 1);
                        e.Use();
                    }
                    else if (e.character != '\0' && !char.IsControl(e.character))
                    {
                        if (maxLength < 0 || text.Length < maxLength) text += e.character;
                        e.Use();
                    }
                    break;
                case EventType.Repaint:
                    Record("TextField", text, null, position);
                    break;
            }
            return text;
        }

        public static void SetNextControlName(string name) => GUIUtility.nextName = name;
        public static string GetNameOfFocusedControl()
            => GUIUtility.names.TryGetValue(GUIUtility.keyboardControl, out var n) ? n.Key : "";
        public static void FocusControl(string name)
        {
            GUIUtility.focusRequest = null;
            if (name == null) { GUIUtility.keyboardControl = 0; return; }
            // The most recently issued control of that name wins; unknown names wait for their control.
            var hit = GUIUtility.names.Where(p => p.Value.Key == name).OrderBy(p => p.Value.Value).LastOrDefault();
            if (hit.Key != 0) GUIUtility.keyboardControl = hit.Key; else GUIUtility.focusRequest = name;
        }
    }
}
