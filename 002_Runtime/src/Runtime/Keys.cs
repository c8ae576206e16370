using System;
using System.Reflection;
using UnityEngine;

namespace DorlaLix.Runtime {

    /// <summary>
    /// The mod's key presses. The legacy Input Manager answers while the game has it on; a
    /// game set to the Input System only throws from it, and the keyboard is then read through
    /// that package by reflection, so the mod needs no reference to it.
    /// </summary>
    public static class Keys {
        static bool? _inputSystem;
        /// <summary>
        /// Null when the Input System assembly is not loaded.
        /// </summary>
        static readonly Type Keyboard = Type.GetType("UnityEngine.InputSystem.Keyboard, Unity.InputSystem");

        /// <summary>Which input API the keys are read from.</summary>
        public static string Backend => InputSystem ? "Input System" : "Input Manager (legacy)";

        /// <summary>True on the frame the key went down.</summary>
        public static bool Down(KeyCode key) =>
            key != KeyCode.None && (InputSystem ? Read(key, "wasPressedThisFrame") : Input.GetKeyDown(key));

        /// <summary>Either Ctrl key held, for chords like Ctrl+L.</summary>
        public static bool CtrlHeld => InputSystem
            ? Read(KeyCode.LeftControl, "isPressed") || Read(KeyCode.RightControl, "isPressed")
            : Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);

        static bool InputSystem {
            get {
                if (_inputSystem == null) {
                    // The probe runs once and the result is cached. The legacy API throws
                    // InvalidOperationException when the game uses only the Input System.
                    try { Input.GetKey(KeyCode.LeftControl); _inputSystem = false; }
                    catch (InvalidOperationException) { _inputSystem = Keyboard != null; }
                }
                return _inputSystem.Value;
            }
        }

        // Keyboard.current[Key].<state>; the Input System names a few keys differently.
        static bool Read(KeyCode key, string state) {
            var keyboard = Keyboard.GetProperty("current", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
            // With no keyboard present, every key reads as not pressed.
            if (keyboard == null) return false;
            var keyType = Keyboard.Assembly.GetType("UnityEngine.InputSystem.Key");
            // For example, Alpha1 becomes Digit1, LeftControl becomes LeftCtrl, Keypad5 becomes
            // Numpad5, and Return becomes Enter.
            var name = key == KeyCode.Return ? "Enter"
                : key.ToString().Replace("Alpha", "Digit").Replace("Control", "Ctrl").Replace("Keypad", "Numpad");
            object k;
            // The parse ignores case. A key with no Input System counterpart reads as not pressed.
            try { k = Enum.Parse(keyType, name, true); }
            catch (ArgumentException) { return false; }
            var control = Keyboard.GetProperty("Item", new[] { keyType }).GetValue(keyboard, new[] { k });
            // state names a bool property on the key control, such as isPressed or
            // wasPressedThisFrame.
            return control != null && (bool)control.GetType().GetProperty(state).GetValue(control);
        }
    }
}
