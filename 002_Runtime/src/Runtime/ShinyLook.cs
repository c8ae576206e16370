using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DorlaLix.Runtime
{
    /// Shiny variant appearance: swaps the fish materials for NEGATIVES — copies of
    /// the originals with the colour maps inverted (scaled to 88 % so the result is
    /// not near-black), or the tint colours inverted when there is no colour map,
    /// and any emission/glow switched off. Shiny fish also carry the world-space
    /// star sparkle.
    ///
    /// The swap must be DYNAMIC, not a snapshot: the game can rebind the fish
    /// materials, which undoes a one-shot conversion. So the shiny behaviour
    /// re-checks the renderers on a short timer and re-applies the negative swap
    /// whenever an original material has come back. Negatives are cached per source
    /// material, inverted maps per source texture.
    public sealed class ShinyLook : MonoBehaviour
    {
        /// <summary>
        /// IsOurs also matches by this name part, so a copy of a negative that is not in Ours, such
        /// as a per-renderer instance whose name keeps the marker, is never inverted a second time.
        /// </summary>
        private const string Marker = " (DorlaLix shiny)";

        /// <summary>
        /// Static caches shared by every ShinyLook, keyed by the source material, so all shiny fish
        /// using one material share one negative.
        /// </summary>
        private static readonly Dictionary<Material, Material> Negatives = new Dictionary<Material, Material>();
        private static readonly HashSet<Material> Ours = new HashSet<Material>();
        private static readonly Dictionary<Texture, Texture2D> Inverted = new Dictionary<Texture, Texture2D>();
        /// <summary>
        /// Each distinct report line is logged only once per session.
        /// </summary>
        private static readonly HashSet<string> Reported = new HashSet<string>();

        private Renderer[] _renderers = new Renderer[0];
        /// <summary>
        /// Material arrays from before the swap, per renderer; Remove puts these back.
        /// </summary>
        private readonly Dictionary<Renderer, Material[]> _originals = new Dictionary<Renderer, Material[]>();
        private ParticleSystem _sparkle;
        private float _nextCheck;
        private bool _withSparkle = true;

        /// Apply (or re-apply) the shiny look to a fish root.
        public static ShinyLook Apply(GameObject root, bool sparkle = true)
        {
            if (root == null) return null;
            var look = root.GetComponent<ShinyLook>();
            // The sparkle flag only counts when the component is first added; a later Apply keeps
            // the earlier choice.
            if (look == null)
            {
                look = root.AddComponent<ShinyLook>();
                look._withSparkle = sparkle;
            }
            // Refresh collects the renderers again, so children added since the last Apply are
            // swapped too.
            look.Refresh();
            return look;
        }

        /// Back to the original materials (e.g. when unregistered after a reload).
        public static void Remove(GameObject root)
        {
            var look = root != null ? root.GetComponent<ShinyLook>() : null;
            if (look == null) return;
            foreach (var pair in look._originals)
                if (pair.Key != null) pair.Key.sharedMaterials = pair.Value;
            if (look._sparkle != null) Object.Destroy(look._sparkle.gameObject);
            look.enabled = false;   // its re-check this frame would swap the negatives back in
            Object.Destroy(look);
        }

        public static bool Is(GameObject go) => go != null && go.GetComponent<ShinyLook>() != null;

        private void Refresh()
        {
            // Includes inactive children. Only mesh and skinned mesh renderers are swapped, so the
            // sparkle's own particle renderer is never touched.
            _renderers = GetComponentsInChildren<Renderer>(true)
                .Where(r => r is MeshRenderer || r is SkinnedMeshRenderer)
                .ToArray();
            foreach (var r in _renderers) Swap(r);
            if (_sparkle == null && _withSparkle) AddSparkle();
        }

        private void Swap(Renderer r)
        {
            var mats = r.sharedMaterials;
            // The originals are recorded only while no negative is present. After a partial rebind
            // the first fully original set is kept rather than a mix of originals and negatives.
            if (!mats.Any(IsOurs)) _originals[r] = (Material[])mats.Clone();
            bool changed = false;
            // sharedMaterials returns an array copy, so the edited array must be assigned back. It
            // is assigned only when a slot actually changed.
            for (int i = 0; i < mats.Length; i++)
            {
                if (mats[i] == null || IsOurs(mats[i])) continue;
                mats[i] = Negative(mats[i]);
                changed = true;
            }
            if (changed) r.sharedMaterials = mats;
        }

        /// The game can rebind the fish materials, and a renderer can end up holding an
        /// entirely new material instance. Put the negative back whenever that happens,
        /// re-checking at a small fixed rate in unscaled time.
        private void LateUpdate()
        {
            // Unscaled time keeps the re-check running while the game is paused with a zero time
            // scale.
            if (Time.unscaledTime < _nextCheck) return;
            _nextCheck = Time.unscaledTime + 0.5f;
            int liveLayer = -1;
            foreach (var r in _renderers)
            {
                if (r == null) continue;
                // The layer of the first enabled, active renderer stands for the fish's current
                // render layer.
                if (liveLayer < 0 && r.enabled && r.gameObject.activeInHierarchy) liveLayer = r.gameObject.layer;
                // Only renderers still holding a non-null material that is not a negative get
                // swapped again.
                if (r.sharedMaterials.Any(m => m != null && !IsOurs(m))) Swap(r);
            }
            // The sparkle must track the fish's render layer so the particles render
            // together with the fish.
            if (_sparkle != null && liveLayer >= 0 && _sparkle.gameObject.layer != liveLayer)
                _sparkle.gameObject.layer = liveLayer;
        }

        private void AddSparkle()
        {
            Bounds? b = null;
            foreach (var r in _renderers)
            {
                if (r == null) continue;
                // Starting from the first renderer's bounds keeps the default zero bounds, and the
                // world origin with them, out of the union.
                if (b == null) b = r.bounds;
                else { var bb = b.Value; bb.Encapsulate(r.bounds); b = bb; }
            }
            // With no renderers there is no sparkle. _sparkle stays null, so a later Apply tries
            // again.
            if (b == null) return;
            var size = b.Value.size;
            var scale = transform.lossyScale;
            // World size divided per axis by the lossy scale gives the size under this transform.
            // For example, 2 m of bounds at scale 4 gives 0.5. The 0.001 floor avoids a division
            // by zero at zero scale.
            var localSize = new Vector3(size.x / Mathf.Max(0.001f, Mathf.Abs(scale.x)),
                                        size.y / Mathf.Max(0.001f, Mathf.Abs(scale.y)),
                                        size.z / Mathf.Max(0.001f, Mathf.Abs(scale.z)));
            var localCenter = transform.InverseTransformPoint(b.Value.center);
            _sparkle = Sparkle.AttachBox(transform, localCenter, localSize, Mathf.Max(size.x, size.z));
        }

        private static bool IsOurs(Material m) => m != null && (Ours.Contains(m) || m.name.Contains(Marker));

        /// The negative of a material: same shader and texture set, inverted colours.
        private static Material Negative(Material src)
        {
            // A negative passed in comes back unchanged, so colours are never inverted twice.
            if (IsOurs(src)) return src;
            // A cached negative counts only while it still exists; a destroyed one is rebuilt.
            if (Negatives.TryGetValue(src, out var cached) && cached != null) return cached;
            // Full copy (keeps variant keywords and textures); the name marker and the
            // Ours set identify it as a negative.
            var neg = new Material(src);
            neg.name = src.name + Marker;

            var shader = src.shader;
            var maps = new List<string>();
            var tints = new List<string>();
            for (int i = 0; i < shader.GetPropertyCount(); i++)
            {
                var name = shader.GetPropertyName(i);
                var type = shader.GetPropertyType(i);
                if (type == UnityEngine.Rendering.ShaderPropertyType.Texture)
                {
                    if (IsDataMap(name)) continue;
                    // Only colour textures that are currently a Texture2D are inverted. Render
                    // textures, cubemaps and empty slots are skipped.
                    if (src.GetTexture(name) is Texture2D t && t != null) maps.Add(name);
                }
                else if (type == UnityEngine.Rendering.ShaderPropertyType.Color && IsTint(name))
                    tints.Add(name);
            }
            // Only one of the two is inverted. When any colour map is inverted, the tint colours
            // keep their values.
            if (maps.Count > 0)
                foreach (var name in maps)
                    neg.SetTexture(name, InvertedCopy((Texture2D)src.GetTexture(name)));
            else
                foreach (var name in tints)
                {
                    var c = src.GetColor(name);
                    // Alpha is kept. For example, (0.2, 0.5, 1, 0.8) becomes (0.8, 0.5, 0, 0.8).
                    neg.SetColor(name, new Color(1f - c.r, 1f - c.g, 1f - c.b, c.a));
                }
            // Read before the keyword is disabled, so the report can say whether glow was on.
            bool glow = neg.IsKeywordEnabled("_EMISSION");
            neg.DisableKeyword("_EMISSION");
            // Stops the copy from feeding emission into global illumination.
            neg.globalIlluminationFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
            // Texture properties with these names are left as they are. Only colour, float and
            // range values are zeroed.
            for (int i = 0; i < shader.GetPropertyCount(); i++)
            {
                var name = shader.GetPropertyName(i);
                var lower = name.ToLowerInvariant();
                var type = shader.GetPropertyType(i);
                // Emission, glow and bloom properties — a negative fish must not emit light.
                if (lower.Contains("emissi") || lower.Contains("glow") || lower.Contains("bloom"))
                {
                    if (type == UnityEngine.Rendering.ShaderPropertyType.Color) neg.SetColor(name, Color.black);
                    else if (type == UnityEngine.Rendering.ShaderPropertyType.Float || type == UnityEngine.Rendering.ShaderPropertyType.Range)
                        neg.SetFloat(name, 0f);
                }
            }
            Negatives[src] = neg;
            Ours.Add(neg);
            var how = maps.Count > 0
                ? "inverted textures " + string.Join(",", maps)
                : tints.Count > 0 ? "inverted colours " + string.Join(",", tints) : "nothing to invert";
            var report = shader.name + ": " + how + (glow ? ", glow switched off" : "");
            if (Reported.Add(report)) Plugin.Log.LogInfo("shiny look: " + report);
            return neg;
        }

        /// Maps that must not be inverted (they hold data, not colour).
        private static bool IsDataMap(string name)
        {
            var lower = name.ToLowerInvariant();
            return lower.Contains("normal") || lower.Contains("bump") || lower.Contains("mask")
                || lower.Contains("noise") || lower.Contains("height") || lower.Contains("occlusion")
                || lower.Contains("metallic") || lower.Contains("specgloss") || lower.Contains("emission")
                || lower.Contains("detail");
        }

        private static bool IsTint(string name)
        {
            var lower = name.ToLowerInvariant();
            return lower.Contains("color") && !lower.Contains("emission") && !lower.Contains("spec")
                && !lower.Contains("shadow") && !lower.Contains("outline");
        }

        /// Reads the texture back through a temporary render target (so non-readable
        /// sources work too) and inverts its colour channels, scaled to 88 %: a fully
        /// inverted albedo gives near-black fish. Alpha is kept.
        private static Texture2D InvertedCopy(Texture2D src)
        {
            if (Inverted.TryGetValue(src, out var cached) && cached != null) return cached;
            // Blitting into a temporary target and reading that back works even when the source is
            // compressed or has no CPU-readable copy.
            var rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // ReadPixels reads from the active render target. The previous one is restored in the
            // finally block, even when the Blit or the read throws.
            var previous = RenderTexture.active;
            Texture2D copy;
            try
            {
                Graphics.Blit(src, rt);
                RenderTexture.active = rt;
                // The last argument false makes the copy sRGB, matching the sRGB temporary target.
                // No mipmaps are created.
                copy = new Texture2D(src.width, src.height, TextureFormat.RGBA32, false, false);
                copy.name = src.name + " (DorlaLix negative)";
                copy.filterMode = src.filterMode;
                copy.wrapMode = src.wrapMode;
                copy.ReadPixels(new Rect(0, 0, src.width, src.height), 0, 0);
            }
            finally
            {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(rt);
            }
            var pixels = copy.GetPixels32();
            for (int i = 0; i < pixels.Length; i++)
                pixels[i] = new Color32((byte)((255 - pixels[i].r) * 0.88f), (byte)((255 - pixels[i].g) * 0.88f),
                    (byte)((255 - pixels[i].b) * 0.88f), pixels[i].a);
            copy.SetPixels32(pixels);
            // Uploads without mipmaps and drops the CPU copy, so this texture cannot be read back
            // with GetPixels afterwards.
            copy.Apply(false, true);
            // Cached per source texture, so every negative using that map shares one inverted
            // copy.
            Inverted[src] = copy;
            return copy;
        }
    }
}
