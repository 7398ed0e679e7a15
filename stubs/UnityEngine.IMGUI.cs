// Stand-in for the engine's immediate-mode GUI (GUI, GUILayout): it draws nothing, but records what
// was drawn in the latest frame that drew, and answers true for a button or toggle the host clicked.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) => (alignment, fontStyle, fontSize, wordWrap) = (other.alignment, other.fontStyle, other.fontSize, other.wordWrap);
        public TextAnchor alignment { get; set; }
        public FontStyle fontStyle { get; set; }
        public int fontSize { get; set; }
        public bool wordWrap { get; set; }
    }

    public sealed class GUISkin
    {
        public GUIStyle label { get; } = new();
        public GUIStyle button { get; } = new() { alignment = TextAnchor.MiddleCenter };
        public GUIStyle toggle { get; } = new();
    }

    public sealed class GUIContent(string text, string tooltip = "")
    {
        public string text = text, tooltip = tooltip;
    }

    public sealed class GUILayoutOption;

    public static class GUI
    {
        public static GUISkin skin { get; } = new();
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;

        /// <summary>What the latest drawing frame drew: labels as they are, buttons as [text], toggles as [x] text.</summary>
        public static readonly List<string> Drawn = new();
        static int frame = -1;
        static readonly HashSet<(string, int)> clicks = new();

        /// <summary>The host clicks the button or toggle with this text when it is next drawn (and enabled); with at, only the one drawn as line at of Drawn.</summary>
        public static void Click(string text, int at = -1) => clicks.Add((text, at));

        internal static void Record(string line)
        {
            if (frame != Time.frameCount) { Drawn.Clear(); frame = Time.frameCount; }
            Drawn.Add(line);
        }

        internal static bool Clicked(string text) => enabled && (clicks.Remove((text, -1)) || clicks.Remove((text, Drawn.Count - 1)));
    }

    public static class GUILayout
    {
        public static GUILayoutOption ExpandWidth(bool expand) => new();
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void Label(string text, params GUILayoutOption[] options) => GUI.Record(text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Record(text);
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Record(content.text);
        public static bool Button(string text, params GUILayoutOption[] options) => Button(text, GUI.skin.button, options);

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUI.Record("[" + text + "]");
            return GUI.Clicked(text);
        }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            GUI.Record((value ? "[x]" : "[ ]") + text);
            return GUI.Clicked(text) ? !value : value;
        }
    }
}
