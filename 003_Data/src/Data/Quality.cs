using System;
using Newtonsoft.Json;

namespace DorlaLix.Data;

/// <summary>
/// Quality tier of a caught instance, from lowest to highest.
/// </summary>
[JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
public enum Quality
{
    /// <summary>
    /// Order is load-bearing. Roll casts the index to Quality, and WfWorth and Tint are indexed the
    /// same way, so Count must stay 6.
    /// </summary>
    Normal,
    Shining,
    Glistening,
    Opulent,
    Radiant,
    Alpha,
}

public static class QualityInfo
{
    public const int Count = 6;

    /// <summary>Per-tier worth multipliers.</summary>
    public static readonly float[] WfWorth = { 1f, 1.8f, 4f, 6f, 10f, 15f };

    /// <summary>
    /// Display tints per tier, kept as hex strings.
    /// </summary>
    public static readonly string[] Tint =
    {
        "#ffffff", "#e5f5f0", "#eafcf5", "#d5fcf5", "#fcf0d5", "#fcd5df",
    };

    /// <summary>Name prefix for an instance, e.g. "Opulent "; empty for Normal.</summary>
    public static string Prefix(Quality q) => q == Quality.Normal ? "" : q + " ";

    /// <summary>
    /// Draws once per tier; the highest tier whose draw falls below its chance
    /// wins (Normal if none). `boost` multiplies every tier's chance.
    /// `next01` supplies [0,1) draws.
    /// </summary>
    public static Quality Roll(float[] chances, Func<double> next01, float boost = 1f)
    {
        var q = Quality.Normal;
        if (chances == null)
        {
            return q;
        }

        // Every tier consumes one draw even after a hit, so a seeded sequence stays aligned.
        // Entries beyond Count are ignored.
        for (int i = 0; i < chances.Length && i < Count; i++)
        {
            // A later tier overrides an earlier hit. A chance × boost of 1 or more always hits.
            if (next01() < chances[i] * boost)
            {
                q = (Quality)i;
            }
        }

        return q;
    }
}
