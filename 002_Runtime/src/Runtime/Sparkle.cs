using UnityEngine;
using DorlaLix.Data;
using Object = UnityEngine.Object;

namespace DorlaLix.Runtime
{
    /// Quality sparkle: small stars that fade in/out over the fish body. The system
    /// is parented to the fish and simulates in local space, so it moves with it;
    /// the dot size tracks the fish length. The star texture is built once and the
    /// materials are cached per colour.
    public static class Sparkle
    {
        /// <summary>
        /// Rate, Size and Colour are all indexed by the same tier, and the clamp in Attach uses
        /// Rate.Length, so the three tables must keep the same length. Index 0 is the tier that
        /// shows nothing unless shiny.
        /// </summary>
        private static readonly float[] Rate = { 0, 2.5f, 4f, 6f, 9f, 13f };
        private static readonly float[] Size = { 0, 0.07f, 0.08f, 0.09f, 0.11f, 0.13f };
        private static readonly Color[] Colour =
        {
            Color.white,
            new Color(0.75f, 1f, 0.95f), new Color(0.6f, 1f, 0.8f), new Color(0.55f, 0.9f, 1f),
            new Color(1f, 0.85f, 0.35f), new Color(1f, 0.45f, 0.6f),
        };

        private static readonly System.Collections.Generic.Dictionary<string, Material> Materials
            = new System.Collections.Generic.Dictionary<string, Material>();
        private static Texture2D _star;

        // Shiny fish get more and larger sparkles.
        private const float ShinyRate = 16f;
        private const float ShinySize = 0.14f;

        /// Attach the sparkle to `sprite` (the fish sprite transform) for a quality
        /// tier; the lowest tier without shiny, or no material, does nothing.
        public static ParticleSystem Attach(Transform sprite, Quality q, bool shiny, float lengthMeters)
        {
            // Quality values outside 0..5 fold to the nearest tier instead of indexing past the
            // tables.
            int tier = Mathf.Clamp((int)q, 0, Rate.Length - 1);
            if (tier == 0 && !shiny) return null;
            // A shiny fish emits at least 16 dots per second, and keeps its tier rate if that is
            // ever higher.
            float rate = shiny ? Mathf.Max(ShinyRate, Rate[tier]) : Rate[tier];
            // The square root damps the growth with length. For example, 4 m gives a factor of 2,
            // so a shiny dot is 0.28; 0.25 m gives 0.5, which is clamped up to 0.6.
            float size = (shiny ? ShinySize : Size[tier]) * Mathf.Clamp(Mathf.Sqrt(lengthMeters), 0.6f, 2f);
            var material = MaterialFor(shiny ? Color.white : Colour[tier]);
            if (material == null) return null;
            var go = new GameObject("DorlaLix Sparkle");
            //same layer as the fish so it renders together with it
            go.layer = sprite.gameObject.layer;
            go.transform.SetParent(sprite, false);
            var ps = go.AddComponent<ParticleSystem>();
            // AddComponent starts the system because playOnAwake defaults on, and Unity refuses
            // some main-module changes such as duration while it is playing. It is stopped and
            // cleared first, then restarted at the end.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.loop = true;
            main.playOnAwake = true;
            main.duration = 1f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.45f, 0.9f);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.6f, size);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI / 4f);
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            // The parent's scale stretches the emission box but not the dot size, which already
            // follows the fish length.
            main.scalingMode = ParticleSystemScalingMode.Shape;
            // At the longest life of 0.9 s, 16 per second keeps about 14 dots alive, so this cap
            // is headroom.
            main.maxParticles = 48;

            var emission = ps.emission;
            emission.rateOverTime = rate;

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(0.95f, 0.55f, 0.02f);

            //fade in / hold / fade out over each dot's short life
            var sol = ps.sizeOverLifetime;
            sol.enabled = true;
            // Each dot grows from nothing to full size at 35% of its life, then shrinks back to
            // nothing.
            sol.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0f), new Keyframe(0.35f, 1f), new Keyframe(1f, 0f)));

            var pr = go.GetComponent<ParticleSystemRenderer>();
            // The material is shared through the cache, so editing it here would change every
            // sparkle of that colour.
            pr.sharedMaterial = material;
            pr.renderMode = ParticleSystemRenderMode.Billboard;
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            pr.receiveShadows = false;

            ps.Play(true);
            return ps;
        }

        /// Shiny sparkle over a whole fish: a box covering the fish's bounds
        /// (converted to parent-local space by ShinyLook) so the dots are spread
        /// over the body, not bunched at the middle. Local simulation moves with
        /// the parent; the box is fixed in fish space.
        public static ParticleSystem AttachBox(Transform parent, Vector3 localCenter, Vector3 localSize, float worldLength)
        {
            var material = MaterialFor(Color.white);
            if (material == null) return null;
            var go = new GameObject("DorlaLix Shiny Sparkle");
            go.layer = parent.gameObject.layer;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localCenter;
            var ps = go.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true;
            main.playOnAwake = true;
            main.duration = 1f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.45f, 0.9f);
            main.startSpeed = 0f;
            // The floor of 0.1 keeps the square root off zero and negative lengths. The upper
            // clamp is 3, not 2 as in Attach, so a 9 m fish gets 0.42.
            float size = ShinySize * Mathf.Clamp(Mathf.Sqrt(Mathf.Max(0.1f, worldLength)), 0.6f, 3f);
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.6f, size);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI / 4f);
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.scalingMode = ParticleSystemScalingMode.Shape;
            main.maxParticles = 96;
            var emission = ps.emission;
            // For example, a length of 4 gives 64 dots per second, about 58 alive at 0.9 s, which
            // is still under the cap of 96.
            emission.rateOverTime = ShinyRate * Mathf.Clamp(worldLength, 1f, 4f);
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = localSize;
            var sol = ps.sizeOverLifetime;
            sol.enabled = true;
            sol.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0f), new Keyframe(0.35f, 1f), new Keyframe(1f, 0f)));
            var pr = go.GetComponent<ParticleSystemRenderer>();
            pr.sharedMaterial = material;
            pr.renderMode = ParticleSystemRenderMode.Billboard;
            pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            pr.receiveShadows = false;
            ps.Play(true);
            return ps;
        }

        private static Material MaterialFor(Color c)
        {
            // The key is RGB only, so colours that differ only in alpha share one material.
            var key = ColorUtility.ToHtmlStringRGB(c);
            // A destroyed Unity material compares equal to null, so it is rebuilt rather than
            // returned.
            if (Materials.TryGetValue(key, out var cached) && cached != null) return cached;
            var material = SpriteMaterial.CreatePlain(c, PlainBlend.Additive);
            if (material == null) return null;
            material.name = "wf_sparkle_" + key;
            SpriteMaterial.SetTexture(material, Star());
            Materials[key] = material;
            return material;
        }

        /// 7×7 four-point star with crisp pixels: bright centre, soft arms.
        private static Texture2D Star()
        {
            // The star is built once, and every cached material uses it.
            if (_star != null) return _star;
            var p = new Color32[7 * 7];
            for (int y = 0; y < 7; y++)
                for (int x = 0; x < 7; x++)
                {
                    int dx = Mathf.Abs(x - 3), dy = Mathf.Abs(y - 3);
                    // The centre is full white and the arms fade with distance; the four diagonal
                    // neighbours are dim and the rest is black. With additive blending, the black
                    // pixels add nothing.
                    byte v = dx == 0 && dy == 0 ? (byte)255
                        : dx == 0 || dy == 0 ? (byte)(dx + dy == 1 ? 230 : dx + dy == 2 ? 150 : 70)
                        : dx == 1 && dy == 1 ? (byte)90 : (byte)0;
                    p[y * 7 + x] = new Color32(v, v, v, 255);
                }
            _star = new Texture2D(7, 7, TextureFormat.RGBA32, false) { name = "wf_star", filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp };
            _star.SetPixels32(p);
            // Passing true drops the CPU copy, so the pixels cannot be changed after this.
            _star.Apply(false, true);
            return _star;
        }
    }
}
