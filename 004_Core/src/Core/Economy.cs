using System;
using DorlaLix.Data;

namespace DorlaLix.Core
{
    /// <summary>
    /// Sell price, quality, weight and hp: the loot side of a catch, shared by the
    /// fish a bobber drip pops out and the fish a normal cast catches.
    /// </summary>
    public sealed class EconomyConfig
    {
        /// <summary>Price multiplier per quality, indexed by Quality.</summary>
        public float[] QualityMultiplier = { 1f, 1.2f, 1.5f, 2f, 2.5f, 3f };
        /// <summary>Probability of each quality by bait tier, ascending from Trash.</summary>
        public float[][] QualityChancesByBaitTier = new[]
        {
            new[] { 1.0f },
            new[] { 1.0f, 0.15f, 0.05f },
            new[] { 1.0f, 0.8f, 0.45f, 0.15f, 0.05f },
            new[] { 1.0f, 0.98f, 0.75f, 0.55f, 0.25f, 0.05f },
        };
        /// <summary>Level at or above which the quality particle shows on the bobber.</summary>
        public Quality DripVisualMinQuality = Quality.Radiant;
    }

    public static class Economy
    {
        /// <summary>
        /// Sell price before the upgrade multiplier, capped by the lure's maximum and
        /// never below one.
        /// </summary>
        public static int SellValue(FishDef def, LureStats lure, float weightKg, Quality q,
            EconomyConfig eco)
        {
            // QualityMultiplier is indexed by (int)q, so every Quality value needs an entry.
            var raw = BaseValue(def, lure, weightKg) * eco.QualityMultiplier[(int)q];
            // Rounds up: a raw value of 10.2 becomes 11; a negative raw becomes 0 before the floor
            // of one.
            int worth = (int)Math.Ceiling(Math.Max(0f, raw));
            // The floor wins: a MaxRegularWorth below one still yields 1.
            return Math.Max(1, Math.Min(worth, lure.MaxRegularWorth));
        }

        /// <summary>The shared base, without the lure's cap or the quality multiplier.</summary>
        public static float BaseValue(FishDef def, LureStats lure, float weightKg)
        {
            // A species mean of 2 kg and a catch of 8 kg gives a factor 4, and sqrt(4) doubles the
            // value. A non-positive mean counts as factor 1.
            var weightFactor = def.Htf.WeightKgMean > 0f ? weightKg / def.Htf.WeightKgMean : 1f;
            return lure.AvgWorth * def.Htf.RelativeWorth
                * (float)Math.Sqrt(Math.Max(0.01f, weightFactor));
        }

        public static int MaxHp(FishDef def, LureStats lure)
            => Math.Max(1, (int)Math.Round(lure.AvgHp * def.Htf.RelativeHp));

        public static Quality RollQuality(int baitTier, EconomyConfig eco, Rng rng)
        {
            var chances = eco.QualityChancesByBaitTier;
            if (chances.Length == 0) return Quality.Normal;
            // An out-of-range bait tier uses the first or the last row.
            int idx = Math.Max(0, Math.Min(chances.Length - 1, baitTier));
            return QualityInfo.Roll(chances[idx], rng.Next01);
        }

        /// <summary>Normal around the species' mean weight, clamped to its range.</summary>
        public static float RollWeightKg(FishDef def, Rng rng)
        {
            var t      = def.Htf;
            // WeightSpread is relative to the mean: spread 0.2 and a draw of 1 gives mean × 1.2,
            // before the clamp.
            var raw    = t.WeightKgMean * (1.0 + rng.NextGaussian() * t.WeightSpread);
            return (float)Math.Max(t.WeightKgMin, Math.Min(t.WeightKgMax, raw));
        }

        public static bool ShowsDripVisual(Quality q, EconomyConfig eco) => q >= eco.DripVisualMinQuality;

        /// <summary>An ultra-rare species always takes the rare skin, even on a bad roll.</summary>
        public static bool ForcesHighTierSkin(FishDef def) => def.Htf.UltraRare;
    }
}
