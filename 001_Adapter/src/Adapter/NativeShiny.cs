using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using FishNet;
using FishNet.Managing;
using FishNet.Managing.Client;
using FishNet.Managing.Object;
using FishNet.Object;
using DorlaLix.Core;
using DorlaLix.Runtime;

namespace DorlaLix.Adapter
{
    /// Shiny How to Fish creatures. The HOST rolls and marks them; a client marks only what the host
    /// announces (OnRemote). A mark lives on the live item and is remembered across saves as a key of the
    /// item id plus the creature's synced weight: when the save loads, each loaded creature matching a saved
    /// key is marked again. A marked item shows the shiny look and a "Shiny " prefix on its name.
    internal sealed class NativeShiny
    {
        /// <summary>
        /// Set only by Install. Every Harmony postfix does nothing while it is null.
        /// </summary>
        public static NativeShiny Instance { get; private set; }
        private Plugin P => Plugin.Instance;

        /// Patch the game's boss start, save load and item name. The patches are statics that reach the
        /// instance through Instance.
        public static void Install(Harmony h)
        {
            Game.Require(typeof(BossManager), "InitializeBossFight");
            Game.Require(typeof(Creature), "LoadFromSave", "_syncedRandomWeight", "BossType");
            Game.Require(typeof(Item), "GetName", "ID");
            // The instance exists before any patch goes in, so the first postfix call already
            // finds it.
            Instance = new NativeShiny();
            // Bosses roll when their fight starts.
            h.Patch(AccessTools.Method(typeof(BossManager), "InitializeBossFight"),
                postfix: new HarmonyMethod(typeof(NativeShiny), nameof(BossPostfix)));
            // Each loaded save entry is matched against the saved shiny keys.
            h.Patch(AccessTools.Method(typeof(Creature), "LoadFromSave"),
                postfix: new HarmonyMethod(typeof(NativeShiny), nameof(LoadPostfix)));
            // A marked item's name gets the shiny prefix wherever it is read.
            h.Patch(AccessTools.Method(typeof(Item), nameof(Item.GetName)),
                postfix: new HarmonyMethod(typeof(NativeShiny), nameof(NamePostfix)));
        }

        private const string NamePrefix = "Shiny ";

        /// True while the live item is marked shiny.
        public bool Is(Item item) => item != null && _live.Contains(item);
        public void Forget(Item item) { if (item != null) _live.Remove(item); }

        /// <summary>
        /// Seeded from the clock, so the rolls differ from one session to the next.
        /// </summary>
        private readonly Rng _rng = new Rng((ulong)(DateTime.UtcNow.Ticks ^ 0x5348494E59L));
        private bool _forceNext;
        /// <summary>
        /// Items destroyed by Unity compare equal to null. KeysInSave and LiveMarks drop those
        /// entries.
        /// </summary>
        private readonly HashSet<Item> _live = new HashSet<Item>();
        private readonly List<NativeShinyKey> _keys = new List<NativeShinyKey>();
        /// Saved keys no loaded creature has matched yet.
        private readonly List<NativeShinyKey> _unmatched = new List<NativeShinyKey>();
        /// Loads seen before the world file arrived; settled in OnWorldLoaded.
        private readonly List<(Creature creature, float weight)> _pendingLoads = new List<(Creature, float)>();
        /// Marks the host has announced that this client could not yet pair with a live item (bounded:
        /// at most 300, entries older than a minute are dropped).
        private readonly List<(ShinyMark mark, float at)> _remotePending = new List<(ShinyMark, float)>();
        private bool _worldLoaded;

        /// Host only: rolls a shiny for a new item, never twice for one item. Returns true when it was marked.
        public bool Roll(Item item, float chance, string why)
        {
            // When a guard fails, the forced roll is not used up; it waits for the next item that
            // passes these guards.
            if (item == null || item.Creature == null || !Game.IsHost || Is(item)) return false;
            // A forced roll always hits, once.
            if (_forceNext) { _forceNext = false; }
            else if (_rng.Next01() >= chance) return false;
            Mark(item, why);
            return true;
        }

        /// Marks the item shiny (once): makes its key unique on the host, applies the shiny look, and lets
        /// the host announce it.
        public void Mark(Item item, string why)
        {
            // HashSet.Add returns false for an item that is already marked. That keeps the look,
            // the key nudge and the host's announcement to once per item.
            if (item == null || !_live.Add(item)) return;
            // A creature reloaded from the save is skipped because its own saved key would count
            // as taken and nudge its weight. The weight has to stay equal to the key that matched
            // it.
            if (Game.IsHost && item.Creature != null && why != "loaded from the save") MakeKeyUnique(item.Creature);
            // A failing look is only logged, so the mark and the announcement still happen.
            try { ShinyLook.Apply(item.gameObject, true); }
            catch (Exception e) { AdapterPlugin.Log.LogWarning("shiny look: " + e.Message); }
            if (Game.IsHost) NetService.Instance?.OnShinyMarked(item);
            AdapterPlugin.Log.LogInfo("shiny How to Fish creature: " + item.name.Replace("(Clone)", "") + " (" + why + ")");
        }

        /// Host only: a marked creature whose weight is the default, matches a saved key, or equals another
        /// creature's of the same id gets its weight nudged by a hair, so its key names only this creature.
        private void MakeKeyUnique(Creature c)
        {
            // Weight 1 counts as taken, as does a saved key or a dead creature of the same id with
            // the same weight.
            float w = c._syncedRandomWeight.Value;
            bool taken = WfItemTag.SameWeight(w, 1f) || _keys.Any(k => k.Matches(c.ID, w)) || Creature.DeadCreatures.Any(o =>
                o != null && o != c && o.ID == c.ID && WfItemTag.SameWeight(o._syncedRandomWeight.Value, w));
            if (!taken) return;
            // The factor lies between 1.0002 and 1.001. For example, weight 2.0 becomes something
            // from 2.0004 up to just under 2.002.
            c._syncedRandomWeight.Value = w * (1.0002f + (float)_rng.Next01() * 0.0008f);
        }

        /// The world file's shiny keys arrived: take them as the new baseline and settle the loads seen so far.
        public void OnWorldLoaded(List<NativeShinyKey> saved)
        {
            // Loads that arrived early are copied out first, because the reset below clears all
            // the state they are matched against.
            var pending = _pendingLoads.Where(p => p.creature != null).ToList();
            _pendingLoads.Clear();
            OnWorldUnloaded();
            // A key is kept only with an item id from 0 to 255 and a positive, finite weight. A
            // NaN weight fails the "> 0" test and is dropped too.
            foreach (NativeShinyKey k in saved ?? new List<NativeShinyKey>())
                if (k != null && k.ItemId >= 0 && k.ItemId <= 255 && k.Weight > 0 && !float.IsInfinity(k.Weight))
                    _keys.Add(k);
            // Every accepted key starts unmatched, and Reload consumes them one at a time.
            _unmatched.AddRange(_keys);
            _worldLoaded = true;
            // The queued loads are replayed only after _worldLoaded is set, so their matches go
            // through Reload rather than back into the queue.
            foreach (var (c, w) in pending) Reload(c, w);
            if (_keys.Count > 0)
                AdapterPlugin.Log.LogInfo(
                    $"shiny: {_keys.Count} shiny creature(s) in the world file, {_keys.Count - _unmatched.Count} found among the {pending.Count} loaded so far");
        }

        public void OnWorldUnloaded()
        {
            _live.Clear();
            _keys.Clear();
            _unmatched.Clear();
            _pendingLoads.RemoveAll(p => p.creature == null);
            _remotePending.Clear();
            _worldLoaded = false;
        }

        /// The shiny keys to store with a save: the known keys plus those of the live marked creatures,
        /// kept only where some saved item (world item, held item or inventory item) still matches.
        public List<NativeShinyKey> KeysInSave(SaveManager.ServerSaveObject save)
        {
            var saved = new List<SavedItem>();
            if (save?.WorldItems != null)
                saved.AddRange(save.WorldItems.Where(w => w?.Item != null).Select(w => w.Item));
            if (save?.Players != null) foreach (SavedPlayer p in save.Players.Where(p => p != null))
            {
                if (p.HeldItem != null) saved.Add(p.HeldItem);
                if (p.InventoryItems != null) saved.AddRange(p.InventoryItems.Where(i => i != null));
            }
            // Items destroyed since they were marked drop out before their weight is read.
            _live.RemoveWhere(i => i == null);
            var keys = new List<NativeShinyKey>(_keys);
            foreach (Item item in _live.Where(i => i != null && i.Creature != null))
            {
                float w = item.Creature._syncedRandomWeight.Value;
                if (!keys.Any(k => k.Matches(item.ID, w))) keys.Add(new NativeShinyKey { ItemId = item.ID, Weight = w });
            }
            // A key survives only when some existing saved item has the same id and weight. _keys
            // is replaced by this list, so a shiny that has left the save is forgotten from now
            // on.
            var present = keys.Where(k => saved.Any(s => s.Exists && k.Matches(s.ItemID, s.Weight))).ToList();
            _keys.Clear();
            _keys.AddRange(present);
            return present;
        }

        // ----------------------------------------------------------------------------- HOW TO FISH's own hooks

        /// Once per loaded save entry, on the server: matches the entry against the saved keys, or queues it
        /// until the world file has arrived.
        private static void LoadPostfix(Creature __instance, SavedItem savedItem)
        {
            // Harmony fills __instance and savedItem by parameter name, so savedItem must keep the
            // patched method's parameter name.
            NativeShiny s = Instance;
            // This only runs where the server is started, so a client never matches keys itself.
            if (s == null || __instance == null || savedItem == null || !InstanceFinder.IsServerStarted) return;
            if (!s._worldLoaded)
            {
                s._pendingLoads.RemoveAll(p => p.creature == null);
                s._pendingLoads.Add((__instance, savedItem.Weight));
                return;
            }
            s.Reload(__instance, savedItem.Weight);
        }

        private void Reload(Creature c, float weight)
        {
            if (c == null) return;
            // Each matching key is consumed, so one key marks at most one creature. Two creatures
            // with equal id and weight are marked only as often as there are such keys.
            int i = _unmatched.FindIndex(k => k.Matches(c.ID, weight));
            if (i < 0) return;
            _unmatched.RemoveAt(i);
            Mark(c, "loaded from the save");
        }

        /// The boss roll, when a boss fight starts (host only).
        private static void BossPostfix(Creature creature)
        {
            try
            {
                // Harmony passes "creature" by name, so it must match the patched method's
                // parameter.
                NativeShiny s = Instance;
                if (s == null || creature == null || !Game.IsHost) return;
                // A boss that is already marked is announced again without a new roll.
                if (s.Is(creature) || s.Roll(creature, s.P.Mapping.BossShinyChance, "boss"))
                    TryChat("<b><color=#fff6a0>A SHINY boss appeared!</color></b>");
            }
            catch (Exception e) { AdapterPlugin.Log.LogWarning("shiny boss: " + e.Message); }
        }

        /// A marked item's name starts with the shiny prefix.
        private static void NamePostfix(Item __instance, ref string __result)
        {
            // The StartsWith check stops a name that already carries the prefix from becoming
            // "Shiny Shiny ...".
            if (Instance != null && __instance != null && Instance._live.Contains(__instance)
                && __result != null && !__result.StartsWith(NamePrefix))
                __result = NamePrefix + __result;
        }

        /// The name with the shiny prefix stripped off.
        public static string Plain(string name) =>
            name != null && name.StartsWith(NamePrefix) ? name.Substring(NamePrefix.Length) : name;

        /// <summary>
        /// A failing chat is swallowed, so it can never break the patched game method.
        /// </summary>
        private static void TryChat(string text) { try { Game.LocalChat(text); } catch { } }

        // ---------------------------------------------------------------------------- DorlaLix's own commands

        public void RegisterCommands(DebugConsole c)
        {
            c.Register("shiny.held", "DEBUG (host): make the How to Fish creature in your hand shiny",
                _ =>
                {
                    if (!Game.IsHost) return "host only";
                    Item held = Player.LocalPlayer != null && Player.LocalPlayer.Holding != null ? Player.LocalPlayer.Holding.HeldItem : null;
                    if (held == null || held.Creature == null) return "hold a How to Fish creature first";
                    // Fish tagged by WfFishService are refused here; their shiny state goes
                    // through the wf commands.
                    if (WfFishService.Instance?.TagOf(held) != null) return "that's a WEBFISHING fish (use wf.nextbite <name> shiny)";
                    Mark(held, "shiny.held");
                    return held.GetName() + " is shiny now";
                });
            c.Register("shiny.next", "DEBUG (host): the next How to Fish bite, TNT fish or boss is shiny",
                _ =>
                {
                    if (!Game.IsHost) return "host only";
                    // Used up by the next Roll that passes its guards: a bite, TNT fish or boss,
                    // whichever comes first.
                    _forceNext = true;
                    return "the next How to Fish bite, TNT fish or boss will be shiny";
                });
        }

        // ---------------------------------------------------------------------------- session plumbing

        public void OnClientJoined() => OnWorldUnloaded();
        /// <summary>
        /// Joining or leaving a host clears every mark, key and pending remote mark, as a world
        /// unload does.
        /// </summary>
        public void OnClientLeft() => OnWorldUnloaded();

        /// Every live marked item with its mark, e.g. to announce them to a client that joins mid-session.
        public IEnumerable<(Item item, ShinyMark mark)> LiveMarks() =>
            _live.Where(i => i != null).ToList()
                 .Select(i => (i, new ShinyMark { ItemId = i.ID }));

        /// A mark the host announced (clients only): applied now, or kept until its object has spawned here.
        public void OnRemote(ShinyMark m)
        {
            if (Game.IsHost || m == null) return;
            if (TryApplyRemote(m)) return;
            // A repeated announcement for the same object replaces the older one instead of
            // queuing twice.
            _remotePending.RemoveAll(p => p.mark.ObjectId == m.ObjectId);
            // Entries are appended, so index 0 is the oldest, and that is the one dropped at the
            // limit.
            if (_remotePending.Count >= 300) _remotePending.RemoveAt(0);
            _remotePending.Add((m, Time.unscaledTime));
        }

        /// Retries the marks that had no live item yet; drops those older than a minute.
        public void RetryRemote()
        {
            // Walks backwards so that RemoveAt doesn't skip the entry after the removed one.
            for (int i = _remotePending.Count - 1; i >= 0; i--)
                if (TryApplyRemote(_remotePending[i].mark)) _remotePending.RemoveAt(i);
                else if (Time.unscaledTime - _remotePending[i].at > 60f) _remotePending.RemoveAt(i);
        }

        private bool TryApplyRemote(ShinyMark m)
        {
            var cm = InstanceFinder.ClientManager;
            // An object that hasn't spawned on this client yet returns false, and the mark stays
            // pending.
            if (cm == null || cm.Objects == null || !cm.Objects.Spawned.TryGetValue(m.ObjectId, out NetworkObject no) || no == null) return false;
            Item item = no.GetComponent<Item>();
            // The item id must match too, so an object id now used by a different item is not
            // marked.
            if (item == null || item.ID != m.ItemId) return false;
            bool fresh = !Is(item);
            Mark(item, "from the host");
            // Announced only when this client newly marks a living boss, not when an announcement
            // repeats.
            if (fresh && item.Creature != null && item.Creature.BossType != BossType.None && !item.Creature.IsDead)
                TryChat("<b><color=#fff6a0>A SHINY boss appeared!</color></b>");
            return true;
        }
    }
}
