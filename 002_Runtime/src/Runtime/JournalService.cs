using System;
using System.IO;
using DorlaLix.Core;
using DorlaLix.Data;

namespace DorlaLix.Runtime
{
    /// <summary>
    /// Owns the per-player catch journal: loads it from the player's sidecar file,
    /// records every fish the local player lands, and writes straight back.
    /// The journal rides along with the player across worlds — the world file decides
    /// what <i>can</i> be caught, this decides what <i>has</i> been.
    /// </summary>
    public sealed class JournalService
    {
        public Journal Journal { get; private set; }
        /// <summary>How the journal was loaded, with its species count as it is now.</summary>
        public string Status => Journal == null ? _loadStatus : $"{_loadStatus}, {Journal.CaughtCount} species";
        private string _loadStatus = "not loaded";
        /// <summary>False when neither source decoded (even a backup) — writing would destroy real progress.</summary>
        public bool CanSave { get; private set; } = true;
        public string Path { get; private set; }

        public event Action Changed;

        /// <summary>Read the player's journal.</summary>
        public void Load()
        {
            ulong id = Identity.SteamId;
            // The file name is keyed by the Steam id, so each account keeps its own journal in the
            // saves folder.
            Path = System.IO.Path.Combine(Identity.SavesDir, WorldSidecar.JournalFileName(id));
            var res = SidecarStore.Load<Journal>(Path, Sidecars.PlayerJournal(id));
            Journal = res.Value;
            CanSave = res.CanSave;
            // Problem is appended only when present, so a clean load reads as just the status and
            // its source.
            _loadStatus = $"{res.Status} from {res.Source}" + (res.Problem != null ? $" ({res.Problem})" : "");
            if (res.Problem != null) Plugin.Log.LogWarning("journal: " + Status);
            Changed?.Invoke();
        }

        /// <summary>Record a catch and write the journal back. Returns true for a first discovery.</summary>
        public bool RecordLocal(string speciesId, float weightKg, Quality q, string island, string bait, bool shiny = false)
        {
            // Reloads when the signed-in account no longer owns the loaded journal, so a catch
            // never lands in another player's journal.
            if (Journal == null || Journal.OwnerId != Identity.SteamId.ToString()) Load();
            var ev = new CatchEvent
            {
                SpeciesId = speciesId, WeightKg = weightKg, Quality = q,
                HookerId = Identity.SteamId, HookerName = Identity.Name, KillerId = Identity.SteamId,
                Island = island, Bait = bait, Shiny = shiny,
            };
            bool first = Journal.Record(ev, DateTime.UtcNow);
            // Saving happens before Changed fires, so listeners see what was written. When CanSave
            // is false, the catch stays in memory only.
            Save();
            Changed?.Invoke();
            return first;
        }

        public void Save()
        {
            if (!CanSave || Journal == null) return;
            // Write errors are logged and swallowed, so a failed save never stops RecordLocal from
            // returning its result.
            try { SidecarStore.Save(Path, Journal, Sidecars.PlayerJournal(Identity.SteamId)); }
            catch (Exception e) { Plugin.Log.LogError("journal save failed: " + e.Message); }
        }
    }
}
