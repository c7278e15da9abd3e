/*
 * Stand-in for Unity's Input System: the Key enum, a Keyboard whose keys a test or the loader
 * presses and releases (Keyboard.Press), button InputActions bound to "<Keyboard>/name" paths that
 * fire performed on a press, the player's InputActionAsset, and the UI input module.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash,
        LeftBracket, RightBracket, Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S,
        T, U, V, W, X, Y, Z, Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert,
        Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause, NumpadEnter, NumpadDivide,
        NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals, Numpad0, Numpad1, Numpad2,
        Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9, F1, F2, F3, F4, F5, F6, F7, F8,
        F9, F10, F11, F12
    }

    public enum InputActionType { Value, Button, PassThrough }

    public class InputControl
    {
        public string name { get; internal set; }
        public string displayName { get; internal set; }
        public string path => "/Keyboard/" + name;
    }

    public class InputDevice : InputControl
    {
    }

    public sealed class Keyboard : InputDevice
    {
        public static Keyboard current { get; set; } = new Keyboard();
        private readonly KeyControl[] _keys;

        public Keyboard()
        {
            name = "Keyboard";
            Key[] all = (Key[])Enum.GetValues(typeof(Key));
            _keys = new KeyControl[all.Length - 1];
            for (int i = 1; i < all.Length; i++)
            {
                string text = all[i].ToString();
                // Names come straight from the enum, so Digit1 is found as "digit1", whereas Unity
                // names the digit keys "1" to "0"; other display names here are enum names, not
                // Unity's layout-based labels.
                _keys[i - 1] = new KeyControl(all[i], char.ToLowerInvariant(text[0]) + text.Substring(1),
                    text.StartsWith("Digit") ? text.Substring(5) : text);
            }
        }

        public KeyControl this[Key key] => key == Key.None ? null : _keys[(int)key - 1];
        public ReadOnlyArray<KeyControl> allKeys => new ReadOnlyArray<KeyControl>(_keys);

        /// <summary>Presses a key for this frame: actions bound to it fire at once.</summary>
        public void Press(Key key)
        {
            KeyControl control = this[key];
            control.isPressed = true;
            control.wasPressedThisFrame = true;
            foreach (InputAction action in InputAction.Enabled.ToArray())
                if (action.Matches(control)) action.Perform();
        }

        public void Release(Key key) => this[key].isPressed = false;

        internal void EndFrame()
        {
            foreach (KeyControl key in _keys) key.wasPressedThisFrame = false;
        }
    }

    public struct InputBinding
    {
        public string path;
        public string overridePath;
        public bool isComposite;
        public string effectivePath => string.IsNullOrEmpty(overridePath) ? path : overridePath;
    }

    public sealed class InputAction : IDisposable
    {
        internal static readonly List<InputAction> Enabled = new List<InputAction>();
        private readonly InputBinding[] _bindings;

        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null)
        {
            this.name = name;
            _bindings = binding == null ? new InputBinding[0] : new[] { new InputBinding { path = binding } };
        }

        public string name { get; }
        public event Action<CallbackContext> performed;
        public ReadOnlyArray<InputBinding> bindings => new ReadOnlyArray<InputBinding>(_bindings);
        public void Enable() { if (!Enabled.Contains(this)) Enabled.Add(this); }
        public void Disable() => Enabled.Remove(this);
        public void Dispose() => Disable();

        internal bool Matches(KeyControl control)
        {
            foreach (InputBinding binding in _bindings)
                if (InputControlPath.TryFindControl(Keyboard.current, binding.effectivePath) == control) return true;
            return false;
        }

        internal void Perform() => performed?.Invoke(new CallbackContext { action = this });

        public struct CallbackContext
        {
            public InputAction action;
        }
    }

    public sealed class InputActionAsset : IEnumerable<InputAction>
    {
        public readonly List<InputAction> Actions = new List<InputAction>();
        public IEnumerator<InputAction> GetEnumerator() => Actions.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class PlayerInput : MonoBehaviour
    {
        public InputActionAsset actions { get; set; } = new InputActionAsset();
    }

    public static class InputControlPath
    {
        // Reads "<Keyboard>/name" paths against the given keyboard, ignoring case.
        public static InputControl TryFindControl(InputControl control, string path, int indexInPath = 0)
        {
            const string device = "<Keyboard>/";
            if (!(control is Keyboard keyboard) || path == null
                || !path.StartsWith(device, StringComparison.OrdinalIgnoreCase)) return null;
            string wanted = path.Substring(device.Length);
            foreach (KeyControl key in keyboard.allKeys)
                if (string.Equals(key.name, wanted, StringComparison.OrdinalIgnoreCase)) return key;
            return null;
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public sealed class KeyControl : InputControl
    {
        internal KeyControl(Key key, string name, string display)
        {
            keyCode = key;
            this.name = name;
            displayName = display;
        }

        public Key keyCode { get; }
        public bool isPressed { get; internal set; }
        public bool wasPressedThisFrame { get; internal set; }
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<T> : IEnumerable<T>
    {
        private readonly T[] _items;
        public ReadOnlyArray(T[] items) { _items = items; }
        public int Count => _items?.Length ?? 0;
        public T this[int index] => _items[index];
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(_items ?? new T[0])).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace UnityEngine.InputSystem.UI
{
    public sealed class InputSystemUIInputModule : EventSystems.BaseInputModule
    {
        /// <summary>
        /// The body is empty: Unity's method builds and assigns the default UI actions, so here the
        /// module gets none.
        /// </summary>
        public void AssignDefaultActions() { }
    }
}
