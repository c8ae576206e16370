/*
 * Spawns and drives one fish sprite. Create builds a GameObject with a mesh filter, a renderer,
 * its own material from SpriteMaterial and this component. LateUpdate then turns the sprite
 * towards the view camera and steps through animation frames fetched from the shared SpriteCache.
 * Textures and meshes come from the cache, while the material belongs to this fish alone and is
 * destroyed with it.
 */
using UnityEngine;
using DorlaLix.Data;

namespace DorlaLix.Runtime
{
    /// <summary>
    /// One in-game swimmer: an animated 2D billboard in 3D space. Body colour tracks
    /// quality, and shiny swimmers get a sparkle attached.
    /// </summary>
    public sealed class SpriteFish : MonoBehaviour
    {
        private SpriteCache _cache;
        private Material _material;
        private Color _tint;
        private MeshFilter _filter;
        private float _frameTime;
        private int _frame;

        public FishDef Def { get; private set; }
        public Quality Quality { get; private set; }
        public bool Shiny { get; private set; }

        /// <summary>
        /// Returns null, before any GameObject exists, when frame 0 has no texture or mesh in the
        /// cache or no supported shader was found. The uniform scale sizes the whole sprite to
        /// lengthMeters, and quality and shiny are passed on to Sparkle.Attach for every fish.
        /// </summary>
        public static SpriteFish Create(SpriteCache cache, FishDef def, Quality quality,
            Vector3 position, float lengthMeters, bool shiny = false)
        {
            var tex0 = cache.Frame(def, 0, shiny);
            var mesh0 = cache.FrameMesh(def, 0);
            if (tex0 == null || mesh0 == null) return null;

            Material m = SpriteMaterial.Create(tex0, Tint(quality));
            if (m == null) return null;

            var go = new GameObject("WF " + def.Name);
            go.transform.position = position;
            go.transform.localScale = Vector3.one * lengthMeters;

            MeshFilter filter = go.AddComponent<MeshFilter>();
            filter.sharedMesh = mesh0;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = m;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;

            var fish = go.AddComponent<SpriteFish>();
            fish.Def = def;
            fish.Quality = quality;
            fish.Shiny = shiny;
            fish._cache = cache;
            fish._material = m;
            // Kept as the base colour, so Blend always mixes from the quality tint and never from
            // an earlier blended colour.
            fish._tint = Tint(quality);
            fish._filter = filter;

            Sparkle.Attach(go.transform, quality, shiny, lengthMeters);
            return fish;
        }

        public static Color Tint(Quality q)
        {
            // Falls back to white when the table entry is not a colour string that ColorUtility
            // can parse.
            return ColorUtility.TryParseHtmlString(QualityInfo.Tint[(int)q], out var c)
                ? c : Color.white;
        }

        /// <summary>Blend the quality tint towards a colour.</summary>
        public void Blend(Color c, float amount)
        {
            if (_material != null)
                SpriteMaterial.SetColor(_material, Color.Lerp(_tint, c, Mathf.Clamp01(amount)));
        }

        public bool UprightOnly = true;

        private void LateUpdate()
        {
            // Billboard towards the camera (keeps the sprite readable as it turns).
            Camera cam = UnityUtil.ViewCamera();
            if (cam != null)
            {
                Vector3 toCam = cam.transform.position - transform.position;
                if (UprightOnly) toCam.y = 0f;   // keep swimmers level
                // When the camera is straight above or at the same spot, the flattened vector is
                // near zero and the rotation is left as it was instead of normalising it. Looking
                // along -toCam points the local forward axis away from the camera.
                if (toCam.sqrMagnitude > 1e-6f)
                    transform.rotation = Quaternion.LookRotation(-toCam.normalized, Vector3.up);
            }

            // Advance the embedded animation.
            if (Def.Visual.Frames.Length > 1 && Def.Visual.Fps > 0)
            {
                _frameTime += Time.deltaTime;
                float spf = 1f / Def.Visual.Fps;
                // At most one frame advances per call and the leftover time is kept. At 8 fps a
                // frame lasts 0.125 s, so a 0.3 s hitch advances one frame now and works off the
                // rest over the next calls.
                if (_frameTime >= spf)
                {
                    _frameTime -= spf;
                    _frame = (_frame + 1) % Def.Visual.Frames.Length;
                    var tex = _cache.Frame(Def, _frame, Shiny);
                    var mesh = _cache.FrameMesh(Def, _frame);
                    if (tex != null) SpriteMaterial.SetTexture(_material, tex);
                    if (mesh != null) _filter.sharedMesh = mesh;   // per-frame trimmed outline
                }
            }
        }

        private void OnDestroy()
        {
            if (_material != null) Destroy(_material);
        }

        /// <summary>World length in metres from the catalogue size and a scale factor.</summary>
        public static float LengthMeters(FishDef def, float scale)
        {
            // Length grows with the 0.6 power of real size, so large species shrink more than
            // small ones. For example, 50 cm gives 0.5^0.6 × 1.2 ≈ 0.79 m. Anything under about 16
            // cm hits the 0.4 m floor and anything over about 14.6 m hits the 6 m cap, before
            // scale is applied.
            float real = def.Wf.AvgSizeCm / 100f;
            return Mathf.Clamp(Mathf.Pow(Mathf.Max(0.04f, real), 0.6f) * 1.2f, 0.4f, 6f) * scale;
        }
    }
}
