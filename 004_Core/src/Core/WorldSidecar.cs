/*
 * Holds one world's saved state: a journal, an aquarium, rain, item tags, shiny natives and
 * per-player key items, stamped with a schema number and the world id. New builds the starting
 * state from config. Validate checks the schema range and the world id, then requires a journal
 * and an aquarium that pass their own checks, returning null when the file is usable. FileName
 * joins a sanitized id with a hash prefix.
 */
using System.Collections.Generic;

namespace DorlaLix.Core
{
    /// <summary>
    /// The per-world storage file.
    /// </summary>
    public sealed class WorldSidecar
    {
        /// <summary>
        /// Validate rejects any schema above this, and SidecarStore treats a higher value as a
        /// newer build's file.
        /// </summary>
        public const int         CurrentSchema = 1;

        public int               Schema                       = CurrentSchema;
        public string            WorldId;
        public string            ModVersion;
        public Journal           Journal;
        public AquariumState     Aquarium;
        public RainState         Rain                            = new RainState();
        public List<WfItemTag>   Items                           = new List<WfItemTag>();

        public List<NativeShinyKey> ShinyNatives                = new List<NativeShinyKey>();

        public List<PlayerKeyItems>  KeyItems                = new List<PlayerKeyItems>();

        public static WorldSidecar New(string worldId, string modVersion, AquariumConfig cfg)
        {
            return new WorldSidecar
            {
                WorldId     = worldId,
                ModVersion  = modVersion,
                Journal     = Journal.ForWorld(worldId),
                Aquarium    = new Aquarium(cfg, null).State,
            };
        }

        public static string FileName(string worldId)
        {
            // Sanitizing can turn different ids into the same text ("a.b" and "a_b" both give
            // "a_b"), so eight characters of the raw id's hash tell them apart; a null id is
            // hashed as an empty string.
            return $"world_{Sanitize(worldId)}-{Data.Hashing.Short(worldId ?? "").Substring(0, 8)}.dorlalix.json";
        }

        public static string JournalFileName(ulong steamId)
        {
            return $"journal_{steamId}.json";
        }

        /// <summary>null if usable; otherwise the reason it is not.</summary>
        public string Validate(string expectedWorldId)
        {
            if (Schema < 1 || Schema > CurrentSchema) return $"schema {Schema}";
            if (WorldId != expectedWorldId) return $"world id {WorldId}, expected {expectedWorldId}";
            if (Journal == null) return "journal missing";
            if (!Journal.IsValid(out var jw)) return $"journal: {jw}";
            if (Aquarium == null) return "aquarium missing";
            if (!new Aquarium(null, Aquarium).IsValid(out var aw)) return $"aquarium: {aw}";
            return null;
        }

        static string Sanitize(string id)
        {
            var chars = (id ?? "unknown").ToCharArray();
            // Each character other than a letter, digit, '-' or '_' becomes '_', so "my world!"
            // gives "my_world_".
            for (int i = 0; i < chars.Length; i++) if (!(char.IsLetterOrDigit(chars[i]) || chars[i] == '-' || chars[i] == '_')) chars[i] = '_';
            return new string(chars);
        }
    }
}
