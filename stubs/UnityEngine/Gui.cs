// Stand-in for UnityEngine's IMGUI (GUI, GUIStyle, GUISkin, GUIContent): styles as data, and the texts drawn in each OnGUI pass recorded for the host.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FontStyle
    {
        Normal = 0,
        Bold = 1,
    }

    /// <summary>Immediate-mode drawing; Label records its text for the frame's OnGUI pass.</summary>
    public static class GUI
    {
        private static readonly List<string> s_recording = new List<string>();
        private static string[] s_frameTexts = new string[0];

        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; } = new GUISkin();

        /// <summary>Stand-in only: the texts drawn in the last completed OnGUI pass, which the host prints as the HUD.</summary>
        public static IReadOnlyList<string> FrameTexts => s_frameTexts;

        public static void Label(Rect position, string text, GUIStyle style = null) => s_recording.Add(text ?? "");

        public static void DrawTexture(Rect position, Texture image)
        {
        }

        internal static void BeginPass() => s_recording.Clear();

        internal static void EndPass() => s_frameTexts = s_recording.ToArray();

        internal static void Clear()
        {
            s_recording.Clear();
            s_frameTexts = new string[0];
            color = Color.white;
        }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    /// <summary>Text style; CalcHeight estimates wrapped lines from the font size.</summary>
    public class GUIStyle
    {
        private const float DefaultFontSize = 13f;

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            wordWrap = other.wordWrap;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }

        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool wordWrap { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();

        /// <summary>Lines times line height; with wordWrap a line holds width / (0.55 * font size) characters.</summary>
        public float CalcHeight(GUIContent content, float width)
        {
            float size = fontSize > 0 ? fontSize : DefaultFontSize;
            int perLine = wordWrap && width > 0f ? Math.Max(1, (int)(width / (size * 0.55f))) : 0;
            int lines = 0;
            foreach (string line in (content?.text ?? "").Split('\n'))
            {
                lines += perLine == 0 ? 1 : Math.Max(1, (line.Length + perLine - 1) / perLine);
            }
            return lines * (float)Math.Ceiling(size * 1.2f);
        }
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle { normal = new GUIStyleState { textColor = Color.white } };
    }

    public class GUIContent
    {
        public GUIContent(string text)
        {
            this.text = text;
        }

        public string text { get; set; }
    }
}
