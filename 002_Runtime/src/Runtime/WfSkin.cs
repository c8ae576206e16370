using System.Linq;
using UnityEngine;
using DorlaLix.Data;
using Object = UnityEngine.Object;

namespace DorlaLix.Runtime
{
    /// Dresses a game creature's body as a WEBFISHING fish: its own renderers are hidden and
    /// the fish's sprite rides along as a child, where the body was drawn. The body keeps its
    /// colliders and behaviour. Dressing it again replaces the earlier skin.
    public static class WfSkin
    {
        private const string Name = "DorlaLix WF Skin";

        public static void Attach(GameObject body, SpriteCache cache, FishDef def, Quality quality, float lengthMeters, bool shiny)
        {
            // Earlier skins are found by name, inactive ones included.
            SpriteFish[] old = body.GetComponentsInChildren<SpriteFish>(true).Where(s => s.name == Name).ToArray();
            // Reuse the old skin's spot: after a first dressing the body's renderers are disabled,
            // so Centre would fall back to the pivot.
            Vector3 centre = old.Length > 0 ? old[0].transform.position : Centre(body);
            SpriteFish fish = SpriteFish.Create(cache, def, quality, centre, lengthMeters, shiny);
            // Return before touching the old skin or the body, so a failed create leaves both as
            // they were.
            if (fish == null) return;
            foreach (var s in old) Object.Destroy(s.gameObject);
            // This runs before the sprite is parented, so the sprite's own renderers stay on.
            foreach (var r in body.GetComponentsInChildren<Renderer>(true)) r.enabled = false;

            fish.name = Name;
            fish.transform.SetParent(body.transform, worldPositionStays: true);
            // Same render layer as the body, so the sprite and its sparkle draw where it did.
            foreach (var t in fish.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = body.layer;
        }

        /// Middle of what the body draws, or its pivot when it draws nothing.
        private static Vector3 Centre(GameObject body)
        {
            Bounds? b = null;
            // Only active objects are searched, and disabled renderers are skipped below.
            foreach (var r in body.GetComponentsInChildren<Renderer>())
            {
                if (!r.enabled) continue;
                // The first bounds seeds the union; a default Bounds would pull in the origin.
                if (b == null) b = r.bounds;
                else { var bb = b.Value; bb.Encapsulate(r.bounds); b = bb; }
            }
            return b?.center ?? body.transform.position;
        }
    }
}
