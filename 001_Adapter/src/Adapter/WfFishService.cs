/*
 * Turns some fish bites into WF fish by patching the game's hook, naming, hit, death, save-load
 * and explosion code through Harmony. On a bite, HookPrefix rolls a species against lure tables
 * that EnsureTables builds from the game's own bait data, then swaps the hooked prefab for the
 * native creature closest in size and temper. HookPostfix then makes a WfItemTag and Apply writes
 * its worth, weight, hit points and skin onto the spawned body. Tags are kept in _tags, which
 * TagsInSave filters for saving and OnWorldLoaded reads back, and in _live, which maps each
 * dressed body to its tag. The host broadcasts each tag, and clients queue tags whose object has
 * not streamed in yet. A tagged body hooked this session records one catch for its hooker when it
 * dies, and TNT blasts take a parallel path in which a queue carries each decision from
 * GetRandomItem to ServerKillOnSpawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FishNet;
using FishNet.Object;
using HarmonyLib;
using UnityEngine;
using DorlaLix.Core;
using DorlaLix.Data;
using DorlaLix.Runtime;

namespace DorlaLix.Adapter;

/// <summary>
/// WEBFISHING's side and How to Fish's side are both running. This class is the bit in between:
/// when a general lure bites it rolls the WEBFISHING tables, hands the game a How to Fish body,
/// and stamps the player's WEBFISHING fish onto whatever that body becomes when it is taken out.
///
/// The hooked object is one of the game's own creatures, picked by size and temper; its name, value,
/// weight and hit points are then replaced from the WEBFISHING tag.
/// </summary>
internal sealed class WfFishService
{
    /// <summary>
    /// Set once by Install. Every static patch method reads it and does nothing while it is still
    /// null.
    /// </summary>
    public static WfFishService Instance { get; private set; }

    private Plugin P => Plugin.Instance;

    /// <summary>
    /// Built once by EnsureTables. While it is null the tables have not been built, and
    /// EnsureTables uses that as its only check.
    /// </summary>
    private List<LureStats> _lures;
    /// <summary>
    /// Candidate native bodies with their measured length and temper. BodyFor and ThreatBody choose
    /// from this list.
    /// </summary>
    private List<(Creature Creature, float Length, Aggression Aggression)> _bodies;
    /// <summary>
    /// False until OnWorldLoaded has read the saved tags. LoadPostfix defers its retagging while
    /// this is false.
    /// </summary>
    private bool _worldLoaded;
    /// <summary>
    /// Species name that a debug command forces for the next bite, or "any". Decide clears it once
    /// the bite has used it.
    /// </summary>
    private string _forceNext;
    /// <summary>
    /// Quality forced for the next bite. Decide clears it on every call, whether or not the bite
    /// was forced.
    /// </summary>
    private Quality? _forceQuality;
    private bool _forceShiny;
    /// <summary>
    /// Handles to private game fields, bound in Install. Assigning through them writes straight
    /// into the instance's field.
    /// </summary>
    private static AccessTools.FieldRef<Item, int> _worth;
    private static AccessTools.FieldRef<Item, float> _weight;
    private static AccessTools.FieldRef<Creature, int> _maxHp;
    private static AccessTools.FieldRef<Creature, bool> _excludeFromJournal;
    /// <summary>
    /// Item ids for each bait, keyed by bait name, read when Install runs. It stays null if that
    /// read failed or found no baits, and IsForeign then falls back to checking each entry.
    /// </summary>
    private static Dictionary<string, HashSet<int>> _gameTables;
    /// <summary>
    /// Number of ServerExplode calls still in progress. BlastFinalizer keeps it from going below
    /// zero.
    /// </summary>
    private static int _blasts;
    /// <summary>
    /// Player credited for the most recent blast. It is cleared when the last blast in progress
    /// finishes.
    /// </summary>
    private static Player _blastBy;
    private const int LineupPageSize = 8;
    private int _lineupPage;

    /// <summary>
    /// Seeded from the clock ticks, so rolls differ from one run to the next.
    /// </summary>
    private readonly Rng _rng = new((ulong)DateTime.UtcNow.Ticks);
    /// <summary>
    /// Cache of the body chosen for each species id. A null result is cached too, and the cache is
    /// never cleared because the candidate bodies do not change after EnsureTables.
    /// </summary>
    private readonly Dictionary<string, Creature> _bodyFor = new();
    /// <summary>
    /// Every tag known in this world, both reloaded and new. MakeKeyUnique checks each new tag
    /// against this list before the tag is added.
    /// </summary>
    private readonly List<WfItemTag> _tags = new();
    /// <summary>
    /// Maps each dressed body to its tag. A destroyed Unity object compares equal to null, which is
    /// why readers skip null keys.
    /// </summary>
    private readonly Dictionary<Item, WfItemTag> _live = new();
    /// <summary>
    /// Only bodies hooked or blasted in this session report a catch when they die. A body retagged
    /// from a save is not in this set, so its catch is not recorded a second time.
    /// </summary>
    private readonly HashSet<Item> _hookedThisSession = new();
    /// <summary>
    /// Guards OnDeath so that each body sends at most one catch event, even if its death handler
    /// runs twice.
    /// </summary>
    private readonly HashSet<Item> _recorded = new();
    /// <summary>
    /// Steam id of the last player whose hit reached a tagged body. OnDeath uses it as the killer.
    /// </summary>
    private readonly Dictionary<Item, ulong> _lastHitter = new();
    /// <summary>
    /// Creatures loaded from the save before the world's tags arrived, together with their saved
    /// weight. OnWorldLoaded replays and clears them.
    /// </summary>
    private readonly List<(Creature Creature, float Weight)> _pendingLoads = new();
    /// <summary>Creatures made into the threat rather than a fish. Kept off the Journal and worth nothing.</summary>
    private readonly HashSet<Item> _threats = new();
    /// <summary>A tag that arrived before this client could find its creature. Kept, because a client holds
    /// nothing until a player walks up to a spawn point and the game streams it over, which can be after the
    /// tag.</summary>
    private readonly List<(SpawnTag Tag, float Queued)> _remotePending = new();
    /// <summary>
    /// Allows bursts of 10 catch messages, refilling at 1 per second.
    /// </summary>
    private readonly RateLimit _catchRate = new() { Burst = 10d, PerSecond = 1d };
    /// <summary>
    /// First-in, first-out decisions made in GetRandomItem. Each waits for ServerKillOnSpawn to
    /// reach a creature with the matching item id at the head of the queue.
    /// </summary>
    private readonly Queue<(int ItemId, FishDef Def, LureStats Lure)> _tntQueue = new();
    /// <summary>
    /// Bodies that came from a blast, so OnDeath reports their bait as "TNT".
    /// </summary>
    private readonly HashSet<Item> _tntFish = new();
    /// <summary>
    /// The Fishable entry that spawns each creature. EnsureTables fills it from the general lures'
    /// baits, and MaybeTnt uses it to swap a blast's pick.
    /// </summary>
    private readonly Dictionary<Creature, Fishable> _fishableFor = new();
    private int _remoteApplied;
    private int _remoteExpired;
    /// <summary>
    /// A pending tag is kept for 600 seconds, which is ten minutes, before RetryRemoteTags gives up
    /// on it.
    /// </summary>
    private const float PendingTagSeconds = 600f;
    /// <summary>
    /// When the pending list reaches 300 tags, OnRemoteTag drops the oldest one to make room.
    /// </summary>
    private const int MaxPendingTags = 300;
    public string RemoteStatus => $"{_remoteApplied} applied, {_remotePending.Count} waiting for their creature, {_remoteExpired} gave up";

    /// <summary>The WEBFISHING species a threat is shown as and tagged with.</summary>
    public const string ThreatSpecies = "wf:void_voidfish";

    /// <summary>
    /// Binds the field handles before Instance is created, and takes the bait snapshot right after,
    /// so both are ready before any patch can fire. The hit-handler patch is optional: when no such
    /// method is found, OnDeath credits the hooker as the killer.
    /// </summary>
    public static void Install(Harmony h)
    {
        Game.Require(typeof(CreatureManager), new[] { "HookItem" });
        Game.Require(typeof(Bait), new[] { "Info", "FishingRod", "ServerItemOnBait" });
        Game.Require(typeof(Item), new[] { "Holder", "LastPlayer" });
        Game.Require(typeof(GameInfo), new[] { "AllBaits", "GetIndexOfBait" });
        Game.Require(typeof(Item), new[] { "_worth", "_weight", "_syncedRandomWeight", "ID", "GetName", "DefaultWorth", "Currency", "Holder" });
        Game.Require(typeof(Creature), new[] { "_maxHp", "_excludeFromJournal", "_hp", "_isDrip", "MaxHp", "OnDeath", "LoadFromSave", "BossType", "IsDead" });
        _worth = AccessTools.FieldRefAccess<Item, int>("_worth");
        _weight = AccessTools.FieldRefAccess<Item, float>("_weight");
        _maxHp = AccessTools.FieldRefAccess<Creature, int>("_maxHp");
        _excludeFromJournal = AccessTools.FieldRefAccess<Creature, bool>("_excludeFromJournal");
        Instance = new WfFishService();
        SnapshotBaitTables();

        h.Patch(AccessTools.Method(typeof(CreatureManager), "HookItem"),
            prefix: new HarmonyMethod(typeof(WfFishService), nameof(HookPrefix)),
            postfix: new HarmonyMethod(typeof(WfFishService), nameof(HookPostfix)));
        h.Patch(AccessTools.Method(typeof(Item), "GetName"),
            postfix: new HarmonyMethod(typeof(WfFishService), nameof(NamePostfix)));
        h.Patch(AccessTools.Method(typeof(Creature), "OnDeath"),
            postfix: new HarmonyMethod(typeof(WfFishService), nameof(DeathPostfix)));
        h.Patch(AccessTools.Method(typeof(Creature), "LoadFromSave"),
            postfix: new HarmonyMethod(typeof(WfFishService), nameof(LoadPostfix)));

        // The server's hit handler is generated by the network layer, so it is found by its name prefix.
        MethodInfo hit = AccessTools.GetDeclaredMethods(typeof(Server))
            .FirstOrDefault(m => m.Name.StartsWith("RpcLogic___HitCreature"));
        if (hit != null)
        {
            h.Patch(hit, prefix: new HarmonyMethod(typeof(WfFishService), nameof(HitPrefix)));
            // Returns here so the warning below is logged only when no hit handler was found.
            return;
        }
        AdapterPlugin.Log.LogWarning("WF fish: server hit handler not found; killer = hooker");
    }

    /// <summary>
    /// Calls OnWorldUnloaded first, so loading twice in a row does not duplicate tags. A null list
    /// counts as empty, and null or invalid tags are logged and dropped.
    /// </summary>
    public void OnWorldLoaded(List<WfItemTag> saved)
    {
        OnWorldUnloaded();
        foreach (WfItemTag t in saved ?? new List<WfItemTag>())
        {
            if (t != null && t.IsValid(out _)) { _tags.Add(t); }
            else { AdapterPlugin.Log.LogWarning("WF fish: dropped an invalid saved tag"); }
        }
        _worldLoaded = true;
        // Loads that LoadPostfix deferred can only be matched now that _tags holds the saved tags.
        foreach (var (creature, weight) in _pendingLoads) { Retag(creature, weight); }
        _pendingLoads.Clear();
    }

    /// <summary>
    /// Clears the state that belongs to one world. The lure tables, the body caches and the remote
    /// counters are kept, because they do not depend on the world.
    /// </summary>
    public void OnWorldUnloaded()
    {
        _tags.Clear();
        _live.Clear();
        _hookedThisSession.Clear();
        _recorded.Clear();
        _lastHitter.Clear();
        _threats.Clear();
        _remotePending.Clear();
        _tntFish.Clear();
        _tntQueue.Clear();
        _worldLoaded = false;
    }

    /// <summary>
    /// Joining and leaving reset the same state that unloading a world does.
    /// </summary>
    public void OnClientJoined() => OnWorldUnloaded();

    public void OnClientLeft() => OnWorldUnloaded();

    /// <summary>The client end. The client holds nothing until the game streams it a spawn point, so a tag can
    /// arrive before its creature: keep it and try again as creatures come into view. On the host this is a
    /// no-op.</summary>
    public void OnRemoteTag(SpawnTag m)
    {
        // On the host a remote tag is ignored, and null or invalid tags are dropped.
        if (Game.IsHost || m?.Tag == null || !m.Tag.IsValid(out _)) { return; }
        // A fish tag is only taken when its species is one the local cache knows by that exact id.
        if (!m.Threat && P.Cache.Find(m.Tag.SpeciesId)?.Id != m.Tag.SpeciesId) { return; }
        if (TryApplyRemote(m)) { return; }
        // A newer tag for the same network object replaces the older queued one, so only one tag
        // per object waits.
        _remotePending.RemoveAll(p => p.Tag.ObjectId == m.ObjectId);
        // At the cap, the oldest entry is dropped and counted under "gave up". For example, a
        // 301st tag pushes out the first one.
        if (_remotePending.Count >= MaxPendingTags)
        {
            _remotePending.RemoveAt(0);
            _remoteExpired++;
        }
        _remotePending.Add((m, Time.unscaledTime));
    }

    /// <summary>
    /// Walks the list backwards, so RemoveAt does not shift entries that have not been visited yet.
    /// Each entry is either applied, expired after 600 seconds, or left for a later call.
    /// </summary>
    public void RetryRemoteTags()
    {
        for (int i = _remotePending.Count - 1; i >= 0; i--)
        {
            if (TryApplyRemote(_remotePending[i].Tag)) { _remotePending.RemoveAt(i); continue; }
            if (Time.unscaledTime - _remotePending[i].Queued > PendingTagSeconds)
            {
                _remotePending.RemoveAt(i);
                _remoteExpired++;
            }
        }
    }

    /// <summary>
    /// Returns false while the network object is not spawned on this client or its Item id differs
    /// from the tag's. A mismatched id stops a tag from being put on the wrong kind of item. Every
    /// true result counts as applied, including threats and bodies that were already tagged.
    /// </summary>
    private bool TryApplyRemote(SpawnTag m)
    {
        var clientManager = InstanceFinder.ClientManager;
        if (clientManager == null || clientManager.Objects == null
            || !clientManager.Objects.Spawned.TryGetValue(m.ObjectId, out NetworkObject no)
            || no == null)
        {
            return false;
        }
        var item = no.GetComponent<Item>();
        if (item == null || item.ID != m.Tag.ItemId) { return false; }

        _remoteApplied++;
        if (m.Threat)
        {
            // Adding to _threats fails for a body already handled, so a repeated tag does not
            // restyle it.
            if (item is Creature th && _threats.Add(th))
            {
                _excludeFromJournal(th) = true;
                _worth(th) = 0;
                // A MaxHp of 0 in the tag leaves the body's own hit points as they are.
                if (m.Tag.MaxHp > 0) { _maxHp(th) = m.Tag.MaxHp; }
                SkinThreat(th);
            }
            return true;
        }
        // A body that already has a tag counts as done and is not applied again.
        if (TagOf(item) != null) { return true; }
        // Passes fresh as false. Apply writes synced values only on the host, so the client only
        // sets the local fields and the skin.
        Apply(item, m.Tag, fresh: false);
        return true;
    }

    /// <summary>
    /// Returns the first threat that is alive and not dead, or null if there is none. With several
    /// threats the pick follows HashSet order, which is not fixed.
    /// </summary>
    public Transform ClientThreat
    {
        get
        {
            foreach (Item t in _threats)
            {
                if (t != null && t.Creature != null && !t.Creature.IsDead) { return t.transform; }
            }
            return null;
        }
    }

    /// <summary>
    /// A client records only catches whose hooker is itself. A HookerId of 0 means there is no
    /// hooker, and the host records its own catches in OnDeath.
    /// </summary>
    public void OnRemoteCatch(CatchEvent e)
    {
        if (Game.IsHost || e == null || e.HookerId == 0 || e.HookerId != Identity.SteamId) { return; }
        // Rate-limited, so a flood of catch messages cannot fill the journal.
        if (!_catchRate.Allow(Time.realtimeSinceStartupAsDouble)) { return; }
        FishDef def = P.Cache.Find(e.SpeciesId);
        // The same exact-id check that OnRemoteTag uses, so a near-match species is not written to
        // the journal.
        if (def == null || def.Id != e.SpeciesId) { return; }
        // Only sane values are recorded.
        if (!(e.WeightKg > 0f) || float.IsInfinity(e.WeightKg) || e.WeightKg > 1_000_000f
            || !Enum.IsDefined(typeof(Quality), e.Quality)) { return; }
        // Island and bait names from the network are cut to 40 and 60 characters before they reach
        // the journal.
        RecordOwnCatch(def, e.WeightKg, e.Quality, Clip(e.Island, 40), Clip(e.Bait, 60), e.Shiny);
    }

    /// <summary>
    /// Null or empty input gives "". Longer text is cut to its first max characters, so
    /// Clip("abcdef", 3) returns "abc".
    /// </summary>
    private static string Clip(string s, int max) =>
        string.IsNullOrEmpty(s) ? "" : s.Length <= max ? s : s.Substring(0, max);

    /// <summary>
    /// The journal reports whether the species is new, and that chooses the chat text. A chat
    /// failure is swallowed so that it cannot undo a catch that is already recorded.
    /// </summary>
    private void RecordOwnCatch(FishDef def, float kg, Quality q, string island, string bait, bool shiny)
    {
        bool isNew = P.Journal.RecordLocal(def.Id, kg, q, island, bait, shiny);
        string what = $"{QualityInfo.Prefix(q)}{def.Name} ({kg:0.##} kg)";
        if (shiny) { what = $"<b><color=#fff6a0>SHINY</color></b> {what}"; }
        try { Game.LocalChat(isNew ? $"<b>New WEBFISHING fish!</b> {what}" : $"Caught {what}"); } catch { }
    }

    /// <summary>
    /// Copies both collections with ToList before yielding, so the caller may change tags while it
    /// enumerates. Destroyed bodies are skipped, and each threat gets a freshly made threat tag.
    /// </summary>
    public IEnumerable<(Item Item, SpawnTag Tag)> LiveTags()
    {
        foreach (var kv in _live.Where(kv => kv.Key != null).ToList())
        {
            yield return (kv.Key, new SpawnTag { Tag = kv.Value });
        }
        // Threats are listed too, with a tag made for them.
        foreach (Item t in _threats.Where(t => t != null).ToList())
        {
            yield return (t, ThreatTag(t));
        }
    }

    /// <summary>
    /// A fixed tag: the threat species, Normal quality, weight and multiplier of 1, and worth 0.
    /// MaxHp is read from the body when the body is a Creature, and is otherwise 0.
    /// </summary>
    private static SpawnTag ThreatTag(Item body) => new()
    {
        Threat = true,
        Tag = new WfItemTag
        {
            SpeciesId = ThreatSpecies,
            Quality = Quality.Normal,
            WeightKg = 1f,
            WeightMultiplier = 1f,
            ItemId = body.ID,
            MaxHp = body is Creature c ? c.MaxHp : 0,
            Worth = 0,
        },
    };

    /// <summary>
    /// Collects every saved item from the world, from each player's hand and from each inventory.
    /// It keeps only tags whose item id and weight match an item that still exists, so tags of fish
    /// that were sold or destroyed drop out of the save.
    /// </summary>
    public List<WfItemTag> TagsInSave(SaveManager.ServerSaveObject save)
    {
        var saved = new List<SavedItem>();
        if (save?.WorldItems != null)
        {
            saved.AddRange(save.WorldItems.Where(w => w is { Item: not null })
                .Select(w => w.Item));
        }
        if (save?.Players != null)
        {
            foreach (var p in save.Players.Where(p => p != null))
            {
                if (p.HeldItem != null) { saved.Add(p.HeldItem); }
                if (p.InventoryItems != null) { saved.AddRange(p.InventoryItems.Where(i => i != null)); }
            }
        }
        return _tags.Where(t => saved.Any(s => s.Exists && t.Matches(s.ItemID, s.Weight))).ToList();
    }

    /// <summary>Read the game's bait tables once, at install, before other mods may have added their catches
    /// to them. What each bait holds is recorded by item id.</summary>
    private static void SnapshotBaitTables()
    {
        // Any exception leaves _gameTables null, so IsForeign uses its per-entry fallback. When
        // two baits share a name, the first one wins.
        try
        {
            var baits = Resources.LoadAll<BaitInfo>("Baits");
            if (baits == null || baits.Length == 0) { return; }
            var snap = new Dictionary<string, HashSet<int>>();
            foreach (var b in baits)
            {
                if (b == null || b.ItemWeights == null || snap.ContainsKey(b.name)) { continue; }
                snap[b.name] = new HashSet<int>(b.ItemWeights
                    .Select(w => w?.Fishable != null ? w.Fishable.ItemToSpawn : null)
                    .Where(i => i != null).Select(i => i.ID));
            }
            _gameTables = snap;
        }
        catch (Exception e) { AdapterPlugin.Log.LogWarning($"WF fish: couldn't read the game's bait tables at load: {e.Message}"); }
    }

    /// <summary>A catch is another mod's when the bait's table read at load did not hold it, or, for a bait
    /// that was not read, when its entry carries hide flags or a runtime-made instance id.</summary>
    private static bool IsForeign(BaitInfo bait, ItemInfoWeight w, Item item) =>
        _gameTables != null && _gameTables.TryGetValue(bait.name, out var snapped)
            ? !snapped.Contains(item.ID)
            : w.Fishable.hideFlags != HideFlags.None || w.Fishable.GetInstanceID() < 0;

    /// <summary>
    /// Runs once. The first pass turns every bait's weighted entries into NativeBait rows, marking
    /// catches that other mods added, and NativeEconomy.GeneralLures picks the general lures from
    /// them. The second pass collects body candidates from only those lures' entries.
    /// </summary>
    private void EnsureTables()
    {
        if (_lures != null) { return; }
        var raw = new List<NativeBait>();
        int borrowed = 0;
        foreach (BaitInfo info in GameInfo.AllBaits)
        {
            if (info == null) { continue; }
            var bait = new NativeBait { Index = GameInfo.GetIndexOfBait(info), Name = info.name, Cost = info.Cost };
            foreach (ItemInfoWeight w in info.ItemWeights)
            {
                Item item = w?.Fishable != null ? w.Fishable.ItemToSpawn : null;
                if (item == null) { continue; }
                var creature = item as Creature;
                bool foreign = IsForeign(info, w, item);
                if (foreign) { borrowed++; }
                bait.Catches.Add(new NativeCatch
                {
                    Name = item.name,
                    Id = item.ID,
                    Weight = w.Weight,
                    Worth = item.DefaultWorth,
                    MaxHp = creature != null ? _maxHp(creature) : 0,
                    IsBoss = creature != null && creature.BossType != BossType.None,
                    Foreign = foreign,
                });
                // A bait counts as paying in Euro only through its own catches, never through rows
                // that other mods added.
                if (item.Currency == Currency.Euro && !foreign) { bait.Euro = true; }
            }
            raw.Add(bait);
        }
        _lures = NativeEconomy.GeneralLures(raw);
        // No general lure is left without other mods' rows: use the tables as they are, and say so.
        if (_lures.Count == 0 && borrowed > 0)
        {
            AdapterPlugin.Log.LogWarning("WF fish: no general lure in the game's own tables; using the tables as other mods left them");
            // Clears every Foreign flag so that the second GeneralLures pass sees all rows.
            // Resetting borrowed keeps the final log from claiming that rows were left out.
            foreach (NativeCatch c in raw.SelectMany(x => x.Catches)) { c.Foreign = false; }
            _lures = NativeEconomy.GeneralLures(raw);
            borrowed = 0;
        }

        // Foreign ids are collected by item id, so a creature that was added to any bait is
        // excluded from the bodies everywhere.
        var foreignIds = new HashSet<int>(raw.SelectMany(x => x.Catches).Where(c => c.Foreign).Select(c => c.Id));
        _bodies = new List<(Creature, float, Aggression)>();
        var seenBody = new HashSet<Creature>();
        foreach (BaitInfo info in GameInfo.AllBaits.Where(b => b != null && _lures.Any(l => l.Bait.Name == b.name)))
        {
            foreach (ItemInfoWeight w in info.ItemWeights)
            {
                var c = w?.Fishable != null ? w.Fishable.ItemToSpawn as Creature : null;
                // Stores the Fishable before the filters run, so MaybeTnt can respawn any creature
                // found on a lure's table. When a creature appears more than once, the first entry
                // is kept.
                if (c != null && !_fishableFor.ContainsKey(c)) { _fishableFor[c] = w.Fishable; }
                // seenBody removes duplicates across baits, so each creature is measured and
                // listed at most once.
                if (c == null || foreignIds.Contains(c.ID) || !seenBody.Add(c) || !IsRegularBody(c)) { continue; }
                Type t = c.GetType();
                // Temper comes from the exact runtime type: AttackingFish bites, RunningFish
                // flees, and anything else is passive.
                Aggression agg = t == typeof(AttackingFish) ? Aggression.Bite
                    : t == typeof(RunningFish) ? Aggression.Flee : Aggression.Passive;
                // Exact types only, so creatures of derived types are left out of the candidates.
                if (t != typeof(Fish) && t != typeof(AttackingFish) && t != typeof(RunningFish)) { continue; }
                // Measured once per body here. BodyFor then compares these lengths without
                // touching the meshes again.
                _bodies.Add((c, BodyLength(c), agg));
            }
        }
        AdapterPlugin.Log.LogInfo($"WF fish: {_lures.Count} general lures ({string.Join(", ", _lures.Select(l => l.Bait.Name))}), " +
            $"{_bodies.Count} candidate bodies" + (borrowed > 0
                ? $"; {borrowed} catches other mods added to baits are left out"
                : ""));
    }

    /// <summary>
    /// A regular body is not a boss, has positive hit points, appears in the journal and pays in no
    /// currency. Apply excludes every body it dresses from the journal, so a dressed body no longer
    /// passes this test.
    /// </summary>
    private static bool IsRegularBody(Creature c) =>
        c.BossType == BossType.None && _maxHp(c) > 0 && !_excludeFromJournal(c)
        && c.Currency == Currency.None;

    /// <summary>Longest side of the body's own meshes, with how its scale is carried by the object.</summary>
    private static float BodyLength(Creature c)
    {
        // Takes the 8 corners of each mesh's bounds into the root's local space and grows one box
        // around all of them. Bits 0 to 2 of k choose the sign on x, y and z, so k = 5 (binary
        // 101) is (+x, -y, +z). The root's x scale is applied again at the end because root-local
        // space does not include it.
        Transform root = c.transform;
        Bounds? total = null;
        void Add(Mesh m, Transform t)
        {
            if (m == null) { return; }
            Matrix4x4 toRoot = root.worldToLocalMatrix * t.localToWorldMatrix;
            Bounds b = m.bounds;
            for (int k = 0; k < 8; k++)
            {
                Vector3 corner = b.center + Vector3.Scale(b.extents,
                    new Vector3((k & 1) == 0 ? -1 : 1, (k & 2) == 0 ? -1 : 1, (k & 4) == 0 ? -1 : 1));
                Vector3 p = toRoot.MultiplyPoint3x4(corner);
                if (total is { } tb)
                {
                    tb.Encapsulate(p);
                    total = tb;
                }
                else { total = new Bounds(p, Vector3.zero); }
            }
        }
        // Passing true includes inactive children, so meshes that are switched off still count
        // toward the length.
        foreach (MeshFilter mf in c.GetComponentsInChildren<MeshFilter>(true)) { Add(mf.sharedMesh, mf.transform); }
        foreach (SkinnedMeshRenderer sr in c.GetComponentsInChildren<SkinnedMeshRenderer>(true)) { Add(sr.sharedMesh, sr.transform); }
        // A body with no meshes at all is treated as 0.5 m long.
        if (total is not { } bb) { return 0.5f; }
        Vector3 s = bb.size;
        return Mathf.Max(s.x, Mathf.Max(s.y, s.z)) * root.localScale.x;
    }

    public Creature BodyOf(FishDef def)
    {
        EnsureTables();
        return BodyFor(def);
    }

    /// <summary>Tags a creature that was taken out of a tank as the WEBFISHING fish it held.</summary>
    public void TagTakenOut(Creature c, AqFish f, FishDef def)
    {
        // The multiplier is the fish's weight over the species mean, clamped to the range 0.01 to
        // 100. For a 3 kg fish with a 2 kg mean it is 1.5, and a value of 300 gives a worth of
        // 200, so worth times the multiplier returns the fish's value. With no mean the fish's own
        // weight is used, which gives a multiplier of 1.
        float mean = def.Htf.WeightKgMean > 0f ? def.Htf.WeightKgMean : f.WeightKg;
        float multiplier = Mathf.Clamp(f.WeightKg / Mathf.Max(0.0001f, mean), 0.01f, 100f);
        var tag = new WfItemTag
        {
            SpeciesId = def.Id,
            Quality = f.Quality,
            WeightKg = f.WeightKg,
            ItemId = c.ID,
            WeightMultiplier = multiplier,
            Worth = Mathf.Max(0, Mathf.RoundToInt(f.Value / multiplier)),
            MaxHp = Mathf.Max(1, _maxHp(c)),
            Drip = f.Drip || f.Shiny || def.Htf.UltraRare || Economy.ShowsDripVisual(f.Quality, P.Economy),
            Shiny = f.Shiny || f.Drip,
            HookerId = f.DepositorId,
            HookerName = f.DepositorName,
        };
        // Fresh is false, so the body's hit points are not refilled. The weight multiplier is
        // still written to the synced field on the line after Apply.
        WfCatch.MakeKeyUnique(tag, _tags);
        _tags.Add(tag);
        Apply(c, tag, fresh: false);
        c._syncedRandomWeight.Value = tag.WeightMultiplier;
    }

    /// <summary>
    /// The finalizer runs even when ServerExplode throws, so the blast count always drops back.
    /// </summary>
    public static void InstallTnt(Harmony h)
    {
        Game.Require(typeof(ExplosionManager), new[] { "ServerExplode" });
        Game.Require(typeof(CreatureManager), new[] { "GetRandomItem" });
        Game.Require(typeof(Creature), new[] { "ServerKillOnSpawn" });
        Game.Require(typeof(Item), new[] { "LastPlayer", "Explosive" });
        Game.Require(typeof(Explosive), new[] { "PlayerWhoForcedExplosion" });
        Game.Require(typeof(Fishable), new[] { "ItemToSpawn" });
        h.Patch(AccessTools.Method(typeof(ExplosionManager), "ServerExplode"),
            prefix: new HarmonyMethod(typeof(WfFishService), nameof(BlastPrefix)),
            finalizer: new HarmonyMethod(typeof(WfFishService), nameof(BlastFinalizer)));
        h.Patch(AccessTools.Method(typeof(CreatureManager), "GetRandomItem"),
            postfix: new HarmonyMethod(typeof(WfFishService), nameof(RandomItemPostfix)));
        h.Patch(AccessTools.Method(typeof(Creature), "ServerKillOnSpawn"),
            prefix: new HarmonyMethod(typeof(WfFishService), nameof(KillOnSpawnPrefix)));
    }

    /// <summary>
    /// The counter goes up before anything can throw, so BlastFinalizer's decrement always matches
    /// it. The player who forced the explosion is preferred, then the item's last player, and a
    /// failed lookup credits no one.
    /// </summary>
    private static void BlastPrefix(Item item)
    {
        _blasts++;
        try
        {
            _blastBy = item == null ? null
                : item.Explosive != null && item.Explosive.PlayerWhoForcedExplosion != null
                    ? item.Explosive.PlayerWhoForcedExplosion
                    : item.LastPlayer;
        }
        catch { _blastBy = null; }
    }

    /// <summary>
    /// Once the outermost blast ends, it clears the player and any decisions still queued, so a
    /// stale decision cannot tag a spawn from a later blast. The exception is returned unchanged,
    /// so it still propagates.
    /// </summary>
    private static Exception BlastFinalizer(Exception __exception)
    {
        _blasts = Math.Max(0, _blasts - 1);
        if (_blasts == 0)
        {
            _blastBy = null;
            Instance?._tntQueue.Clear();
        }
        return __exception;
    }

    /// <summary>
    /// Acts only on the host, only while a blast is running and only when a fish was picked. On
    /// failure the native pick is kept.
    /// </summary>
    private static void RandomItemPostfix(ref Fishable __result)
    {
        if (_blasts <= 0 || Instance == null || __result == null || !Game.IsHost) { return; }
        try { Instance.MaybeTnt(ref __result); }
        catch (Exception e) { AdapterPlugin.Log.LogWarning($"TNT fish (kept the native one): {e.Message}"); }
    }

    /// <summary>A share of the fish a blast brings up are swapped for a WEBFISHING fish on the lowest lure's tables.</summary>
    private void MaybeTnt(ref Fishable pick)
    {
        // Only regular creatures are replaced. A TntWfShare of 0.25 swaps about one pick in four,
        // using the lowest-tier lure. The pick becomes the Fishable that spawns the chosen body,
        // and the decision is queued by that body's id.
        var native = pick.ItemToSpawn as Creature;
        if (native == null || !IsRegularBody(native) || !P.Cache.Loaded) { return; }
        if (_rng.Next01() >= P.Mapping.TntWfShare) { return; }
        EnsureTables();
        LureStats lure = _lures.OrderBy(l => l.Tier).FirstOrDefault();
        if (lure == null) { return; }
        bool raining = TankService.Instance != null && TankService.Instance.RainFishActive;
        var eligible = WfCatch.Eligible(P.Cache.Defs, Game.CurrentMainIsland, Game.MainIslandCount, raining, lure.Tier);
        // The first roll is passed as 0 here, as Decide does when the WF lure is on.
        FishDef def = WfCatch.Roll(lure, eligible, P.Mapping, 0d, _rng.Next01());
        if (def == null) { return; }
        Creature body = BodyFor(def);
        if (body == null || !_fishableFor.TryGetValue(body, out Fishable fishable) || fishable == null) { return; }
        pick = fishable;
        _tntQueue.Enqueue((body.ID, def, lure));
    }

    /// <summary>
    /// Tags the creature only when the head of the queue carries its item id. Any other creature
    /// spawned during the blast gets the native shiny roll instead, and the queue is left as it
    /// was.
    /// </summary>
    private static void KillOnSpawnPrefix(Creature __instance)
    {
        WfFishService self = Instance;
        if (self == null || __instance == null || _blasts <= 0 || !Game.IsHost) { return; }
        try
        {
            if (self._tntQueue.Count > 0 && self._tntQueue.Peek().ItemId == __instance.ID)
            {
                var (_, def, lure) = self._tntQueue.Dequeue();
                self.TagTnt(__instance, def, lure);
            }
            else
            {
                NativeShiny.Instance?.Roll(__instance, self.ShinyChanceFor(_blastBy), "TNT");
            }
        }
        catch (Exception e) { AdapterPlugin.Log.LogWarning($"TNT fish tag: {e.Message}"); }
    }

    /// <summary>
    /// The blaster counts as the hooker, or no one when there is none. The tag is rolled like a
    /// bite, and a shiny result also sets Drip.
    /// </summary>
    private void TagTnt(Creature c, FishDef def, LureStats lure)
    {
        ulong hooker = _blastBy != null ? _blastBy.SteamID : 0UL;
        WfItemTag tag = WfCatch.Make(def, lure, P.Economy, _rng, c.ID, hooker, _blastBy != null ? _blastBy.SteamName : "", null);
        if (_rng.Next01() < ShinyChanceFor(_blastBy))
        {
            tag.Shiny = true;
            tag.Drip = true;
        }
        WfCatch.MakeKeyUnique(tag, _tags);
        _tags.Add(tag);
        _hookedThisSession.Add(c);
        _tntFish.Add(c);
        Apply(c, tag, fresh: false);
        // Apply was called with fresh as false, so the weight multiplier is set here directly.
        c._syncedRandomWeight.Value = tag.WeightMultiplier;
        AdapterPlugin.Log.LogInfo($"WF TNT fish: {(tag.Shiny ? "SHINY " : "")}{def.Name} {tag.Quality} {tag.WeightKg:0.##} kg (body {c.name})");
        try { EconomyLog.Instance?.OnTnt(tag); } catch { }
    }

    /// <summary>
    /// Linear search of the candidates for the body that BodyFor picks. Returns null when no body
    /// fits.
    /// </summary>
    public (Creature Body, float Length, Aggression Aggression)? BodyInfo(FishDef def)
    {
        EnsureTables();
        Creature body = BodyFor(def);
        foreach (var b in _bodies)
        {
            if (b.Creature == body) { return b; }
        }
        return null;
    }

    /// <summary>The candidate body closest in length, with a penalty for a different temper.</summary>
    private Creature BodyFor(FishDef def)
    {
        if (_bodyFor.TryGetValue(def.Id, out Creature cached)) { return cached; }
        float len = SpriteFish.LengthMeters(def, 1f);
        Creature best = null;
        float bestScore = float.MaxValue;
        foreach (var (body, length, aggression) in _bodies)
        {
            // Body lengths are floored at 0.05 m, so a tiny or unmeasured body still gives a
            // finite logarithm.
            float score = Mathf.Abs(Mathf.Log(Mathf.Max(0.05f, length) / len)) + (aggression == def.Htf.Aggression ? 0f : 0.7f);
            if (score < bestScore)
            {
                bestScore = score;
                best = body;
            }
        }
        // An empty candidate list gives null, which is cached as well.
        _bodyFor[def.Id] = best;
        return best;
    }

    public int MaxRegularWorth
    {
        get
        {
            EnsureTables();
            // With no general lures there is no cap, so int.MaxValue is returned.
            return _lures.Count > 0 ? _lures.Max(l => l.MaxRegularWorth) : int.MaxValue;
        }
    }

    /// <summary>
    /// Chooses only among biting bodies, picking the one whose length is closest to 1.6 m by log
    /// ratio. Returns null if no body bites.
    /// </summary>
    public Creature ThreatBody()
    {
        EnsureTables();
        Creature best = null;
        float bestScore = float.MaxValue;
        foreach (var (body, length, aggression) in _bodies)
        {
            if (aggression != Aggression.Bite) { continue; }
            float score = Mathf.Abs(Mathf.Log(Mathf.Max(0.05f, length) / 1.6f));
            if (score < bestScore)
            {
                bestScore = score;
                best = body;
            }
        }
        return best;
    }

    /// <summary>
    /// The threat is left out of _live, so it has no fish tag. NamePostfix names it through
    /// _threats instead.
    /// </summary>
    public void MakeThreat(Creature c, int hp)
    {
        _threats.Add(c);
        _excludeFromJournal(c) = true;
        _worth(c) = 0;
        // Hit points are at least 1, and the body starts full.
        _maxHp(c) = Mathf.Max(1, hp);
        c._hp.Value = c.MaxHp;
        c._isDrip.Value = false;
        SkinThreat(c);
        // Sends the threat tag to clients, where TryApplyRemote takes the threat branch.
        NetService.Instance?.OnTagged(c, ThreatTag(c));
    }

    private void SkinThreat(Creature c)
    {
        // Uses the threat species, or if the cache lacks it, the species with the largest average
        // size. When the cache has no species at all, the body keeps its own look.
        FishDef def = P.Cache.Find(ThreatSpecies) ?? P.Cache.Defs.OrderByDescending(d => d.Wf.AvgSizeCm).FirstOrDefault();
        if (def != null)
        {
            WfSkin.Attach(c.gameObject, P.Cache, def, Quality.Normal, 1.6f, false);
        }
    }

    /// <summary>
    /// A bait is matched to a lure by name, and null means the bait is not a general lure.
    /// </summary>
    private LureStats LureFor(BaitInfo info) =>
        info == null ? null : _lures.FirstOrDefault(l => l.Bait.Name == info.name);

    public bool IsGeneralLure(BaitInfo info)
    {
        if (info == null) { return false; }
        EnsureTables();
        return LureFor(info) != null;
    }

    /// <summary>
    /// A null state keeps the native fish. Any exception is logged and also keeps the native fish,
    /// and Harmony passes the state on to HookPostfix.
    /// </summary>
    private static void HookPrefix(ref Item itemPrefab, Bait bait, out Pending __state)
    {
        __state = null;
        try { __state = Instance?.Decide(ref itemPrefab, bait); }
        catch (Exception e) { AdapterPlugin.Log.LogError($"WF hook (kept the native fish): {e}"); }
    }

    /// <summary>
    /// The player holding the rod, or failing that, its last player. Returns null when the bait has
    /// no rod.
    /// </summary>
    private static Player RodOwner(Bait bait)
    {
        FishingRod rod = bait != null ? bait.FishingRod : null;
        if (rod == null) { return null; }
        return rod.Holder != null ? rod.Holder : rod.LastPlayer;
    }

    /// <summary>Whether this bite becomes a WEBFISHING fish, and which; swaps in the body for it.</summary>
    private Pending Decide(ref Item itemPrefab, Bait bait)
    {
        if (!P.Cache.Loaded || itemPrefab == null || bait == null) { return null; }
        Player hooker = RodOwner(bait);
        // True when the hooker has the WF lure key item switched on in TankService.
        bool wfLure = hooker != null && (TankService.Instance?.KeyItems?.LureOn(hooker.SteamID) ?? false);
        var creature = itemPrefab as Creature;
        if (creature == null || !IsRegularBody(creature))
        {
            // The WEBFISHING lure also takes over a bite that is not a regular fish, as long as it is no boss.
            if (!wfLure || (creature != null && creature.BossType != BossType.None)) { return null; }
        }
        EnsureTables();
        // The bait's own general lure, or the lowest-tier lure when the WF lure takes over some
        // other bait.
        LureStats lure = LureFor(bait.Info) ?? (wfLure ? _lures.OrderBy(l => l.Tier).FirstOrDefault() : null);
        if (lure == null) { return null; }

        // The forced quality and shiny flag are consumed on every call, so one setting never
        // outlives the next bite.
        bool forced = _forceNext != null;
        Quality? forcedQuality = _forceQuality;
        _forceQuality = null;
        float shinyChance = ShinyChanceFor(hooker);
        bool shiny = forced ? _forceShiny : _rng.Next01() < shinyChance;
        _forceShiny = false;
        string roll = "forced";
        FishDef def;
        if (_forceNext != null)
        {
            // For "any", or a name the cache no longer finds, one eligible species is picked at
            // random. Rain and table weights are ignored, and the random draw is scaled by the
            // eligible count.
            def = _forceNext == "any" ? null : P.Cache.Find(_forceNext);
            if (def == null)
            {
                var eligible = WfCatch.Eligible(P.Cache.Defs, Game.CurrentMainIsland, Game.MainIslandCount, false, lure.Tier);
                def = eligible.Count > 0 ? eligible[(int)(_rng.Next01() * eligible.Count)] : null;
            }
            _forceNext = null;
        }
        else
        {
            bool raining = TankService.Instance != null && TankService.Instance.RainFishActive;
            var eligible = WfCatch.Eligible(P.Cache.Defs, Game.CurrentMainIsland, Game.MainIslandCount, raining, lure.Tier);
            // With the WF lure on, the first roll is fixed at 0 and only the second roll is
            // random.
            double r1 = wfLure ? 0d : _rng.Next01();
            double r2 = _rng.Next01();
            def = WfCatch.Roll(lure, eligible, P.Mapping, r1, r2);
            // Text for the bite log. The island number is shown counting from 1.
            roll = $"rolled r1={r1:0.000} r2={r2:0.000}, {eligible.Count} eligible on island {Game.CurrentMainIsland + 1}" +
                (raining ? ", raining" : "") + (wfLure ? ", Web Fishing Lure" : "") +
                (ShinyChanceFor(hooker) > P.Mapping.ShinyChance ? ", Shiny Charm" : "");
        }
        if (def == null) { return null; }
        Creature body = BodyFor(def);
        if (body == null) { return null; }
        // Swapping the prefab makes the game spawn the chosen body instead of the native fish.
        itemPrefab = body;
        return new Pending
        {
            Forced = forced,
            Quality = forced ? forcedQuality : null,
            Shiny = shiny,
            ShinyChance = shinyChance,
            Roll = roll,
            Def = def,
            Lure = lure,
            Hooker = hooker,
        };
    }

    /// <summary>
    /// The charm chance applies only to a player with the Shiny Charm key item switched on.
    /// </summary>
    public float ShinyChanceFor(Player player)
    {
        bool charm = player != null && (TankService.Instance?.KeyItems?.CharmOn(player.SteamID) ?? false);
        return charm ? P.Mapping.ShinyCharmChance : P.Mapping.ShinyChance;
    }

    /// <summary>
    /// Three separate try blocks: tag the hooked item, roll a native shiny when no WF fish was
    /// decided, and log the bite. A failure in one does not stop the others.
    /// </summary>
    private static void HookPostfix(Bait bait, Pending __state)
    {
        Item item = bait != null ? bait.ServerItemOnBait : null;
        try
        {
            if (__state != null && Instance != null && item != null) { Instance.OnHooked(item, __state); }
        }
        catch (Exception e) { AdapterPlugin.Log.LogError($"WF hook postfix: {e}"); }

        try
        {
            Player owner = RodOwner(bait);
            // The chat line appears only on the rod owner's own machine.
            if (__state == null && item != null && item.Creature != null && NativeShiny.Instance != null && Instance != null
                && NativeShiny.Instance.Roll(item, Instance.ShinyChanceFor(owner), "hooked") && owner == Player.LocalPlayer)
            {
                Game.LocalChat($"<b><color=#fff6a0>A SHINY {NativeShiny.Plain(item.GetName())} is on the line!</color></b>");
            }
        }
        catch (Exception e) { AdapterPlugin.Log.LogWarning($"shiny roll: {e.Message}"); }

        try
        {
            string baitName = bait != null && bait.Info != null ? bait.Info.name : null;
            Player owner = RodOwner(bait);
            // A WF bite logs the chance it was rolled with. A native bite computes the chance
            // again for the owner.
            float chance = __state != null ? __state.ShinyChance : Instance != null ? Instance.ShinyChanceFor(owner) : 0f;
            EconomyLog.Instance?.OnBite(item, Instance?.TagOf(item), baitName,
                Instance != null && Instance.IsGeneralLure(bait != null ? bait.Info : null),
                owner != null ? owner.SteamID : 0UL, chance);
        }
        catch (Exception e) { AdapterPlugin.Log.LogWarning($"economy log (bite): {e.Message}"); }
    }

    /// <summary>
    /// Fresh is true, so on the host the body's hit points refill to the tag's MaxHp and the weight
    /// multiplier is synced.
    /// </summary>
    private void OnHooked(Item item, Pending p)
    {
        ulong hookerId = p.Hooker != null ? p.Hooker.SteamID : 0UL;
        string hookerName = p.Hooker != null ? p.Hooker.SteamName : "";
        WfItemTag tag = WfCatch.Make(p.Def, p.Lure, P.Economy, _rng, item.ID, hookerId, hookerName, p.Quality);
        if (p.Shiny)
        {
            tag.Shiny = true;
            tag.Drip = true;
        }
        WfCatch.MakeKeyUnique(tag, _tags);
        _tags.Add(tag);
        _hookedThisSession.Add(item);
        Apply(item, tag, fresh: true);
        AdapterPlugin.Log.LogInfo($"WF bite: {(tag.Shiny ? "SHINY " : "")}{p.Def.Name} {tag.Quality} {tag.WeightKg:0.##} kg on {p.Lure.Bait.Name} " +
            $"(body {item.name}, worth {tag.Worth}x{tag.WeightMultiplier:0.###}, hp {tag.MaxHp}; {p.Roll})");
    }

    /// <summary>Moves the tag's value, weight and hit points onto the body and dresses it as the fish.</summary>
    private void Apply(Item item, WfItemTag tag, bool fresh)
    {
        var c = item as Creature;
        FishDef def = P.Cache.Find(tag.SpeciesId);
        if (c == null || def == null) { return; }
        _live[item] = tag;
        _excludeFromJournal(c) = true;
        _weight(c) = def.Htf.WeightKgMean > 0f ? def.Htf.WeightKgMean : tag.WeightKg;
        _worth(c) = tag.Worth;
        _maxHp(c) = tag.MaxHp;
        // Only the host writes synced values and broadcasts the tag. Clients receive the tag
        // through OnRemoteTag.
        if (Game.IsHost)
        {
            if (fresh)
            {
                c._syncedRandomWeight.Value = tag.WeightMultiplier;
                c._hp.Value = c.MaxHp;
            }
            c._isDrip.Value = false;
            NetService.Instance?.OnTagged(item, new SpawnTag { Tag = tag });
        }
        // The skin is attached on every machine, sized from the species length.
        WfSkin.Attach(c.gameObject, P.Cache, def, tag.Quality, SpriteFish.LengthMeters(def, 1f), tag.Shiny);
    }

    /// <summary>The tag a live body carries, or null.</summary>
    public WfItemTag TagOf(Item item) => item != null && _live.TryGetValue(item, out WfItemTag t) ? t : null;

    /// <summary>Drops the tag of an item that is gone.</summary>
    public void Forget(Item item)
    {
        // Removes the tag from both _live and _tags, so TagsInSave no longer writes it out.
        if (item != null && _live.TryGetValue(item, out WfItemTag t)) { _live.Remove(item); _tags.Remove(t); }
    }

    /// <summary>
    /// Threats are named "CREATURE". A tagged body is named with "Shiny " and the quality prefix
    /// before the species name, and an unknown species keeps the game's own name.
    /// </summary>
    private static void NamePostfix(Item __instance, ref string __result)
    {
        WfFishService self = Instance;
        if (self == null || __instance == null) { return; }
        if (self._threats.Contains(__instance)) { __result = "CREATURE"; return; }
        if (!self._live.TryGetValue(__instance, out WfItemTag tag)) { return; }
        FishDef def = self.P.Cache.Find(tag.SpeciesId);
        if (def != null)
        {
            __result = $"{(tag.Shiny ? "Shiny " : "")}{QualityInfo.Prefix(tag.Quality)}{def.Name}";
        }
    }

    /// <summary>
    /// The generated handler's parameters are read by position: the first is the creature and the
    /// second is the player. Hits are tracked only on tagged bodies.
    /// </summary>
    private static void HitPrefix(Creature __0, Player __1)
    {
        WfFishService self = Instance;
        if (self == null || __0 == null || __1 == null || !self._live.ContainsKey(__0)) { return; }
        self._lastHitter[__0] = __1.SteamID;
    }

    private static void DeathPostfix(Creature __instance)
    {
        // Each in its own try, so one failing does not stop the other.
        try { Instance?.OnDeath(__instance); } catch (Exception e) { AdapterPlugin.Log.LogError($"WF death: {e}"); }
        try { if (Game.IsHost) { EconomyLog.Instance?.OnDeath(__instance, Instance?.TagOf(__instance)); } }
        catch (Exception e) { AdapterPlugin.Log.LogWarning($"economy log (death): {e.Message}"); }
    }

    /// <summary>
    /// Catches are reported only for tagged bodies that were hooked this session, and only once.
    /// The bait is "TNT" for blasted fish, otherwise the lure whose tier matches the tag.
    /// </summary>
    private void OnDeath(Creature c)
    {
        if (c == null || !_live.TryGetValue(c, out WfItemTag tag)) { return; }
        if (!_hookedThisSession.Contains(c) || !_recorded.Add(c)) { return; }
        var def = P.Cache.Find(tag.SpeciesId);

        // The hooker is the account the fish is recorded for. KillerId is who landed it, and falls back to
        // the hooker when no hit was seen.
        var evt = new CatchEvent
        {
            SpeciesId = tag.SpeciesId, WeightKg = tag.WeightKg, Quality = tag.Quality,
            HookerId = tag.HookerId, HookerName = tag.HookerName,
            KillerId = _lastHitter.TryGetValue(c, out ulong k) ? k : tag.HookerId,
            Island = "island " + (Game.CurrentMainIsland + 1),
            Bait = _tntFish.Contains(c) ? "TNT" : (_lures?.FirstOrDefault(l => l.Tier == tag.LureTier)?.Bait.Name ?? ""),
            Shiny = tag.Shiny,
        };

        // Only the host records the catch for the whole world.
        if (Game.IsHost) { TankService.Instance?.RecordWorldCatch(evt); }

        // The local hooker writes to its own journal. Another hooker is sent the event, and a
        // HookerId of 0 reports to no one.
        if (tag.HookerId != 0 && tag.HookerId == Identity.SteamId)
        {
            if (def != null) { RecordOwnCatch(def, evt.WeightKg, evt.Quality, evt.Island, evt.Bait, evt.Shiny); }
        }
        else if (tag.HookerId != 0) { NetService.Instance?.SendCatch(tag.HookerId, evt); }
    }

    /// <summary>
    /// Runs only on the server.
    /// </summary>
    private static void LoadPostfix(Creature __instance, SavedItem savedItem)
    {
        WfFishService self = Instance;
        if (self == null || __instance == null || savedItem == null || !InstanceFinder.IsServerStarted) { return; }
        // Until the world's saved tags are in, the load is kept and retagged then.
        if (!self._worldLoaded) { self._pendingLoads.Add((__instance, savedItem.Weight)); return; }
        self.Retag(__instance, savedItem.Weight);
    }

    /// <summary>
    /// Matches a tag by item id and saved weight. Fresh is false, so the loaded hit points are
    /// kept.
    /// </summary>
    private void Retag(Creature c, float weight)
    {
        if (c == null) { return; }
        WfItemTag tag = WfCatch.Find(_tags, c.ID, weight);
        if (tag != null) { Apply(c, tag, fresh: false); }
    }

    /// <summary>Every WEBFISHING fish, shortest first, then by name.</summary>
    private List<FishDef> LineupOrder() =>
        P.Cache.Defs.OrderBy(d => SpriteFish.LengthMeters(d, 1f)).ThenBy(d => d.Name, StringComparer.Ordinal).ToList();

    /// <summary>
    /// "bodies" may appear anywhere in the arguments, and the first remaining word chooses the
    /// mode. The page count rounds up, so 50 fish give (50 + 7) / 8 = 7 pages.
    /// </summary>
    private string Lineup(string[] a)
    {
        if (!P.Cache.Loaded) { return P.Cache.Error ?? "no WEBFISHING cache"; }
        Player player = Player.LocalPlayer;
        Camera cam = UnityUtil.ViewCamera();
        if (player == null || cam == null) { return "load a world first"; }
        bool bodies = a.Any(x => x.Equals("bodies", StringComparison.OrdinalIgnoreCase));
        string[] words = a.Where(x => !x.Equals("bodies", StringComparison.OrdinalIgnoreCase)).ToArray();
        string first = words.Length > 0 ? words[0].ToLowerInvariant() : "";

        var order = LineupOrder();
        int pages = (order.Count + LineupPageSize - 1) / LineupPageSize;

        if (first is "off" or "clear")
        {
            DorlaLix.Runtime.Lineup.Clear();
            return "lineup removed";
        }

        var shown = new List<DorlaLix.Runtime.Lineup.Entry>();
        string what;
        if (first == "" || first == "next" || first == "prev" || int.TryParse(first, out _))
        {
            // An empty argument re-shows the remembered page, at least page 1. int.Parse cannot
            // fail here because TryParse already succeeded.
            int asked = first == "" ? Math.Max(1, _lineupPage)
                : first == "next" ? _lineupPage + 1
                : first == "prev" ? _lineupPage - 1
                : int.Parse(first);
            // Clamped to the range 1 to pages. With no fish, pages is 0 and the clamp still gives
            // page 1.
            int page = Math.Max(1, Math.Min(pages, asked));
            _lineupPage = page;
            var slice = order.Skip((page - 1) * LineupPageSize).Take(LineupPageSize).ToList();
            // Entry numbers count across all pages, so the first fish on page 2 is number 9.
            for (int i = 0; i < slice.Count; i++) { shown.Add(Entry(slice[i], Quality.Normal, (page - 1) * LineupPageSize + i + 1, bodies)); }
            what = $"page {page}/{pages}: {string.Join(", ", slice.Select(d => d.Name))}." +
                (page < pages ? " Screenshot, then wf.lineup next." : " Last page.");
        }
        else
        {
            FishDef one = P.Cache.Find(string.Join(" ", words));
            if (one == null) { return $"no fish matches '{string.Join(" ", words)}'"; }
            int n = order.IndexOf(one) + 1;
            // One entry per Quality value, and only the Normal entry gets the body model. A shiny
            // Normal entry is added last, with "Shiny " put after its number.
            foreach (Quality q in Enum.GetValues(typeof(Quality)))
            {
                shown.Add(Entry(one, q, n, bodies && q == Quality.Normal));
            }
            DorlaLix.Runtime.Lineup.Entry shiny = Entry(one, Quality.Normal, n, false);
            shiny.Shiny = true;
            shiny.Label = shiny.Label.Replace($"{n}. ", $"{n}. Shiny ");
            shown.Add(shiny);
            // The count excludes the shiny entry added last.
            what = $"{one.Name} in all {shown.Count - 1} qualities, and shiny";
        }

        // The lineup is placed from the player's position, or from the camera's when the player
        // has no Transform.
        Vector3 pos = player.Transform != null ? player.Transform.position : cam.transform.position;
        float dist = DorlaLix.Runtime.Lineup.Show(P.Cache, shown, pos, cam.transform.forward, FloorAt);
        return $"{what} ({dist:0} m away)" + (bodies ? "" : " Add 'bodies' to see the How to Fish body each one uses.");
    }

    /// <summary>
    /// The label shows the number, the quality, the name, the pool, the length and the temper. The
    /// body line names the body's temper only when it differs from the species' temper.
    /// </summary>
    private DorlaLix.Runtime.Lineup.Entry Entry(FishDef def, Quality q, int number, bool withBody)
    {
        string Kind(Aggression k) => k == Aggression.Bite ? "bites" : k == Aggression.Flee ? "flees" : "calm";
        float len = SpriteFish.LengthMeters(def, 1f);
        var body = BodyInfo(def);
        string bodyLine = body == null ? "no body" :
            $"body {body.Value.Body.name} {body.Value.Length:0.0}\u00A0m" +
            (body.Value.Aggression != def.Htf.Aggression ? $", {Kind(body.Value.Aggression)}" : "");
        string label = $"<b>{number}. {(q == Quality.Normal ? "" : q + " ")}{def.Name}</b>\n" +
                       $"{def.Wf.Pool}{(def.Htf.UltraRare ? ", ultra-rare" : "")} | {len:0.0}\u00A0m | {Kind(def.Htf.Aggression)}\n{bodyLine}";

        GameObject model = null;
        if (withBody && body != null)
        {
            // A model that fails to load is logged, and the entry is still shown without a body.
            try { model = NativeFish.Model(NativeFish.Prefix + body.Value.Body.name, false); }
            catch (Exception e) { AdapterPlugin.Log.LogWarning($"lineup: no model for {body.Value.Body.name}: {e.Message}"); }
        }
        return new DorlaLix.Runtime.Lineup.Entry { Def = def, Quality = q, Length = len, Label = label, Body = model };
    }

    /// <summary>
    /// Casts from 40 m above the point down 120 m against the ground layers, and returns the higher
    /// of ground and water. If the water lookup throws, the ground height alone is returned, which
    /// is null when the ray hits nothing.
    /// </summary>
    private static float? FloorAt(Vector3 p)
    {
        float? ground = Physics.Raycast(p + Vector3.up * 40f, Vector3.down, out RaycastHit hit, 120f, Game.Ground, QueryTriggerInteraction.Ignore)
            ? hit.point.y : null;
        float water;
        try { water = Game.WaterHeightAt(p); } catch { return ground; }
        return ground.HasValue ? Mathf.Max(ground.Value, water) : water;
    }

    public void RegisterCommands(DebugConsole con)
    {
        con.Register("wf.nextbite", "DEBUG (host): <name|any> the next bite on a general lure is this WEBFISHING fish",
            a =>
            {
                if (!Game.IsHost) { return "host only"; }
                if (a.Length == 0) { return "usage: wf.nextbite <name|any|off> [quality] [shiny]  (affects one bite only)"; }
                // "shiny" may appear anywhere in the arguments, and if nothing else remains the
                // name becomes "any".
                bool shiny = a.Any(x => x.Equals("shiny", StringComparison.OrdinalIgnoreCase));
                a = a.Where(x => !x.Equals("shiny", StringComparison.OrdinalIgnoreCase)).ToArray();
                if (a.Length == 0) { a = new[] { "any" }; }
                string name = FishArgs.Split(a, out Quality? forcedQ, out _);
                // "off" clears the forced name and quality, so the next bite rolls normally.
                if (name == "off") { _forceNext = null; _forceQuality = null; return "next bite: normal roll"; }
                _forceQuality = forcedQ;
                if (name != "any" && P.Cache.Find(name) == null) { return $"no fish matches '{name}'"; }
                _forceNext = name;
                _forceShiny = shiny;
                return $"next bite on a Beginner/Standard/Professional/Scientific lure: " +
                    (name == "any" ? "a random eligible WEBFISHING fish" : P.Cache.Find(name).Name) +
                    (forcedQ.HasValue ? $" ({forcedQ})" : "") + (shiny ? ", SHINY" : "");
            });

        con.Register("wf.rolls", "DEBUG (host): [lure 0-3] sample 10000 bites with the live tables here and show the WEBFISHING share and species mix",
            a =>
            {
                if (!Game.IsHost) { return "host only"; }
                EnsureTables();
                // A missing or unparsable tier falls back to 0.
                int tier = a.Length > 0 && int.TryParse(a[0], out int t) ? t : 0;
                var lure = _lures.FirstOrDefault(l => l.Tier == tier);
                if (lure == null) { return $"no lure tier {tier}"; }
                var eligible = WfCatch.Eligible(P.Cache.Defs, Game.CurrentMainIsland, Game.MainIslandCount, false, lure.Tier);
                var count = new Dictionary<string, int>();
                int wf = 0;
                // With 10,000 samples, dividing the WF count by 100 gives a percentage, so 2,500
                // WF bites show as 25.0%.
                for (int i = 0; i < 10000; i++)
                {
                    var d = WfCatch.Roll(lure, eligible, P.Mapping, _rng.Next01(), _rng.Next01());
                    if (d != null) { count[d.Name] = count.TryGetValue(d.Name, out int x) ? x + 1 : 1; wf++; }
                }
                return $"{lure.Bait.Name} on island {Game.CurrentMainIsland + 1}: {eligible.Count} eligible, {wf / 100.0:0.0}% of bites WEBFISHING\n" +
                    string.Join(", ", count.OrderByDescending(k => k.Value).Select(k => $"{k.Key} {k.Value * 100.0 / Math.Max(1, wf):0}%"));
            });

        con.Register("wf.bases", "the native body each WEBFISHING fish uses, and lure tables", _ =>
        {
            // Runs only on the host, since the tables are read there.
            if (!Game.IsHost) { return "host only (tables are read on the host)"; }
            EnsureTables();
            var lines = new List<string>();
            lines.AddRange(_lures.Select(l => $"lure {l.Tier} {l.Bait.Name}: avg ${l.AvgWorth:0} max ${l.MaxRegularWorth} avg hp {l.AvgHp:0}"));
            lines.Add($"{_bodies.Count} bodies: " + string.Join(", ", _bodies.Select(b => $"{b.Creature.name} {b.Length:0.00}m {b.Aggression}")));
            lines.AddRange(P.Cache.Defs.Select(d =>
                $"{d.Name,-24} {SpriteFish.LengthMeters(d, 1f):0.00}m {d.Htf.Aggression,-7} -> {BodyFor(d)?.name}"));
            return string.Join("\n", lines);
        });

        con.Register("wf.lineup", "DEBUG: <page|next|prev|fish name|off> [bodies] every WEBFISHING fish at in-game size with labels, 8 per page (a fish name shows its 6 qualities)", Lineup);

        // Counts only bodies that still exist, and lists each one's name, weight, body, sell value
        // and hooker.
        con.Register("wf.live", "WEBFISHING fish in this world right now", _ =>
            $"{_live.Count(kv => kv.Key != null)} live, {_tags.Count} known tags\n" +
            string.Join("\n", _live.Where(kv => kv.Key != null).Select(kv =>
                $"{kv.Key.GetName()} {kv.Value.WeightKg:0.##} kg, body {kv.Key.name}, sells {kv.Key.TotalWorth}, hooked by {DisplayText.VisibleOr(kv.Value.HookerName, kv.Value.HookerId.ToString())}")));
    }

    /// <summary>What the hook prefix decided, handed to the postfix.</summary>
    public sealed class Pending
    {
        /// <summary>
        /// True when the debug force picked this bite.
        /// </summary>
        public bool Forced;
        /// <summary>
        /// The shiny chance in effect at the bite, which the bite log reports.
        /// </summary>
        public float ShinyChance;
        /// <summary>
        /// Set only for forced bites. WfCatch.Make gets null otherwise.
        /// </summary>
        public Quality? Quality;
        public bool Shiny;
        public string Roll;
        public FishDef Def;
        public LureStats Lure;
        public Player Hooker;
    }
}
