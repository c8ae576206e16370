/*
 * Turns catalog fish records into definitions that carry spawn, size, zone, aggression, weight and
 * worth targets, then rescales worth and hp against spawn-weighted means. MapAll first calls Map
 * on each fish, which leaves RelativeWorth and RelativeHp at 1, and then overwrites both in a
 * second pass, so a definition from Map alone is not yet normalised. At runtime CanSpawn gates a
 * definition by bait tier, island position and a rain flag, which RainConditionActive derives.
 * InjectedWeights sizes the mapped fish's part of a lure's loot weight.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorlaLix.Data;

public sealed class HtfTargets
{
    public SizeClass SizeClass;
    public ZoneRule Zone;
    public float SpawnWeight;
    public int MinBaitTier;
    public float RelativeWorth;        // 1 = the spawn-weighted average
    public float RelativeHp;
    public Aggression Aggression;
    public float WeightKgMean;
    public float WeightSpread;
    public float WeightKgMin;
    public float WeightKgMax;
    /// <summary>
    /// Raw worth from WfWorth(wf); MapAll raises it to ValueSpreadExponent before comparing, so
    /// this field itself is never normalised.
    /// </summary>
    public float WfWorth;
    public bool UltraRare;
}

/// <summary>
/// Sprite data, but not pixel data: only the frame names and playback settings.
/// </summary>
public sealed class FishVisual
{
    public string[] Frames;
    public float Fps;
    public int Width;
    public int Height;
    public string Filter = "point";
    public bool Billboard = true;
}

public sealed class FishDef
{
    public string Id;                  // wf:trout
    public string Name;
    public WfFish Wf;
    public HtfTargets Htf;
    public FishVisual Visual;
}

public static class FishMapper
{
    /// <summary>
    /// These id sets are checked in ClassifySize before any length threshold, so a listed id gets
    /// its class whatever its AvgSizeCm.
    /// </summary>
    static readonly HashSet<string> Eels = new HashSet<string>
    {
        "wf:ocean_eel", "wf:lake_leech",
    };

    static readonly HashSet<string> Flats = new HashSet<string>
    {
        "wf:ocean_flounder", "wf:ocean_stingray", "wf:ocean_manta_ray",
        "wf:ocean_golden_manta_ray",
    };

    static readonly HashSet<string> Sharks = new HashSet<string>
    {
        "wf:lake_bullshark", "wf:ocean_greatwhiteshark", "wf:ocean_hammerhead_shark",
        "wf:ocean_dogfish", "wf:ocean_sawfish", "wf:rain_heliocoprion",
        "wf:lake_alligator",
    };

    /// <summary>
    /// Ids that bite without being classed as Shark.
    /// </summary>
    static readonly HashSet<string> ExtraBiters = new HashSet<string>
    {
        "wf:rain_leedsichthys",
    };

    /// <summary>
    /// Map every fish, then derive the comparative targets (worth/hp) against the
    /// spawn-weighted averages of all mapped fish. Worth is compared after raising
    /// it to cfg.ValueSpreadExponent, so the heavily skewed sell prices don't let a
    /// few valuable species dominate the scale. Both results are clamped to the
    /// configured ranges.
    /// </summary>
    public static List<FishDef> MapAll(WfCatalog catalog, MappingConfig cfg)
    {
        var defs = catalog.Fish.Select(f => Map(f, cfg)).ToList();
        var totalSpawnWeight = defs.Sum(d => d.Htf.SpawnWeight);
        // With zero or negative total spawn weight, for example an empty catalog, the relative
        // targets stay at 1 and no division by zero happens.
        if (totalSpawnWeight <= 0)
        {
            return defs;     // nothing eligible
        }

        // Example with alpha 0.5 and two fish of equal spawn weight worth 100 and 4: scaled values
        // 10 and 2, mean 6, relative worths 1.67 and 0.33 instead of a 25-to-1 spread; both lie
        // inside the default 0.25..4 clamp.
        double alpha = cfg.ValueSpreadExponent;
        // The 0.01 worth floor and 0.1 difficulty floor keep Pow and the later divisions away from
        // zero and negative inputs.
        double meanScaledWorth = defs.Sum(d => d.Htf.SpawnWeight
            * Math.Pow(Math.Max(0.01, d.Htf.WfWorth), alpha)) / totalSpawnWeight;
        double meanHp = defs.Sum(d => d.Htf.SpawnWeight
            * Math.Max(0.1, d.Wf.CatchDifficulty)) / totalSpawnWeight;

        foreach (var d in defs)
        {
            d.Htf.RelativeWorth = Clamp(
                (float)(Math.Pow(Math.Max(0.01, d.Htf.WfWorth), alpha) / meanScaledWorth),
                cfg.RelativeWorthMin, cfg.RelativeWorthMax);
            d.Htf.RelativeHp = Clamp(
                (float)(Math.Max(0.1, d.Wf.CatchDifficulty) / meanHp),
                cfg.RelativeHpMin, cfg.RelativeHpMax);
        }
        return defs;
    }

    public static FishDef Map(WfFish wf, MappingConfig cfg)
    {
        // Tier is clamped to 0..2 so it can index MinBaitTierByWfTier; with the default array, a
        // tier of 5 reads index 2 and needs bait tier 1.
        int tier = Math.Max(0, Math.Min(2, wf.Tier));
        var size = ClassifySize(wf, cfg);

        // Weight follows a power law of length: with the defaults, 100 cm gives 0.000012 × 100³ =
        // 12 kg, then clamped to 0.01..1500 kg.
        float meanKg = cfg.WeightCoeff * (float)Math.Pow(wf.AvgSizeCm, cfg.WeightExponent);
        float clampedMeanKg = Clamp(meanKg, cfg.MinWeightKg, cfg.MaxMeanWeightKg);

        var htf = new HtfTargets
        {
            SizeClass = size,
            Zone = ZoneFor(wf.Pool),
            SpawnWeight = wf.LootWeight * cfg.SpawnWeightScale * PoolScale(wf.Pool, cfg),
            MinBaitTier = cfg.MinBaitTierByWfTier[tier],
            RelativeWorth = 1f,
            RelativeHp = 1f,
            Aggression = size == SizeClass.Shark || ExtraBiters.Contains(wf.Id)
                ? Aggression.Bite
                : wf.CatchDifficulty >= cfg.FleeDifficulty ? Aggression.Flee : Aggression.Passive,
            WeightKgMean = clampedMeanKg,
            WeightSpread = cfg.WeightSpread,
            WeightKgMin = Math.Max(cfg.MinWeightKg, clampedMeanKg * cfg.WeightRollMin),
            WeightKgMax = clampedMeanKg * cfg.WeightRollMax,
            WfWorth = WfWorth(wf),
            UltraRare = wf.Rare,
        };

        return new FishDef
        {
            Id = wf.Id,
            Name = wf.Name,
            Wf = wf,
            Htf = htf,
            Visual = new FishVisual
            {
                Frames = wf.Sprite?.Frames?.ToArray() ?? Array.Empty<string>(),
                Fps = wf.Sprite?.Fps ?? 0f,
                Width = wf.Sprite?.Width ?? 0,
                Height = wf.Sprite?.Height ?? 0,
                Filter = wf.Sprite?.Filter ?? "point",
            },
        };
    }

    // ---- classification ----------------------------------------------------

    public static SizeClass ClassifySize(WfFish wf, MappingConfig cfg)
    {
        if (Eels.Contains(wf.Id))   return SizeClass.Eel;
        if (Flats.Contains(wf.Id))  return SizeClass.Flat;
        if (Sharks.Contains(wf.Id)) return SizeClass.Shark;

        // Giant is tested before Small and both bounds are inclusive, so if the config makes them
        // overlap, Giant wins.
        if (wf.AvgSizeCm >= cfg.GiantMinCm) return SizeClass.Giant;
        if (wf.AvgSizeCm <= cfg.SmallMaxCm) return SizeClass.Small;
        return SizeClass.Medium;
    }

    public static ZoneRule ZoneFor(WfPool pool)
    {
        switch (pool)
        {
            case WfPool.Freshwater: return ZoneRule.Freshwater;
            case WfPool.Saltwater:  return ZoneRule.Saltwater;
            case WfPool.Rain:       return ZoneRule.AnyDuringRain;
            // Misc and any other value map to Anywhere.
            default:                return ZoneRule.Anywhere;     // Misc rides free on any water
        }
    }

    // ---- runtime gates (HTF.dll) -------------------------------------------

    /// <summary>
    /// The last two islands are the saltwater ones.
    /// </summary>
    public static bool IslandIsSaltwater(int islandIndex, int islandCount)
        => islandIndex >= islandCount - 2;

    public static bool CanSpawn(FishDef def, int islandIndex, int islandCount,
        bool rainConditionActive, int baitTier)
    {
        // The bait tier is checked before the zone, so too low a bait rejects the fish on any
        // island.
        if (baitTier < def.Htf.MinBaitTier)
        {
            return false;
        }

        switch (def.Htf.Zone)
        {
            // With five islands, indices 3 and 4 count as saltwater and 0..2 as freshwater.
            case ZoneRule.Freshwater: return !IslandIsSaltwater(islandIndex, islandCount);
            case ZoneRule.Saltwater:  return IslandIsSaltwater(islandIndex, islandCount);
            case ZoneRule.AnyDuringRain: return rainConditionActive;
            default: return true;
        }
    }

    // ---- lure injection ----------------------------------------------------

    /// <summary>
    /// Weights for the WF catchables so they hold `cfg.WfCatchShare` of the lure's
    /// total weight, split by spawn weight; the native entries stay intact.
    /// </summary>
    public static Dictionary<string, float> InjectedWeights(LureStats lure,
        IEnumerable<FishDef> eligible, MappingConfig cfg)
    {
        // Fish with non-positive spawn weight get no entry at all.
        var wf = eligible.Where(d => d.Htf.SpawnWeight > 0f).ToList();
        var weights = new Dictionary<string, float>();

        // Capping the share at 0.95 keeps 1 - share away from zero in the formula below.
        float share = Clamp(cfg.WfCatchShare, 0f, 0.95f);
        double wfTotal = wf.Sum(d => d.Htf.SpawnWeight);
        if (wfTotal <= 0 || share <= 0f || lure.NativeWeightTotal <= 0f)
        {
            return weights;
        }

        // Solves injected / (native + injected) = share; native 300 and share 0.25 give 100, a
        // quarter of 400. Two fish with spawn weights 1 and 3 then get 25 and 75.
        double injectedTotal = lure.NativeWeightTotal * share / (1f - share);
        foreach (var d in wf)
        {
            weights[d.Id] = (float)(injectedTotal * d.Htf.SpawnWeight / wfTotal);
        }
        return weights;
    }

    // ---- rain --------------------------------------------------------------

    public static bool RainConditionActive(RainCondition cond, bool modRain,
        bool storm = false, bool night = false)
    {
        switch (cond)
        {
            // RainCondition.Either and any other value fall to storm or night.
            case RainCondition.ModRain: return modRain;
            case RainCondition.Storm: return storm;
            case RainCondition.Night: return night;
            default: return storm || night;
        }
    }

    // ---- WF worth formula ---------------------------------------------------

    /// <summary>
    /// Worth of a WF fish: its sell value as-is, or, if GenerateWorth is set,
    /// a value derived from its tier and loot weight, raised for rarer fish.
    /// </summary>
    public static float WfWorth(WfFish wf)
    {
        if (!wf.GenerateWorth)
        {
            return wf.SellValue;
        }
        // Example: tier 2, loot weight 0.1 gives 7.5^2.4 ≈ 126, times 1.1 and 1.25 ≈ 173. The
        // multipliers stack, so below 0.05 all three apply for ×2.0625; tier 0 with loot weight
        // 0.5 gives 5² = 25 and no bonus.
        double tierFactor = 1.0 + 0.25 * wf.Tier;
        double lootWeight = wf.LootWeight;
        double baseWorth = Math.Pow(5.0 * tierFactor, 2.5 - lootWeight);
        if (lootWeight < 0.4)  baseWorth *= 1.1;
        if (lootWeight < 0.15) baseWorth *= 1.25;
        if (lootWeight < 0.05) baseWorth *= 1.5;
        return (float)baseWorth;
    }

    /// <summary>
    /// Only Misc and Rain pools are scaled; others keep their loot weight.
    /// </summary>
    static float PoolScale(WfPool pool, MappingConfig cfg)
    {
        switch (pool)
        {
            case WfPool.Misc: return cfg.MiscSpawnScale;
            case WfPool.Rain: return cfg.RainSpawnScale;
            default: return 1f;
        }
    }

    static float Clamp(float v, float lo, float hi) => v < lo ? lo : (v > hi ? hi : v);
}
