/*
 * Binds two hotkeys, one for the viewer panel and one for the boat panel, each as its own Input
 * System button action that raises an event when performed. Start reads both keys from the config
 * and uses a default for any name that is unparsable, None, Escape, used by the game or on the
 * skipped list. If both keys come out the same, both are reset. Each bind disposes that slot's old
 * action first and writes the key name back to the config. IsGameKey checks a fixed list first and
 * then the game's live keyboard bindings.
 */
using System;
using BepInEx.Configuration;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using KingFishersIslandTools.Core;

namespace KingFishersIslandTools.Features
{
    // Each panel is opened from its own input action, bound to a key the world does not use.
    internal static class Keys
    {
        internal const Key DefaultViewerKey = Key.F5;
        internal const Key DefaultBoatKey = Key.J;

        /// <summary>
        /// Keys treated as the game's whatever its current bindings say.
        /// </summary>
        private static readonly Key[] Fixed =
        {
            Key.W, Key.A, Key.S, Key.D, Key.UpArrow, Key.DownArrow, Key.LeftArrow, Key.RightArrow,
            Key.Space, Key.Z, Key.X, Key.V, Key.Tab, Key.R, Key.Q, Key.F, Key.E, Key.C, Key.B,
            Key.LeftShift, Key.LeftCtrl, Key.Escape, Key.Enter, Key.NumpadEnter, Key.Period,
            Key.Digit1, Key.Digit2, Key.Digit3, Key.Digit4, Key.Digit5, Key.Digit6, Key.Digit7,
            Key.Digit8, Key.Digit9
        };

        // Avoided, but not caught by the generic check.
        private static readonly Key[] Skipped =
        {
            Key.RightShift, Key.RightCtrl, Key.LeftAlt, Key.RightAlt, Key.LeftMeta, Key.RightMeta
        };

        internal static Key ViewerKey { get; private set; } = DefaultViewerKey;
        internal static Key BoatKey { get; private set; } = DefaultBoatKey;

        private static InputAction _viewer;
        private static InputAction _boat;

        internal static event Action ViewerPressed;
        internal static event Action BoatPressed;

        internal static void Start()
        {
            Key viewer = Stored(Prefs.ViewerKey.Value, DefaultViewerKey);
            Key boat = Stored(Prefs.BoatKey.Value, DefaultBoatKey);
            // A clash resets both keys, not just one. For example, two stored K values give F5 and
            // J.
            if (boat == viewer)
            {
                viewer = DefaultViewerKey;
                boat = DefaultBoatKey;
            }

            // Binding writes the chosen keys back to the config, so a fallback replaces a bad
            // stored name.
            BindViewer(viewer);
            BindBoat(boat);
        }

        internal static void Stop() { DropViewer(); DropBoat(); }

        internal static void BindViewer(Key key)
        {
            // Dropping the old action first means rebinding leaves only one live action in this
            // slot.
            DropViewer();
            ViewerKey = key;
            Remember(Prefs.ViewerKey, key);
            _viewer = new InputAction("KingFishersIslandTools.Viewer", InputActionType.Button, PathOf(key));
            _viewer.performed += OnViewer;
            _viewer.Enable();
        }

        internal static void BindBoat(Key key)
        {
            DropBoat();
            BoatKey = key;
            Remember(Prefs.BoatKey, key);
            _boat = new InputAction("KingFishersIslandTools.Boat", InputActionType.Button, PathOf(key));
            _boat.performed += OnBoat;
            _boat.Enable();
        }

        private static Key Stored(string name, Key fallback)
        {
            // Parsing ignores case, so f5 gives F5.
            return Enum.TryParse(name, true, out Key key) && key != Key.None
                && key != Key.Escape && !IsGameKey(key) && !IsSkipped(key) ? key : fallback;
        }

        private static void Remember(ConfigEntry<string> entry, Key key)
        {
            string name = key.ToString();
            // The entry is assigned only when the name differs, so an unchanged key leaves the
            // config untouched.
            if (entry.Value != name) entry.Value = name;
        }

        internal static bool IsSkipped(Key key)
        {
            for (int i = 0; i < Skipped.Length; i++)
                if (Skipped[i] == key) return true;
            return false;
        }

        internal static bool IsGameKey(Key key)
        {
            for (int i = 0; i < Fixed.Length; i++)
                if (Fixed[i] == key) return true;

            // Any error while reading the game's bindings counts as the key being free.
            try
            {
                PlayerInput input = GameInfo.Input;
                Keyboard keyboard = Keyboard.current;
                // Without a player input, its actions or a keyboard, the fixed list alone decides.
                if (input == null || input.actions == null || keyboard == null) return false;

                foreach (InputAction action in input.actions)
                {
                    var bindings = action.bindings;
                    for (int i = 0; i < bindings.Count; i++)
                    {
                        string path = bindings[i].effectivePath;
                        // The composite entry itself names no control. Its parts come as separate
                        // bindings and are still checked.
                        if (string.IsNullOrEmpty(path) || bindings[i].isComposite) continue;
                        // The effective path includes any override. Resolving it against the
                        // current keyboard yields the actual key control, whose key code is then
                        // compared.
                        if (InputControlPath.TryFindControl(keyboard, path) is KeyControl control
                            && control.keyCode == key)
                            return true;
                    }
                }
            }
            catch (Exception) { }
            return false;
        }

        internal static string Label(Key key)
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard != null)
            {
                // The display name follows the active keyboard layout and is upper-cased. The enum
                // name is the fallback.
                KeyControl control = keyboard[key];
                if (control != null && !string.IsNullOrEmpty(control.displayName))
                    return control.displayName.ToUpperInvariant();
            }
            return key.ToString();
        }

        private static string PathOf(Key key)
        {
            Keyboard keyboard = Keyboard.current;
            if (keyboard != null)
            {
                KeyControl control = keyboard[key];
                // The control's own name is the exact path segment, for example f5 for F5.
                if (control != null) return "<Keyboard>/" + control.name;
            }
            string name = key.ToString();
            // Without a keyboard, the enum name with its first letter lowered is used. For
            // example, LeftShift gives <Keyboard>/leftShift.
            return "<Keyboard>/" + char.ToLowerInvariant(name[0]) + name.Substring(1);
        }

        private static void DropViewer()
        {
            if (_viewer == null) return;
            // The handler is removed and the action disabled before disposal. The field is then
            // cleared, so a second drop does nothing.
            _viewer.performed -= OnViewer;
            _viewer.Disable();
            _viewer.Dispose();
            _viewer = null;
        }

        private static void DropBoat()
        {
            if (_boat == null) return;
            _boat.performed -= OnBoat;
            _boat.Disable();
            _boat.Dispose();
            _boat = null;
        }

        /// <summary>
        /// The context is ignored. With no subscribers, pressing the key does nothing.
        /// </summary>
        private static void OnViewer(InputAction.CallbackContext context) { ViewerPressed?.Invoke(); }
        private static void OnBoat(InputAction.CallbackContext context) { BoatPressed?.Invoke(); }
    }
}
