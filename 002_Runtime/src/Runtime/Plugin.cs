/*
 * Serves as the BepInEx entry point that wires the mod together. Awake binds the four config
 * sections and migrates settings still left at an outdated default. It then loads the fish sprite
 * cache, attaches the UI and visual components to the plugin's own game object, and registers
 * every console command. Startup outcomes go into a keyed report list through Feature. ReloadCache
 * can later rewrite the cache line of that report and raise CacheLoaded. The debug commands share
 * one debug tank and one list of spawned sprites held in fields.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using DorlaLix.Core;
using DorlaLix.Data;

namespace DorlaLix.Runtime
{
    /// <summary>
    /// The attribute reads the two constants below, so changing Guid changes the identity BepInEx
    /// gives this plugin.
    /// </summary>
    [BepInPlugin(Guid, "DorlaLix", Version)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.dorlalix.mod";
        public const string Version = "1.0.0";

        /// <summary>
        /// Both statics are assigned at the top of Awake, so they are null for any code that runs
        /// before this component wakes.
        /// </summary>
        public static ManualLogSource Log;
        public static Plugin Instance;

        /// <summary>Config defaults that changed between versions: (version, section, key, old default).</summary>
        private static readonly (int Version, string Section, string Key, string OldDefault)[] DefaultChanges =
        {
            (1, "AquariumConfig", "ZenToggleCooldownDays", "1"),
            (2, "AquariumConfig", "IncomeRate", "0.04"),
            (2, "AquariumConfig", "FoodUnitsPerItem", "4"),
            (2, "MappingConfig", "RainSpawnScale", "1"),
            (3, "MappingConfig", "RainSpawnScale", "8"),
            (4, "AquariumConfig", "IncomeRate", "0.18"),
        };

        /// <summary>
        /// The section objects are passed as plain objects to ConfigBinder.Bind, both at startup
        /// and again after a default migration.
        /// </summary>
        public readonly MappingConfig Mapping = new MappingConfig();
        public readonly EconomyConfig Economy = new EconomyConfig();
        public readonly AquariumConfig Aquarium = new AquariumConfig();
        public readonly RainConfig Rain = new RainConfig();

        public SpriteCache Cache { get; } = new SpriteCache();
        public JournalService Journal { get; } = new JournalService();

        public DebugConsole Console { get; private set; }
        public JournalUI JournalPanel { get; private set; }
        public TankMenu TankMenu { get; private set; }
        public RainVisuals RainFx { get; private set; }
        public FirstRunSetup Setup { get; private set; }

        /// <summary>
        /// Raised only by ReloadCache after a successful reload. An exception thrown by a handler
        /// is caught and logged, so it does not undo the reload.
        /// </summary>
        public event Action CacheLoaded;

        /// <summary>
        /// Holds sprites created by Spawn and wf.all. Entries can already be destroyed, and Unity
        /// makes destroyed objects compare equal to null, so wf.clear filters them.
        /// </summary>
        private readonly List<SpriteFish> _spawned = new List<SpriteFish>();
        private readonly List<string> _report = new List<string>();

        /// <summary>
        /// There is at most one debug tank: aq.spawn destroys the previous one and aq.clear nulls
        /// this field.
        /// </summary>
        private DebugTank _tank;
        private ConfigEntry<KeyCode> _consoleKey;
        private ConfigEntry<KeyCode> _spawnKey;
        private ConfigEntry<KeyCode> _journalKey;
        private ConfigEntry<bool> _debugCommands;
        private ConfigEntry<float> _spriteScale;
        /// <summary>
        /// Grows by one per spawn key press and is reduced modulo the fish count. With 50 fish, the
        /// 51st press shows index 0 again.
        /// </summary>
        private int _spawnCursor;

        private void Awake()
        {
            Log = Logger;
            Instance = this;

            // Sums what each section's binding reports, for the startup report only.
            int bound = 0;
            foreach (object section in new object[] { Mapping, Economy, Aquarium, Rain })
                bound += ConfigBinder.Bind(Config, section, null);

            // ApplyDefaultChanges can only find entries already registered in Config, so the first
            // binding pass must come before it. The second pass runs only when some value was
            // moved, so the section objects pick up the new values; its count is not added to
            // bound.
            if (ApplyDefaultChanges() > 0)
            {
                foreach (object section in new object[] { Mapping, Economy, Aquarium, Rain })
                    ConfigBinder.Bind(Config, section, null);
            }

            // These key and debug entries are bound after the migration, and none of them appear
            // in DefaultChanges.
            _consoleKey = Config.Bind("Keys", "Console", KeyCode.F8, "Opens the DorlaLix debug console.");
            _spawnKey = Config.Bind("Keys", "DebugSpawnNext", KeyCode.F9, "Debug: spawn the next WEBFISHING fish sprite in front of you (needs Debug.Commands).");
            _debugCommands = Config.Bind("Debug", "Commands", false, "Cheat and test console commands (wf.nextbite, shop.give, tank.fill, shiny.next, ...). Off for normal play.");
            _journalKey = Config.Bind("Keys", "Journal", KeyCode.J, "Opens the WEBFISHING journal.");
            _spriteScale = Config.Bind("Visuals", "SpriteScale", 1f, "Size multiplier for WEBFISHING fish sprites.");
            Feature("config", string.Format("{0} tunables bound", bound));

            bool needsSetup = false;
            // A failed load leaves Cache.Error set and makes the first-run setup box visible.
            // Preload runs only after a successful load.
            if (Cache.Load(Mapping))
            {
                int failed = Cache.Preload();
                Feature("cache", string.Format("{0} fish, fishDefHash {1}, source build {2}", Cache.Defs.Count, Cache.FishDefHash, Cache.Catalog.SteamBuildId)
                    + (failed > 0 ? string.Format(", {0} textures FAILED", failed) : ""));
            }
            else
            {
                Feature("cache", "MISSING: " + Cache.Error);
                needsSetup = true;
            }

            Setup = gameObject.AddComponent<FirstRunSetup>();
            Setup.Visible = needsSetup;

            Console = gameObject.AddComponent<DebugConsole>();
            // The key and debug flag are copied once here, so editing the config entries
            // afterwards does not change the console's copies.
            Console.ToggleKey = _consoleKey.Value;
            Console.DebugAllowed = _debugCommands.Value;
            RegisterCommands();
            Feature("console", string.Format("key {0}", _consoleKey.Value));
            // The lambda is evaluated each time it is called, so the blocker follows the console's
            // current open state rather than its state at startup.
            ModUi.AddBlocker(() => Console.Open);

            gameObject.AddComponent<Hud>();
            TankMenu = gameObject.AddComponent<TankMenu>();
            RainFx = gameObject.AddComponent<RainVisuals>();

            JournalPanel = gameObject.AddComponent<JournalUI>();
            JournalPanel.ToggleKey = _journalKey.Value;
            JournalPanel.Init(Cache, Journal);
            Feature("journal", string.Format("key {0}, saves in {1}", _journalKey.Value, Identity.SavesDir));
            Feature("adapter", "not loaded: no How to Fish hooks active");

            // Each report line is indented under one log entry. The same list backs the report
            // console command.
            Log.LogInfo("DorlaLix " + Version + " startup report:\n  " + string.Join("\n  ", _report));
        }

        /// <summary>
        /// Moves settings still at an old default onto the new one, once per defaults version.
        /// Returns how many settings changed.
        /// </summary>
        private int ApplyDefaultChanges()
        {
            // Defaults to 0 on a fresh config, which makes every change in DefaultChanges a
            // candidate on the first run.
            ConfigEntry<int> applied = Config.Bind("Meta", "DefaultsVersion", 0, "Internal: which updated default values have been applied. Leave as is.");
            // With the table as written, latest is 4.
            int latest = DefaultChanges.Max(c => c.Version);
            int changed = 0;
            // Returns early once the stored version has caught up, so each migration is tried only
            // once per config file.
            if (applied.Value >= latest) return 0;

            // Only changes newer than the stored version apply. For example, a stored 2 selects
            // the RainSpawnScale "8" and IncomeRate "0.18" rows. Rows for the same key run in
            // table order, so with a stored 0, a RainSpawnScale of "1" is moved by the version 2
            // row, and the version 3 row then compares the new value with "8".
            foreach (var change in DefaultChanges.Where(c => c.Version > applied.Value))
            {
                var definition = new ConfigDefinition(change.Section, change.Key);
                // Skips keys that no section bound.
                if (!Config.ContainsKey(definition)) continue;

                ConfigEntryBase entry = Config[definition];
                string old = entry.GetSerializedValue();
                // A value the user changed away from the old default is left alone.
                if (!SameValue(old, change.OldDefault)) continue;

                // Writes the entry's current declared default over the old value.
                entry.BoxedValue = entry.DefaultValue;
                // Counts only a real change, so a row whose old default equals the current default
                // counts nothing and logs nothing.
                if (!SameValue(entry.GetSerializedValue(), old))
                {
                    changed++;
                    Logger.LogInfo("config: " + change.Section + "." + change.Key + " " + change.OldDefault + " -> new default " + entry.GetSerializedValue());
                }
            }

            // Stored even when nothing changed, so the same rows are not checked again on the next
            // start.
            applied.Value = latest;
            return changed;
        }

        private static bool SameValue(string a, string b)
        {
            // Accepts exact text or two invariant-culture numbers within 1e-9, so "0.040" matches
            // "0.04" and "4.0" matches "4".
            return a == b
                || double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out double x)
                && double.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out double y)
                && Math.Abs(x - y) < 1e-9;
        }

        /// <summary>
        /// Repeats the startup cache load for use after the in-game setup. On failure it only logs
        /// a warning and returns false, leaving the report line as it was.
        /// </summary>
        public bool ReloadCache()
        {
            if (!Cache.Load(Mapping))
            {
                Log.LogWarning("cache: " + Cache.Error);
                return false;
            }

            int failed = Cache.Preload();
            // Feature replaces the existing cache line, such as the startup "MISSING" line,
            // instead of adding a second one. The suffix marks that the load came from the in-game
            // setup.
            Feature("cache", string.Format("{0} fish, fishDefHash {1}, source build {2}", Cache.Defs.Count, Cache.FishDefHash, Cache.Catalog.SteamBuildId)
                + (failed > 0 ? string.Format(", {0} textures FAILED", failed) : "") + " (set up in game)");
            Log.LogInfo(string.Format("cache: {0} WEBFISHING fish loaded after the in-game setup", Cache.Defs.Count));
            try
            {
                // Listeners run only after the cache and report are updated, so they see the
                // loaded fish.
                CacheLoaded?.Invoke();
            }
            catch (Exception e)
            {
                Log.LogWarning("after setup: " + e.Message);
            }
            return true;
        }

        /// <summary>Adds or replaces a line of the startup report.</summary>
        public void Feature(string name, string detail)
        {
            // Pads the name to eight characters so report lines line up, for example "cache    12
            // fish".
            string line = string.Format("{0,-8} {1}", name, detail);
            // Matches on the name plus a space, so "cache" does not match a line for a longer name
            // that starts with "cache". A name of eight or more characters still works because the
            // format always adds one space.
            int index = _report.FindIndex(l => l.StartsWith(name + " "));
            if (index >= 0)
            {
                _report[index] = line;
                return;
            }
            _report.Add(line);
        }

        private void Update()
        {
            // The debug spawn key works only with debug commands enabled, a loaded cache and the
            // console closed, so typing in the console does not spawn fish.
            if (_debugCommands.Value && Keys.Down(_spawnKey.Value) && Cache.Loaded && !Console.Open)
            {
                FishDef def = Cache.Defs[_spawnCursor++ % Cache.Defs.Count];
                Log.LogInfo(Spawn(def, Quality.Normal));
            }
        }

        private string Spawn(FishDef def, Quality q)
        {
            // Returns a message string instead of throwing, because the text goes straight to the
            // log or the console.
            Camera camera = UnityUtil.ViewCamera();
            if (camera == null) return "no camera";

            float length = SpriteFish.LengthMeters(def, _spriteScale.Value);
            // Places the sprite 2 m plus its own length ahead, so longer fish start farther out. A
            // 0.5 m fish appears 2.5 m in front of the camera.
            Vector3 position = camera.transform.position + camera.transform.forward * (2f + length);
            SpriteFish fish = SpriteFish.Create(Cache, def, q, position, length, false);
            if (fish == null)
                return "could not create " + def.Id + " (texture or shader missing; shader = " + SpriteMaterial.ShaderName + ")";

            _spawned.Add(fish);
            return string.Format("spawned {0} ({1}, {2}) {3:0.0} m, shader {4}", def.Name, def.Id, q, length, SpriteMaterial.ShaderName);
        }

        /// <summary>
        /// FishArgs.Split separates the fish query from an optional quality and number. A missing
        /// quality becomes the enum's default value. All out values are assigned before any return,
        /// and the cache check comes before the usage check, so an unloaded cache reports
        /// Cache.Error even for empty input.
        /// </summary>
        private FishDef ParseFish(string[] args, string usage, out Quality q, out double? number, out string error)
        {
            string query = FishArgs.Split(args, out Quality? quality, out number);
            q = quality.GetValueOrDefault();
            error = null;
            if (!Cache.Loaded)
            {
                error = Cache.Error;
                return null;
            }
            if (query.Length == 0)
            {
                error = "usage: " + usage;
                return null;
            }
            FishDef def = Cache.Find(query);
            if (def == null) error = "no fish matches '" + query + "'";
            return def;
        }

        private static double ParseNumber(string[] args, int i, double fallback)
        {
            // Reads argument i with the invariant culture and returns fallback when it is absent
            // or does not parse, so "1,5" gives the fallback rather than 1.5.
            if (args.Length <= i || !double.TryParse(args[i], NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
                return fallback;
            return value;
        }

        private void RegisterCommands()
        {
            // Each handler's returned string is the command's output. This one also reports where
            // the extractor is, or that there is none.
            Console.Register("wf.firstrun", "show the WEBFISHING setup box (extract the fish from your WEBFISHING)", _ =>
            {
                Setup.Visible = true;
                return FirstRunSetup.ExtractorPath() ?? "(no extractor next to the plugin)";
            });

            Console.Register("rain.clouds", "DEBUG: [height] [max size] [count] [darkness 0-1] tune the rain clouds live (shows the current values)", args =>
            {
                RainVisuals rain = RainFx;
                if (rain == null) return "no rain visuals";
                if (args.Length != 0)
                {
                    // Arguments are positional and each is optional: a missing or unparsable one
                    // keeps the current value, and each result is clamped to its range.
                    rain.CloudHeight = Mathf.Clamp((float)ParseNumber(args, 0, rain.CloudHeight), 10f, 150f);
                    rain.CloudMaxSize = Mathf.Clamp((float)ParseNumber(args, 1, rain.CloudMaxSize), 5f, 200f);
                    // Minimum size is always derived as half the maximum, so it cannot be set on
                    // its own.
                    rain.CloudMinSize = rain.CloudMaxSize * 0.5f;
                    rain.CloudCount = Mathf.Clamp((int)ParseNumber(args, 2, rain.CloudCount), 0, 3000);
                    // Darkness is the inverse of the green channel, with grey = 0.6 × (1 −
                    // darkness). A current green of 0.3 gives a default darkness of 0.5, so
                    // omitting the argument keeps the colour.
                    float darkness = Mathf.Clamp01((float)ParseNumber(args, 3, 1f - rain.CloudColor.g / 0.6f));
                    float grey = 0.6f * (1f - darkness);
                    // Gives a blue tint. Darkness 0 yields roughly (0.558, 0.6, 0.72).
                    rain.CloudColor = new Color(grey * 0.93f, grey, grey * 1.2f, 1f);
                    // Rebuilds the clouds so the new values apply now rather than waiting.
                    rain.RebuildClouds();
                }
                return string.Format("clouds: height {0:0}, size {1:0}-{2:0} (flatness {3:0.##}), count {4}, colour {5}",
                           rain.CloudHeight, rain.CloudMinSize, rain.CloudMaxSize, rain.CloudFlatness, rain.CloudCount, rain.CloudColor)
                       + (rain.Amount <= 0f ? "  (not raining: rain.start to see them)" : "");
            });

            Console.Register("wf.catch", "DEBUG: <id|name> [quality] [kg] record a catch in your journal", args =>
            {
                FishDef def = ParseFish(args, "wf.catch <id|name> [quality] [kg]", out Quality quality, out double? number, out string error);
                if (def == null) return error;
                // Without a weight argument, the catch uses the fish's mean weight.
                float kg = (float)(number ?? def.Htf.WeightKgMean);
                // RecordLocal's result decides the "NEW!" prefix.
                bool isNew = Journal.RecordLocal(def.Id, kg, quality, "debug", "debug", false);
                return string.Format("{0}{1} {2} {3:0.##} kg -> {4}", isNew ? "NEW! " : "", def.Name, quality, kg, Journal.Path);
            });

            Console.Register("journal", "journal status (J opens it)", _ =>
            {
                // Loads the journal lazily, so the status is meaningful even before the journal
                // panel was ever opened.
                if (Journal.Journal == null) Journal.Load();
                return string.Format("{0}\nsteam id {1} ({2})\nfile {3}", Journal.Status, Identity.SteamId, Identity.Name, Journal.Path);
            });

            Console.Register("aq.spawn", "DEBUG: place a debug tank in front of you", _ =>
            {
                if (!Cache.Loaded) return Cache.Error;
                // DestroyImmediate removes the old tank before the new one spawns, so the two
                // never coexist for a frame.
                if (_tank != null) DestroyImmediate(_tank.gameObject);
                _tank = DebugTank.Spawn(Cache, Aquarium, Console);
                if (_tank != null)
                    return string.Format("tank placed, capacity {0}, tank day = {1} real min", _tank.Tank.Capacity, Aquarium.TankDayRealMinutes);
                return "no camera";
            });

            Console.Register("aq.add", "DEBUG: <id|name> [quality] deposit a fish (debug tank)", args =>
            {
                if (_tank == null) return "no tank: aq.spawn first";
                FishDef def = ParseFish(args, "aq.add <id|name> [quality]", out Quality quality, out _, out string error);
                return def != null ? _tank.Add(def, quality) : error;
            });

            Console.Register("aq.fill", "DEBUG: fill the debug tank with random fish", _ =>
            {
                if (_tank == null) return "no tank: aq.spawn first";
                var rng = new System.Random();
                // Shuffles by sorting on random keys, then takes only the free slots. A capacity
                // of 12 holding 5 fish adds 7.
                List<FishDef> picked = Cache.Defs
                    .OrderBy(d => rng.Next())
                    .Take(_tank.Tank.Capacity - _tank.Tank.State.Fish.Count)
                    .ToList();
                foreach (FishDef def in picked)
                    _tank.Add(def, (Quality)rng.Next(0, 6));
                return string.Format("added {0}", picked.Count);
            });

            Console.Register("aq.dump", "DEBUG: print the debug tank's state", _ =>
                _tank == null ? "no tank" : _tank.Dump());

            Console.Register("aq.tick", "DEBUG: <days> advance the debug tank", args =>
            {
                if (_tank == null) return "no tank";
                double days = ParseNumber(args, 0, 1d);
                // Defaults to one day. Handle's return value is reported as the number of events.
                return string.Format("advanced {0} days, {1} events", days, _tank.Handle(_tank.Tank.Advance(days, true)));
            });

            // A positive Handle count means an attack started. Zero covers an empty tank or an
            // attack already running.
            Console.Register("aq.attack", "DEBUG: start an attack now", _ =>
                _tank == null ? "no tank"
                : _tank.Handle(_tank.Tank.ForceAttack()) > 0 ? "attack started (aq.defend to win, or wait it out)"
                : "no attack (empty tank or one already running)");

            Console.Register("aq.defend", "DEBUG: [hp 0-1] hurt the threat (default: kill it)", args =>
            {
                if (_tank == null) return "no tank";
                if (!_tank.Tank.AttackActive) return "no attack running";
                // With no argument, hp is 0, which kills the threat. A Handle count of 0 or less
                // means the threat survived at that fraction.
                float hp = (float)ParseNumber(args, 0, 0d);
                if (_tank.Handle(_tank.Tank.ReportThreatHp(hp, 1f)) <= 0)
                    return string.Format("threat at {0:P0}", hp);
                return "threat defeated";
            });

            Console.Register("aq.feed", "DEBUG: [units] feed the debug tank", args =>
            {
                if (_tank == null) return "no tank";
                // Defaults to one food unit per fish currently in the tank. Feed returns how many
                // units were actually used.
                int units = (int)ParseNumber(args, 0, _tank.Tank.State.Fish.Count);
                return string.Format("used {0} of {1} food units", _tank.Tank.Feed(units), units);
            });

            // Collects only for the local Steam id and sums the payouts. The coins are only shown,
            // not credited.
            Console.Register("aq.collect", "DEBUG: collect the tray", _ =>
                _tank == null ? "no tank"
                : string.Format("collected {0} coins (debug: not added to your money)",
                    _tank.Tank.Collect(new ulong[] { Identity.SteamId }).Values.Sum()));

            Console.Register("aq.zen", "DEBUG: toggle Zen mode", _ =>
            {
                if (_tank == null) return "no tank";
                if (!_tank.Tank.TryToggleZen(out string whyNot)) return whyNot;
                return "zen " + (_tank.Tank.State.Zen ? "ON" : "OFF");
            });

            Console.Register("aq.clear", "DEBUG: remove the debug tank", _ =>
            {
                // Uses deferred Destroy, but nulls the field at once so other tank commands stop
                // immediately.
                if (_tank != null) Destroy(_tank.gameObject);
                _tank = null;
                return "removed";
            });

            Console.Register("aq.water", "DEBUG: <multiply|additive|alpha> [r g b] try another water look (debug)", args =>
            {
                if (_tank == null) return "no tank";
                // The blend name is matched case-insensitively, and None is rejected like an
                // unknown name.
                if (args.Length == 0 || !Enum.TryParse(args[0], true, out PlainBlend blend) || blend == PlainBlend.None)
                    return "usage: aq.water <multiply|additive|alpha> [r g b]   (colour 0-1)";
                // A colour is built only when all three channels are given, with alpha fixed at
                // 0.35. An unparsable channel falls back to 1. With fewer arguments, null is
                // passed.
                Color? colour = args.Length < 4
                    ? (Color?)null
                    : new Color((float)ParseNumber(args, 1, 1d), (float)ParseNumber(args, 2, 1d), (float)ParseNumber(args, 3, 1d), 0.35f);
                _tank.View.SetWater(blend, colour);
                return string.Format("water {0}, colour {1}", blend, _tank.View.WaterColor);
            });

            Console.Register("report", "startup report", _ =>
                string.Join("\n", _report) + "\ninput  " + Keys.Backend + "\nshader " + SpriteMaterial.ShaderName);

            Console.Register("wf.list", "[filter] list WEBFISHING fish", args =>
                string.Join("\n", Cache.Defs
                    .Where(d => args.Length == 0 || d.Id.Contains(args[0].ToLowerInvariant()) || d.Name.ToLowerInvariant().Contains(args[0].ToLowerInvariant()))
                    .Select(d => string.Format("{0,-28} {1,-24} {2,-13} lure>={3} {4}", d.Id, d.Name, d.Htf.Zone, d.Htf.MinBaitTier, d.Htf.SizeClass))));

            Console.Register("wf.spawn", "DEBUG: <id|name> [quality] spawn a sprite in front of you", args =>
            {
                FishDef def = ParseFish(args, "wf.spawn <id|name> [Normal|Shining|Glistening|Opulent|Radiant|Alpha]", out Quality quality, out _, out string error);
                return def != null ? Spawn(def, quality) : error;
            });

            Console.Register("wf.all", "DEBUG: spawn every fish in a grid in front of you", _ =>
            {
                Camera camera = UnityUtil.ViewCamera();
                // Without a loaded cache, Cache.Error is shown. A missing camera falls back to "no
                // camera" only when Error is null.
                if (!Cache.Loaded || camera == null) return Cache.Error ?? "no camera";

                Vector3 centre = camera.transform.position + camera.transform.forward * 8f;
                // A horizontal right vector taken from the camera's facing, so the rows stay level
                // even when looking up or down.
                Vector3 right = Vector3.Cross(Vector3.up, camera.transform.forward).normalized;
                int count = 0, spawned = 0;
                foreach (FishDef def in Cache.Defs)
                {
                    // Lays out ten columns centred on the view, 1.6 m apart, with rows stacking
                    // upward. Fish 23 lands in column 3, 2.4 m left of centre, and row 2, 3.2 m
                    // up.
                    Vector3 position = centre + right * (count % 10 - 4.5f) * 1.6f + Vector3.up * (count / 10) * 1.6f;
                    // Every grid sprite uses a fixed 1.3 m length times the sprite scale instead
                    // of its species length, so the cells do not overlap.
                    SpriteFish fish = SpriteFish.Create(Cache, def, Quality.Normal, position, 1.3f * _spriteScale.Value, false);
                    if (fish != null) { _spawned.Add(fish); spawned++; }
                    count++;
                }
                return string.Format("spawned {0} fish", spawned);
            });

            Console.Register("wf.clear", "DEBUG: remove spawned sprites", _ =>
            {
                // Counts the still-live sprites before destroying them, since entries destroyed
                // elsewhere compare as null. The list is then cleared either way.
                int removed = _spawned.Count(f => f != null);
                foreach (SpriteFish fish in _spawned)
                {
                    if (fish != null) Destroy(fish.gameObject);
                }
                _spawned.Clear();
                return string.Format("removed {0}", removed);
            });
        }
    }
}
