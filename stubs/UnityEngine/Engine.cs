// Stands in for part of Unity's UnityEngine assembly: Time, Input, Screen, Cursor, Application and Debug.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Quote = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        CapsLock = 301, RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static int frameCount { get; private set; }
        // Frame time, not the wall clock: runs are reproducible however fast the host drives frames.
        public static double realtimeSinceStartupAsDouble { get; private set; }

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledTime += dt;
            realtimeSinceStartupAsDouble += dt;
            deltaTime = dt;
            // time and unscaledTime grow alike, as this stub applies no time scale.
            time += dt;
        }

        internal static void Reset()
        {
            time = deltaTime = unscaledTime = 0f;
            frameCount = 0;
            realtimeSinceStartupAsDouble = 0d;
        }
    }

    /// <summary>Answers only what EngineLoop.Press pressed for the current frame; a pressed key is released the frame
    /// after.</summary>
    public static class Input
    {
        internal static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();

        internal static void NextFrame()
        {
            Down.Clear();
            Down.UnionWith(Pressed);
            Pressed.Clear();
        }

        internal static void Reset() { Pressed.Clear(); Down.Clear(); }

        public static bool GetKey(KeyCode key) => Down.Contains(key);
        /// <summary>
        /// The same as GetKey here, because a key is down for one frame only; in Unity, GetKey
        /// stays true for every frame the key is held.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed 1920×1080, where Unity gives the real window's size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Application
    {
        /// <summary>
        /// A fixed string, where Unity gives the version set in the project's player settings.
        /// </summary>
        public static string version => "1.0";

        // No browser here: the request is logged.
        public static void OpenURL(string url) => Debug.Log("Application.OpenURL: " + url);
    }

    /// <summary>The player log, on standard error.</summary>
    public static class Debug
    {
        public static void Log(object message) => Console.Error.WriteLine(message?.ToString() ?? "Null");
        public static void LogWarning(object message) => Console.Error.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
    }
}
