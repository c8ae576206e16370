using System;
using System.Collections.Generic;
using System.Linq;
using DorlaLix.Data;

namespace DorlaLix.Core
{
    /// <summary>
    /// The WEBFISHING fish a How to Fish body stands for, kept in the world file and sent to
    /// guests. A save keeps only the body's item id and synced weight, so (ItemId,
    /// WeightMultiplier) is the key a saved body finds its tag by.
    /// </summary>
    public sealed class WfItemTag
    {
        public string SpeciesId;
        public Quality Quality;
        public float WeightKg;
        /// <summary>The body's synced weight; the game pays Worth * WeightMultiplier.</summary>
        public float WeightMultiplier;
        public int Worth;
        public int MaxHp;
        public int ItemId;
        public int LureTier;
        public bool Drip;
        public bool Shiny;
        public ulong HookerId;
        public string HookerName;

        /// <summary>
        /// Example: a key of 2.00001 matches a weight of 2, because the gap of 1e-5 is within the
        /// allowance of 2e-5. Below a weight of 1, the allowance stays at 1e-5.
        /// </summary>
        public bool Matches(int itemId, float weight) => ItemId == itemId && SameWeight(WeightMultiplier, weight);

        /// <summary>Guards tags read from disk or sent by a peer.</summary>
        public bool IsValid(out string why)
        {
            // The !(x > 0) form also rejects NaN, which a plain x <= 0 test would let through.
            why = string.IsNullOrEmpty(SpeciesId) || SpeciesId.Length > 64 ? "species id"
                : !Enum.IsDefined(typeof(Quality), Quality) ? "quality"
                : !(WeightKg > 0f && WeightKg <= 1e6f) ? "weight"
                : !(WeightMultiplier > 0f) || float.IsInfinity(WeightMultiplier) ? "weight multiplier"
                : Worth < 0 || MaxHp < 0 || LureTier < 0 ? "negative worth, hp or lure"
                : HookerName != null && HookerName.Length > 64 ? "hooker name"
                : null;
            return why == null;
        }

        /// <summary>Synced weights round-trip through a float save, so "same" allows a relative 1e-5.</summary>
        public static bool SameWeight(float key, float weight) => Math.Abs(key - weight) <= 1e-5f * Math.Max(1f, weight);
    }

    /// <summary>A How to Fish creature marked shiny, found again in a save by item id and synced weight.</summary>
    public sealed class NativeShinyKey
    {
        public int ItemId;
        public float Weight;

        public bool Matches(int itemId, float weight) => ItemId == itemId && WfItemTag.SameWeight(Weight, weight);
    }

    /// <summary>
    /// Which WEBFISHING fish a bite brings and the tag it gets: FishMapper's gates and lure
    /// weights decide the fish, Economy rolls its loot.
    /// </summary>
    public static class WfCatch
    {
        /// <summary>The fish that can bite here, in catalog order.</summary>
        public static List<FishDef> Eligible(IEnumerable<FishDef> defs, int island, int islandCount, bool raining, int baitTier)
            => defs.Where(d => FishMapper.CanSpawn(d, island, islandCount, raining, baitTier)).ToList();

        /// <summary>
        /// null keeps the native catch. r1 decides whether the bite is WEBFISHING, at the share the
        /// injected weights hold of the lure's table; r1 = 0 is a bite already decided (the Web
        /// Fishing Lure, TNT). r2 picks the species by those weights.
        /// </summary>
        public static FishDef Roll(LureStats lure, IList<FishDef> eligible, MappingConfig cfg, double r1, double r2)
        {
            var w = FishMapper.InjectedWeights(lure, eligible, cfg);
            double total = w.Values.Sum(x => (double)x);
            // r1 > 0 takes WEBFISHING with probability total / (native + total). Example: native
            // 90 and injected 10 means r1 below 0.1 replaces the catch. With no eligible fish, the
            // result is always null.
            if (eligible.Count == 0 || r1 > 0 && !(r1 * (lure.NativeWeightTotal + total) < total)) return null;
            // Nothing weighted (no share set, or a lure without a native table): an even pick.
            if (total <= 0) return eligible[Math.Min(eligible.Count - 1, (int)(r2 * eligible.Count))];
            double at = r2 * total;
            FishDef last = null;
            foreach (var d in eligible)
            {
                // Eligible fish with no injected weight can't be picked here.
                if (!w.TryGetValue(d.Id, out float x)) continue;
                if (at < x) return d;
                at -= x;
                last = d;
            }
            // Reached only when at is not below the summed weights, as with r2 = 1 or float
            // rounding. The last weighted fish is taken.
            return last;
        }

        /// <summary>The tag of a hooked fish; a null quality is rolled on the lure's tier. Callers roll the shiny.</summary>
        public static WfItemTag Make(FishDef def, LureStats lure, EconomyConfig eco, Rng rng, int itemId,
            ulong hookerId, string hookerName, Quality? quality)
        {
            Quality q = quality ?? Economy.RollQuality(lure.Tier, eco, rng);
            float kg = Economy.RollWeightKg(def, rng);
            // Without a mean, kg / kg gives a multiplier of 1, and MakeKeyUnique later moves the
            // key off that value.
            float mean = def.Htf.WeightKgMean > 0f ? def.Htf.WeightKgMean : kg;
            // The multiplier is clamped to [0.01, 100]. Example: 3 kg against a mean of 2 kg gives
            // 1.5.
            float mult = Math.Max(0.01f, Math.Min(100f, kg / Math.Max(0.0001f, mean)));
            return new WfItemTag
            {
                SpeciesId = def.Id,
                Quality = q,
                WeightKg = kg,
                WeightMultiplier = mult,
                Worth = (int)Math.Round(Economy.SellValue(def, lure, kg, q, eco) / mult),
                MaxHp = Economy.MaxHp(def, lure),
                ItemId = itemId,
                LureTier = lure.Tier,
                Drip = def.Htf.UltraRare || Economy.ShowsDripVisual(q, eco),
                HookerId = hookerId,
                HookerName = hookerName,
            };
        }

        /// <summary>
        /// Nudges the weight multiplier by a hair until no other tag has the key, and off 1.0, the
        /// weight of every untagged body, so a saved body finds only its own tag.
        /// </summary>
        public static void MakeKeyUnique(WfItemTag tag, List<WfItemTag> tags)
        {
            // Each step is five times the match tolerance, so it always clears the key it just
            // hit, and the loop then checks every tag again. The tag itself is skipped by
            // reference. Run this before the tag is saved or sent, because it changes
            // WeightMultiplier.
            while (WfItemTag.SameWeight(tag.WeightMultiplier, 1f) || tags.Any(t => t != tag && t.Matches(tag.ItemId, tag.WeightMultiplier)))
                tag.WeightMultiplier += 5e-5f * Math.Max(1f, tag.WeightMultiplier);
        }

        /// <summary>
        /// When keys collide, the tag earliest in the sequence wins.
        /// </summary>
        public static WfItemTag Find(IEnumerable<WfItemTag> tags, int itemId, float weight)
            => tags.FirstOrDefault(t => t.Matches(itemId, weight));
    }
}
