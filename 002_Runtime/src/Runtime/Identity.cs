using System;
using System.Linq;
using System.IO;
using System.Reflection;

namespace DorlaLix.Runtime
{
    /// <summary>
    /// Local player identity. Steamworks.NET types are looked up by reflection,
    /// which lets us call into Steam without taking a hard assembly reference.
    /// </summary>
    public static class Identity
    {
        /// <summary>Per-player sidecar root (survives across worlds). Creates the dir on first access.</summary>
        public static string SavesDir
        {
            // The folder is created on every read; an existing one is left as it is.
            get { var d = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "DorlaLix", "saves"); Directory.CreateDirectory(d); return d; }
        }

        public static ulong SteamId
        {
            get
            {
                // Zero is never cached, so a failed lookup is retried on every access.
                if (_steamId.HasValue && _steamId.Value != 0) return _steamId.Value;
                try
                {
                    // Any missing type, method or field yields 0 instead of throwing.
                    var t = Type("Steamworks.SteamUser");
                    var m = t?.GetMethod("GetSteamID");
                    var id = m?.Invoke(null, null);
                    var fld = id?.GetType().GetField("m_SteamID");
                    var raw = fld?.GetValue(id);
                    _steamId = raw is ulong u ? u : 0UL;
                }
                catch { _steamId = 0; }
                return _steamId ?? 0;
            }
        }

        public static string Name
        {
            get
            {
                // A null or empty name is retried each time; "player" is returned but not stored.
                if (!string.IsNullOrEmpty(_name)) return _name;
                try { _name = Type("Steamworks.SteamFriends")?.GetMethod("GetPersonaName")?.Invoke(null, null) as string; }
                catch { _name = null; }
                return _name ?? "player";
            }
        }

        private static ulong? _steamId; private static string _name;
        /// <summary>
        /// This scans every loaded assembly on each call, and the first match wins.
        /// </summary>
        private static Type Type(string fullName)
            => AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(fullName)).FirstOrDefault(t => t != null);
    }
}
