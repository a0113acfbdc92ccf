// Stand-in of Unity's IMGUI styling and text types (GUIStyle, GUIStyleState, RectOffset, GUIContent,
// GUISkin, TextEditor, Font and the enums they use) for running the plug-in here: styles keep their
// settings and measure text with a fixed per-character width so that GUILayout can lay controls out;
// nothing is drawn.
using System;

namespace UnityEngine
{
    public enum TextAnchor
    {
        UpperLeft = 0,
        UpperCenter = 1,
        UpperRight = 2,
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5,
        LowerLeft = 6,
        LowerCenter = 7,
        LowerRight = 8
    }

    public enum FontStyle
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        BoldAndItalic = 3
    }

    public enum TextClipping
    {
        Overflow = 0,
        Clip = 1
    }

    public enum ScaleMode
    {
        StretchToFill = 0,
        ScaleAndCrop = 1,
        ScaleToFit = 2
    }

    /// <summary>A font asset; only its name is kept (no glyphs here).</summary>
    public sealed class Font : Object
    {
        public Font()
        {
        }

        public Font(string name)
        {
            this.name = name;
        }
    }

    public class RectOffset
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

        public int horizontal
        {
            get { return left + right; }
        }

        public int vertical
        {
            get { return top + bottom; }
        }

        public Rect Add(Rect rect)
        {
            return new Rect(rect.x - left, rect.y - top, rect.width + horizontal, rect.height + vertical);
        }

        public Rect Remove(Rect rect)
        {
            return new Rect(rect.x + left, rect.y + top, rect.width - horizontal, rect.height - vertical);
        }

        internal RectOffset Copy()
        {
            return new RectOffset(left, right, top, bottom);
        }

        public override string ToString()
        {
            return string.Format("RectOffset (l:{0} r:{1} t:{2} b:{3})", left, right, top, bottom);
        }
    }

    public sealed class GUIStyleState
    {
        public Texture2D background { get; set; }

        public Color textColor { get; set; } = new Color(0f, 0f, 0f, 1f);

        internal GUIStyleState Copy()
        {
            return new GUIStyleState { background = background, textColor = textColor };
        }
    }

    public class GUIContent
    {
        private static readonly GUIContent s_Temp = new GUIContent();

        public static GUIContent none = new GUIContent("");

        public GUIContent()
        {
        }

        public GUIContent(string text)
        {
            this.text = text;
        }

        public GUIContent(Texture image)
        {
            this.image = image;
        }

        public GUIContent(string text, Texture image)
        {
            this.text = text;
            this.image = image;
        }

        public GUIContent(GUIContent src)
        {
            text = src.text;
            image = src.image;
            tooltip = src.tooltip;
        }

        public string text { get; set; } = "";

        public Texture image { get; set; }

        public string tooltip { get; set; } = "";

        /// <summary>A shared content for one call, as Unity's GUIContent.Temp.</summary>
        internal static GUIContent Temp(string text)
        {
            s_Temp.text = text ?? "";
            s_Temp.image = null;
            s_Temp.tooltip = "";
            return s_Temp;
        }
    }

    /// <summary>
    /// How a control looks and how much room it asks for. Text is measured with a fixed width per
    /// character (0.55 of the font size, 0.6 when bold) and a line height of 1.15 font sizes; the
    /// default font size is 13.
    /// </summary>
    public class GUIStyle
    {
        private static GUIStyle s_None;

        public GUIStyle()
        {
            normal = new GUIStyleState();
            hover = new GUIStyleState();
            active = new GUIStyleState();
            focused = new GUIStyleState();
            onNormal = new GUIStyleState();
            onHover = new GUIStyleState();
            onActive = new GUIStyleState();
            onFocused = new GUIStyleState();
            border = new RectOffset();
            padding = new RectOffset();
            margin = new RectOffset();
            overflow = new RectOffset();
        }

        public GUIStyle(GUIStyle other)
        {
            if (other == null)
            {
                throw new ArgumentException("Style can not be null.");
            }
            name = other.name;
            normal = other.normal.Copy();
            hover = other.hover.Copy();
            active = other.active.Copy();
            focused = other.focused.Copy();
            onNormal = other.onNormal.Copy();
            onHover = other.onHover.Copy();
            onActive = other.onActive.Copy();
            onFocused = other.onFocused.Copy();
            border = other.border.Copy();
            padding = other.padding.Copy();
            margin = other.margin.Copy();
            overflow = other.overflow.Copy();
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            clipping = other.clipping;
            wordWrap = other.wordWrap;
            richText = other.richText;
            fixedWidth = other.fixedWidth;
            fixedHeight = other.fixedHeight;
            stretchWidth = other.stretchWidth;
            stretchHeight = other.stretchHeight;
            contentOffset = other.contentOffset;
        }

        public static GUIStyle none
        {
            get
            {
                if (s_None == null)
                {
                    s_None = new GUIStyle { name = "none" };
                }
                return s_None;
            }
        }

        public string name { get; set; } = "";

        public GUIStyleState normal { get; set; }

        public GUIStyleState hover { get; set; }

        public GUIStyleState active { get; set; }

        public GUIStyleState focused { get; set; }

        public GUIStyleState onNormal { get; set; }

        public GUIStyleState onHover { get; set; }

        public GUIStyleState onActive { get; set; }

        public GUIStyleState onFocused { get; set; }

        public RectOffset border { get; set; }

        public RectOffset padding { get; set; }

        public RectOffset margin { get; set; }

        public RectOffset overflow { get; set; }

        public Font font { get; set; }

        public int fontSize { get; set; }

        public FontStyle fontStyle { get; set; }

        public TextAnchor alignment { get; set; }

        public TextClipping clipping { get; set; }

        public bool wordWrap { get; set; }

        public bool richText { get; set; } = true;

        public float fixedWidth { get; set; }

        public float fixedHeight { get; set; }

        public bool stretchWidth { get; set; } = true;

        public bool stretchHeight { get; set; }

        public Vector2 contentOffset { get; set; }

        /// <summary>The height of one line of text in this style's font size.</summary>
        public float lineHeight
        {
            get { return (float)Math.Round(EffectiveFontSize * 1.15f); }
        }

        internal int EffectiveFontSize
        {
            get { return fontSize > 0 ? fontSize : 13; }
        }

        /// <summary>The size the content needs in this style: text (longest line by line count) plus padding, or the fixed size.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            // Rich-text tags are counted as characters here and the content's image is not
            // measured; Unity measures with the font's glyphs, leaves markup out when richText is
            // on, and adds room for the image.
            string text = content != null && content.text != null ? content.text : "";
            float charWidth = EffectiveFontSize * (fontStyle == FontStyle.Bold || fontStyle == FontStyle.BoldAndItalic ? 0.6f : 0.55f);
            string[] lines = text.Split('\n');
            int longest = 0;
            foreach (string line in lines)
            {
                longest = Math.Max(longest, line.Length);
            }
            float width = longest * charWidth + padding.horizontal;
            float height = lines.Length * lineHeight + padding.vertical;
            if (fixedWidth != 0f)
            {
                width = fixedWidth;
            }
            if (fixedHeight != 0f)
            {
                height = fixedHeight;
            }
            return new Vector2(width, height);
        }

        public override string ToString()
        {
            return string.Format("GUIStyle '{0}'", name);
        }
    }

    /// <summary>The styles GUI and GUILayout use by default (GUI.skin), with Unity's default-skin metrics.</summary>
    public sealed class GUISkin : ScriptableObject
    {
        public GUISkin()
        {
            Color text = new Color(0.9f, 0.9f, 0.9f, 1f);
            label = MakeStyle("label", new RectOffset(2, 2, 1, 2), new RectOffset(4, 4, 2, 2), TextAnchor.UpperLeft, text);
            label.wordWrap = true;
            button = MakeStyle("button", new RectOffset(6, 6, 3, 3), new RectOffset(4, 4, 2, 2), TextAnchor.MiddleCenter, text);
            button.border = new RectOffset(6, 6, 4, 4);
            box = MakeStyle("box", new RectOffset(4, 4, 4, 4), new RectOffset(4, 4, 2, 2), TextAnchor.UpperCenter, text);
            box.border = new RectOffset(6, 6, 6, 6);
            textField = MakeStyle("textfield", new RectOffset(3, 3, 2, 2), new RectOffset(4, 4, 2, 2), TextAnchor.UpperLeft, text);
            textField.clipping = TextClipping.Clip;
            textField.border = new RectOffset(3, 3, 3, 3);
            toggle = MakeStyle("toggle", new RectOffset(15, 0, 3, 0), new RectOffset(4, 4, 2, 2), TextAnchor.UpperLeft, text);
            window = MakeStyle("window", new RectOffset(8, 8, 18, 8), new RectOffset(0, 0, 0, 0), TextAnchor.UpperCenter, text);
            window.border = new RectOffset(8, 8, 18, 8);
            horizontalSlider = MakeStyle("horizontalslider", new RectOffset(-1, -1, 0, 0), new RectOffset(4, 4, 4, 4), TextAnchor.UpperLeft, text);
            horizontalSlider.fixedHeight = 12f;
            horizontalSlider.border = new RectOffset(3, 3, 0, 0);
            horizontalSliderThumb = MakeStyle("horizontalsliderthumb", new RectOffset(7, 7, 0, 0), new RectOffset(0, 0, 0, 0), TextAnchor.UpperLeft, text);
            horizontalSliderThumb.fixedWidth = 12f;
            horizontalSliderThumb.fixedHeight = 12f;
            horizontalSliderThumb.stretchWidth = false;
        }

        public Font font { get; set; }

        /// <summary>
        /// Only these eight styles exist in this stub. Unity's GUISkin also has styles such as a
        /// text area, a vertical slider, scroll bars and a scroll view, plus custom styles and
        /// settings.
        /// </summary>
        public GUIStyle box { get; set; }

        public GUIStyle label { get; set; }

        public GUIStyle textField { get; set; }

        public GUIStyle button { get; set; }

        public GUIStyle toggle { get; set; }

        public GUIStyle window { get; set; }

        public GUIStyle horizontalSlider { get; set; }

        public GUIStyle horizontalSliderThumb { get; set; }

        private static GUIStyle MakeStyle(string name, RectOffset padding, RectOffset margin, TextAnchor alignment, Color text)
        {
            GUIStyle style = new GUIStyle { name = name, padding = padding, margin = margin, alignment = alignment };
            style.normal.textColor = text;
            style.hover.textColor = Color.white;
            style.active.textColor = Color.white;
            style.focused.textColor = Color.white;
            return style;
        }
    }

    /// <summary>
    /// The editing state of a text field (GUIUtility.GetStateObject(typeof(TextEditor), id)): its
    /// text, the caret (cursorIndex) and the other end of the selection (selectIndex).
    /// </summary>
    public class TextEditor
    {
        private string m_Text = "";
        private int m_CursorIndex;
        private int m_SelectIndex;

        public string text
        {
            get { return m_Text; }
            set
            {
                m_Text = value ?? "";
                m_CursorIndex = Clamp(m_CursorIndex);
                m_SelectIndex = Clamp(m_SelectIndex);
            }
        }

        public int cursorIndex
        {
            get { return m_CursorIndex; }
            set { m_CursorIndex = Clamp(value); }
        }

        public int selectIndex
        {
            get { return m_SelectIndex; }
            set { m_SelectIndex = Clamp(value); }
        }

        public bool hasSelection
        {
            get { return m_CursorIndex != m_SelectIndex; }
        }

        public void SelectAll()
        {
            m_SelectIndex = 0;
            m_CursorIndex = m_Text.Length;
        }

        public void MoveTextStart()
        {
            m_CursorIndex = m_SelectIndex = 0;
        }

        public void MoveTextEnd()
        {
            m_CursorIndex = m_SelectIndex = m_Text.Length;
        }

        public void MoveLeft()
        {
            if (hasSelection)
            {
                m_CursorIndex = m_SelectIndex = Math.Min(m_CursorIndex, m_SelectIndex);
            }
            else
            {
                m_CursorIndex = m_SelectIndex = Math.Max(0, m_CursorIndex - 1);
            }
        }

        public void MoveRight()
        {
            if (hasSelection)
            {
                m_CursorIndex = m_SelectIndex = Math.Max(m_CursorIndex, m_SelectIndex);
            }
            else
            {
                m_CursorIndex = m_SelectIndex = Math.Min(m_Text.Length, m_CursorIndex + 1);
            }
        }

        public bool DeleteSelection()
        {
            if (!hasSelection)
            {
                return false;
            }
            int start = Math.Min(m_CursorIndex, m_SelectIndex);
            m_Text = m_Text.Remove(start, Math.Abs(m_CursorIndex - m_SelectIndex));
            m_CursorIndex = m_SelectIndex = start;
            return true;
        }

        public void ReplaceSelection(string replace)
        {
            DeleteSelection();
            m_Text = m_Text.Insert(m_CursorIndex, replace ?? "");
            m_CursorIndex = m_SelectIndex = m_CursorIndex + (replace ?? "").Length;
        }

        public void Insert(char c)
        {
            ReplaceSelection(c.ToString());
        }

        public bool Backspace()
        {
            if (DeleteSelection())
            {
                return true;
            }
            if (m_CursorIndex == 0)
            {
                return false;
            }
            m_Text = m_Text.Remove(m_CursorIndex - 1, 1);
            m_CursorIndex = m_SelectIndex = m_CursorIndex - 1;
            return true;
        }

        public bool Delete()
        {
            if (DeleteSelection())
            {
                return true;
            }
            if (m_CursorIndex >= m_Text.Length)
            {
                return false;
            }
            m_Text = m_Text.Remove(m_CursorIndex, 1);
            return true;
        }

        /// <summary>
        /// The text field's key handling: editing keys and typed characters change the text.
        /// Returns true when the event was the field's (Return, Escape and Tab are not).
        /// </summary>
        internal bool HandleKeyEvent(Event e)
        {
            // Modifier keys are never read here, so shortcuts such as select-all, copy, paste or
            // moving by word do nothing. Unity's HandleKeyEvent runs its key-binding table,
            // modifiers included, and leaves typed characters to the text field. This stub inserts
            // typed characters itself, further down.
            switch (e.keyCode)
            {
                case KeyCode.Backspace:
                    Backspace();
                    return true;
                case KeyCode.Delete:
                    Delete();
                    return true;
                case KeyCode.LeftArrow:
                    MoveLeft();
                    return true;
                case KeyCode.RightArrow:
                    MoveRight();
                    return true;
                case KeyCode.Home:
                    MoveTextStart();
                    return true;
                case KeyCode.End:
                    MoveTextEnd();
                    return true;
                case KeyCode.Return:
                case KeyCode.KeypadEnter:
                case KeyCode.Escape:
                case KeyCode.Tab:
                    return false;
            }
            char c = e.character;
            if (c == '\b')
            {
                Backspace();
                return true;
            }
            if (c == '\0' || char.IsControl(c))
            {
                return false;
            }
            Insert(c);
            return true;
        }

        private int Clamp(int index)
        {
            return Math.Max(0, Math.Min(index, m_Text.Length));
        }
    }
}
