using System;
using System.Collections.Generic;
using System.Linq;

namespace DorlaLix.Data;

/// <summary>
/// One catch an HTF bait can offer.
/// </summary>
public sealed class NativeCatch
{
    public string Name;
    public int Id;
    public float Weight;       // base weight
    public int Worth;          // catch value
    public int MaxHp;
    public bool IsBoss;
    public bool Foreign;       // belongs to another island
}

/// <summary>
/// An HTF bait with its price and the catches it can offer.
/// </summary>
public sealed class NativeBait
{
    public int Index;
    public string Name;
    public int Cost;
    public bool Euro;
    public List<NativeCatch> Catches = new List<NativeCatch>();
}

/// <summary>
/// One lure drawn from the native economy: its bait, the total native weight and
/// what the bait's eligible catches are worth.
/// </summary>
public sealed class LureStats
{
    public int Tier;                 // position on the price ladder
    public NativeBait Bait;
    public float NativeWeightTotal;  // sum of the non-foreign catch weights
    public float AvgWorth;           // weight-averaged worth of the eligible catches
    public int MaxRegularWorth;      // costliest eligible catch
    public float AvgHp;              // weight-averaged max hp, same shape as AvgWorth
}

public static class NativeEconomy
{
    /// <summary>Baits with fewer non-boss, non-foreign catches are skipped.</summary>
    public const int MinSpeciesForGeneralLure = 4;

    /// <summary>
    /// One lure per bait name: non-Euro baits with at least
    /// MinSpeciesForGeneralLure non-boss, non-foreign catches, cheapest first.
    /// </summary>
    public static List<LureStats> GeneralLures(IEnumerable<NativeBait> baits)
    {
        // Grouping keeps the first bait of each name in input order, before sorting. A later,
        // cheaper bait with the same name is dropped.
        var ladder = baits
            .Where(b => !b.Euro && b.Catches.Count(c => !c.IsBoss && !c.Foreign) >= MinSpeciesForGeneralLure)
            .GroupBy(b => b.Name)
            .Select(g => g.First())          // first bait of each name
            .OrderBy(b => b.Cost)
            .ThenBy(b => b.Index)            // stable sort(): source listing order
            .ToList();

        var lures = new List<LureStats>();
        // Tier is the position after sorting, so inserting a cheaper bait shifts every tier above
        // it.
        for (int t = 0; t < ladder.Count; t++)
        {
            // Zero-weight catches drop out of the averages and the max, along with bosses and
            // foreign catches.
            var cs = ladder[t].Catches.Where(c => !c.IsBoss && !c.Foreign && c.Weight > 0f).ToList();
            float total = cs.Sum(c => c.Weight);
            lures.Add(new LureStats
            {
                Tier = t,
                Bait = ladder[t],
                NativeWeightTotal = ladder[t].Catches.Where(c => !c.Foreign).Sum(c => Math.Max(0f, c.Weight)),
                AvgWorth = total > 0f ? cs.Sum(c => c.Worth * c.Weight) / total : 0f,
                MaxRegularWorth = cs.Count > 0 ? cs.Max(c => c.Worth) : 0,
                AvgHp = total > 0f ? cs.Sum(c => c.MaxHp * c.Weight) / total : 0f,
            });
        }
        return lures;
    }
}
