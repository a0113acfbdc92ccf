// Stand-in of Unity's immediate-mode GUI (GUI, GUIUtility, Event, EventType) for running the plug-in
// here. Engine.Step runs one GUI pass a frame (GUIUtility.RunFrame): for each queued input event a
// Layout event and then that event, then Layout and Repaint, each sent to every OnGUI as Unity does.
// Controls take real input: a button returns true on the MouseUp after a MouseDown on it, a slider
// follows the click/drag x position, a text field with keyboard focus takes typed characters, and
// GUI.Window/DragWindow move windows. Every Repaint records what was drawn (kind, text, screen rect)
// so that the host can list the controls and click or type into them (host-facing members are
// marked "Not Unity's"). Nothing is drawn. IMGUI screen points have y growing downwards from the
// top of the screen (Input.mousePosition has y from the bottom); GUI points go through the
// groups/windows (offsets) and then GUI.matrix to reach the screen.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0,
        MouseUp = 1,
        MouseMove = 2,
        MouseDrag = 3,
        KeyDown = 4,
        KeyUp = 5,
        ScrollWheel = 6,
        Repaint = 7,
        Layout = 8,
        DragUpdated = 9,
        DragPerform = 10,
        Ignore = 11,
        Used = 12,
        ValidateCommand = 13,
        ExecuteCommand = 14,
        DragExited = 15,
        ContextClick = 16,
        MouseEnterWindow = 20,
        MouseLeaveWindow = 21
    }

    public enum FocusType
    {
        Keyboard = 1,
        Passive = 2
    }

    /// <summary>
    /// A GUI event. The mouse position is kept in IMGUI screen coordinates and read in the GUI
    /// coordinates of the code that reads it (inside a group, window or GUI.matrix), as in Unity.
    /// </summary>
    public sealed class Event
    {
        private static Event s_Current;

        private EventType m_Type;
        internal Vector2 screenMousePosition;
        internal Vector2 screenDelta;

        public Event()
        {
            m_Type = EventType.Layout;
        }

        public Event(Event other)
        {
            if (other == null)
            {
                throw new ArgumentException("Event to copy from is null.");
            }
            // The copy leaves rawType at its default, MouseDown (0), instead of taking the
            // source's raw type. In Unity, a copied event keeps the raw type of the event it
            // copies.
            m_Type = other.m_Type;
            screenMousePosition = other.screenMousePosition;
            screenDelta = other.screenDelta;
            button = other.button;
            keyCode = other.keyCode;
            character = other.character;
            shift = other.shift;
            control = other.control;
            alt = other.alt;
            command = other.command;
            clickCount = other.clickCount;
        }

        /// <summary>The event being processed; null outside a GUI pass.</summary>
        public static Event current
        {
            get { return s_Current; }
            set { s_Current = value; }
        }

        public EventType type
        {
            get { return m_Type; }
            set { m_Type = value; }
        }

        public EventType rawType { get; private set; }

        public Vector2 mousePosition
        {
            get { return GUIUtility.ScreenToGUIPoint(screenMousePosition); }
            set { screenMousePosition = GUIUtility.GUIToScreenPoint(value); }
        }

        public Vector2 delta
        {
            get { return GUIUtility.ScreenToGUIVector(screenDelta); }
            set { screenDelta = GUIUtility.GUIToScreenPoint(value) - GUIUtility.GUIToScreenPoint(Vector2.zero); }
        }

        public int button { get; set; }

        public KeyCode keyCode { get; set; }

        public char character { get; set; }

        public bool shift { get; set; }

        public bool control { get; set; }

        public bool alt { get; set; }

        public bool command { get; set; }

        public int clickCount { get; set; }

        public bool isKey
        {
            get { return m_Type == EventType.KeyDown || m_Type == EventType.KeyUp; }
        }

        /// <summary>Marks the event used: later controls and OnGUI calls see EventType.Used.</summary>
        public void Use()
        {
            if (m_Type == EventType.Repaint || m_Type == EventType.Layout)
            {
                Debug.LogWarning(string.Format("Event.Use() should not be called for events of type {0}", m_Type));
                return;
            }
            m_Type = EventType.Used;
        }

        internal static Event Create(EventType type, Vector2 screenPoint)
        {
            Event e = new Event
            {
                m_Type = type,
                screenMousePosition = screenPoint,
                shift = Input.ShiftHeld,
                control = Input.ControlHeld,
                alt = Input.AltHeld,
                command = Input.CommandHeld
            };
            e.rawType = type;
            return e;
        }

        public override string ToString()
        {
            // Only Shift is reported as a modifier here, so an event with Control, Alt or Command
            // held prints None. Unity prints the event's full modifier flags.
            return isKey
                ? string.Format("Event:{0}   Character:{1}   Modifiers:{2}   KeyCode:{3}", m_Type, (int)character, shift ? "Shift" : "None", keyCode)
                : string.Format("Event:{0}   Position:{1}", m_Type, screenMousePosition);
        }
    }

    /// <summary>
    /// Not Unity's: one control drawn in the last Repaint, for the host to list and click.
    /// Kind is Button, Label, Box, Toggle, TextField, Slider, Texture or Window; ScreenRect is in
    /// IMGUI screen pixels (y down from the top) after windows, groups and GUI.matrix.
    /// </summary>
    public sealed class GUIControlRecord
    {
        internal GUIControlRecord(string kind, string text, Rect screenRect, bool enabled, int controlId, string controlName, float value)
        {
            Kind = kind;
            Text = text ?? "";
            ScreenRect = screenRect;
            Enabled = enabled;
            ControlId = controlId;
            ControlName = controlName ?? "";
            Value = value;
        }

        public string Kind { get; }

        /// <summary>The text shown: the label, the field's text, the window title, the texture's name.</summary>
        public string Text { get; }

        public Rect ScreenRect { get; }

        /// <summary>GUI.enabled when it was drawn; a disabled control ignores clicks and keys.</summary>
        public bool Enabled { get; }

        public int ControlId { get; }

        /// <summary>The name given with GUI.SetNextControlName, or "".</summary>
        public string ControlName { get; }

        /// <summary>A slider's value, a toggle's 0/1; 0 for the others.</summary>
        public float Value { get; }

        public override string ToString()
        {
            Rect r = ScreenRect;
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "control {0} \"{1}\" {2:0.#},{3:0.#},{4:0.#},{5:0.#}", Kind, Text, r.x, r.y, r.width, r.height);
        }
    }

    public class GUIUtility
    {
        private sealed class ReferenceComparer : IEqualityComparer<object>
        {
            public new bool Equals(object a, object b)
            {
                return ReferenceEquals(a, b);
            }

            public int GetHashCode(object o)
            {
                return RuntimeHelpers.GetHashCode(o);
            }
        }

        private struct StateKey : IEquatable<StateKey>
        {
            internal Type type;
            internal int id;

            public bool Equals(StateKey other)
            {
                return type == other.type && id == other.id;
            }

            public override bool Equals(object obj)
            {
                return obj is StateKey other && Equals(other);
            }

            public override int GetHashCode()
            {
                return type.GetHashCode() * 31 + id;
            }
        }

        private static readonly List<Event> s_Queue = new List<Event>();
        private static readonly Dictionary<object, Dictionary<int, GUILayoutCache>> s_Caches =
            new Dictionary<object, Dictionary<int, GUILayoutCache>>(new ReferenceComparer());
        private static readonly Dictionary<StateKey, object> s_StateObjects = new Dictionary<StateKey, object>();
        private static readonly List<Vector2> s_Offsets = new List<Vector2>();
        private static List<GUIControlRecord> s_Recording;
        private static IReadOnlyList<GUIControlRecord> s_LastControls = new GUIControlRecord[0];
        private static object s_CurrentBehaviour;
        private static int s_IdBase;
        private static int s_IdCounter;

        public static int hotControl { get; set; }

        public static int keyboardControl { get; set; }

        public static int GetControlID(FocusType focus)
        {
            return GetControlID(0, focus);
        }

        /// <summary>
        /// The hint and the focus type are ignored. Ids just count up from the behaviour's base, so
        /// a control gets the same id in each pass only if OnGUI asks for ids in the same order
        /// every pass. Unity also uses the hint to keep ids stable when the sequence of controls
        /// changes.
        /// </summary>
        public static int GetControlID(int hint, FocusType focus)
        {
            int id = s_IdBase + (++s_IdCounter);
            GUI.OnControlID(id);
            return id;
        }

        /// <summary>
        /// The rect is ignored as well. The id comes only from the running counter.
        /// </summary>
        public static int GetControlID(FocusType focus, Rect position)
        {
            return GetControlID(0, focus);
        }

        /// <summary>The state object of this type kept for control id, created on first use.</summary>
        public static object GetStateObject(Type t, int controlID)
        {
            StateKey key = new StateKey { type = t, id = controlID };
            object state;
            if (!s_StateObjects.TryGetValue(key, out state))
            {
                state = Activator.CreateInstance(t);
                s_StateObjects[key] = state;
            }
            return state;
        }

        public static object QueryStateObject(Type t, int controlID)
        {
            object state;
            s_StateObjects.TryGetValue(new StateKey { type = t, id = controlID }, out state);
            return state;
        }

        /// <summary>A GUI point (inside the current groups/windows, before GUI.matrix) in IMGUI screen pixels.</summary>
        public static Vector2 GUIToScreenPoint(Vector2 guiPoint)
        {
            Vector2 offset = CurrentOffset;
            Vector3 p = GUI.matrix.MultiplyPoint3x4(new Vector3(guiPoint.x + offset.x, guiPoint.y + offset.y, 0f));
            return new Vector2(p.x, p.y);
        }

        public static Vector2 ScreenToGUIPoint(Vector2 screenPoint)
        {
            Vector3 p = GUI.matrix.inverse.MultiplyPoint3x4(new Vector3(screenPoint.x, screenPoint.y, 0f));
            Vector2 offset = CurrentOffset;
            return new Vector2(p.x - offset.x, p.y - offset.y);
        }

        public static Rect GUIToScreenRect(Rect guiRect)
        {
            Vector2 a = GUIToScreenPoint(new Vector2(guiRect.xMin, guiRect.yMin));
            Vector2 b = GUIToScreenPoint(new Vector2(guiRect.xMax, guiRect.yMax));
            return new Rect(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Abs(b.x - a.x), Math.Abs(b.y - a.y));
        }

        internal static Vector2 ScreenToGUIVector(Vector2 screenVector)
        {
            Vector3 v = GUI.matrix.inverse.MultiplyVector(new Vector3(screenVector.x, screenVector.y, 0f));
            return new Vector2(v.x, v.y);
        }

        // ---- Host-facing members (not Unity's) ----

        /// <summary>Not Unity's: the controls drawn by the last Repaint, in drawing order.</summary>
        public static IReadOnlyList<GUIControlRecord> LastControls
        {
            get { return s_LastControls; }
        }

        /// <summary>
        /// Not Unity's: a left click (MouseDown then MouseUp) at an IMGUI screen point (y down from
        /// the top, as LastControls' rects) in the next GUI pass. The mouse moves there.
        /// </summary>
        public static void QueueClick(Vector2 screenPoint)
        {
            MoveMouse(screenPoint);
            EnqueueMouseEvent(EventType.MouseDown, 0, screenPoint);
            EnqueueMouseEvent(EventType.MouseUp, 0, screenPoint);
        }

        /// <summary>
        /// Not Unity's: types text in the next GUI pass, one KeyDown event per character (keyCode
        /// None, as Unity's character events; '\b' is Backspace and '\n' Return) for the field with
        /// keyboard focus.
        /// </summary>
        public static void QueueType(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            foreach (char c in text)
            {
                if (c == '\b')
                {
                    EnqueueKeyEvent(EventType.KeyDown, KeyCode.Backspace, '\0');
                }
                else if (c == '\n' || c == '\r')
                {
                    EnqueueKeyEvent(EventType.KeyDown, KeyCode.Return, '\n');
                }
                else
                {
                    EnqueueKeyEvent(EventType.KeyDown, KeyCode.None, c);
                }
            }
        }

        // ---- The frame's GUI pass (called by Engine.Step) ----

        internal static Event EnqueueMouseEvent(EventType type, int button, Vector2 screenPoint)
        {
            Event e = Event.Create(type, screenPoint);
            e.button = button;
            e.clickCount = type == EventType.MouseDown || type == EventType.MouseUp ? 1 : 0;
            s_Queue.Add(e);
            return e;
        }

        internal static Event EnqueueKeyEvent(EventType type, KeyCode key, char character)
        {
            Event e = Event.Create(type, MouseScreenPoint());
            e.keyCode = key;
            e.character = character;
            s_Queue.Add(e);
            return e;
        }

        /// <summary>Input.mousePosition as an IMGUI screen point (y down from the top).</summary>
        internal static Vector2 MouseScreenPoint()
        {
            Vector3 mouse = Input.mousePosition;
            return new Vector2(mouse.x, Screen.height - mouse.y);
        }

        private static void MoveMouse(Vector2 screenPoint)
        {
            Input.SetMousePosition(new Vector2(screenPoint.x, Screen.height - screenPoint.y));
        }

        /// <summary>
        /// One frame of IMGUI: for each queued input event a Layout event then the event itself,
        /// then Layout and Repaint; each goes to every behaviour's OnGUI in order. An input event
        /// used by one OnGUI reaches the next ones as Used. The Repaint's controls become LastControls.
        /// </summary>
        internal static void RunFrame(List<MonoBehaviour> withOnGUI)
        {
            List<Event> pending = new List<Event>(s_Queue);
            s_Queue.Clear();
            ForgetGoneBehaviours(withOnGUI);
            foreach (Event input in pending)
            {
                RunEvent(withOnGUI, EventType.Layout, null);
                RunEvent(withOnGUI, input.type, input);
            }
            RunEvent(withOnGUI, EventType.Layout, null);
            s_Recording = new List<GUIControlRecord>();
            try
            {
                RunEvent(withOnGUI, EventType.Repaint, null);
                s_LastControls = s_Recording;
            }
            finally
            {
                s_Recording = null;
                GUI.ForgetPendingFocus();
            }
        }

        private static void RunEvent(List<MonoBehaviour> withOnGUI, EventType type, Event input)
        {
            foreach (MonoBehaviour behaviour in withOnGUI)
            {
                if (behaviour == null)
                {
                    continue;
                }
                Event e = input ?? Event.Create(type, MouseScreenPoint());
                BeginOnGUI(behaviour, e);
                try
                {
                    Engine.InvokeOnGUI(behaviour);
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                }
                finally
                {
                    EndOnGUI(type);
                }
            }
        }

        private static void BeginOnGUI(MonoBehaviour behaviour, Event e)
        {
            Event.current = e;
            GUI.ResetState();
            s_Offsets.Clear();
            s_CurrentBehaviour = behaviour;
            s_IdBase = ((RuntimeHelpers.GetHashCode(behaviour) & 0x3FFF) + 1) << 16;
            s_IdCounter = 0;
            GUILayoutUtility.current = CacheFor(behaviour, -1);
            GUILayoutUtility.current.Begin(e.type, new Rect(0f, 0f, Screen.width, Screen.height), null);
        }

        private static void EndOnGUI(EventType passType)
        {
            if (GUILayoutUtility.current != null)
            {
                GUILayoutUtility.current.End(passType);
            }
            GUILayoutUtility.current = null;
            s_Offsets.Clear();
            s_CurrentBehaviour = null;
            GUI.ResetState();
            Event.current = null;
        }

        internal static GUILayoutCache CacheFor(object behaviour, int windowId)
        {
            Dictionary<int, GUILayoutCache> caches;
            if (!s_Caches.TryGetValue(behaviour, out caches))
            {
                caches = new Dictionary<int, GUILayoutCache>();
                s_Caches[behaviour] = caches;
            }
            GUILayoutCache cache;
            if (!caches.TryGetValue(windowId, out cache))
            {
                cache = new GUILayoutCache();
                caches[windowId] = cache;
            }
            return cache;
        }

        internal static object CurrentBehaviour
        {
            get { return s_CurrentBehaviour; }
        }

        private static void ForgetGoneBehaviours(List<MonoBehaviour> withOnGUI)
        {
            HashSet<object> live = new HashSet<object>(new ReferenceComparer());
            foreach (MonoBehaviour behaviour in withOnGUI)
            {
                live.Add(behaviour);
            }
            List<object> gone = new List<object>();
            foreach (object key in s_Caches.Keys)
            {
                if (!live.Contains(key))
                {
                    gone.Add(key);
                }
            }
            foreach (object key in gone)
            {
                s_Caches.Remove(key);
            }
        }

        // ---- Groups (GUI.BeginGroup, GUILayout areas, windows) ----

        internal static int OffsetDepth
        {
            get { return s_Offsets.Count; }
        }

        internal static Vector2 CurrentOffset
        {
            get { return s_Offsets.Count == 0 ? Vector2.zero : s_Offsets[s_Offsets.Count - 1]; }
        }

        internal static void PushOffset(Vector2 topLeft)
        {
            Vector2 offset = CurrentOffset;
            s_Offsets.Add(new Vector2(offset.x + topLeft.x, offset.y + topLeft.y));
        }

        internal static void PopOffset()
        {
            if (s_Offsets.Count == 0)
            {
                Debug.LogError("GUI Error: You are pushing more GUIClips than you are popping. Make sure they are balanced.");
                return;
            }
            s_Offsets.RemoveAt(s_Offsets.Count - 1);
        }

        /// <summary>Records a control drawn in the Repaint pass (nothing in other passes).</summary>
        internal static void Record(string kind, string text, Rect guiRect, int id, string name, float value)
        {
            if (s_Recording == null || Event.current == null || Event.current.type != EventType.Repaint)
            {
                return;
            }
            s_Recording.Add(new GUIControlRecord(kind, text, GUIToScreenRect(guiRect), GUI.enabled, id, name, value));
        }
    }

    public class GUI
    {
        public delegate void WindowFunction(int id);

        private sealed class WindowState
        {
            internal Rect rect;
        }

        private static readonly Dictionary<int, string> s_ControlNames = new Dictionary<int, string>();
        private static readonly List<WindowState> s_Windows = new List<WindowState>();
        private static GUISkin s_Skin;
        private static GUISkin s_DefaultSkin;
        private static string s_NextControlName;
        private static string s_PendingFocusName;
        private static Matrix4x4 s_Matrix = Matrix4x4.identity;
        private static float s_SliderGrabOffset;

        public static Color color { get; set; } = Color.white;

        public static Color contentColor { get; set; } = Color.white;

        public static Color backgroundColor { get; set; } = Color.white;

        public static bool enabled { get; set; } = true;

        public static bool changed { get; set; }

        public static int depth { get; set; }

        /// <summary>GUI space to screen: points inside groups go through this matrix to the screen.</summary>
        public static Matrix4x4 matrix
        {
            get { return s_Matrix; }
            set { s_Matrix = value; }
        }

        public static GUISkin skin
        {
            get
            {
                if (s_Skin != null)
                {
                    return s_Skin;
                }
                if (s_DefaultSkin == null)
                {
                    s_DefaultSkin = new GUISkin();
                    s_DefaultSkin.name = "GameSkin";
                }
                return s_DefaultSkin;
            }
            set { s_Skin = value; }
        }

        /// <summary>Unity resets these at the start of each OnGUI call.</summary>
        internal static void ResetState()
        {
            color = Color.white;
            contentColor = Color.white;
            backgroundColor = Color.white;
            enabled = true;
            changed = false;
            s_Matrix = Matrix4x4.identity;
            s_Skin = null;
            s_NextControlName = null;
            s_Windows.Clear();
        }

        // ---- Control names and keyboard focus ----

        public static void SetNextControlName(string name)
        {
            s_NextControlName = name;
        }

        public static string GetNameOfFocusedControl()
        {
            string name;
            return GUIUtility.keyboardControl != 0 && s_ControlNames.TryGetValue(GUIUtility.keyboardControl, out name) ? name : "";
        }

        /// <summary>Gives keyboard focus to the control with this name (null or "" clears the focus).</summary>
        public static void FocusControl(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                GUIUtility.keyboardControl = 0;
                s_PendingFocusName = null;
                return;
            }
            foreach (KeyValuePair<int, string> pair in s_ControlNames)
            {
                if (pair.Value == name)
                {
                    FocusById(pair.Key);
                    return;
                }
            }
            s_PendingFocusName = name;
        }

        /// <summary>A FocusControl name that no control had by the end of the frame is dropped.</summary>
        internal static void ForgetPendingFocus()
        {
            s_PendingFocusName = null;
        }

        /// <summary>Each new control id takes the name set just before it.</summary>
        internal static void OnControlID(int id)
        {
            if (s_NextControlName != null)
            {
                s_ControlNames[id] = s_NextControlName;
                if (s_PendingFocusName == s_NextControlName)
                {
                    s_PendingFocusName = null;
                    FocusById(id);
                }
                s_NextControlName = null;
            }
            else
            {
                s_ControlNames.Remove(id);
            }
        }

        private static void FocusById(int id)
        {
            if (GUIUtility.keyboardControl == id)
            {
                return;
            }
            GUIUtility.keyboardControl = id;
            // A text field focused from code selects all its text, as in Unity.
            TextEditor editor = GUIUtility.QueryStateObject(typeof(TextEditor), id) as TextEditor;
            if (editor != null)
            {
                editor.SelectAll();
            }
        }

        private static string NameOf(int id)
        {
            string name;
            return s_ControlNames.TryGetValue(id, out name) ? name : "";
        }

        // ---- Groups and windows ----

        public static void BeginGroup(Rect position)
        {
            GUIUtility.PushOffset(new Vector2(position.x, position.y));
        }

        public static void EndGroup()
        {
            GUIUtility.PopOffset();
        }

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            return DoWindow(id, clientRect, func, new GUIContent(text), skin.window);
        }

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            return DoWindow(id, clientRect, func, new GUIContent(text), style);
        }

        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content)
        {
            return DoWindow(id, clientRect, func, content, skin.window);
        }

        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content, GUIStyle style)
        {
            return DoWindow(id, clientRect, func, content, style);
        }

        /// <summary>
        /// Runs the window function with GUI coordinates starting at the window's top left; its
        /// GUILayout controls are laid out inside the style's padding (the title bar is the top
        /// padding). Returns the rect moved by DragWindow.
        /// </summary>
        private static Rect DoWindow(int id, Rect clientRect, WindowFunction func, GUIContent content, GUIStyle style)
        {
            if (style == null)
            {
                style = GUIStyle.none;
            }
            GUIUtility.GetControlID(FocusType.Passive);
            GUIUtility.Record("Window", content != null ? content.text : "", clientRect, id, "", 0f);
            WindowState window = new WindowState { rect = clientRect };
            s_Windows.Add(window);
            GUILayoutCache outerCache = GUILayoutUtility.current;
            GUILayoutCache cache = GUIUtility.CacheFor(GUIUtility.CurrentBehaviour ?? typeof(GUI), id);
            EventType passType = Event.current.type;
            cache.Begin(passType, new Rect(0f, 0f, clientRect.width, clientRect.height), style.padding);
            GUILayoutUtility.current = cache;
            Matrix4x4 matrixBefore = s_Matrix;
            BeginGroup(clientRect);
            int offsetDepth = CurrentOffsetDepth();
            try
            {
                if (func != null)
                {
                    // The window function runs at once, inside the GUI.Window call and within its
                    // caller's pass. Unity instead runs window functions after the OnGUI calls, so
                    // that windows sit above the other controls.
                    func(id);
                }
            }
            finally
            {
                while (CurrentOffsetDepth() > offsetDepth)
                {
                    EndGroup();
                }
                EndGroup();
                s_Matrix = matrixBefore;
                cache.End(passType);
                GUILayoutUtility.current = outerCache;
                s_Windows.Remove(window);
            }
            return window.rect;
        }

        private static int CurrentOffsetDepth()
        {
            return GUIUtility.OffsetDepth;
        }

        /// <summary>Dragging inside position (window coordinates) moves the window being drawn.</summary>
        public static void DragWindow(Rect position)
        {
            if (s_Windows.Count == 0)
            {
                Debug.LogError("Dragable window functions can only be used inside a window function.");
                return;
            }
            WindowState window = s_Windows[s_Windows.Count - 1];
            int id = GUIUtility.GetControlID(FocusType.Passive);
            Event e = Event.current;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (position.Contains(e.mousePosition))
                    {
                        GUIUtility.hotControl = id;
                        e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id)
                    {
                        Vector2 d = e.delta;
                        window.rect = new Rect(window.rect.x + d.x, window.rect.y + d.y, window.rect.width, window.rect.height);
                        e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        e.Use();
                    }
                    break;
            }
        }

        public static void DragWindow()
        {
            DragWindow(new Rect(0f, 0f, 10000f, 10000f));
        }

        // ---- Controls ----

        public static void Label(Rect position, string text)
        {
            Label(position, new GUIContent(text), skin.label);
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            Label(position, new GUIContent(text), style);
        }

        public static void Label(Rect position, GUIContent content)
        {
            Label(position, content, skin.label);
        }

        public static void Label(Rect position, GUIContent content, GUIStyle style)
        {
            GUIUtility.Record("Label", content != null ? content.text : "", position, 0, "", 0f);
        }

        public static void Box(Rect position, string text)
        {
            Box(position, new GUIContent(text), skin.box);
        }

        public static void Box(Rect position, string text, GUIStyle style)
        {
            Box(position, new GUIContent(text), style);
        }

        public static void Box(Rect position, GUIContent content, GUIStyle style)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive);
            GUIUtility.Record("Box", content != null ? content.text : "", position, id, NameOf(id), 0f);
        }

        public static void DrawTexture(Rect position, Texture image)
        {
            DrawTexture(position, image, ScaleMode.StretchToFill, true);
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode)
        {
            DrawTexture(position, image, scaleMode, true);
        }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
            if (image == null)
            {
                Debug.LogWarning("null texture passed to GUI.DrawTexture");
                return;
            }
            GUIUtility.Record("Texture", image.name, position, 0, "", 0f);
        }

        public static bool Button(Rect position, string text)
        {
            return Button(position, new GUIContent(text), skin.button);
        }

        public static bool Button(Rect position, GUIContent content)
        {
            return Button(position, content, skin.button);
        }

        public static bool Button(Rect position, string text, GUIStyle style)
        {
            return Button(position, new GUIContent(text), style);
        }

        /// <summary>True on the MouseUp over the button that follows a MouseDown on it.</summary>
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive);
            bool clicked = DoClickControl(id, position);
            GUIUtility.Record("Button", content != null ? content.text : "", position, id, NameOf(id), 0f);
            return clicked;
        }

        public static bool Toggle(Rect position, bool value, string text)
        {
            return Toggle(position, value, new GUIContent(text), skin.toggle);
        }

        public static bool Toggle(Rect position, bool value, string text, GUIStyle style)
        {
            return Toggle(position, value, new GUIContent(text), style);
        }

        public static bool Toggle(Rect position, bool value, GUIContent content, GUIStyle style)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive);
            if (DoClickControl(id, position))
            {
                value = !value;
            }
            GUIUtility.Record("Toggle", content != null ? content.text : "", position, id, NameOf(id), value ? 1f : 0f);
            return value;
        }

        private static bool DoClickControl(int id, Rect position)
        {
            Event e = Event.current;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (enabled && position.Contains(e.mousePosition))
                    {
                        GUIUtility.hotControl = id;
                        e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id)
                    {
                        e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        e.Use();
                        if (position.Contains(e.mousePosition))
                        {
                            changed = true;
                            return true;
                        }
                    }
                    break;
            }
            return false;
        }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            return HorizontalSlider(position, value, leftValue, rightValue, skin.horizontalSlider, skin.horizontalSliderThumb);
        }

        /// <summary>
        /// A click on the track jumps the thumb's centre there; a click on the thumb grabs it; dragging
        /// moves it. The value runs from leftValue at the left end to rightValue at the right end.
        /// </summary>
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive);
            float thumbWidth = thumb != null && thumb.fixedWidth > 0f ? thumb.fixedWidth : 12f;
            float travel = Math.Max(0f, position.width - thumbWidth);
            float range = rightValue - leftValue;
            float fraction = range != 0f ? Math.Max(0f, Math.Min(1f, (value - leftValue) / range)) : 0f;
            float thumbX = position.x + fraction * travel;
            Event e = Event.current;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (enabled && position.Contains(e.mousePosition))
                    {
                        GUIUtility.hotControl = id;
                        float x = e.mousePosition.x;
                        if (x >= thumbX && x <= thumbX + thumbWidth)
                        {
                            s_SliderGrabOffset = x - thumbX;
                        }
                        else
                        {
                            s_SliderGrabOffset = thumbWidth * 0.5f;
                            value = SliderValueAt(x - s_SliderGrabOffset, position.x, travel, leftValue, rightValue);
                            changed = true;
                        }
                        e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id)
                    {
                        value = SliderValueAt(e.mousePosition.x - s_SliderGrabOffset, position.x, travel, leftValue, rightValue);
                        changed = true;
                        e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        e.Use();
                    }
                    break;
            }
            GUIUtility.Record("Slider", "", position, id, NameOf(id), value);
            return value;
        }

        /// <summary>The value for the thumb's left edge at thumbLeft.</summary>
        private static float SliderValueAt(float thumbLeft, float left, float travel, float leftValue, float rightValue)
        {
            float t = travel > 0f ? (thumbLeft - left) / travel : 0f;
            return leftValue + Math.Max(0f, Math.Min(1f, t)) * (rightValue - leftValue);
        }

        public static string TextField(Rect position, string text)
        {
            return DoTextField(position, text, -1, skin.textField);
        }

        public static string TextField(Rect position, string text, int maxLength)
        {
            return DoTextField(position, text, maxLength, skin.textField);
        }

        public static string TextField(Rect position, string text, GUIStyle style)
        {
            return DoTextField(position, text, -1, style);
        }

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            return DoTextField(position, text, maxLength, style);
        }

        /// <summary>
        /// A click gives the field keyboard focus (caret at the end); while focused, KeyDown events
        /// edit its text (characters insert, Backspace/Delete erase, arrows/Home/End move the caret).
        /// </summary>
        private static string DoTextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            int id = GUIUtility.GetControlID(FocusType.Keyboard);
            if (text == null)
            {
                text = "";
            }
            TextEditor editor = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), id);
            editor.text = text;
            Event e = Event.current;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (enabled && position.Contains(e.mousePosition))
                    {
                        GUIUtility.keyboardControl = id;
                        GUIUtility.hotControl = id;
                        editor.MoveTextEnd();
                        e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id)
                    {
                        e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0;
                        e.Use();
                    }
                    break;
                case EventType.KeyDown:
                    if (enabled && GUIUtility.keyboardControl == id && editor.HandleKeyEvent(e))
                    {
                        string edited = editor.text;
                        if (maxLength >= 0 && edited.Length > maxLength)
                        {
                            edited = edited.Substring(0, maxLength);
                            editor.text = edited;
                        }
                        if (edited != text)
                        {
                            changed = true;
                        }
                        text = edited;
                        e.Use();
                    }
                    break;
            }
            GUIUtility.Record("TextField", text, position, id, NameOf(id), 0f);
            return text;
        }
    }
}
