// Stand-in for Unity's IMGUI. It draws nothing: each Repaint records what the frame shows
// (labels, buttons, fields with their control names and text) so a host can print it, and the
// host's clicks (by button text) and typing (by field name) arrive as events (see Engine).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, KeyDown = 4, KeyUp = 5, Repaint = 7, Layout = 8, Used = 12 }

    public sealed class Event
    {
        public static Event current { get; internal set; }
        public EventType type;
        public KeyCode keyCode;
        internal string Target;
        public void Use() { type = EventType.Used; }
    }

    public enum FontStyle { Normal, Bold, Italic }
    public enum TextAnchor { MiddleLeft = 3, MiddleCenter = 4 }
    public enum TextClipping { Overflow, Clip }

    public sealed class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public sealed class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
        internal GUIStyleState Copy() => (GUIStyleState)MemberwiseClone();
    }

    public sealed class GUIStyle
    {
        public RectOffset padding = new RectOffset(0, 0, 0, 0);
        public RectOffset border = new RectOffset(0, 0, 0, 0);
        public int fontSize;
        public FontStyle fontStyle;
        public bool richText;
        public bool wordWrap;
        public TextAnchor alignment;
        public TextClipping clipping;
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
        public GUIStyleState onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState(), onFocused = new GUIStyleState();

        public GUIStyle() { }

        /// <summary>
        /// padding and border stay shared with the source style, so changing one style's padding or
        /// border changes the other's; in Unity the copy gets its own.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            padding = other.padding; border = other.border; fontSize = other.fontSize; fontStyle = other.fontStyle;
            richText = other.richText; wordWrap = other.wordWrap; alignment = other.alignment; clipping = other.clipping;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
        }
    }

    public sealed class GUISkin
    {
        public GUIStyle window = new GUIStyle(), label = new GUIStyle(), textField = new GUIStyle(), button = new GUIStyle();
    }

    public sealed class GUIContent
    {
        public static readonly GUIContent none = new GUIContent();
    }

    public sealed class GUILayoutOption
    {
    }

    public static class GUIUtility
    {
        public static int keyboardControl { get; set; }
    }

    public static class GUI
    {
        private static readonly GUISkin Skin = new GUISkin();
        private static string _nextName;
        private static string _focused = "";
        internal static readonly List<string> Shown = new List<string>();
        internal static readonly Dictionary<string, string> Typed = new Dictionary<string, string>();
        internal static string Clicked;

        public static GUISkin skin => Skin;
        public static Matrix4x4 matrix { get; set; }
        public static int depth { get; set; }
        public static bool enabled { get; set; } = true;

        internal static void BeginFrame()
        {
            Shown.Clear();
            enabled = true;
        }

        private static bool Repaint => Event.current != null && Event.current.type == EventType.Repaint;

        internal static void Show(string line)
        {
            if (Repaint) Shown.Add(line);
        }

        public delegate void WindowFunction(int id);

        /// <summary>
        /// The window function runs here at once and the rect comes back unchanged. Unity runs
        /// window functions in a later pass and returns the rect as the user has dragged it.
        /// </summary>
        public static Rect Window(int id, Rect rect, WindowFunction func, GUIContent content, GUIStyle style)
        {
            func(id);
            return rect;
        }

        public static void Label(Rect rect, string text, GUIStyle style) => Show("hint: " + text);
        public static void DrawTexture(Rect rect, Texture2D texture) { }
        public static void DragWindow(Rect rect) { }
        public static void SetNextControlName(string name) => _nextName = name;
        public static void FocusControl(string name) => _focused = name ?? "";
        public static string GetNameOfFocusedControl() => _focused;

        internal static bool Button(string text)
        {
            Show((enabled ? "[" : "[(off) ") + text + "]");
            // Of several buttons with the same text, only the first one drawn takes the click,
            // because it clears Clicked. Unity picks the button by the mouse position instead.
            if (enabled && Event.current != null && Event.current.type == EventType.MouseUp && Clicked == text)
            {
                Clicked = null;
                return true;
            }
            return false;
        }

        internal static string TextField(string text, int maxLength)
        {
            // Only a text field takes the pending name. A button drawn after SetNextControlName
            // leaves the name for the next field, whereas Unity gives it to whatever control comes
            // next.
            string name = _nextName ?? "";
            _nextName = null;
            if (enabled && Typed.TryGetValue(name, out string typed) && Event.current != null && Event.current.type == EventType.KeyDown)
            {
                Typed.Remove(name);
                _focused = name;
                text = typed.Length > maxLength ? typed.Substring(0, maxLength) : typed;
            }
            Show("field " + name + " = \"" + text + "\"" + (enabled ? "" : " (off)"));
            return text;
        }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption();
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static Vector2 BeginScrollView(Vector2 position, params GUILayoutOption[] options) => position;
        public static void EndScrollView() { }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            if (!string.IsNullOrEmpty(text)) GUI.Show(text);
        }

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Button(text);

        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options) => GUI.TextField(text, maxLength);
    }

    public static class GUILayoutUtility
    {
        /// <summary>
        /// This is always the same fixed rect, where Unity gives the rect of the last control laid
        /// out.
        /// </summary>
        public static Rect GetLastRect() => new Rect(0f, 0f, 150f, 26f);
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => new Rect(0f, 0f, width, height);
    }
}
