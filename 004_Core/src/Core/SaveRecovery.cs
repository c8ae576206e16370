using System;
using System.IO;
using DorlaLix.Data;

namespace DorlaLix.Core
{
    /// <summary>
    /// Outcome of loading a world's saved state.
    /// </summary>
    public enum LoadStatus
    {
        Loaded,
        Recovered,
        Fresh,         // no recorded save for this world
        Unsupported,
        Unreadable,
    }

    /// <summary>What a sidecar load found, and whether saving over the file is safe.</summary>
    public sealed class LoadResult<T>
    {
        /// <summary>Never null: a fresh value when nothing usable was read.</summary>
        public T Value;
        public LoadStatus Status;
        /// <summary>The file the value came from, or "defaults".</summary>
        public string Source;
        /// <summary>null when all is well, else a sentence saying what was wrong.</summary>
        public string Problem;
        /// <summary>False when a newer or unreadable file is there: saving would destroy it.</summary>
        public bool CanSave;
    }

    /// <summary>How one kind of sidecar is made new, checked and versioned.</summary>
    public sealed class SidecarKind<T>
    {
        public string Name;
        public Func<T> Fresh;
        /// <summary>null when the value is usable, else why not.</summary>
        public Func<T, string> Validate;
        public Func<T, int> SchemaOf;
        public int CurrentSchema;
    }

    /// <summary>
    /// Loads and saves the JSON sidecars. Save keeps a backup copy beside the file, so a file
    /// found damaged is recovered from it (or from the temp file a crash mid-write left).
    /// </summary>
    public static class SidecarStore
    {
        /// <summary>
        /// Tries the file, then its .bak, then the temp file. The first one that reads and passes
        /// Validate is returned.
        /// </summary>
        public static LoadResult<T> Load<T>(string path, SidecarKind<T> kind)
        {
            string problem = null;
            bool found = false;
            foreach (string file in new[] { path, BackupPath(path), JsonFile.TempPath(path) })
            {
                if (!File.Exists(file))
                {
                    // Only a missing main file is reported, since a missing backup or temp file is
                    // normal.
                    if (file == path) problem = $"{Path.GetFileName(path)} is missing.";
                    continue;
                }
                found = true;
                T value = default;
                string why;
                try
                {
                    value = JsonFile.Read<T>(file);
                    // A read that gives null counts as unusable rather than as a value.
                    why = value == null ? "it is empty" : kind.Validate(value);
                }
                catch (Exception e) { why = e.Message; }
                if (why == null)
                {
                    // On a recovered load, Problem still says why the earlier files failed.
                    // CanSave is true, so the next save rewrites the main file.
                    return new LoadResult<T>
                    {
                        Value = value, Status = file == path ? LoadStatus.Loaded : LoadStatus.Recovered,
                        Source = Path.GetFileName(file), Problem = problem, CanSave = true,
                    };
                }
                // A newer build's file: loading an older copy and saving would lose what it added.
                if (value != null && kind.SchemaOf(value) > kind.CurrentSchema)
                {
                    // Problem is set, so CanSave is false and the newer file is never saved over.
                    return New(kind, LoadStatus.Unsupported,
                        $"{Path.GetFileName(file)} is from a newer version of the mod (schema {kind.SchemaOf(value)}).");
                }
                // Problems build up in file order. Example: "w.json is missing. w.json.bak is
                // unusable (it is empty)."
                problem = (problem == null ? "" : problem + " ") + $"{Path.GetFileName(file)} is unusable ({why}).";
            }
            // Only no file at all is a fresh start; one that can't be read is still someone's progress.
            return found ? New(kind, LoadStatus.Unreadable, problem + " No copy could be read.") : New(kind, LoadStatus.Fresh, null);
        }

        /// <summary>Refuses a value that fails its check, so a broken state never replaces a good file.</summary>
        public static void Save<T>(string path, T value, SidecarKind<T> kind)
        {
            string why = value == null ? "nothing to save" : kind.Validate(value);
            if (why != null) throw new InvalidOperationException($"{kind.Name} not saved: {why}");
            // Validation comes before any write, so a refused value leaves both the file and its
            // backup untouched.
            JsonFile.WriteAtomic(path, value);
            // The backup is copied only after the write succeeds, so .bak holds a value that
            // passed Validate. If the copy throws, the main file is already saved and the old
            // backup stays.
            File.Copy(path, BackupPath(path), true);
        }

        private static string BackupPath(string path) => path + ".bak";

        /// <summary>
        /// CanSave follows Problem: defaults without a problem may be saved, and defaults standing
        /// in for a bad or newer file may not.
        /// </summary>
        private static LoadResult<T> New<T>(SidecarKind<T> kind, LoadStatus status, string problem)
            => new LoadResult<T> { Value = kind.Fresh(), Status = status, Source = "defaults", Problem = problem, CanSave = problem == null };
    }

    /// <summary>The two sidecar kinds: a world's file and a player's own journal.</summary>
    public static class Sidecars
    {
        public static SidecarKind<WorldSidecar> World(string worldId, string modVersion, AquariumConfig cfg)
            => new SidecarKind<WorldSidecar>
            {
                Name = "world file",
                Fresh = () => WorldSidecar.New(worldId, modVersion, cfg),
                Validate = w => w.Validate(worldId),
                SchemaOf = w => w.Schema,
                CurrentSchema = WorldSidecar.CurrentSchema,
            };

        /// <summary>Only this player's own journal: another's is a wrong file, not their progress.</summary>
        public static SidecarKind<Journal> PlayerJournal(ulong steamId)
            => new SidecarKind<Journal>
            {
                Name = "journal",
                Fresh = () => Journal.ForPlayer(steamId),
                Validate = j => !j.IsValid(out var why) ? why
                    : j.Scope != Journal.ScopePlayer || j.OwnerId != steamId.ToString() ? $"{j.Scope} journal of {j.OwnerId}"
                    : null,
                SchemaOf = j => j.Schema,
                CurrentSchema = Journal.CurrentSchema,
            };
    }
}
