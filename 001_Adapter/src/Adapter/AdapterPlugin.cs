/*
 * Bootstraps the adapter and keeps the host's economy ledger. Awake binds the config entries, then
 * runs each feature installer through Hook, which records success or the exception and returns a
 * bool, so one unresolved member disables only that feature. Most features run only if the world
 * aquarium install succeeded, and some read services created earlier in the same Awake
 * (TankService, WfFishService), so the order of Hook calls matters. EconomyLog is fed by a Harmony
 * postfix on sales and by calls from other services. It keeps a per-world SessionTally and, when
 * enabled, a JSON-lines file that is opened on world load and closed on unload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using DorlaLix.Runtime;

namespace DorlaLix.Adapter
{
    // Hard-depends on the runtime so BepInEx refuses to load this if the
    // runtime is missing.
    [BepInPlugin(Guid, "DorlaLix Adapter", "1.0.1")]
    [BepInDependency("com.dorlalix.mod", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class AdapterPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.dorlalix.adapter";

        // ManualLogSource instead of BaseUnityPlugin.Logger - see Runtime's statics.
        public static BepInEx.Logging.ManualLogSource Log;

        /// <summary>
        /// One Harmony instance, identified by the plugin Guid, owns every patch installed below.
        /// </summary>
        private Harmony _harmony;
        private ConfigEntry<KeyCode> _placeKey;
        private ConfigEntry<bool> _economyLog;
        /// <summary>
        /// Both default to L. The charm key is read together with Ctrl, so the two defaults can
        /// share a key.
        /// </summary>
        private ConfigEntry<KeyCode> _lureKey, _charmKey;

        /// <summary>
        /// All hooks are attempted in sequence and their outcomes land in _ok and _failed, which
        /// feed the summary at the end. The economy log needs only the world gate.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            _harmony = new Harmony(Guid);
            _placeKey = Config.Bind("Keys", "PlaceAquarium", KeyCode.P,
                "Host: place the packed aquarium.");
            _lureKey = Config.Bind("Keys", "WebFishingLure", KeyCode.L,
                "Switch your Web Fishing Lure on and off (once you've bought it).");
            _charmKey = Config.Bind("Keys", "ShinyCharm", KeyCode.L,
                "Ctrl + this switches your Shiny Charm on and off (once you've bought it).");
            _economyLog = Config.Bind("Debug", "EconomyLog", false,
                "Host: log catches, sales and tank income to %LOCALAPPDATA%\\DorlaLix\\logs (economy check).");

            // Resolve every hook up front (each strict); then apply only what
            // resolved. A missed member disables that feature, not the mod.
            Hook("native journal", () => {
                // Resolving the property now means a missing PlayerThinking.IsThinking fails this
                // hook here rather than on first use.
                GameHooks.NativeJournalOpen = StaticBool("PlayerThinking", "IsThinking");
                GameHooks.NativeJournalHint = "Open your journal (Tab) first, then press "
                    + (Plugin.Instance.JournalPanel?.ToggleKey.ToString() ?? "J");
            });
            Hook("input block", () => InputBlockPatch.Install(_harmony));
            Hook("cursor", () => InputBlockPatch.InstallCursor());
            // Every later hook except the first three depends on this result, because those
            // features need TankService and the game members checked in InstallTank.
            bool world = Hook("world aquarium", InstallTank);
            if (world) Hook("save hook", () => SavePatch.Install(_harmony));
            if (world) Hook("interact prompt", () => TankInteractable.Check());
            if (world) Hook("WF fish", InstallWfFish);
            if (world) Hook("slot machine", () => SlotMachinePatch.Install(_harmony));
            // Console commands are registered only when the runtime plugin exposes a console; the
            // same null check guards every RegisterCommands call below.
            if (world) Hook("shiny creatures", () => { NativeShiny.Install(_harmony);
                if (Plugin.Instance?.Console != null)
                    NativeShiny.Instance.RegisterCommands(Plugin.Instance.Console); });
            // WfFishService.Instance is null when the WF fish hook failed; throwing turns that
            // into a recorded failure named "needs WF fish" instead of a null dereference later.
            if (world) Hook("TNT fish", () =>
            {
                if (WfFishService.Instance == null) throw new InvalidOperationException("needs WF fish");
                WfFishService.InstallTnt(_harmony);
            });
            if (world) Hook("hotbar icon", () => HotbarIconPatch.Install(_harmony));
            // RainOk is set only after WeatherHooks.Install returns without throwing, so the tank
            // service sees false when the rain hook failed.
            if (world) Hook("rain", () => { WeatherHooks.Install();
                TankService.Instance.RainOk = true; });
            // ThreatHookOk also needs WF fish, so the threat feature stays off if that earlier
            // hook failed even though this hook itself succeeds.
            if (world) Hook("tank attacker", () => { ThreatController.Check();
                TankService.Instance.ThreatHookOk = WfFishService.Instance != null; });
            if (world) Hook("multiplayer", InstallNet);
            // The shop component is attached to the plugin's GameObject and takes its keys from
            // config once, at this point; later config edits do not reach it.
            if (world) Hook("shop", () =>
            {
                if (WfFishService.Instance == null) throw new InvalidOperationException("needs WF fish");
                KeyItemService.Check();
                var shop = gameObject.AddComponent<KeyItemService>();
                shop.LureKey = _lureKey.Value;
                shop.CharmKey = _charmKey.Value;
                if (Plugin.Instance?.Console != null) shop.RegisterCommands(Plugin.Instance.Console);
            });
            if (world) Hook("economy log", () =>
            {
                EconomyLog.Install(_harmony, _economyLog.Value);
                if (Plugin.Instance?.Console != null) EconomyLog.Instance.RegisterCommands(Plugin.Instance.Console);
            });

            // Example: with cursor and rain working and shop failing, this reads "2 hooks ok
            // (cursor, rain); FAILED: shop: InvalidOperationException: needs WF fish".
            string summary = $"{_ok.Count} hooks ok"
                + (_ok.Count > 0 ? " (" + string.Join(", ", _ok) + ")" : "")
                + (_failed.Count > 0 ? "; FAILED: " + string.Join("; ", _failed) : "");
            Plugin.Instance?.Feature("adapter", summary);
            if (_failed.Count > 0) Logger.LogWarning("adapter: " + summary);
            else Logger.LogInfo("adapter: " + summary);
        }

        /// <summary>
        /// Game.Check and GamePorts.Check throw first if members are missing, so TankService is
        /// only added when the SDK surface it relies on exists.
        /// </summary>
        private void InstallTank()
        {
            Game.Check();
            GamePorts.Check();
            // lets the core compare saved model names against the game's current
            // fish without carrying the game assembly itself
            GameHooks.NativeFishModel = NativeFish.Model;
            GameHooks.NativeFishName = NativeFish.Name;
            // The component lives on the plugin's GameObject, so its Unity lifetime follows the
            // plugin.
            var svc = gameObject.AddComponent<TankService>();
            svc.PlaceKey = _placeKey.Value;
            if (Plugin.Instance?.Console != null)
                svc.RegisterCommands(Plugin.Instance.Console);
        }

        /// <summary>
        /// NetService.Check throws before the component is added, so a failed check leaves no
        /// half-installed service.
        /// </summary>
        private void InstallNet()
        {
            NetService.Check();
            var svc = gameObject.AddComponent<NetService>();
            if (Plugin.Instance?.Console != null)
                svc.RegisterCommands(Plugin.Instance.Console);
        }

        /// <summary>
        /// The Instance dereference assumes Install set WfFishService.Instance; if not, the
        /// resulting exception is caught by Hook like any other failure.
        /// </summary>
        private void InstallWfFish()
        {
            WfFishService.Install(_harmony);
            if (Plugin.Instance?.Console != null)
                WfFishService.Instance.RegisterCommands(Plugin.Instance.Console);
        }

        /// <summary>
        /// Filled by Hook during Awake and only read for the summary.
        /// </summary>
        private readonly List<string> _ok = new List<string>();
        private readonly List<string> _failed = new List<string>();

        /// <summary>
        /// The failure text keeps only the exception type name and message, for example "rain:
        /// MissingMemberException: WaterManager.X not found".
        /// </summary>
        private bool Hook(string feature, Action resolve)
        {
            try { resolve(); _ok.Add(feature); return true; }
            catch (Exception e) { _failed.Add(feature + ": " + e.GetType().Name + ": " + e.Message); return false; }
        }

        // Turns a static Bool property on a game type into a fast delegate, once,
        // at resolve time - polled every frame without any reflection cost.
        private static Func<bool> StaticBool(string typeName, string property)
        {
            // TypeByName searches the loaded assemblies by name. Each lookup step throws
            // MissingMemberException with the exact missing piece, which Hook then reports.
            var prop = (AccessTools.TypeByName(typeName)
                ?? throw new MissingMemberException("type " + typeName + " not found"))
                .GetProperty(property, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                ?? throw new MissingMemberException(typeName + "." + property + " not found");
            // A non-bool property is rejected here, because CreateDelegate would fail less clearly
            // on the type mismatch.
            if (prop.PropertyType != typeof(bool))
                throw new MissingMemberException(typeName + "." + property + " is " + prop.PropertyType.Name + ", not bool");
            var getter = prop.GetGetMethod(true)
                ?? throw new MissingMemberException(typeName + "." + property + " has no getter");
            // Passing true to GetGetMethod above allows a non-public getter. The delegate binds to
            // a static method, so it needs no target object.
            return (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), getter);
        }
    }

    // Host economy ledger: every catch, purchase and tank payout logged as JSON
    // lines in %LOCALAPPDATA%\DorlaLix\logs. `econ.summary` reads the same totals
    // on demand. Host only: the simulation, the money and the payouts all run there.
    internal sealed class EconomyLog
    {
        /// <summary>
        /// Prune leaves KeepLogs - 1 old files, so there are at most this many once the new file is
        /// created.
        /// </summary>
        private const int KeepLogs = 40;

        /// <summary>
        /// Set by Install; stays null when the "economy log" hook fails, and SellPostfix tolerates
        /// that.
        /// </summary>
        public static EconomyLog Instance { get; private set; }

        public static string Dir => System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DorlaLix", "logs");

        /// <summary>
        /// Require runs before the patch, so a missing SellItem, money field or Item member fails
        /// the hook without patching anything.
        /// </summary>
        public static void Install(Harmony h, bool enabled)
        {
            Game.Require(typeof(MoneyManager), "SellItem", "Instance", "_money"); // sale postfix
            Game.Require(typeof(Item), "TotalWorth", "Currency", "Creature"); // catch + sale classification
            // The tally runs even when enabled is false; the flag only controls whether a log file
            // is opened.
            Instance = new EconomyLog { _enabled = enabled };
            h.Patch(AccessTools.Method(typeof(MoneyManager), "SellItem"),
                postfix: new HarmonyMethod(typeof(EconomyLog), nameof(SellPostfix)));
        }

        private static double Now => Game.PlaytimeSeconds;

        /// <summary>
        /// Each field is a name/value tuple handed to JsonLinesLog.Write together with the
        /// playtime.
        /// </summary>
        private void Write(string kind, params (string, object)[] fields)
        {
            // Seen(Now) is updated even with no open log, so tally times keep advancing. Write
            // errors are warned about once for the whole instance, because _warned is never reset.
            try { _tally.Seen(Now); _log?.Write(Now, kind, fields); }
            catch (Exception e)
            {
                if (!_warned) { _warned = true; AdapterPlugin.Log.LogWarning("economy log: " + e.Message); }
            }
        }

        // ---- lifecycle ----

        private bool _enabled;
        /// <summary>
        /// Replaced in OnWorldLoaded, so counters cover one world at a time.
        /// </summary>
        private DorlaLix.Core.SessionTally _tally = new DorlaLix.Core.SessionTally();
        private DorlaLix.Core.JsonLinesLog _log;
        /// <summary>
        /// Unscaled time of the next allowed snapshot. It starts at 0, so the first Tick writes at
        /// once.
        /// </summary>
        private float _nextSnapshot;
        private bool _warned;

        /// <summary>
        /// Order matters: the previous file is closed and the tally and bite set are reset before
        /// the enabled check, so a disabled log still gets fresh counters per world.
        /// </summary>
        public void OnWorldLoaded(string world)
        {
            Close();
            _tally = new DorlaLix.Core.SessionTally(); // per-session counters only make sense per world
            _hooked.Clear();
            if (!_enabled) return;
            try
            {
                // Pruning before creating the file keeps the new log out of the deletion set.
                Prune();
                // The timestamp to the second makes the file name unique per load and lets name
                // order match time order, which Prune relies on.
                var path = System.IO.Path.Combine(Dir,
                    "economy_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".jsonl");
                _log = new DorlaLix.Core.JsonLinesLog(path);
                Write("start", ("world", world), ("mod", "1.0.1"), ("game", Application.version));
                AdapterPlugin.Log.LogInfo("economy log: " + _log.Path);
            }
            catch (Exception e)
            {
                AdapterPlugin.Log.LogWarning("economy log off: " + e.Message);
                _log = null;
            }
        }

        /// <summary>
        /// The "end" record carries the whole tally report, and it is written only while a log is
        /// open.
        /// </summary>
        public void OnWorldUnloaded()
        {
            if (_log != null) Write("end", ("summary", _tally.Report()));
            Close();
        }

        /// <summary>
        /// Dispose errors are swallowed so that closing always clears _log.
        /// </summary>
        private void Close() { try { _log?.Dispose(); } catch { } _log = null; }

        // the long-run numbers (tray rate, fish state) ride the simulation tick
        public void Tick(DorlaLix.Core.Aquarium tank)
        {
            // Unscaled time keeps the 60-second spacing independent of game speed or pause.
            if (Time.unscaledTime < _nextSnapshot) return;
            _nextSnapshot = Time.unscaledTime + 60f;
            if (tank != null) _tally.Tray(tank.State.TrayCoins);
            // Reads the manager's money value when an instance exists, else the static
            // MoneyManager.Money.
            int money = MoneyManager.Instance != null ? MoneyManager.Instance._money.Value : MoneyManager.Money;
            Write("snapshot",
                ("money", money),
                ("tray", tank != null ? System.Math.Round(tank.State.TrayCoins, 2) : 0),
                ("tankFish", tank != null ? tank.State.Fish.Count : 0),
                ("players", Game.PlayerIds.Length));
        }

        /// <summary>
        /// Sorting names in descending order puts the newest files first. Example: with 45 files,
        /// Skip(39) yields the oldest 6, which are deleted.
        /// </summary>
        private static void Prune()
        {
            try
            {
                if (!System.IO.Directory.Exists(Dir)) return;
                // Only files matching economy_*.jsonl are touched; other files in the folder are
                // left alone.
                var old = new System.IO.DirectoryInfo(Dir).GetFiles("economy_*.jsonl")
                    .OrderByDescending(f => f.Name).Skip(KeepLogs - 1);
                foreach (var f in old) f.Delete();
            }
            catch (Exception e) { AdapterPlugin.Log.LogWarning("economy log: couldn't tidy old logs: " + e.Message); }
        }

        // ---- funnel: catches, TNT, deaths, sales ----

        private readonly HashSet<Item> _hooked = new HashSet<Item>();

        /// <summary>
        /// Records a bite and remembers the item in _hooked so OnDeath can later count it as
        /// landed. A non-null tag marks a WF fish, and its fields are logged; otherwise the native
        /// item is logged.
        /// </summary>
        public void OnBite(Item item, DorlaLix.Core.WfItemTag tag, string bait, bool generalLure, ulong by = 0, float shinyChance = 0)
        {
            if (item == null) return;
            if (_hooked.Count > 200) _hooked.RemoveWhere(i => i == null); // drop destroyed items
            _hooked.Add(item);
            if (tag != null)
            {
                _tally.WfBites++;
                // The clamp keeps any quality value inside the array. Example: a value of 9 with a
                // 5-slot array counts into slot 4, and a negative value counts into slot 0.
                _tally.WfQualities[Mathf.Clamp((int)tag.Quality, 0, _tally.WfQualities.Length - 1)]++;
                if (tag.Shiny) _tally.ShinyBites++;
                Write("bite", ("wf", true), ("species", tag.SpeciesId), ("quality", tag.Quality.ToString()),
                    ("shiny", tag.Shiny), ("kg", System.Math.Round(tag.WeightKg, 2)),
                    ("worth", (int)(tag.Worth * tag.WeightMultiplier)), ("lure", tag.LureTier),
                    ("bait", bait), ("by", by.ToString()), ("shinyChance", shinyChance));
            }
            else
            {
                if (item.Creature != null) _tally.NativeBites++;
                Write("bite", ("wf", false), ("species", NativeFish.IdOf(item)), ("creature", item.Creature != null),
                    ("worth", item.TotalWorth), ("bait", bait), ("generalLure", generalLure),
                    ("shiny", NativeShiny.Instance?.Is(item) ?? false),
                    ("by", by.ToString()), ("shinyChance", shinyChance));
            }
        }

        /// <summary>
        /// Adds no bite; it only feeds the TNT counter and its own record.
        /// </summary>
        public void OnTnt(DorlaLix.Core.WfItemTag tag)
        {
            _tally.TntWf++; // bites already count it, this is the TNT mix
            Write("tnt", ("species", tag.SpeciesId), ("quality", tag.Quality.ToString()),
                ("shiny", tag.Shiny), ("worth", (int)(tag.Worth * tag.WeightMultiplier)));
        }

        /// <summary>
        /// Only creatures that were recorded by OnBite count as landed. Remove also stops a second
        /// death of the same creature from counting twice.
        /// </summary>
        public void OnDeath(Creature c, DorlaLix.Core.WfItemTag tag)
        {
            if (c == null || !_hooked.Remove((Item)c)) return; // teardown deaths, or a loot roll that never bit
            if (tag != null) _tally.WfLanded++; else _tally.NativeLanded++;
            Write("landed", ("wf", tag != null), ("species", tag?.SpeciesId ?? NativeFish.IdOf(c)));
        }

        // ---- funnel: sales ----

        private static void SellPostfix(Item item)
        {
            // Sales are counted only on the host; exceptions are caught so the patched SellItem is
            // not disrupted.
            try { if (Game.IsHost) Instance?.OnSold(item); }
            catch (Exception e) { AdapterPlugin.Log.LogWarning("economy log (sale): " + e.Message); }
        }

        /// <summary>
        /// Sorts a sale into WF, native or other. Income is added only for paid sales, while every
        /// sale increments exactly one sold counter.
        /// </summary>
        private void OnSold(Item item)
        {
            if (item == null) return;
            var tag = WfFishService.Instance?.TagOf(item);
            int worth = item.TotalWorth;
            // Non-Euro sales count as banked income. Euro sales still count as sold, but in the
            // "other" bucket with no income.
            bool paid = item.Currency != Currency.Euro; // SellItem already banked it
            if (tag != null && paid) { _tally.WfSold++; _tally.WfIncome += worth; }
            else if (item.Creature != null && paid) { _tally.NativeSold++; _tally.NativeIncome += worth; }
            else { _tally.OtherSold++; _tally.OtherIncome += paid ? worth : 0; }
            Write("sold", ("wf", tag != null), ("species", tag?.SpeciesId ?? NativeFish.IdOf(item)),
                ("worth", worth), ("currency", item.Currency.ToString()),
                ("quality", tag?.Quality.ToString()), ("shiny", tag?.Shiny ?? false));
        }

        // ---- funnel: tank actions (host applied these, so the result speaks) ----

        public void OnTankResult(ulong sender, DorlaLix.Core.AqRequest req, DorlaLix.Core.AqResult r,
                                 DorlaLix.Core.Aquarium tank)
        {
            // Failed or incomplete requests are ignored, so only changes the host applied reach
            // the tally.
            if (req == null || r == null || !r.Ok) return;
            switch (req.Kind)
            {
                case DorlaLix.Core.AqRequestKind.Deposit:
                    // For deposits the result's Amount is matched against fish Uid to find the
                    // fish that was added; if none is found, value logs as 0 and species as null.
                    var f = tank?.State.Fish.Find(x => x.Uid == r.Amount);
                    _tally.Deposits++; _tally.DepositedValue += f?.Value ?? 0;
                    // The shiny flag is true for a Shiny fish, or for a Drip fish whose species is
                    // not native.
                    Write("deposit", ("species", f?.SpeciesId), ("value", f?.Value ?? 0),
                        ("shiny", f != null && (f.Shiny || (f.Drip && !NativeFish.IsNative(f.SpeciesId)))), ("by", sender.ToString()));
                    break;
                case DorlaLix.Core.AqRequestKind.Upgrade:
                    _tally.Upgrades++; _tally.UpgradeSpent += r.Amount;
                    Write("upgrade", ("type", req.Upgrade.ToString()), ("cost", r.Amount));
                    break;
                case DorlaLix.Core.AqRequestKind.Collect:
                    Write("collect", ("by", sender.ToString()), ("theirShare", r.Amount));
                    break;
                case DorlaLix.Core.AqRequestKind.TakeOut:
                    Write("takeout", ("uid", req.Uid), ("by", sender.ToString()));
                    break;
                case DorlaLix.Core.AqRequestKind.Feed:
                    break; // deliveries counted in OnFood below
                case DorlaLix.Core.AqRequestKind.ToggleZen:
                    Write("zen", ("on", tank?.State.Zen ?? false));
                    break;
            }
        }

        public void OnFood(Item item)
        {
            if (item == null) return;
            _tally.FoodItems++; _tally.FoodValue += item.TotalWorth;
            var tag = WfFishService.Instance?.TagOf(item);
            Write("food", ("wf", tag != null), ("species", tag?.SpeciesId ?? NativeFish.IdOf(item)),
                ("worth", item.TotalWorth));
        }

        public void OnPurchase(ulong player, string item, int price)
        {
            Write("purchase", ("by", player.ToString()), ("item", item), ("price", price));
        }

        public void OnPaid(ulong player, int coins)
        {
            _tally.TankPaid += coins;
            Write("payout", ("to", player.ToString()), ("coins", coins));
        }

        /// <summary>
        /// Every event gets a "tank" record; only FishDied and AttackEnded change counters.
        /// </summary>
        public void OnTankEvents(List<DorlaLix.Core.AqEvent> events)
        {
            if (events == null) return;
            foreach (var e in events)
            {
                if (e.Kind == DorlaLix.Core.AqEventKind.FishDied) _tally.TankDeaths++;
                else if (e.Kind == DorlaLix.Core.AqEventKind.AttackEnded)
                {
                    if (e.Defeated) _tally.AttacksWon++; else _tally.AttacksLost++;
                }
                Write("tank", ("event", e.Kind.ToString()), ("species", e.SpeciesId),
                    ("reason", e.Reason), ("defeated", e.Defeated));
            }
        }

        /// <summary>
        /// econ.summary refreshes the tray and time before reporting, so the numbers are current
        /// even between 60-second snapshots.
        /// </summary>
        public void RegisterCommands(DebugConsole c)
        {
            c.Register("econ.summary", "economy totals for this session (host) next to the simulator's limits", _ =>
            {
                if (!Game.IsHost) return "host only (the economy runs on the host)";
                var tank = TankService.Instance?.HostTank;
                if (tank != null) _tally.Tray(tank.State.TrayCoins);
                _tally.Seen(Now);
                return _tally.Report() + "\nlog: " + (_log?.Path ?? (_enabled ? "none yet (load a world)" : "off (config Debug.EconomyLog)"));
            });
            c.Register("econ.reset", "start a fresh economy tally and log file (host)", _ =>
            {
                if (!Game.IsHost) return "host only";
                // Unload writes the "end" record and closes the file, then load prunes and opens a
                // fresh file for the current world name.
                OnWorldUnloaded(); OnWorldLoaded(Game.WorldName);
                return "new tally; log: " + (_log?.Path ?? "off");
            });
        }
    }
}
