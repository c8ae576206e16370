// Stands in for part of Unity's UnityEngine assembly: the immediate-mode GUI (GUI, GUILayout, GUIStyle, GUISkin, Event).
// Nothing is drawn or laid out: each control notes its text, which EngineLoop.Screen prints, a button
// returns true in the frame after EngineLoop.Click named it, and a text field takes what EngineLoop.Type typed.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, KeyDown = 4, KeyUp = 5, Repaint = 7, Layout = 8, Used = 12 }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public sealed class Event
    {
        public static Event current { get; set; }

        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }

        public void Use() => type = EventType.Used;
    }

    public sealed class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            fontSize = other.fontSize;
            richText = other.richText;
            wordWrap = other.wordWrap;
        }

        public TextAnchor alignment { get; set; }
        public int fontSize { get; set; }
        public bool richText { get; set; }
        public bool wordWrap { get; set; }
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle box { get; set; } = new GUIStyle { alignment = TextAnchor.UpperCenter, wordWrap = true, richText = true };
        public GUIStyle label { get; set; } = new GUIStyle { wordWrap = true, richText = true };
    }

    public sealed class GUILayoutOption
    {
        internal GUILayoutOption() { }
    }

    public static class GUI
    {
        // What the current pass of OnGUI calls showed, one entry per control, and the labels of its buttons.
        internal static readonly List<string> Shown = new List<string>();
        internal static readonly List<string> ShownButtons = new List<string>();
        // The label EngineLoop.Click named, pressed in the next frame's OnGUI.
        internal static string Clicked;
        // What EngineLoop.Type typed for this frame, not yet taken by a text field.
        internal static string Typed = "";
        private static GUISkin _skin;

        public static Color color { get; set; } = Color.white;
        public static GUISkin skin => _skin == null ? _skin = new GUISkin() : _skin;

        internal static void BeginPass()
        {
            Shown.Clear();
            ShownButtons.Clear();
            color = Color.white;
        }

        internal static void Reset()
        {
            BeginPass();
            Clicked = null;
            Typed = "";
        }

        internal static void Show(string text)
        {
            if (!string.IsNullOrEmpty(text)) Shown.Add(text);
        }

        internal static bool Press(string text)
        {
            Show("[" + text + "]");
            ShownButtons.Add(text);
            var e = Event.current;
            if (e is null || e.type != EventType.MouseUp || Clicked is null || !EngineLoop.Names(text, Clicked)) return false;
            Clicked = null;
            e.Use();
            return true;
        }

        internal static string Field(string text)
        {
            text += Typed;
            Typed = "";
            Shown.Add("input: " + text);
            return text;
        }

        public static void Label(Rect position, string text) => Show(text);
        public static void Label(Rect position, string text, GUIStyle style) => Show(text);
        public static void Box(Rect position, string text) => Show(text);
        public static void Box(Rect position, string text, GUIStyle style) => Show(text);
        public static bool Button(Rect position, string text) => Press(text);

        // A picture has no text to show.
        public static void DrawTexture(Rect position, Texture image) { }

        // Focus only steers typing, which goes to the first text field drawn.
        public static void SetNextControlName(string name) { }
        public static void FocusControl(string name) { }
    }

    /// <summary>No layout is computed: the groups only bracket controls, which show as with GUI.</summary>
    public static class GUILayout
    {
        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
        public static void Label(string text, params GUILayoutOption[] options) => GUI.Show(text);
        public static string TextField(string text, params GUILayoutOption[] options) => GUI.Field(text);
    }
}
