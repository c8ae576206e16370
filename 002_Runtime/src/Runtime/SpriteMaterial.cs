/*
 * Makes per-object sprite and plain-colour materials by copying one template, built lazily from
 * the first supported shader in Candidates and cached in a static field. The template is set up
 * for alpha-tested, double-sided rendering. Create and CreatePlain copy it, then set texture and
 * colour through both URP and built-in property names, so the same calls work whichever shader was
 * found. SetBlend rewrites the surface settings of an existing material, and each float write is
 * skipped when the shader lacks that property.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace DorlaLix.Runtime
{
    /// <summary>
    /// Builds sprite materials from the first supported shader among a list of
    /// candidates, set up for alpha-tested cutout rendering.
    /// </summary>
    public static class SpriteMaterial
    {
        private static Material _template;

        public static Material Create(Texture2D tex, Color tint)
        {
            // If no candidate shader is supported the template stays null, so the search is
            // repeated on every later call and null is returned each time.
            if (_template == null) _template = BuildTemplate();
            if (_template == null) return null;

            // Each call returns a new material that the caller owns; SpriteFish destroys its copy
            // in OnDestroy.
            var m = new Material(_template) { name = "wf_sprite" };
            SetTexture(m, tex);
            SetColor(m, tint);
            return m;
        }

        /// <summary>
        /// A single-colour material: the white texture on the same shader as sprites,
        /// so alpha and depth behave identically; set <paramref name="blend"/> for
        /// translucent surfaces.
        /// </summary>
        public static Material CreatePlain(Color color, PlainBlend blend = PlainBlend.Opaque)
        {
            if (_template == null) _template = BuildTemplate();
            if (_template == null) return null;

            var m = new Material(_template) { name = "wf_plain" };
            SetTexture(m, Texture2D.whiteTexture);
            SetColor(m, color);
            SetBlend(m, blend);
            return m;
        }

        /// <summary>Switch a material between cutout, alpha, additive and multiply blending.</summary>
        public static void SetBlend(Material m, PlainBlend blend)
        {
            var (src, dst) = blend switch
            {
                PlainBlend.Alpha    => (BlendMode.SrcAlpha, BlendMode.OneMinusSrcAlpha),
                PlainBlend.Additive => (BlendMode.One, BlendMode.One),
                PlainBlend.Multiply => (BlendMode.DstColor, BlendMode.Zero),
                _                   => (BlendMode.One, BlendMode.Zero),
            };
            // Only Opaque counts as non-transparent and keeps alpha testing with One/Zero
            // blending. Alpha, Additive and Multiply turn depth writing off and move into the
            // transparent queue.
            bool transparent = blend != PlainBlend.Opaque;

            Set(m, "_Surface", transparent ? 1f : 0f);
            Set(m, "_Blend", blend switch
            {
                PlainBlend.Multiply => 3f,
                PlainBlend.Additive => 2f,
                _ => 0f,
            });
            Set(m, "_SrcBlend",  (float)src);
            Set(m, "_DstBlend",  (float)dst);
            // In transparent modes the destination alpha is kept (source alpha × Zero +
            // destination alpha × One); in opaque mode the source alpha replaces it.
            Set(m, "_SrcBlendAlpha", transparent ? 0f : 1f);
            Set(m, "_DstBlendAlpha", transparent ? 1f : 0f);
            Set(m, "_ZWrite", transparent ? 0f : 1f);
            // In Unity's CullMode numbering, 2 culls back faces for translucent surfaces and 0
            // keeps cutout surfaces double-sided like the template.
            Set(m, "_Cull",   transparent ? 2f : 0f);
            Set(m, "_AlphaClip", transparent ? 0f : 1f);

            if (transparent) { m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                               m.DisableKeyword("_ALPHATEST_ON"); }
            else             { m.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
                               m.EnableKeyword("_ALPHATEST_ON"); }

            m.renderQueue = transparent ? 3000 : 2450;
        }

        private static void Set(Material m, string prop, float v)
        {
            if (m.HasProperty(prop)) m.SetFloat(prop, v);
        }

        public static void SetTexture(Material m, Texture tex)
        {
            if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", tex);
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex);
        }

        public static void SetColor(Material m, Color c)
        {
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            if (m.HasProperty("_Color")) m.SetColor("_Color", c);
        }

        // URP shaders first, then built-in fallbacks.
        private static readonly string[] Candidates =
        {
            "Universal Render Pipeline/Unlit",
            "Universal Render Pipeline/Simple Lit",
            "Universal Render Pipeline/Lit",
            "Sprites/Default",
            "Unlit/Transparent Cutout",
        };

        private static Material BuildTemplate()
        {
            var loaded = Resources.FindObjectsOfTypeAll<Shader>();

            // Candidate order decides the result: the first name that resolves to a supported
            // shader wins, and later names are not tried.
            foreach (var name in Candidates)
            {
                // Shaders already loaded are searched first, with Shader.Find as the fallback when
                // none of them carries the name.
                var shader = loaded.FirstOrDefault(s => s != null && s.name == name)
                             ?? Shader.Find(name);
                // isSupported rules out shaders that cannot run on the current hardware.
                if (shader == null || !shader.isSupported) continue;

                var mat = new Material(shader) { name = "wf_sprite_template" };

                if (mat.HasProperty("_AlphaClip")) mat.SetFloat("_AlphaClip", 1f);
                if (mat.HasProperty("_Cutoff")) mat.SetFloat("_Cutoff", 0.5f);
                if (mat.HasProperty("_Cull")) mat.SetFloat("_Cull", 0f);   // double sided
                if (mat.HasProperty("_Surface")) mat.SetFloat("_Surface", 0f);   // opaque/cutout
                mat.EnableKeyword("_ALPHATEST_ON");
                mat.renderQueue = 2450;   // AlphaTest

                ShaderName = name;
                return mat;
            }

            // Returning null here leaves ShaderName at "(none)".
            return null;
        }

        /// <summary>Name of the shader the template was built from.</summary>
        public static string ShaderName { get; private set; } = "(none)";
    }
}
