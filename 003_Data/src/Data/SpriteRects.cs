using System.Collections.Generic;

namespace DorlaLix.Data;

/// <summary>An axis-aligned rect of a sprite's opaque pixels (w/h in pixels).</summary>
public struct PixelRect
{
    public int X, Y, W, H;
    public PixelRect(int x, int y, int w, int h) { X = x; Y = y; W = w; H = h; }
}

public static class SpriteRects
{
    /// <summary>
    /// Greedy horizontal-run merge: scanning rows top-down, each maximal run of
    /// opaque pixels either extends a run in the previous row (identical x-extent)
    /// or starts a new rect. Every opaque pixel ends up in exactly one rect and no
    /// rect covers a transparent pixel.
    /// </summary>
    public static List<PixelRect> Build(byte[] alpha, int w, int h, byte cutoff = 128)
    {
        var rects = new List<PixelRect>();
        var prev = new Dictionary<long, int>();
        var cur = new Dictionary<long, int>();
        for (int y = 0; y < h; y++)
        {
            cur.Clear();
            int row = y * w;
            int x = 0;
            while (x < w)
            {
                // The cutoff value itself counts as opaque.
                if (alpha[row + x] < cutoff) { x++; continue; }
                int start = x;
                while (x < w && alpha[row + x] >= cutoff) x++;
                // Packs start and exclusive end into one key. The uint cast stops sign extension
                // from clobbering start.
                long key = ((long)start << 32) | (uint)x;
                int idx;
                // Only a run with the exact same start and end extends a rect, so a triangle
                // yields one rect per row.
                if (prev.TryGetValue(key, out idx))
                {
                    // List<PixelRect> returns copies, so the struct is changed and then written
                    // back.
                    var r = rects[idx]; r.H++; rects[idx] = r;
                    cur[key] = idx;
                }
                else
                {
                    rects.Add(new PixelRect(start, y, x - start, 1));
                    cur[key] = rects.Count - 1;
                }
            }
            // Swapping reuses both dictionaries. cur is cleared at the next row, so runs only
            // match the row directly above.
            var swap = prev; prev = cur; cur = swap;
        }
        return rects;
    }
}
