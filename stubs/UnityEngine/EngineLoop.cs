// Stands in for part of Unity's UnityEngine assembly: the player loop. The class EngineLoop itself is stand-in-only
// (Unity has no such class): a host or a test runs frames, presses keys, clicks buttons and reads the screen with it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine.UI;

namespace UnityEngine
{
    public static class EngineLoop
    {
        // Objects handed to Destroy, with the game time at which they go.
        internal static readonly List<(Object Obj, float At)> Doomed = new List<(Object, float)>();
        private static readonly List<string> ImguiButtons = new List<string>();
        private static string _screen = "";

        /// <summary>One frame: Start once for behaviours that have not started, then Update, LateUpdate, particles,
        /// OnGUI (a KeyDown pass per pressed key, a MouseUp pass when a button was clicked, then Repaint; text typed for
        /// this frame goes into the first text field drawn), and last the objects handed to Destroy end, calling OnDestroy.</summary>
        public static void Frame(float deltaTime = 1f / 60f)
        {
            Time.Advance(deltaTime);
            Input.NextFrame();
            foreach (var b in Behaviours())
                if (!b._dead && b._on && !b._started) { b._started = true; b.Send(MonoBehaviour.Msg.Start); }
            // No FixedUpdate runs here, unlike Unity's loop, which calls it at fixed steps before
            // Update.
            Run(MonoBehaviour.Msg.Update);
            Run(MonoBehaviour.Msg.LateUpdate);
            ParticleSystem.Simulate(deltaTime);

            foreach (var key in Input.Down.Where(k => k < KeyCode.Mouse0).ToArray()) Gui(EventType.KeyDown, key);
            if (GUI.Clicked != null) { Gui(EventType.MouseUp, KeyCode.None); GUI.Clicked = null; }
            // There is no Layout pass, unlike Unity, which sends a Layout event to OnGUI before
            // each other event.
            Gui(EventType.Repaint, KeyCode.None);
            GUI.Typed = "";
            ImguiButtons.Clear();
            ImguiButtons.AddRange(GUI.ShownButtons);
            _screen = string.Join("\n", GUI.Shown.Concat(Canvas.Shown()).Select(Plain));

            for (int i = 0; i < Doomed.Count; i++)
                if (Doomed[i].At <= Time.time)
                {
                    var o = Doomed[i].Obj;
                    Doomed.RemoveAt(i--);
                    Object.Kill(o);
                }
            Object.Live.RemoveAll(o => o._dead);
        }

        /// <summary>Holds the key down for the next frame only (with LeftControl and LeftShift when asked);
        /// KeyCode.Mouse0..Mouse6 are the mouse buttons 0..6.</summary>
        public static void Press(KeyCode key, bool ctrl = false, bool shift = false)
        {
            Input.Pressed.Add(key);
            if (ctrl) Input.Pressed.Add(KeyCode.LeftControl);
            if (shift) Input.Pressed.Add(KeyCode.LeftShift);
        }

        /// <summary>Types the text in the next frame, into the text field that frame's OnGUI draws first (lost when none is).</summary>
        public static void Type(string text) => GUI.Typed += text;

        /// <summary>An active uGUI button whose text reads the label runs its onClick now; else an IMGUI button with that
        /// label in the last frame returns true in the next frame's OnGUI. False when no such button shows.</summary>
        public static bool Click(string label)
        {
            var button = Canvas.Buttons().FirstOrDefault(b => Names(Canvas.LabelOf(b), label));
            if (button != null)
            {
                try { button.onClick.Invoke(); }
                catch (Exception e) { Debug.LogException(e); }
                return true;
            }
            if (!ImguiButtons.Any(b => Names(b, label))) return false;
            GUI.Clicked = label;
            return true;
        }

        /// <summary>What the last frame showed, one control per line: IMGUI boxes and labels, buttons ("[label]") and
        /// text fields ("input: text"), then the active uGUI texts and buttons. Rich-text tags are left out.</summary>
        public static string Screen() => _screen;

        /// <summary>Destroys every object (OnDisable/OnDestroy run), clears input, the screen, pending clicks and the
        /// cursor state, and sets time back to zero.</summary>
        public static void Reset()
        {
            foreach (var o in Object.Live.ToArray())
                if (o is GameObject { transform._parent: null }) Object.Kill(o);
            foreach (var o in Object.Live.ToArray())
                if (!(o is Transform)) Object.Kill(o);
            Object.Live.Clear();
            Doomed.Clear();
            ImguiButtons.Clear();
            _screen = "";
            GUI.Reset();
            Input.Reset();
            Time.Reset();
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        internal static bool Names(string text, string label) => text == label || Plain(text) == label;

        private static readonly Regex Tags = new Regex("</?(b|i|color|size|material)(=[^>]*)?>");

        private static string Plain(string text) => text is null ? null : Tags.Replace(text, "");

        private static MonoBehaviour[] Behaviours() => Object.Live.OfType<MonoBehaviour>().ToArray();

        private static void Run(MonoBehaviour.Msg m)
        {
            foreach (var b in Behaviours())
                if (!b._dead && b._on && b._started && b.Has(m)) b.Send(m);
        }

        private static void Gui(EventType type, KeyCode key)
        {
            GUI.BeginPass();
            Event.current = new Event { type = type, keyCode = key };
            Run(MonoBehaviour.Msg.OnGUI);
            Event.current = null;
        }
    }
}
