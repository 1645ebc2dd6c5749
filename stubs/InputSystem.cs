// Stand-in for Unity's Input System (UnityEngine.InputSystem): a keyboard and a mouse wheel
// whose state the host program sets; a key pressed between frames counts as pressed in the next one.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket,
        Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, Escape, LeftArrow, RightArrow, UpArrow, DownArrow,
        Backspace, PageDown, PageUp, Home, End, Insert, Delete,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public class Keyboard
    {
        private readonly Dictionary<Key, KeyControl> _keys = new();
        public static Keyboard current { get; set; } = new();

        public KeyControl this[Key key]
        {
            get
            {
                if (key == Key.None || !Enum.IsDefined(key)) throw new ArgumentException($"{key} is not a key of this keyboard");
                if (!_keys.TryGetValue(key, out KeyControl c)) _keys[key] = c = new KeyControl();
                return c;
            }
        }
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl escapeKey => this[Key.Escape];
    }

    public class Mouse
    {
        public static Mouse current { get; set; } = new();
        /// <summary>The wheel movement of this frame; the host sets it and clears it after the frame.</summary>
        public Vector2Control scroll { get; } = new();
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class KeyControl
    {
        private int _pressedFrame = -1;
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame => isPressed && _pressedFrame == Time.frameCount;

        public void Press() { isPressed = true; _pressedFrame = Time.frameCount; }
        public void Release() => isPressed = false;
    }

    public class Vector2Control
    {
        public Vector2 Value;
        public Vector2 ReadValue() => Value;
    }
}
