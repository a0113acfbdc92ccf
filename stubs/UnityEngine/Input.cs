// Stand-in of Unity's input devices (Input, KeyCode, Cursor, Screen) for running the plug-in here:
// a keyboard and mouse that the host presses and releases. GetKeyDown/GetKeyUp and
// GetMouseButtonDown/Up are true for the one frame in which the change happened, as in Unity;
// Engine.Step ends the frame through Input.EndFrame. Every press also reaches IMGUI as an event
// (KeyDown/KeyUp with keyCode and character, MouseDown/MouseUp for Mouse0-6) in the next GUI pass.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Unity's key codes with Unity's numeric values.</summary>
    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Clear = 12,
        Return = 13,
        Pause = 19,
        Escape = 27,
        Space = 32,
        Exclaim = 33,
        DoubleQuote = 34,
        Hash = 35,
        Dollar = 36,
        Percent = 37,
        Ampersand = 38,
        Quote = 39,
        LeftParen = 40,
        RightParen = 41,
        Asterisk = 42,
        Plus = 43,
        Comma = 44,
        Minus = 45,
        Period = 46,
        Slash = 47,
        Alpha0 = 48,
        Alpha1 = 49,
        Alpha2 = 50,
        Alpha3 = 51,
        Alpha4 = 52,
        Alpha5 = 53,
        Alpha6 = 54,
        Alpha7 = 55,
        Alpha8 = 56,
        Alpha9 = 57,
        Colon = 58,
        Semicolon = 59,
        Less = 60,
        Equals = 61,
        Greater = 62,
        Question = 63,
        At = 64,
        LeftBracket = 91,
        Backslash = 92,
        RightBracket = 93,
        Caret = 94,
        Underscore = 95,
        BackQuote = 96,
        A = 97,
        B = 98,
        C = 99,
        D = 100,
        E = 101,
        F = 102,
        G = 103,
        H = 104,
        I = 105,
        J = 106,
        K = 107,
        L = 108,
        M = 109,
        N = 110,
        O = 111,
        P = 112,
        Q = 113,
        R = 114,
        S = 115,
        T = 116,
        U = 117,
        V = 118,
        W = 119,
        X = 120,
        Y = 121,
        Z = 122,
        LeftCurlyBracket = 123,
        Pipe = 124,
        RightCurlyBracket = 125,
        Tilde = 126,
        Delete = 127,
        Keypad0 = 256,
        Keypad1 = 257,
        Keypad2 = 258,
        Keypad3 = 259,
        Keypad4 = 260,
        Keypad5 = 261,
        Keypad6 = 262,
        Keypad7 = 263,
        Keypad8 = 264,
        Keypad9 = 265,
        KeypadPeriod = 266,
        KeypadDivide = 267,
        KeypadMultiply = 268,
        KeypadMinus = 269,
        KeypadPlus = 270,
        KeypadEnter = 271,
        KeypadEquals = 272,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        Insert = 277,
        Home = 278,
        End = 279,
        PageUp = 280,
        PageDown = 281,
        F1 = 282,
        F2 = 283,
        F3 = 284,
        F4 = 285,
        F5 = 286,
        F6 = 287,
        F7 = 288,
        F8 = 289,
        F9 = 290,
        F10 = 291,
        F11 = 292,
        F12 = 293,
        F13 = 294,
        F14 = 295,
        F15 = 296,
        Numlock = 300,
        CapsLock = 301,
        ScrollLock = 302,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        RightCommand = 309,
        RightApple = 309,
        LeftCommand = 310,
        LeftApple = 310,
        LeftWindows = 311,
        RightWindows = 312,
        AltGr = 313,
        Help = 315,
        Print = 316,
        SysReq = 317,
        Break = 318,
        Menu = 319,
        Mouse0 = 323,
        Mouse1 = 324,
        Mouse2 = 325,
        Mouse3 = 326,
        Mouse4 = 327,
        Mouse5 = 328,
        Mouse6 = 329
    }

    /// <summary>
    /// Keyboard and mouse state. The Unity members read it; the host-facing members (Press, Release,
    /// Scroll, SetMousePosition) are not Unity's and change it.
    /// </summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_Down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_Up = new HashSet<KeyCode>();
        private static float s_ScrollY;
        private static Vector2 s_MousePosition;

        public static bool GetKey(KeyCode key)
        {
            return s_Held.Contains(key);
        }

        public static bool GetKeyDown(KeyCode key)
        {
            return s_Down.Contains(key);
        }

        public static bool GetKeyUp(KeyCode key)
        {
            return s_Up.Contains(key);
        }

        public static bool GetMouseButtonDown(int button)
        {
            return GetKeyDown(MouseKey(button));
        }

        /// <summary>Wheel movement this frame; y is positive when scrolled up (away from the user).</summary>
        public static Vector2 mouseScrollDelta
        {
            get { return new Vector2(0f, s_ScrollY); }
        }

        /// <summary>Mouse position in screen pixels, origin at the bottom left, as in Unity.</summary>
        public static Vector3 mousePosition
        {
            get { return new Vector3(s_MousePosition.x, s_MousePosition.y, 0f); }
        }

        // ---- Host-facing members (not Unity's) ----

        /// <summary>
        /// Not Unity's: the host presses a key or mouse button (Mouse0-Mouse6). A key that is not
        /// already held becomes held and GetKeyDown is true until the frame ends. The press also
        /// reaches IMGUI in the next GUI pass: a KeyDown event with the key code and the character
        /// it types (shift gives capitals), or a MouseDown event at the mouse position.
        /// </summary>
        public static void Press(KeyCode key)
        {
            if (key == KeyCode.None)
            {
                return;
            }
            if (s_Held.Add(key))
            {
                s_Down.Add(key);
            }
            int button = MouseButtonOf(key);
            if (button >= 0)
            {
                GUIUtility.EnqueueMouseEvent(EventType.MouseDown, button, GUIUtility.MouseScreenPoint());
            }
            else
            {
                GUIUtility.EnqueueKeyEvent(EventType.KeyDown, key, CharacterOf(key));
            }
        }

        /// <summary>
        /// Not Unity's: the host releases a held key or mouse button. GetKeyUp is true until the
        /// frame ends; IMGUI gets a KeyUp or MouseUp event in the next GUI pass.
        /// </summary>
        public static void Release(KeyCode key)
        {
            if (!s_Held.Remove(key))
            {
                return;
            }
            s_Up.Add(key);
            int button = MouseButtonOf(key);
            if (button >= 0)
            {
                GUIUtility.EnqueueMouseEvent(EventType.MouseUp, button, GUIUtility.MouseScreenPoint());
            }
            else
            {
                GUIUtility.EnqueueKeyEvent(EventType.KeyUp, key, '\0');
            }
        }

        /// <summary>
        /// Not Unity's: the host turns the mouse wheel; mouseScrollDelta.y adds delta until the
        /// frame ends (positive is up).
        /// </summary>
        public static void Scroll(float delta)
        {
            s_ScrollY += delta;
        }

        /// <summary>
        /// Not Unity's: the host moves the mouse. The position is in Input.mousePosition's
        /// coordinates: screen pixels with the origin at the bottom left (IMGUI's y is Screen.height - y).
        /// </summary>
        public static void SetMousePosition(Vector2 position)
        {
            s_MousePosition = position;
        }

        /// <summary>Not Unity's: Engine.Step ends the frame; one-frame edges and the scroll are cleared.</summary>
        internal static void EndFrame()
        {
            s_Down.Clear();
            s_Up.Clear();
            s_ScrollY = 0f;
        }

        internal static bool ShiftHeld
        {
            get { return GetKey(KeyCode.LeftShift) || GetKey(KeyCode.RightShift); }
        }

        internal static bool ControlHeld
        {
            get { return GetKey(KeyCode.LeftControl) || GetKey(KeyCode.RightControl); }
        }

        internal static bool AltHeld
        {
            get { return GetKey(KeyCode.LeftAlt) || GetKey(KeyCode.RightAlt) || GetKey(KeyCode.AltGr); }
        }

        internal static bool CommandHeld
        {
            get
            {
                return GetKey(KeyCode.LeftCommand) || GetKey(KeyCode.RightCommand)
                    || GetKey(KeyCode.LeftWindows) || GetKey(KeyCode.RightWindows);
            }
        }

        private static KeyCode MouseKey(int button)
        {
            return button >= 0 && button <= 6 ? KeyCode.Mouse0 + button : KeyCode.None;
        }

        private static int MouseButtonOf(KeyCode key)
        {
            return key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6 ? key - KeyCode.Mouse0 : -1;
        }

        private const string ShiftedDigits = ")!@#$%^&*(";

        /// <summary>The character a key types on a US keyboard with the current shift state, or '\0'.</summary>
        private static char CharacterOf(KeyCode key)
        {
            bool shift = ShiftHeld;
            if (key >= KeyCode.A && key <= KeyCode.Z)
            {
                char c = (char)('a' + (key - KeyCode.A));
                return shift ? char.ToUpperInvariant(c) : c;
            }
            if (key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9)
            {
                int digit = key - KeyCode.Alpha0;
                return shift ? ShiftedDigits[digit] : (char)('0' + digit);
            }
            if (key >= KeyCode.Keypad0 && key <= KeyCode.Keypad9)
            {
                return (char)('0' + (key - KeyCode.Keypad0));
            }
            switch (key)
            {
                case KeyCode.Return:
                case KeyCode.KeypadEnter:
                    return '\n';
                case KeyCode.Tab:
                    return '\t';
                case KeyCode.KeypadPeriod:
                    return '.';
                case KeyCode.KeypadDivide:
                    return '/';
                case KeyCode.KeypadMultiply:
                    return '*';
                case KeyCode.KeypadMinus:
                    return '-';
                case KeyCode.KeypadPlus:
                    return '+';
                case KeyCode.KeypadEquals:
                    return '=';
            }
            if (key >= KeyCode.Space && key <= KeyCode.Tilde)
            {
                return (char)(int)key;
            }
            return '\0';
        }
    }

    public enum CursorLockMode
    {
        None,
        Locked,
        Confined
    }

    /// <summary>The cursor's lock state and visibility; plain state that the game and the plug-in set.</summary>
    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;

        public static bool visible { get; set; } = true;
    }

    /// <summary>The screen size in pixels (1920 x 1080 unless SetResolution changes it).</summary>
    public static class Screen
    {
        private static int s_Width = 1920;
        private static int s_Height = 1080;

        public static int width
        {
            get { return s_Width; }
        }

        public static int height
        {
            get { return s_Height; }
        }

        public static void SetResolution(int width, int height, bool fullscreen)
        {
            s_Width = width;
            s_Height = height;
        }
    }
}
