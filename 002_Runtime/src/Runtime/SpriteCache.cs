/*
 * Loads a fish catalog from a JSON file in the per-user local application data folder, maps it
 * into FishDef entries, and serves each entry's sprite frames as point-filtered textures with
 * matching meshes. Load must run before Find, Frame or Preload, since they read Defs, which starts
 * empty. Frame loads each PNG once, builds its mesh from the pixels, then caches both under the
 * frame's file name. The negative overload reloads the same file under a "neg:" key and inverts
 * it. Failed loads are never cached, so a later call tries again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using DorlaLix.Data;

namespace DorlaLix.Runtime
{
    /// Loads the extractor's cache of WEBFISHING fish sprites and maps them into FishDefs.
    public sealed class SpriteCache
    {
        public static string Root =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorlaLix", "cache");

        public WfCatalog? Catalog { get; private set; }
        public List<FishDef> Defs { get; private set; } = new();
        public string FishDefHash { get; private set; } = "";
        public string? Error { get; private set; }
        public bool Loaded => Catalog != null;

        private readonly Dictionary<string, Texture2D> _textures = new();
        private readonly Dictionary<string, Mesh> _meshes = new();

        public Mesh? FrameMesh(FishDef def, int frame)
        {
            if (Frame(def, frame) == null) return null;
            // Calling Frame first makes sure the mesh has been built; the same clamped index then
            // picks the file name that keys the mesh.
            return _meshes.TryGetValue(def.Visual.Frames[Mathf.Clamp(frame, 0, def.Visual.Frames.Length - 1)], out var m) ? m : null;
        }

        /// Loads the cache and maps every WEBFISHING fish (nothing else is mapped).
        public bool Load(MappingConfig map)
        {
            var path = Path.Combine(Root, "fishdefs.wf.json");
            // A missing file leaves Catalog and Defs as they were.
            if (!File.Exists(path)) { Error = "no WEBFISHING cache yet (run the extractor)"; return false; }
            try
            {
                Catalog = JsonFile.Read<WfCatalog>(path);
                Defs = FishMapper.MapAll(Catalog, map);
                FishDefHash = Hashing.FishDefHash(Catalog);
                return true;
            }
            catch (Exception e) { Error = "cache unreadable: " + e.Message; Catalog = null; return false; }
        }

        public FishDef? Find(string idOrName)
        {
            if (string.IsNullOrEmpty(idOrName)) return null;
            var q = idOrName.Trim().ToLowerInvariant();
            // Three passes in falling strictness: exact id, with or without the "wf:" prefix, then
            // exact name, then a substring of name or id. For example, "  Bass " becomes "bass"
            // and matches the id "wf:bass" in the first pass.
            return Defs.FirstOrDefault(d => d.Id == q || d.Id == "wf:" + q)
                ?? Defs.FirstOrDefault(d => d.Name.ToLowerInvariant() == q)
                ?? Defs.FirstOrDefault(d => d.Name.ToLowerInvariant().Contains(q) || d.Id.Contains(q));
        }

        public Texture2D? Frame(FishDef def, int frame)
        {
            if (def.Visual.Frames.Length == 0) return null;
            // The index is clamped, so frame 9 on a three-frame fish gives the last frame, and -1
            // gives the first.
            var file = def.Visual.Frames[Mathf.Clamp(frame, 0, def.Visual.Frames.Length - 1)];
            if (_textures.TryGetValue(file, out var cached)) return cached;
            var path = Path.Combine(Root, "fish", file);
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "wf_" + file, filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp };
            if (!File.Exists(path) || !tex.LoadImage(File.ReadAllBytes(path), false)) { UnityEngine.Object.Destroy(tex); return null; }
            tex.filterMode = FilterMode.Point;
            // The mesh is built before Apply(false, true), because that call drops the CPU copy of
            // the pixels and GetPixels32 would no longer work.
            _meshes[file] = SpriteMesh.Build(tex.GetPixels32(), tex.width, tex.height, 128, "wf_mesh_" + file);
            tex.Apply(false, true);
            _textures[file] = tex;
            return tex;
        }

        /// The frame's negative (shiny visual): colour channels inverted, alpha kept,
        /// loaded separately from the cached frame file and cached under its own key.
        public Texture2D? Frame(FishDef def, int frame, bool negative)
        {
            if (!negative) return Frame(def, frame);
            if (def.Visual.Frames.Length == 0) return null;
            var file = def.Visual.Frames[Mathf.Clamp(frame, 0, def.Visual.Frames.Length - 1)];
            var key = "neg:" + file;
            if (_textures.TryGetValue(key, out var cached)) return cached;
            // This confirms the file exists and decodes. The file is then read again because the
            // cached texture is no longer readable.
            if (Frame(def, frame) == null) return null;
            var path = Path.Combine(Root, "fish", file);
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "wf_neg_" + file, filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp };
            if (!tex.LoadImage(File.ReadAllBytes(path), false)) { UnityEngine.Object.Destroy(tex); return null; }
            var p = tex.GetPixels32();
            // This is a full inversion with no scaling: a red of 200 becomes 55.
            for (int i = 0; i < p.Length; i++) p[i] = new Color32((byte)(255 - p[i].r), (byte)(255 - p[i].g), (byte)(255 - p[i].b), p[i].a);
            tex.SetPixels32(p);
            tex.filterMode = FilterMode.Point;
            tex.Apply(false, true);
            _textures[key] = tex;
            return tex;
        }

        /// Preload every frame referenced by the mapped catalog; returns the count that failed to load.
        public int Preload()
        {
            int n = 0;
            foreach (var d in Defs)
            {
                // Each frame index is counted separately, so one fish can add several failures.
                for (int i = 0; i < d.Visual.Frames.Length; i++)
                    if (Frame(d, i) == null) n++;
            }
            return n;
        }
    }
}
