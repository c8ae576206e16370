using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using DorlaLix.Data;

namespace DorlaLix.Runtime {

    /// <summary>
    /// The lineup screenshot: catches laid out along a line facing the
    /// camera, each with its measured length, standing on a shared base.
    ///
    /// This is staging, and it is built entirely from things that already exist at the
    /// shot's scale: a catch is a sprite fish, a body tile is a tile on its own, and
    /// the base is whatever the caller finds at each spot.
    /// </summary>
    public sealed class Lineup : MonoBehaviour {

        public static bool Showing => _current != null;
        static Lineup _current;

        const float SpanDegrees = 80f;
        const float SlotPadding = 1.3f;   // slot width relative to its fish's length
        const float MinWidth = 0.5f;      // a slot needs at least this much width to carry what it shows
        const float LabelHeight = 0.5f;   // caption strip hung under each fish
        const float LabelWiden = 1.7f;    // a caption line is wider than its fish

        /// <summary>Takes the lineup down. Safe to call when there is none, and call
        /// before building one: only one ever exists, so a second Show replaces the
        /// first rather than stacking comparisons.</summary>
        public static void Clear() {
            // Destroy only takes effect at the end of the frame, but _current is cleared at once
            // so Showing is false immediately.
            if (_current != null) Destroy(_current.gameObject);
            _current = null;
        }

        /// <summary>One catch, already put together: the definition and quality behind
        /// its picture, an optional body object, and the caption it should bring with
        /// it.</summary>
        public sealed class Entry {
            public FishDef Def;
            public Quality Quality;
            public bool Shiny;

            /// <summary>Decides how wide this fish is counted against SpanDegrees, so
            /// it has to be the same length the caption the caller writes at the same
            /// time is describing.</summary>
            public float Length;
            public string Label;

            /// <summary>Optional ready-made body: staging parents it to its slot,
            /// turns it to face the camera and stands it on the caption. Null for
            /// none.</summary>
            public GameObject Body;
        }

        /// <summary>
        /// Stages the fish as the camera sees them and keeps them where they are: one
        /// arc, sized to span SpanDegrees of where the player is standing. Returns the
        /// radius it put them on, which is what the caller needs to put the Camera far
        /// enough back that they all fit.
        /// </summary>
        public static float Show(SpriteCache cache, IList<Entry> entries, Vector3 feet, Vector3 forward, Func<Vector3, float?> floorAt) {
            Clear();
            var go = new GameObject("DorlaLix Lineup");
            _current = go.AddComponent<Lineup>();

            forward.y = 0;
            // Looking straight up or down leaves no horizontal direction, so the lineup falls back
            // to world forward.
            if (forward.sqrMagnitude < 0.0001f) forward = Vector3.forward;
            forward.Normalize();

            // Widths first, so slot sizes and the arc they sit on both know them. A body
            // counts with its own plan width when that is larger than the fish's length.
            var widths = entries.Select(e => Mathf.Max(e.Length, MinWidth, BodyWidth(e.Body)) * SlotPadding).ToList();
            var total = widths.Sum();
            // The slot widths are laid end to end along the arc, so radius = total length / span
            // in radians. For example, 7 m of slots over 80° (1.396 rad) gives a radius of about 5
            // m. Below about 4.9 m of slots the 3.5 m floor wins and the lineup spans less than
            // 80°.
            var radius = Mathf.Max(3.5f, total / (SpanDegrees * Mathf.Deg2Rad));

            // One caption scale for all of them, growing with the radius so the text
            // stays readable from further back.
            var captionScale = Mathf.Max(1f, radius / 6f);
            var captionH = LabelHeight * captionScale;
            var font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");

            // Starting at minus half the total centres the arc on forward.
            var start = -total / 2f;
            for (var i = 0; i < entries.Count; i++) {
                var e = entries[i];
                var arcMid = start + widths[i] / 2f;
                start += widths[i];

                // The arc length from the middle, divided by the radius, is the angle in radians.
                // Negative values turn to one side of forward, positive to the other.
                var dir = Quaternion.AngleAxis(arcMid / radius * Mathf.Rad2Deg, Vector3.up) * forward;
                var at = feet + dir * radius;
                // Without a floor lookup, or where it finds none, the slot stands at the height of
                // the player's feet.
                var y = floorAt?.Invoke(at) ?? feet.y;

                var slot = new GameObject(e.Def != null ? e.Def.Name : "fish").transform;
                slot.SetParent(go.transform, false);
                slot.position = new Vector3(at.x, y, at.z);
                slot.rotation = Quaternion.LookRotation(dir);

                // The catch stands above room for two caption rows; neighbouring
                // captions alternate between the rows so wide ones don't overlap.
                var bodyY = y + 2 * captionH + 0.2f;
                // Even entries sit on the lower row at y + 0.05, odd ones one caption height plus
                // 0.05 higher. The top of the upper row stays 0.1 below bodyY.
                AddLabel(slot, font, e.Label, widths[i] * LabelWiden, captionScale, y + 0.05f + i % 2 * (captionH + 0.05f));

                if (e.Body != null) {
                    // Parented to the slot and turned side-on to the arc, so the
                    // camera sees it in profile.
                    var b = e.Body.transform;
                    b.SetParent(slot, true);
                    // Cross(up, dir) is horizontal and at right angles to the line from the
                    // player, so the body's forward runs along the arc.
                    b.rotation = Quaternion.LookRotation(Vector3.Cross(Vector3.up, dir), Vector3.up);
                    // Feet on the caption space and the slot's axis through its middle,
                    // which is the arc it is standing by.
                    var bodyBounds = Bounds(e.Body);
                    if (bodyBounds.HasValue) {
                        // Moves the body so the horizontal centre of its bounds is on the slot
                        // point and its lowest point is at bodyY.
                        b.position += new Vector3(at.x - bodyBounds.Value.center.x, bodyY - bodyBounds.Value.min.y, at.z - bodyBounds.Value.center.z);
                        // Bounds are taken again after the move, and the fish then stands 0.2
                        // above the top of the body.
                        bodyY = Bounds(e.Body).Value.max.y + 0.2f;
                    }
                    // Shadowless, so it casts nothing onto the fish or captions around it.
                    foreach (var r in e.Body.GetComponentsInChildren<Renderer>()) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                }

                // The fish itself, standing above the caption (and above the body, if
                // there is one).
                if (e.Def != null) {
                    var fish = SpriteFish.Create(cache, e.Def, e.Quality, new Vector3(at.x, bodyY, at.z), e.Length, e.Shiny);
                    // A fish that cannot be created leaves its slot with only the caption and any
                    // body.
                    if (fish == null) continue;
                    fish.transform.SetParent(slot, true);

                    // A sprite fish's pivot is its middle, and what is shown is its own
                    // picture stretched to the length asked for. So it is set down by
                    // where its renderers actually are, not by where its pivot happens
                    // to be.
                    var b = Bounds(fish.gameObject);
                    if (b.HasValue) fish.transform.position += Vector3.up * (bodyY - b.Value.min.y);
                }
            }
            return radius;
        }

        // A body's own width, the horizontal extent it is slotted and captioned
        // against: its longer plan side, or 0 when there is no body or nothing rendered.
        static float BodyWidth(GameObject body) {
            var b = body == null ? null : Bounds(body);
            return b.HasValue ? Mathf.Max(b.Value.size.x, b.Value.size.z) : 0;
        }

        /// <summary>
        /// This is a world-space box around every active renderer under go. It is null when there
        /// are none, which callers treat as nothing to align.
        /// </summary>
        static Bounds? Bounds(GameObject go) {
            Bounds? b = null;
            foreach (var r in go.GetComponentsInChildren<Renderer>()) {
                if (b == null) {
                    b = r.bounds;
                } else {
                    var all = b.Value;
                    all.Encapsulate(r.bounds);
                    b = all;
                }
            }
            return b;
        }

        // Where the title goes under its fish: a world-space canvas of its own, sized
        // to the width it has to fit.
        static void AddLabel(Transform slot, Font font, string text, float widthMeters, float scale, float bottomY) {
            var go = new GameObject("Label", typeof(RectTransform), typeof(Canvas));
            var rt = (RectTransform)go.transform;
            rt.SetParent(slot, false);
            go.GetComponent<Canvas>().renderMode = RenderMode.WorldSpace;

            var h = LabelHeight * scale;
            // This uses 400 canvas units per metre at scale 1. The width is divided by scale here
            // and multiplied back by localScale, so the strip is exactly widthMeters wide whatever
            // the scale. Its 200 units come out as LabelHeight × scale tall: at scale 2, a 1 m
            // label is 200 × 200 units and 1 m × 1 m in the world.
            rt.sizeDelta = new Vector2(widthMeters / scale * 400f, 200f);
            rt.localScale = Vector3.one * (scale / 400f);
            // Centred half a strip above bottomY so its lower edge sits on bottomY.
            rt.position = new Vector3(slot.position.x, bottomY + h / 2f, slot.position.z);

            var bg = new GameObject("Bg", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            bg.rectTransform.SetParent(rt, false);
            Stretch(bg.rectTransform);
            bg.color = new Color(0.05f, 0.07f, 0.10f, 0.75f);

            var t = new GameObject("Text", typeof(RectTransform), typeof(Text)).GetComponent<Text>();
            t.rectTransform.SetParent(rt, false);
            Stretch(t.rectTransform);
            // The text is inset 8 units left and right and 4 units top and bottom inside the
            // background.
            t.rectTransform.offsetMin = new Vector2(8f, 4f);
            t.rectTransform.offsetMax = new Vector2(-8f, -4f);
            t.font = font;
            t.fontSize = 46;
            t.resizeTextForBestFit = true;
            t.resizeTextMinSize = 14;
            t.resizeTextMaxSize = 46;
            t.alignment = TextAnchor.MiddleCenter;
            t.supportRichText = true;
            t.color = Color.white;
            t.text = text;
        }

        static void Stretch(RectTransform r) {
            r.anchorMin = Vector2.zero;
            r.anchorMax = Vector2.one;
            r.offsetMin = r.offsetMax = Vector2.zero;
        }
    }
}
