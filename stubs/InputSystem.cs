// Stand-in for Unity's Input System (no keyboard device here): the host presses keys with
// Keyboard.current.Press, and they read as pressed during the next frame.
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash,
        LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta,
        ContextMenu, Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp,
        Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class KeyControl
    {
        private readonly KeyControl[] _any;
        internal int pressedFrame = -1;
        internal KeyControl(params KeyControl[] any) { _any = any; }
        public bool wasPressedThisFrame => pressedFrame == Time.frameCount || System.Array.Exists(_any, k => k.wasPressedThisFrame);
        /// <summary>
        /// isPressed is true only during the frame after Press, the same as wasPressedThisFrame; in
        /// the Input System it stays true for as long as the key is held.
        /// </summary>
        public bool isPressed => wasPressedThisFrame;
    }

    public class Keyboard
    {
        private readonly Dictionary<Key, KeyControl> _keys = new Dictionary<Key, KeyControl>();
        public static Keyboard current { get; set; } = new Keyboard();

        public KeyControl this[Key key] { get { if (!_keys.TryGetValue(key, out KeyControl k)) _keys[key] = k = new KeyControl(); return k; } }
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl rightShiftKey => this[Key.RightShift];
        public KeyControl shiftKey => new KeyControl(leftShiftKey, rightShiftKey);
        public KeyControl ctrlKey => new KeyControl(this[Key.LeftCtrl], this[Key.RightCtrl]);
        public KeyControl altKey => new KeyControl(this[Key.LeftAlt], this[Key.RightAlt]);

        /// <summary>Holds the keys down together during the next frame.</summary>
        public void Press(params Key[] keys) { foreach (Key k in keys) this[k].pressedFrame = Time.frameCount + 1; }
    }
}
