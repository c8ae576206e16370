/*
 * Tests WfCatch. Eligible filters species by the island's water, and Roll decides whether a bite
 * is a WEBFISHING fish and which one. Make builds the item tag for a caught fish, and
 * MakeKeyUnique with Find keeps each tag apart by item id and weight multiplier.
 */
using System;
using System.Collections.Generic;
using DorlaLix.Core;
using DorlaLix.Data;
using Xunit;

namespace DorlaLix.Tests.Core;

public class WfCatchTests
{
    static FishDef Fish(string id, ZoneRule zone, float spawn, bool rare = false) => new FishDef
    {
        Id = id,
        Htf = new HtfTargets
        {
            Zone = zone, SpawnWeight = spawn, RelativeWorth = 1f, RelativeHp = 1f, UltraRare = rare,
            WeightKgMean = 2f, WeightSpread = 0.35f, WeightKgMin = 0.6f, WeightKgMax = 6f,
        },
    };

    // 30 native weight; a 25% share makes the WEBFISHING weight 10, so a bite is WF iff r1 < 0.25.
    static readonly LureStats Lure = new() { Tier = 2, NativeWeightTotal = 30f, AvgWorth = 100f, MaxRegularWorth = 1000, AvgHp = 50f };
    static readonly FishDef Trout = Fish("wf:trout", ZoneRule.Freshwater, 1f), Carp = Fish("wf:carp", ZoneRule.Anywhere, 3f);
    /// <summary>
    /// Tuna is saltwater and drops out, so with these arguments only Trout and Carp remain.
    /// </summary>
    static readonly List<FishDef> Here = WfCatch.Eligible(new[] { Trout, Fish("wf:tuna", ZoneRule.Saltwater, 50f), Carp }, 0, 5, false, 0);

    [Fact]
    public void TheWfShareOfBitesAndTheSpeciesFollowTheWeights()
    {
        var cfg = new MappingConfig { WfCatchShare = 0.25f };
        Assert.Equal(new[] { Trout, Carp }, Here);   // no saltwater fish on a freshwater island
        // Spawn weights 1 and 3 split the species roll at 0.25: an r2 of 0.249 gives trout and
        // 0.251 gives carp.
        Assert.Same(Trout, WfCatch.Roll(Lure, Here, cfg, 0.249, 0.249));
        Assert.Same(Carp, WfCatch.Roll(Lure, Here, cfg, 0.249, 0.251));
        Assert.Null(WfCatch.Roll(Lure, Here, cfg, 0.251, 0.1));
    }

    [Fact]
    public void AForcedRollAlwaysBringsAWfFishWhenOneCanBite()
    {
        var none = new MappingConfig { WfCatchShare = 0f };
        // With a share of 0, an r1 of exactly 0 still forces a WEBFISHING fish while 0.01 doesn't;
        // with no eligible fish nothing bites.
        Assert.NotNull(WfCatch.Roll(Lure, Here, none, 0d, 0.99));
        Assert.Null(WfCatch.Roll(Lure, Here, none, 0.01, 0.99));
        Assert.Null(WfCatch.Roll(Lure, new List<FishDef>(), new MappingConfig(), 0d, 0.5));
    }

    [Fact]
    public void ATagIsWorthTheSellValueOnceTheGameMultipliesByItsWeight()
    {
        var eco = new EconomyConfig();
        var tag = WfCatch.Make(Trout, Lure, eco, new Rng(42), 5, 9, "Ann", Quality.Opulent);
        // The mean weight is 2 kg and AvgWorth is 100, so the expected sell price is ceil(100 × 2
        // × √(kg/2)); Worth × WeightMultiplier may miss it by at most one multiplier.
        double sell = Math.Ceiling(100 * 2 * Math.Sqrt(tag.WeightKg / 2f));   // Opulent pays x2
        Assert.InRange(tag.Worth * tag.WeightMultiplier, sell - tag.WeightMultiplier, sell + tag.WeightMultiplier);
        Assert.Equal(tag.WeightKg / 2f, tag.WeightMultiplier, 1e-4f);
        // MaxHp is AvgHp 50 times RelativeHp 1, and an ordinary fish isn't drip while an UltraRare
        // one is.
        Assert.Equal((Quality.Opulent, 50, 2, 5, 9UL, false), (tag.Quality, tag.MaxHp, tag.LureTier, tag.ItemId, tag.HookerId, tag.Drip));
        Assert.True(tag.IsValid(out _));
        Assert.True(WfCatch.Make(Fish("wf:golden", ZoneRule.Anywhere, 1f, rare: true), Lure, eco, new Rng(1), 5, 9, "Ann", null).Drip);
    }

    [Fact]
    public void KeysAreMadeUniqueSoASavedBodyFindsOnlyItsOwnTag()
    {
        var old = new WfItemTag { ItemId = 5, WeightMultiplier = 1.2f };
        var other = new WfItemTag { ItemId = 6, WeightMultiplier = 1.3f };
        var tags = new List<WfItemTag> { old, other };
        var twin = new WfItemTag { ItemId = 5, WeightMultiplier = 1.2f };
        var plain = new WfItemTag { ItemId = 6, WeightMultiplier = 1f };
        var apart = new WfItemTag { ItemId = 5, WeightMultiplier = 1.3f };
        foreach (var t in new[] { twin, plain, apart }) { WfCatch.MakeKeyUnique(t, tags); tags.Add(t); }
        // twin clashes with old at (5, 1.2) and is nudged just above it; plain has no clash but is
        // still moved off 1; apart's (5, 1.3) is unused, so it stays.
        Assert.InRange(twin.WeightMultiplier, 1.20001f, 1.201f);
        Assert.NotEqual(1f, plain.WeightMultiplier);
        Assert.Equal(1.3f, apart.WeightMultiplier);
        Assert.Same(old, WfCatch.Find(tags, 5, 1.2f));
        Assert.Same(twin, WfCatch.Find(tags, 5, twin.WeightMultiplier));
        // Find matches item id and multiplier exactly, so a multiplier of 1 no longer finds plain.
        Assert.Null(WfCatch.Find(tags, 6, 1f));
    }
}
