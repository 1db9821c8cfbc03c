/*
 * Stand-in for Unity's IMGUI, which needs a renderer. Styles are kept but nothing is drawn:
 * GUILayout records each control of the frame in Drawn, and Click lets the host press a button.
 */
using System.Collections.Generic;

namespace UnityEngine
{
    // Values as the engine's, since they compile into the plugin.
    public enum FontStyle
    {
        Normal = 0,
        Bold = 1
    }

    public enum TextAnchor
    {
        UpperLeft = 0,
        MiddleLeft = 3
    }

    public sealed class RectOffset
    {
        public RectOffset()
        {
        }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
    }

    public sealed class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }
    }

    public sealed class GUIStyle
    {
        public GUIStyle()
        {
            normal = new GUIStyleState();
            padding = new RectOffset();
        }

        public GUIStyle(GUIStyle other)
        {
            normal = new GUIStyleState { background = other.normal.background, textColor = other.normal.textColor };
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
        }

        public GUIStyleState normal { get; set; }
        public RectOffset padding { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
    }

    public sealed class GUISkin
    {
        public GUIStyle box { get; set; } = new GUIStyle();
        public GUIStyle label { get; set; } = new GUIStyle();
        public GUIStyle button { get; set; } = new GUIStyle();
    }

    public static class GUI
    {
        public static GUISkin skin { get; set; } = new GUISkin();
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static bool enabled { get; set; } = true;
    }

    public sealed class GUILayoutOption
    {
    }

    public static class GUILayout
    {
        public sealed class Control
        {
            public string Kind;
            public string Text;
            public bool Enabled;
        }

        // The controls drawn in the last frame, in order.
        public static readonly List<Control> Drawn = new List<Control>();
        // Asked by the host: the first enabled button whose text holds this is pressed.
        public static string Click;

        /// <summary>
        /// Empty in this stub, unlike Unity, where the controls between BeginArea and EndArea are
        /// laid out inside screenRect with this style.
        /// </summary>
        public static void BeginArea(Rect screenRect, GUIStyle style)
        {
        }

        public static void EndArea()
        {
        }

        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
        }

        public static void EndHorizontal()
        {
        }

        public static void Space(float pixels)
        {
        }

        /// <summary>
        /// The height is dropped in this stub, while Unity's option carries it into the layout.
        /// </summary>
        public static GUILayoutOption Height(float height)
        {
            return new GUILayoutOption();
        }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            Drawn.Add(new Control { Kind = "label", Text = text, Enabled = GUI.enabled });
        }

        /// <summary>
        /// Unity's Button gives true when the user clicks it; here only the host's Click text
        /// presses it, and the first match clears Click, so one request presses one button.
        /// </summary>
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            Drawn.Add(new Control { Kind = "button", Text = text, Enabled = GUI.enabled });
            if (Click == null || !GUI.enabled || !text.Contains(Click))
            {
                return false;
            }
            Click = null;
            return true;
        }
    }
}
