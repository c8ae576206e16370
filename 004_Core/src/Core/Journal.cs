using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using DorlaLix.Data;

namespace DorlaLix.Core
{
    /// <summary>
    /// The catch journal: one entry per species, with how many times it was caught,
    /// the biggest and best catch, how many of them were shiny, and who hooked it first.
    /// </summary>
    public sealed class JournalEntry
    {
        public bool Caught;
        public int Count;
        /// <summary>ISO UTC, blank until the species is caught.</summary>
        public string FirstCatchUtc;
        public float BestWeightKg;
        public Quality BestQuality;
        public ulong FirstCatcherId;
        public string FirstCatcherName;
        public string FirstIsland;
        public string FirstBait;
        public int ShinyCount;
    }

    public sealed class Journal
    {
        public int Schema = CurrentSchema;
        public const int CurrentSchema = 1;
        /// <summary>Only the owner's own catches.</summary>
        public const string ScopePlayer = "player";
        /// <summary>One journal for the whole world, taking everyone's catches.</summary>
        public const string ScopeWorld = "world";
        /// <summary>"player" or "world"</summary>
        public string Scope = ScopePlayer;
        /// <summary>Your steam id for a player journal, the save key for a world one.</summary>
        public string OwnerId = "";
        /// <summary>
        /// An ordinal comparer keeps the entry order the same whatever the machine's culture.
        /// </summary>
        public SortedDictionary<string, JournalEntry> Entries
            = new SortedDictionary<string, JournalEntry>(StringComparer.Ordinal);

        public static Journal ForPlayer(ulong steamId)
            => new Journal { Scope = ScopePlayer, OwnerId = steamId.ToString() };
        public static Journal ForWorld(string worldId)
            => new Journal { Scope = ScopeWorld, OwnerId = worldId };

        /// <summary>
        /// Records a catch and says whether the species is new to this journal, which
        /// is what earns the "first person to catch" credit.
        /// </summary>
        public bool Record(CatchEvent e, DateTime utc)
        {
            if (string.IsNullOrEmpty(e.SpeciesId)) throw new ArgumentException("speciesId required");
            // A player's journal takes nothing of a catch someone else hooked.
            if (Scope == ScopePlayer && e.HookerId.ToString() != OwnerId) return false;
            // The entry is created even before it is known to be new, so every species recorded
            // has one.
            if (!Entries.TryGetValue(e.SpeciesId, out var entry)) Entries[e.SpeciesId] = entry = new JournalEntry();

            bool isNew = !entry.Caught;
            // Count includes the first catch, so a caught entry always has Count of at least one,
            // which IsValid requires.
            entry.Count++;
            if (isNew)
            {
                entry.Caught = true;
                // ToUniversalTime treats a DateTime of unspecified kind as local. The invariant
                // culture keeps the digits and separators fixed.
                entry.FirstCatchUtc = utc.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
                entry.FirstCatcherId = e.HookerId;
                entry.FirstCatcherName = e.HookerName;
                entry.FirstIsland = e.Island;
                entry.FirstBait = e.Bait;
            }
            // BestWeightKg starts at 0, so only a positive weight is ever recorded as best.
            if (e.WeightKg > entry.BestWeightKg) entry.BestWeightKg = e.WeightKg;
            // Quality is compared by its enum order.
            if (e.Quality > entry.BestQuality) entry.BestQuality = e.Quality;
            if (e.Shiny) entry.ShinyCount++;
            return isNew;
        }

        public int CaughtCount
        {
            // Counts caught entries only, not every key in Entries.
            get { int n = 0; foreach (var kv in Entries) if (kv.Value.Caught) n++; return n; }
        }

        public bool IsValid(out string why)
        {
            why = null;
            // A journal written by a newer schema is rejected rather than read partially.
            if (Schema < 1 || Schema > CurrentSchema) { why = $"schema {Schema}"; return false; }
            if (Scope != ScopePlayer && Scope != ScopeWorld) { why = $"scope {Scope}"; return false; }
            if (Entries == null) { why = "no entries"; return false; }
            foreach (var kv in Entries)
                if (kv.Value == null || kv.Value.Count < 0 || (kv.Value.Caught && kv.Value.Count == 0))
                { why = $"bad entry {kv.Key}"; return false; }
            return true;
        }
    }
}
