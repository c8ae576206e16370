/*
 * Keeps two static, key-sorted sets of rich-text status lines and draws them on every IMGUI pass:
 * a centred box in the lower part of the screen, and a small shadowed label at the bottom right.
 * Show and ShowSmall move a key into one set and out of the other, so a key is drawn in one place
 * at most. Hide clears a key from both sets. Styles are built lazily inside OnGUI, since Unity
 * only allows GUI calls there.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DorlaLix.Runtime
{
    /// <summary>
    /// One IMGUI Label for all modules to post temporary status text.
    /// Lines are stored in a SortedDictionary so draw order is predictable.
    /// </summary>
    public sealed class Hud : MonoBehaviour
    {
        /// <summary>
        /// Showing a key that is already present replaces its text in place.
        /// </summary>
        public static void Show(string key, string richText)
        { Small.Remove(key); Lines[key] = richText; }

        /// <summary>Bottom-right corner status.</summary>
        public static void ShowSmall(string key, string richText)
        { Lines.Remove(key); Small[key] = richText; }
        public static void Hide(string key) { Lines.Remove(key); Small.Remove(key); }

        private static readonly SortedDictionary<string, string> Lines =
            new SortedDictionary<string, string>();
        private static readonly SortedDictionary<string, string> Small =
            new SortedDictionary<string, string>();
        private GUIStyle _style;

        private GUIStyle _smallStyle;
        private void OnGUI()
        {
            if (Lines.Count > 0)
            {
                if (_style == null)
                    _style = new GUIStyle(GUI.skin.box)
                    {
                        alignment = TextAnchor.MiddleCenter,
                        fontSize  = 20,
                        richText  = true,
                        wordWrap  = true,
                    };
                // The box grows 34 pixels per line plus 12 padding, so three lines give 114, and
                // its bottom edge sits at 78% of screen height.
                float w = 760f, h = 34 * Lines.Count + 12;
                GUI.Box(new Rect((Screen.width - w) / 2f, Screen.height * 0.78f - h, w, h),
                        string.Join("\n", Lines.Values), _style);
            }

            if (Small.Count > 0)
            {
                // Font size follows screen height: 1080 / 57 ≈ 18.9 rounds to 19, and it never
                // drops below 12.
                int size = Mathf.Max(12, Mathf.RoundToInt(Screen.height / 57f));
                if (_smallStyle == null || _smallStyle.fontSize != size)
                    _smallStyle = new GUIStyle(GUI.skin.label)
                    {
                        alignment = TextAnchor.LowerRight, fontSize = size, richText = true,
                    };
                string txt = string.Join("\n", Small.Values);
                // Anchored just inside the bottom-right corner; a narrow window falls back
                // to a fixed width measured from the right edge.
                float hh = Screen.height;
                float x  = Screen.width / 2f + 0.29f * hh, x2 = Screen.width - 0.13f * hh;
                if (x2 - x < 8f * size) { x = Screen.width - 16f * size; x2 = Screen.width - 8f; }
                float y = hh - 0.022f * hh;
                float lh = size * 1.5f * Small.Count + 4f;
                var rect = new Rect(x, y - lh, x2 - x, lh);
                var prev = GUI.color;
                GUI.color = new Color(0f, 0f, 0f, 0.8f);
                // The shadow is drawn first, one pixel down-right, with colour tags stripped so
                // the black tint applies to all of it.
                GUI.Label(new Rect(rect.x + 1, rect.y + 1, rect.width, rect.height), StripColour(txt), _smallStyle);
                GUI.color = prev;
                GUI.Label(rect, txt, _smallStyle);
            }
        }

        /// <summary>
        /// Removes only opening and closing color tags and keeps other rich-text tags.
        /// </summary>
        private static string StripColour(string s)
            => System.Text.RegularExpressions.Regex.Replace(s, @"</?color[^>]*>", "");
    }
}
