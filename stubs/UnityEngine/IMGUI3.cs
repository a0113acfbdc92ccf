// Stand-in of Unity's automatic IMGUI layout (GUILayout, GUILayoutOption, GUILayoutUtility and the
// layout groups behind them) for running the plug-in here. As in Unity, the Layout event records
// every GUILayout control and group, then the sizes are computed (widths first, then heights) from
// the content sizes, margins, fixed sizes and options, with spare room shared by stretching entries
// (FlexibleSpace weighs 10000); every other event replays the recorded rects in the same order.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GUILayoutOption
    {
        internal enum Type
        {
            fixedWidth,
            fixedHeight,
            minWidth,
            maxWidth,
            minHeight,
            maxHeight,
            stretchWidth,
            stretchHeight
        }

        internal readonly Type type;
        /// <summary>
        /// Here the value is a float, so stretch flags and the FlexibleSpace weight are floats.
        /// Unity's GUILayoutOption holds the value as an object and has more option kinds, such as
        /// alignment, equal size and spacing.
        /// </summary>
        internal float value;

        internal GUILayoutOption(Type type, float value)
        {
            this.type = type;
            this.value = value;
        }
    }

    /// <summary>
    /// Unity's GUILayout also offers MinWidth, MaxWidth, MinHeight and MaxHeight, which this stub
    /// does not. Nothing in this class builds the min or max option kinds that
    /// GUILayoutEntry.ApplyOptions reads. Controls such as TextArea, ScrollView and Toolbar are
    /// also absent.
    /// </summary>
    public static class GUILayout
    {
        public static GUILayoutOption Width(float width)
        {
            return new GUILayoutOption(GUILayoutOption.Type.fixedWidth, width);
        }

        public static GUILayoutOption Height(float height)
        {
            return new GUILayoutOption(GUILayoutOption.Type.fixedHeight, height);
        }

        public static GUILayoutOption ExpandWidth(bool expand)
        {
            return new GUILayoutOption(GUILayoutOption.Type.stretchWidth, expand ? 1f : 0f);
        }

        public static GUILayoutOption ExpandHeight(bool expand)
        {
            return new GUILayoutOption(GUILayoutOption.Type.stretchHeight, expand ? 1f : 0f);
        }

        public static void BeginArea(Rect screenRect)
        {
            BeginArea(screenRect, GUIStyle.none);
        }

        public static void BeginArea(Rect screenRect, GUIStyle style)
        {
            GUILayoutGroup group = GUILayoutUtility.BeginLayoutArea(style, screenRect);
            GUI.BeginGroup(group.fixedRect);
        }

        public static void EndArea()
        {
            GUILayoutUtility.EndLayoutArea();
            GUI.EndGroup();
        }

        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
            BeginHorizontal(GUIStyle.none, options);
        }

        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options)
        {
            GUILayoutUtility.BeginLayoutGroup(style, options, false);
        }

        public static void EndHorizontal()
        {
            GUILayoutUtility.EndLayoutGroup();
        }

        public static void BeginVertical(params GUILayoutOption[] options)
        {
            BeginVertical(GUIStyle.none, options);
        }

        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options)
        {
            GUILayoutUtility.BeginLayoutGroup(style, options, true);
        }

        /// <summary>Fixed room along the current group's direction; no margins are added around it.</summary>
        public static void Space(float pixels)
        {
            GUILayoutEntry entry;
            if (GUILayoutUtility.CurrentGroupIsVertical)
            {
                entry = GUILayoutUtility.DoGetEntry(0f, 0f, pixels, pixels, GUILayoutUtility.spaceStyle, new[] { Height(pixels) });
            }
            else
            {
                entry = GUILayoutUtility.DoGetEntry(pixels, pixels, 0f, 0f, GUILayoutUtility.spaceStyle, new[] { Width(pixels) });
            }
            if (entry != null)
            {
                entry.consideredForMargin = false;
            }
        }

        /// <summary>Takes a share of the spare room along the current group's direction.</summary>
        public static void FlexibleSpace()
        {
            GUILayoutOption option = GUILayoutUtility.CurrentGroupIsVertical ? ExpandHeight(true) : ExpandWidth(true);
            option.value = 10000f;
            GUILayoutEntry entry = GUILayoutUtility.DoGetEntry(0f, 0f, 0f, 0f, GUILayoutUtility.spaceStyle, new[] { option });
            if (entry != null)
            {
                entry.consideredForMargin = false;
            }
        }

        public static void Label(string text, params GUILayoutOption[] options)
        {
            Label(text, GUI.skin.label, options);
        }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUIContent content = new GUIContent(text);
            GUI.Label(GUILayoutUtility.GetRect(content, style, options), content, style);
        }

        public static void Box(string text, params GUILayoutOption[] options)
        {
            Box(text, GUI.skin.box, options);
        }

        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUIContent content = new GUIContent(text);
            GUI.Box(GUILayoutUtility.GetRect(content, style, options), content, style);
        }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            return Button(text, GUI.skin.button, options);
        }

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUIContent content = new GUIContent(text);
            return GUI.Button(GUILayoutUtility.GetRect(content, style, options), content, style);
        }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            return Toggle(value, text, GUI.skin.toggle, options);
        }

        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUIContent content = new GUIContent(text);
            return GUI.Toggle(GUILayoutUtility.GetRect(content, style, options), value, content, style);
        }

        public static string TextField(string text, params GUILayoutOption[] options)
        {
            return TextField(text, GUI.skin.textField, options);
        }

        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            Rect rect = GUILayoutUtility.GetRect(GUIContent.Temp(text), style, options);
            return GUI.TextField(rect, text, style);
        }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            return HorizontalSlider(value, leftValue, rightValue, GUI.skin.horizontalSlider, GUI.skin.horizontalSliderThumb, options);
        }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb, params GUILayoutOption[] options)
        {
            Rect rect = GUILayoutUtility.GetRect(GUIContent.Temp("mmmm"), slider, options);
            return GUI.HorizontalSlider(rect, value, leftValue, rightValue, slider, thumb);
        }
    }

    public class GUILayoutUtility
    {
        internal static readonly Rect kDummyRect = new Rect(0f, 0f, 1f, 1f);

        internal static readonly GUIStyle spaceStyle = new GUIStyle { name = "space", stretchWidth = false };

        /// <summary>The layout cache of the OnGUI call or window function that is running.</summary>
        internal static GUILayoutCache current;

        public static Rect GetRect(float width, float height)
        {
            return DoGetRect(width, width, height, height, GUIStyle.none, null);
        }

        public static Rect GetRect(float width, float height, params GUILayoutOption[] options)
        {
            return DoGetRect(width, width, height, height, GUIStyle.none, options);
        }

        public static Rect GetRect(float width, float height, GUIStyle style)
        {
            return DoGetRect(width, width, height, height, style, null);
        }

        public static Rect GetRect(float width, float height, GUIStyle style, params GUILayoutOption[] options)
        {
            return DoGetRect(width, width, height, height, style, options);
        }

        public static Rect GetRect(float minWidth, float maxWidth, float minHeight, float maxHeight)
        {
            return DoGetRect(minWidth, maxWidth, minHeight, maxHeight, GUIStyle.none, null);
        }

        public static Rect GetRect(float minWidth, float maxWidth, float minHeight, float maxHeight, params GUILayoutOption[] options)
        {
            return DoGetRect(minWidth, maxWidth, minHeight, maxHeight, GUIStyle.none, options);
        }

        public static Rect GetRect(float minWidth, float maxWidth, float minHeight, float maxHeight, GUIStyle style, params GUILayoutOption[] options)
        {
            return DoGetRect(minWidth, maxWidth, minHeight, maxHeight, style, options);
        }

        public static Rect GetRect(GUIContent content, GUIStyle style)
        {
            return GetRect(content, style, null);
        }

        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            Vector2 size = style.CalcSize(content);
            return DoGetRect(size.x, size.x, size.y, size.y, style, options);
        }

        /// <summary>The rect of the last control or group in the current group; a dummy rect during Layout.</summary>
        public static Rect GetLastRect()
        {
            EventType type = Event.current != null ? Event.current.type : EventType.Layout;
            if (type == EventType.Layout || type == EventType.Used || current == null)
            {
                return kDummyRect;
            }
            GUILayoutGroup group = current.Top;
            if (group.cursor == 0)
            {
                Debug.LogError("You cannot call GetLast immediately after beginning a group.");
                return kDummyRect;
            }
            return group.entries[group.cursor - 1].rect;
        }

        internal static bool CurrentGroupIsVertical
        {
            get { return current == null || current.Top.isVertical; }
        }

        private static Rect DoGetRect(float minWidth, float maxWidth, float minHeight, float maxHeight, GUIStyle style, GUILayoutOption[] options)
        {
            GUILayoutEntry entry = DoGetEntry(minWidth, maxWidth, minHeight, maxHeight, style, options);
            return entry != null && Event.current.type != EventType.Layout ? entry.rect : kDummyRect;
        }

        /// <summary>
        /// Layout: adds a new entry to the current group. Other events: the next recorded entry.
        /// Used events: nothing (null), as Unity stops laying out once an event is used.
        /// </summary>
        internal static GUILayoutEntry DoGetEntry(float minWidth, float maxWidth, float minHeight, float maxHeight, GUIStyle style, GUILayoutOption[] options)
        {
            RequireCache();
            GUILayoutGroup group = current.Top;
            switch (Event.current.type)
            {
                case EventType.Layout:
                {
                    GUILayoutEntry entry = new GUILayoutEntry(minWidth, maxWidth, minHeight, maxHeight, style, options);
                    group.entries.Add(entry);
                    return entry;
                }
                case EventType.Used:
                    return null;
                default:
                    return group.GetNext();
            }
        }

        internal static void BeginLayoutGroup(GUIStyle style, GUILayoutOption[] options, bool vertical)
        {
            RequireCache();
            GUILayoutGroup group;
            switch (Event.current.type)
            {
                case EventType.Layout:
                    group = new GUILayoutGroup(vertical, false, style ?? GUIStyle.none, options);
                    current.Top.entries.Add(group);
                    break;
                case EventType.Used:
                    group = new GUILayoutGroup(vertical, false, style ?? GUIStyle.none, options);
                    break;
                default:
                    group = current.Top.GetNext() as GUILayoutGroup;
                    if (group == null)
                    {
                        throw new ArgumentException("GUILayout: Mismatched LayoutGroup." + Event.current.type);
                    }
                    group.cursor = 0;
                    break;
            }
            current.stack.Add(group);
        }

        internal static void EndLayoutGroup()
        {
            RequireCache();
            if (current.stack.Count <= 1)
            {
                throw new ArgumentException("EndLayoutGroup: BeginLayoutGroup must be called first.");
            }
            if (current.Top.isArea)
            {
                throw new ArgumentException("GUILayout: Mismatched LayoutGroup." + Event.current.type);
            }
            current.stack.RemoveAt(current.stack.Count - 1);
        }

        /// <summary>An area lays its controls out inside a fixed rect, apart from its parent's layout.</summary>
        internal static GUILayoutGroup BeginLayoutArea(GUIStyle style, Rect rect)
        {
            RequireCache();
            GUILayoutGroup group;
            switch (Event.current.type)
            {
                case EventType.Layout:
                    group = new GUILayoutGroup(true, true, style ?? GUIStyle.none, null);
                    group.fixedRect = rect;
                    current.areas.Add(group);
                    break;
                case EventType.Used:
                    group = new GUILayoutGroup(true, true, style ?? GUIStyle.none, null);
                    group.fixedRect = rect;
                    break;
                default:
                    if (current.areaCursor >= current.areas.Count)
                    {
                        throw new ArgumentException("GUILayout: Mismatched LayoutGroup." + Event.current.type);
                    }
                    group = current.areas[current.areaCursor++];
                    group.cursor = 0;
                    break;
            }
            current.stack.Add(group);
            return group;
        }

        internal static void EndLayoutArea()
        {
            RequireCache();
            GUILayoutGroup group = current.Top;
            if (!group.isArea || current.stack.Count <= 1)
            {
                throw new ArgumentException("GUILayout: Mismatched LayoutGroup." + Event.current.type);
            }
            if (Event.current.type == EventType.Layout)
            {
                // Inside the area's group the coordinates start at the area's top left.
                group.DoLayout(new Rect(0f, 0f, group.fixedRect.width, group.fixedRect.height));
            }
            current.stack.RemoveAt(current.stack.Count - 1);
        }

        private static void RequireCache()
        {
            if (current == null || Event.current == null)
            {
                throw new ArgumentException("You can only call GUI functions from inside OnGUI.");
            }
        }
    }

    /// <summary>One OnGUI call's (or one window's) recorded layout.</summary>
    internal sealed class GUILayoutCache
    {
        internal GUILayoutGroup topLevel;
        internal readonly List<GUILayoutGroup> areas = new List<GUILayoutGroup>();
        internal int areaCursor;
        internal readonly List<GUILayoutGroup> stack = new List<GUILayoutGroup>();
        internal Rect topLevelRect;

        internal GUILayoutGroup Top
        {
            get { return stack[stack.Count - 1]; }
        }

        /// <summary>Starts a pass: Layout records afresh, other events replay from the start.</summary>
        internal void Begin(EventType type, Rect rect, RectOffset padding)
        {
            stack.Clear();
            areaCursor = 0;
            if (type == EventType.Layout || topLevel == null)
            {
                topLevel = new GUILayoutGroup(true, true, GUIStyle.none, null);
                topLevel.padding = padding ?? new RectOffset();
                areas.Clear();
            }
            topLevelRect = rect;
            topLevel.cursor = 0;
            stack.Add(topLevel);
        }

        /// <summary>Ends a pass; after Layout the top level's controls get their rects.</summary>
        internal void End(EventType type)
        {
            if (type == EventType.Layout)
            {
                topLevel.DoLayout(topLevelRect);
            }
            stack.Clear();
        }
    }

    /// <summary>One GUILayout control's room: min/max size per axis (0 = x, 1 = y), stretch weights and margins.</summary>
    internal class GUILayoutEntry
    {
        internal readonly float[] min = new float[2];
        internal readonly float[] max = new float[2];
        internal readonly float[] stretch = new float[2];
        internal readonly float[] marginStart = new float[2];
        internal readonly float[] marginEnd = new float[2];
        internal readonly float[] pos = new float[2];
        internal readonly float[] size = new float[2];
        internal bool consideredForMargin = true;
        internal readonly GUILayoutOption[] options;

        internal GUILayoutEntry(float minWidth, float maxWidth, float minHeight, float maxHeight, GUIStyle style, GUILayoutOption[] options)
        {
            min[0] = minWidth;
            max[0] = maxWidth;
            min[1] = minHeight;
            max[1] = maxHeight;
            this.options = options;
            ApplyStyle(style);
            ApplyOptions();
        }

        internal Rect rect
        {
            get { return new Rect(pos[0], pos[1], size[0], size[1]); }
        }

        internal virtual void Calc(int axis)
        {
        }

        internal virtual void Set(int axis, float position, float length)
        {
            pos[axis] = position;
            size[axis] = length;
        }

        protected void ApplyStyle(GUIStyle style)
        {
            RectOffset margin = style.margin;
            marginStart[0] = margin.left;
            marginEnd[0] = margin.right;
            marginStart[1] = margin.top;
            marginEnd[1] = margin.bottom;
            stretch[0] = style.fixedWidth == 0f && style.stretchWidth ? 1f : 0f;
            stretch[1] = style.fixedHeight == 0f && style.stretchHeight ? 1f : 0f;
            if (style.fixedWidth != 0f)
            {
                min[0] = max[0] = style.fixedWidth;
            }
            if (style.fixedHeight != 0f)
            {
                min[1] = max[1] = style.fixedHeight;
            }
        }

        protected void ApplyOptions()
        {
            if (options == null)
            {
                return;
            }
            foreach (GUILayoutOption option in options)
            {
                if (option == null)
                {
                    continue;
                }
                switch (option.type)
                {
                    case GUILayoutOption.Type.fixedWidth:
                        min[0] = max[0] = option.value;
                        stretch[0] = 0f;
                        break;
                    case GUILayoutOption.Type.fixedHeight:
                        min[1] = max[1] = option.value;
                        stretch[1] = 0f;
                        break;
                    case GUILayoutOption.Type.minWidth:
                        min[0] = option.value;
                        max[0] = Math.Max(max[0], min[0]);
                        break;
                    case GUILayoutOption.Type.maxWidth:
                        max[0] = option.value;
                        min[0] = Math.Min(min[0], max[0]);
                        stretch[0] = 0f;
                        break;
                    case GUILayoutOption.Type.minHeight:
                        min[1] = option.value;
                        max[1] = Math.Max(max[1], min[1]);
                        break;
                    case GUILayoutOption.Type.maxHeight:
                        max[1] = option.value;
                        min[1] = Math.Min(min[1], max[1]);
                        stretch[1] = 0f;
                        break;
                    case GUILayoutOption.Type.stretchWidth:
                        stretch[0] = option.value;
                        break;
                    case GUILayoutOption.Type.stretchHeight:
                        stretch[1] = option.value;
                        break;
                }
            }
        }
    }

    /// <summary>
    /// A horizontal or vertical group. A nested group passes its children's outer margins on to its
    /// parent (so margins between neighbours collapse to the larger one); a root (the top level, an
    /// area) keeps them inside.
    /// </summary>
    internal sealed class GUILayoutGroup : GUILayoutEntry
    {
        internal readonly List<GUILayoutEntry> entries = new List<GUILayoutEntry>();
        internal readonly bool isVertical;
        internal readonly bool isArea;
        internal RectOffset padding;
        internal int cursor;
        internal Rect fixedRect;

        internal GUILayoutGroup(bool vertical, bool root, GUIStyle style, GUILayoutOption[] options)
            : base(0f, 0f, 0f, 0f, style, options)
        {
            isVertical = vertical;
            isArea = root;
            padding = style.padding.Copy();
            if (root)
            {
                marginStart[0] = marginStart[1] = marginEnd[0] = marginEnd[1] = 0f;
            }
        }

        internal GUILayoutEntry GetNext()
        {
            if (cursor < entries.Count)
            {
                return entries[cursor++];
            }
            throw new ArgumentException("Getting control " + cursor + "'s position in a group with only "
                + entries.Count + " controls when doing " + Event.current.type
                + "\nAborting");
        }

        /// <summary>Sizes and places the whole tree inside rect: widths first, then heights.</summary>
        internal void DoLayout(Rect rect)
        {
            Calc(0);
            Set(0, rect.x, rect.width);
            Calc(1);
            Set(1, rect.y, rect.height);
        }

        private float PadStart(int axis)
        {
            return axis == 0 ? padding.left : padding.top;
        }

        private float PadEnd(int axis)
        {
            return axis == 0 ? padding.right : padding.bottom;
        }

        /// <summary>Total margin room between (and, for a root, around) the children along the main axis.</summary>
        private float MainAxisMargins(int axis, out float first, out float last)
        {
            float total = 0f;
            bool any = false;
            first = 0f;
            last = 0f;
            foreach (GUILayoutEntry entry in entries)
            {
                if (!entry.consideredForMargin)
                {
                    continue;
                }
                if (!any)
                {
                    first = entry.marginStart[axis];
                }
                else
                {
                    total += Math.Max(last, entry.marginStart[axis]);
                }
                last = entry.marginEnd[axis];
                any = true;
            }
            if (isArea)
            {
                total += first + last;
            }
            return total;
        }

        internal override void Calc(int axis)
        {
            foreach (GUILayoutEntry entry in entries)
            {
                entry.Calc(axis);
            }
            float pad = PadStart(axis) + PadEnd(axis);
            bool mainAxis = (axis == 1) == isVertical;
            if (mainAxis)
            {
                float first;
                float last;
                float margins = MainAxisMargins(axis, out first, out last);
                float sumMin = 0f;
                float sumMax = 0f;
                foreach (GUILayoutEntry entry in entries)
                {
                    sumMin += entry.min[axis];
                    sumMax += entry.max[axis];
                }
                min[axis] = sumMin + margins + pad;
                max[axis] = sumMax + margins + pad;
                if (!isArea)
                {
                    marginStart[axis] = first;
                    marginEnd[axis] = last;
                }
            }
            else
            {
                float mn = 0f;
                float mx = 0f;
                float ms = 0f;
                float me = 0f;
                foreach (GUILayoutEntry entry in entries)
                {
                    float outer = isArea ? entry.marginStart[axis] + entry.marginEnd[axis] : 0f;
                    mn = Math.Max(mn, entry.min[axis] + outer);
                    mx = Math.Max(mx, entry.max[axis] + outer);
                    if (entry.consideredForMargin)
                    {
                        ms = Math.Max(ms, entry.marginStart[axis]);
                        me = Math.Max(me, entry.marginEnd[axis]);
                    }
                }
                min[axis] = mn + pad;
                max[axis] = mx + pad;
                if (!isArea)
                {
                    marginStart[axis] = ms;
                    marginEnd[axis] = me;
                }
            }
            ApplyOptions();
        }

        internal override void Set(int axis, float position, float length)
        {
            base.Set(axis, position, length);
            float inner = length - PadStart(axis) - PadEnd(axis);
            bool mainAxis = (axis == 1) == isVertical;
            if (mainAxis)
            {
                float first;
                float last;
                float margins = MainAxisMargins(axis, out first, out last);
                float sumMin = 0f;
                float sumMax = 0f;
                float stretchSum = 0f;
                foreach (GUILayoutEntry entry in entries)
                {
                    sumMin += entry.min[axis];
                    sumMax += entry.max[axis];
                    stretchSum += entry.stretch[axis];
                }
                float avail = inner - margins;
                float t = 0f;
                float extra = 0f;
                if (avail >= sumMax)
                {
                    t = 1f;
                    extra = avail - sumMax;
                }
                else if (sumMax > sumMin)
                {
                    t = Math.Max(0f, (avail - sumMin) / (sumMax - sumMin));
                }
                float c = position + PadStart(axis);
                bool any = false;
                float lastMargin = 0f;
                foreach (GUILayoutEntry entry in entries)
                {
                    if (entry.consideredForMargin)
                    {
                        c += any ? Math.Max(lastMargin, entry.marginStart[axis]) : (isArea ? entry.marginStart[axis] : 0f);
                        lastMargin = entry.marginEnd[axis];
                        any = true;
                    }
                    float sz = entry.min[axis] + (entry.max[axis] - entry.min[axis]) * t;
                    if (stretchSum > 0f)
                    {
                        sz += extra * entry.stretch[axis] / stretchSum;
                    }
                    entry.Set(axis, c, sz);
                    c += sz;
                }
            }
            else
            {
                foreach (GUILayoutEntry entry in entries)
                {
                    float ms = isArea ? entry.marginStart[axis] : 0f;
                    float me = isArea ? entry.marginEnd[axis] : 0f;
                    float avail = inner - ms - me;
                    float sz = entry.stretch[axis] > 0f
                        ? avail
                        : Math.Max(entry.min[axis], Math.Min(avail, entry.max[axis]));
                    entry.Set(axis, position + PadStart(axis) + ms, sz);
                }
            }
        }
    }
}
