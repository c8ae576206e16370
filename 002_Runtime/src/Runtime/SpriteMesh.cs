using UnityEngine;
using DorlaLix.Data;

namespace DorlaLix.Runtime
{
    /// <summary>
    /// Builds a sprite mesh from textured quads covering only the opaque regions of a
    /// frame instead of the whole mostly transparent image. The quad UVs match the
    /// pixel coordinates, so the result looks the same as a full quad.
    /// </summary>
    public static class SpriteMesh
    {
        public static Mesh Build(Color32[] px, int w, int h, byte alphaCutoff = 128,
            string name = "wf_sprite_mesh")
        {
            // Rect detection works on alpha only. Rects come back in pixel units and are
            // normalised below.
            var alpha = new byte[px.Length];
            for (int i = 0; i < px.Length; i++) alpha[i] = px[i].a;
            var rects = SpriteRects.Build(alpha, w, h, alphaCutoff);

            var verts = new Vector3[rects.Count * 4];
            var uvs = new Vector2[rects.Count * 4];
            var tris = new int[rects.Count * 6];

            for (int r = 0; r < rects.Count; r++)
            {
                PixelRect rect = rects[r];
                // Example: w 64, X 16, W 8 gives u0 0.25 and u1 0.375.
                float u0 = rect.X / (float)w;
                float u1 = (rect.X + rect.W) / (float)w;
                float v0 = rect.Y / (float)h;
                float v1 = (rect.Y + rect.H) / (float)h;

                // Two triangles per rect, wound clockwise as seen from the front.
                int v = r * 4;
                // Subtracting 0.5 centres the image on the origin within -0.5..0.5, so a
                // localScale of lengthMeters sets the world size directly.
                verts[v + 0] = new Vector3(u0 - 0.5f, v0 - 0.5f, 0f);
                verts[v + 1] = new Vector3(u1 - 0.5f, v0 - 0.5f, 0f);
                verts[v + 2] = new Vector3(u1 - 0.5f, v1 - 0.5f, 0f);
                verts[v + 3] = new Vector3(u0 - 0.5f, v1 - 0.5f, 0f);
                uvs[v + 0] = new Vector2(u0, v0);
                uvs[v + 1] = new Vector2(u1, v0);
                uvs[v + 2] = new Vector2(u1, v1);
                uvs[v + 3] = new Vector2(u0, v1);

                int t = r * 6;
                tris[t + 0] = v;
                tris[t + 1] = v + 2;
                tris[t + 2] = v + 1;
                tris[t + 3] = v;
                tris[t + 4] = v + 3;
                tris[t + 5] = v + 2;
            }

            var mesh = new Mesh { name = name };
            // 16-bit indices stop at 65535 vertices. Past 65000 vertices, about 16250 rects,
            // 32-bit indices are used.
            if (verts.Length > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices = verts;
            mesh.uv = uvs;
            mesh.triangles = tris;
            mesh.RecalculateNormals();

            // Fixed bounds: a swimming fish must not vanish at the screen edge just
            // because the current frame's quads sit in a corner.
            mesh.bounds = new Bounds(Vector3.zero, new Vector3(1f, 1f, 0.01f));
            // Frees the CPU-side copy. The mesh can no longer be read or edited from script
            // afterwards.
            mesh.UploadMeshData(true);
            return mesh;
        }
    }
}
