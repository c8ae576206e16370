/*
 * Keeps one aquarium per world for the local game. On the host it loads the world's sidecar file
 * into an Aquarium, advances it every frame from the host's playtime, runs rain and the attacking
 * creature, and writes the state back when the game saves. On a client it builds a read-only
 * Aquarium from the network mirror whenever the mirrored state or config changes. Update chooses
 * the mode each frame, and Unload clears every session field before a switch, so Load and
 * ClientUpdate start from empty state. Menu actions, placement and key-item purchases all go
 * through Request, which runs them on the host or sends them there and passes the answer to a
 * callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using HarmonyLib;
using Steamworks;
using UnityEngine;
using DorlaLix.Core;
using DorlaLix.Data;
using DorlaLix.Runtime;

namespace DorlaLix.Adapter
{
    /// <summary>
    /// The world aquarium, kept on the host. It ticks the Core simulation, owns the placed
    /// tank's view and writes the aquarium to the world's sidecar file when the game saves.
    /// A client shows a read-only copy of the host's aquarium; an aquarium whose file
    /// couldn't be loaded for saving stays read-only for the session.
    /// </summary>
    internal sealed class TankService : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; other components reach the running service through this property.
        /// </summary>
        public static TankService Instance { get; private set; }
        public KeyCode PlaceKey = KeyCode.P;

        /// <summary>
        /// Shortcut to the main plugin, which holds the config (Aquarium, Rain, Mapping), the
        /// species cache, the menu and the rain effect.
        /// </summary>
        private Plugin P => Plugin.Instance;

        // null while this client shows a host's aquarium
        public KeyItems KeyItems => _client ? null : _keyItems;
        public bool Raining => _rain != null && _rain.Raining;
        /// <summary>
        /// On a client Raining is false, because _rain is only created by Load, which runs on the
        /// host.
        /// </summary>
        public bool RainFishActive => FishMapper.RainConditionActive(P.Mapping.RainCondition, Raining);
        public Aquarium Tank => _tank;
        public Aquarium HostTank => _client ? null : _tank;  // null while relaying a host's tank
        /// <summary>
        /// Read from the live view, so it is null whenever the tank isn't shown on the current
        /// island; the threat controller then gets no position.
        /// </summary>
        public Vector3? TankPosition => _view != null ? (Vector3?)_view.transform.position : null;

        /// <summary>
        /// Summary of where the aquarium came from, shown by tank.status; Load fills it and Unload
        /// resets it.
        /// </summary>
        private string _loadStatus = "no world";

        // The side menu's fish list page (0-based), -1 while the menu's own entries show.
        private int _takeOutPage = -1;
        /// <summary>
        /// Page size of the take-out list; TakeOutItems adds "More fish" and "Back" entries after
        /// the fish.
        /// </summary>
        private const int TakeOutPerPage = 8;

        // host session state
        private Aquarium _tank;
        /// <summary>
        /// True while _tank is a copy rebuilt from the host's mirror; HandleRemote, Request,
        /// BeginPlacement, OnNativeSaved and the debug commands check it before changing anything.
        /// </summary>
        private bool _client;
        /// <summary>
        /// Applies ordinary requests to _tank. Only Load creates it, so it is null on a client, and
        /// HandleRemote and Request treat null as "no world".
        /// </summary>
        private AquariumHost _host;
        private KeyItems _keyItems;
        /// <summary>
        /// The loaded sidecar. Load hands its lists to the other services, and OnNativeSaved writes
        /// it back whole.
        /// </summary>
        private WorldSidecar _world;
        private string _path;
        /// <summary>
        /// Compared with Game.WorldId each host frame to detect a world switch, and on save to
        /// avoid writing one world's state into another world's file.
        /// </summary>
        private string _worldId;
        // false when the sidecar couldn't be loaded for saving: then this session never saves
        private bool _canSave;

        // tank view
        private TankView _view;
        /// <summary>
        /// Created on the first host frame where ThreatHookOk is set, and removed by Unload.
        /// </summary>
        private ThreatController _threat;

        // rain: kept on the host and synced to everyone
        private RainScheduler _rain;
        /// <summary>
        /// While false, HostUpdate never advances rain and RainNow reports an empty message.
        /// </summary>
        public bool RainOk;

        // live-tested flags
        public bool InteractHookOk;   // tank view shows "Use (E)"
        /// <summary>
        /// Cleared on the first exception from the threat controller. After that the host view uses
        /// UseStandInThreat for the rest of the session, unless something sets the flag again.
        /// </summary>
        public bool ThreatHookOk;     // threat punch/shoot works (else the stand-in is used)
        /// <summary>
        /// Unscaled-time deadline for the placement hint. Load, a cancelled placement and a failed
        /// placement each push it 20 seconds ahead.
        /// </summary>
        private float _hintUntil;
        /// <summary>
        /// Unscaled-time deadline for the "tankmsg" HUD line. Flash sets it 4 seconds ahead, and
        /// the host and client update paths hide the line once it passes.
        /// </summary>
        private float _messageUntil;
        /// <summary>
        /// Local clock time of the last successful sidecar write; only tank.status reads it.
        /// </summary>
        private DateTime? _lastSave;

        private void Awake()
        {
            // Each Awake overwrites the static, so the most recently woken instance is the one
            // others reach.
            Instance = this;
        }
        private void Update()
        {
            // Hosting takes precedence over the client mirror. Each branch returns, so only one
            // mode runs per frame.
            if (Game.InHostedWorld)
            {
                HostUpdate();
                return;
            }

            // a host's aquarium arrives through the client mirror
            if (Game.InClientWorld && NetService.Instance?.ClientMirror != null)
            {
                ClientUpdate(NetService.Instance.ClientMirror);
                return;
            }

            // In menus, or in a world with neither mode available, anything still loaded is
            // dropped.
            if (_tank != null)
            {
                Unload();
            }
        }

        // Show the host's aquarium here (read-only copy; the host's file remains what's saved).
        private void ClientUpdate(AqMirror mirror)
        {
            // Leaving our own world's aquarium runs the host-side unload, which notifies the
            // per-world services, before the client copy replaces it.
            if (!_client && _tank != null)
            {
                Unload();            // was on my own world's aquarium: leave it, show theirs
            }
            // A new Aquarium is built only when the mirror holds a different state or a different
            // non-null config; otherwise the current copy is kept from frame to frame.
            if (_tank == null || _tank.State != mirror.State
                              || (mirror.Config != null && _tank.Config != mirror.Config))
            {
                if (_tank == null)
                {
                    // Set only when nothing was loaded before, so the status text survives
                    // rebuilds of the copy.
                    _loadStatus = "copy of the host's tank";
                }

                _client = true;
                // Falls back to the local aquarium config when the host sent none.
                _tank = new Aquarium(mirror.Config ?? P.Aquarium, mirror.State);
            }

            // Mirror events are drained once per frame, printed and passed to the view through
            // SyncView. Unlike Emit, they are not forwarded to the net service or the economy log.
            List<AqEvent> events = mirror.TakeEvents();
            foreach (AqEvent e in events)
            {
                PrintEvent(e);
            }
            // Uses this client's own active island, so the copy shows only while the local player
            // is on the island where the host placed it.
            SyncView(Game.ActiveMainIsland, events);
            if (_view != null)
            {
                // The client never runs the creature itself; its body comes from the fish
                // service's client threat, which may be null.
                _view.UseStandInThreat = false;     // the host's creature arrives by pose
                _view.ExternalThreat = WfFishService.Instance?.ClientThreat;
            }
            // ClientUpdate doesn't call UpdateHud, so the flash message timeout is handled here as
            // well.
            if (Time.unscaledTime >= _messageUntil)
            {
                Hud.Hide("tankmsg");
            }
        }

        private void PrintEvent(AqEvent e)
        {
            // Only attack-end events get a suffix: " (defeated)" when Defeated is set, otherwise "
            // (timed out)".
            P.Console?.Print(
                $"[aquarium] {e.Kind} {GameHooks.SpeciesName(P.Cache, e.SpeciesId)} {e.Reason}"
                + (e.Kind == AqEventKind.AttackEnded ? (e.Defeated ? " (defeated)" : " (timed out)") : ""));
        }

        // events raised outside the tick: to the view, the console, the clients and the economy log
        private void Emit(List<AqEvent> events)
        {
            // Used by debug commands that change the tank outside HostUpdate, so their events get
            // the same handling a tick's events get.
            if (events == null || events.Count == 0)
            {
                return;
            }

            // Unlike HostUpdate, events go to the view directly here, because no SyncView follows
            // in this path.
            _view?.OnEvents(events);
            foreach (AqEvent e in events)
            {
                PrintEvent(e);
            }
            NetService.Instance?.OnTankEvents(events);
            EconomyLog.Instance?.OnTankEvents(events);
        }

        // ------------------------------------------------------------- host ticking

        private void HostUpdate()
        {
            // Coming from a client copy: drop it so Load below starts from a clean slate.
            if (_client)
            {
                Unload();
            }
            string worldId = Game.WorldId;
            // No world id yet, so nothing is loaded and nothing ticks this frame.
            if (worldId == null)
            {
                return;
            }

            // Loads on the first host frame and again whenever the world id changes; Load unloads
            // the previous world first.
            if (_tank == null || worldId != _worldId)
            {
                Load(worldId);
            }
            // Clamped to at least 1, so an empty player list still counts the host.
            _tank.Players = Math.Max(1, Game.PlayerIds.Length);

            // The tank's clock is derived from the host's total playtime. It is simulated only
            // while placed on the island being played; island -1 means the player is not on a main
            // island.
            double days = _tank.TankDays(Game.PlaytimeSeconds);
            int island = Game.ActiveMainIsland;
            List<AqEvent> events;
            if (island >= 0 && _tank.IsLiveOn(island))
            {
                events = _tank.TickTo(days);
            }
            else
            {
                _tank.Hold(days);                       // frozen meanwhile; no backlog
                events = new List<AqEvent>();
            }

            // Passed to the threat controller so it knows whether the tank is being simulated this
            // frame.
            bool live = island >= 0 && _tank.IsLiveOn(island);

            // rain runs from the host's playtime
            if (_rain != null && RainOk)
            {
                // Update returns true on the frame the rain switches on or off, and the chat line
                // announces the new state.
                if (_rain.Update(Game.PlaytimeSeconds))
                {
                    TryChat(_rain.Raining
                                ? "It's starting to rain. Rain fish are biting!"
                                : "The rain has stopped.");
                }
                if (P.RainFx != null)
                {
                    // The visual effect eases toward 1 while raining and toward 0 otherwise;
                    // Unload also resets it to 0.
                    P.RainFx.Target = _rain.Raining ? 1f : 0f;
                }
            }

            // the attacking creature; a broken one falls back to the stand-in
            if (ThreatHookOk)
            {
                if (_threat == null)
                {
                    // Created lazily and reused, so the creature persists between frames until
                    // Unload removes it.
                    _threat = new ThreatController();
                }
                try
                {
                    // Threat events join the tick's events, so both go through the same printing,
                    // forwarding, economy log and view below.
                    events.AddRange(_threat.Tick(_tank, live, TankPosition));
                }
                catch (Exception e)
                {
                    // Any exception disables the creature for the session; the next lines then
                    // switch the view to UseStandInThreat.
                    ThreatHookOk = false;
                    AdapterPlugin.Log.LogError("tank attack creature disabled (stand-in used): " + e);
                }
            }

            // Order per frame: console, clients, economy log, then the view through SyncView,
            // which also rebuilds or moves the tank model.
            foreach (AqEvent e in events)
            {
                PrintEvent(e);
            }
            NetService.Instance?.OnTankEvents(events);
            EconomyLog.Instance?.OnTankEvents(events);
            // The economy log gets the tank every host frame, not only when events happen.
            EconomyLog.Instance?.Tick(_tank);
            SyncView(island, events);
            // stand-in only when the creature's hook isn't working
            if (_view != null)
            {
                _view.UseStandInThreat = !ThreatHookOk;
                // Null when no controller exists, for example when the hook failed before the
                // first tick.
                _view.ExternalThreat = _threat?.Body;
            }
            UpdateHud();

            // The place key only starts placement while the tank is packed, no placement ghost is
            // active and local input isn't blocked by the game.
            if (!_tank.IsPlaced && PlacementGhost.Current == null && !Game.LocalInputBlocked
                && Keys.Down(PlaceKey))
            {
                BeginPlacement();
            }
        }

        // ---------------------------------------------------------------- sidecars

        private void Load(string id)
        {
            // Unloading first notifies the previous world's services before the new world's data
            // is handed out.
            Unload();
            _worldId = id;
            _path = Path.Combine(Identity.SavesDir, WorldSidecar.FileName(id));

            // The default sidecar is built from the world id, the mod version string and the
            // aquarium config. Value is used without a null check, and CanSave decides whether
            // this session may write back.
            LoadResult<WorldSidecar> loaded = SidecarStore.Load(_path,
                Sidecars.World(id, "1.0.1", P.Aquarium));
            _world = loaded.Value;
            _canSave = loaded.CanSave;
            // The core aquarium wraps the loaded state. AquariumHost applies requests to it
            // through GamePorts, and OnWorldLoaded gets the current tank day for the loaded state.
            _tank = new Aquarium(P.Aquarium, _world.Aquarium);
            _host = new AquariumHost(_tank, new GamePorts());
            _tank.OnWorldLoaded(_tank.TankDays(Game.PlaytimeSeconds));
            WfFishService.Instance?.OnWorldLoaded(_world.Items);
            // A file without these members gets empty ones. They are stored back on _world, so the
            // services and the next save share the same lists.
            if (_world.ShinyNatives == null)
            {
                _world.ShinyNatives = new List<NativeShinyKey>();
            }
            NativeShiny.Instance?.OnWorldLoaded(_world.ShinyNatives);
            if (_world.KeyItems == null)
            {
                _world.KeyItems = new List<PlayerKeyItems>();
            }
            _keyItems = new KeyItems(_world.KeyItems);
            EconomyLog.Instance?.OnWorldLoaded(Game.WorldName);
            if (_world.Rain == null)
            {
                _world.Rain = new RainState();
            }
            _rain = new RainScheduler(P.Rain, _world.Rain);

            // Reads as "<Status> from <Source>", then " (<Problem>)" if there is one, then ",
            // READ-ONLY" when saving is off.
            _loadStatus = $"{loaded.Status} from {loaded.Source}"
                          + (loaded.Problem != null ? " (" + loaded.Problem + ")" : "")
                          + (_canSave ? "" : ", READ-ONLY");
            AdapterPlugin.Log.LogInfo($"world '{Game.WorldName}': aquarium {_loadStatus}, {_tank.State.Fish.Count} fish, "
                            + (_tank.IsPlaced
                                   ? $"placed on island {_tank.State.Placement.Island}"
                                   : "packed") + " -> " + _path);
            if (loaded.Problem != null)
            {
                AdapterPlugin.Log.LogWarning("world sidecar: " + loaded.Problem);
            }
            // The read-only state is announced once in chat, with the load problem if known;
            // HandleRemote and Request then refuse every change.
            if (!_canSave)
            {
                TryChat("Aquarium: " + (loaded.Problem ?? "its file can't be saved")
                                     + " The aquarium is read-only this session.");
            }

            // The placement hint shows for 20 seconds after load while the tank is packed.
            _hintUntil = Time.unscaledTime + 20f;
            if (!_tank.IsPlaced)
            {
                TryChat($"Your aquarium is packed up. Press {PlaceKey} to place it.");
            }
        }

        private void Unload()
        {
            // The mode is captured before the fields are cleared, because only a host session has
            // per-world services to notify.
            bool asClient = _client;
            bool hadWorld = _world != null;
            // The ghost and menu are closed first, so their callbacks don't run against a tank
            // that is about to be dropped.
            PlacementGhost.Current?.Cancel();
            if (P.TankMenu != null)
            {
                P.TankMenu.Close();
            }
            // Errors while removing the creature are ignored, so the rest of the reset always
            // runs.
            try
            {
                _threat?.Remove();
            }
            catch
            {
            }
            _threat = null;
            if (_view != null)
            {
                Destroy(_view.gameObject);
            }
            _view = null;
            _tank = null;
            _client = false;
            _host = null;
            _keyItems = null;
            _world = null;
            _worldId = null;
            _loadStatus = "no world";
            _rain = null;
            // A client copy never told these services about a world, so only a host session
            // notifies them; the economy log only hears of it if a sidecar was loaded.
            if (!asClient)
            {
                if (hadWorld)
                {
                    EconomyLog.Instance?.OnWorldUnloaded();
                }
                WfFishService.Instance?.OnWorldUnloaded();
                NativeShiny.Instance?.OnWorldUnloaded();
                if (P.RainFx != null)
                {
                    P.RainFx.Target = 0f;
                }
            }
            // Both HUD lines go in either mode, so no hint or flash outlives the session.
            Hud.Hide("tank");
            Hud.Hide("tankmsg");
        }

        // The game saved: write the live aquarium into the world's sidecar.
        public void OnNativeSaved()
        {
            // Only the host's own writable tank is saved, and only while the game's save belongs
            // to the world it was loaded for; otherwise a save could put one world's aquarium into
            // another world's file.
            if (_tank == null || _client || !_canSave || SaveManager.CurServerSave == null
                || Game.WorldId != _worldId)
            {
                return;
            }

            // The live state object and the current mod version go into the sidecar before the
            // other members are refreshed.
            _world.Aquarium = _tank.State;
            _world.ModVersion = "1.0.1";
            // the fish tags read off the save this save event covers
            try
            {
                if (WfFishService.Instance != null)
                {
                    // Each read has its own try block, so a failure in one keeps that member's
                    // previous value without blocking the other or the write.
                    _world.Items = WfFishService.Instance.TagsInSave(SaveManager.CurServerSave);
                }
            }
            catch (Exception e)
            {
                AdapterPlugin.Log.LogError("WEBFISHING fish tags not updated in this save: " + e);
            }
            // the same for the shiny creatures; a failed read keeps the previous record
            try
            {
                if (NativeShiny.Instance != null)
                {
                    _world.ShinyNatives = NativeShiny.Instance.KeysInSave(SaveManager.CurServerSave);
                }
            }
            catch (Exception e)
            {
                AdapterPlugin.Log.LogError("shiny creatures not updated in this save: " + e);
            }
            // The same kind Load used, rebuilt for this world, tells the store how to write the
            // file.
            SidecarKind<WorldSidecar> kind = Sidecars.World(_worldId, "1.0.1", P.Aquarium);
            try
            {
                // I/O and access errors get one retry after 150 ms; any other exception type from
                // the first attempt propagates to the caller.
                SidecarStore.Save(_path, _world, kind);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Thread.Sleep(150);
                try
                {
                    SidecarStore.Save(_path, _world, kind);
                }
                catch (Exception e2)
                {
                    // A second failure of any type is logged and announced in chat. _lastSave
                    // keeps its old value, and the next save event tries again.
                    AdapterPlugin.Log.LogError("world sidecar save failed twice: " + e2);
                    TryChat("Couldn't save the aquarium file (" + e2.GetType().Name
                            + "). It tries again at the next save; don't quit yet if you can wait for an autosave.");
                    return;
                }
            }
            _lastSave = DateTime.Now;
        }

        // Called from EconomyLog (journal recording on the host).
        public void RecordWorldCatch(CatchEvent e)
        {
            // With no loaded world or no journal in it, the catch is silently not recorded.
            if (_world?.Journal == null)
            {
                return;
            }
            // The journal entry is stamped in UTC, unlike _lastSave, which is local time.
            _world.Journal.Record(e, DateTime.UtcNow);
        }

        // ------------------------------------------------------------- the view

        private void SyncView(int island, List<AqEvent> events)
        {
            TankPlacement p = _tank.State.Placement;
            // Shown only when placed on the island being played; -1 (not on a main island) or a
            // different island removes the view.
            bool shouldShow = _tank.IsPlaced && island >= 0 && p.Island == island;
            if (!shouldShow)
            {
                if (_view != null)
                {
                    Destroy(_view.gameObject);
                }
                _view = null;
                return;
            }

            // Placement is stored relative to Game.IslandOrigin, because OnPlaced subtracts it.
            // Here it is added back: origin (100, 0, 50) and stored (2, 1, -3) give (102, 1, 47).
            Vector3 pos = Game.IslandOrigin + new Vector3(p.X, p.Y, p.Z);
            Quaternion rot = Quaternion.Euler(0f, p.RotY, 0f);
            float scale = _tank.SizeScale;
            // a changed size: rebuild the view
            if (_view != null && Mathf.Abs(_view.SizeScale - scale) > 0.001f)
            {
                Destroy(_view.gameObject);
                _view = null;
            }
            if (_view == null)
            {
                _view = TankView.Create(P.Cache, pos, rot, scale);
                // Attaching the use prompt may throw. The view still stands, and InteractHookOk
                // records whether E works or the tank.menu command is needed.
                try
                {
                    TankInteractable.Attach(_view, OnUse);
                    InteractHookOk = true;
                }
                catch (Exception e)
                {
                    InteractHookOk = false;
                    AdapterPlugin.Log.LogWarning("tank interact prompt unavailable (use the console: tank.menu): " + e.Message);
                }
            }
            else if ((_view.transform.position - pos).sqrMagnitude > 0.0001f
                     || Quaternion.Angle(_view.transform.rotation, rot) > 0.1f)
            {
                // Moves only past 0.01 units (0.0001 squared) or 0.1 degrees, so tiny float
                // differences don't rewrite the transform every frame.
                _view.transform.SetPositionAndRotation(pos, rot);
            }
            // Events go in before Sync, so the view reacts to them and then draws the tank's
            // current state.
            _view.OnEvents(events);
            _view.Sync(_tank);
        }

        // ---------------------------------------------------------------- requests

        public AqResult HandleRemote(ulong sender, AqRequest req)
        {
            // Entry point for requests from other players. A client or an unloaded world refuses
            // them, echoing the request id so the sender can match the answer.
            if (_client || _host == null)
            {
                return new AqResult { RequestId = req?.RequestId, Ok = false, Error = "no aquarium in this world" };
            }
            // A read-only session refuses every change, including key items.
            if (!_canSave)
            {
                return ReadOnly(req);
            }
            return Handle(sender, req);
        }

        private AqResult Handle(ulong sender, AqRequest req)
        {
            // Key-item requests go to KeyItems instead of AquariumHost and skip the economy log
            // call below.
            if (req != null && KeyItems.IsKeyItemRequest(req.Kind))
            {
                return HandleKeyItem(sender, req);
            }
            AqResult result = _host.Handle(sender, req);
            // A failure in the economy log is ignored, so the player still gets the request's
            // result.
            try
            {
                EconomyLog.Instance?.OnTankResult(sender, req, result, _tank);
            }
            catch
            {
            }
            return result;
        }

        // Key items, host side: the price is charged through the game's ports.
        private AqResult HandleKeyItem(ulong sender, AqRequest req)
        {
            if (_keyItems == null)
            {
                return new AqResult { RequestId = req.RequestId, Ok = false, Error = "no world" };
            }
            GamePorts ports = new GamePorts();
            // Prices come from the mapping config; the callback charges the sender through
            // GamePorts and reports whether it succeeded.
            AqResult result = _keyItems.Handle(sender, req, P.Mapping.WfLurePrice, P.Mapping.ShinyCharmPrice,
                                               price => ports.TryCharge(sender, price));
            if (result.Ok)
            {
                // Every successful key-item change is announced to the net service; only the two
                // purchase kinds are also logged as a sale.
                NetService.Instance?.OnKeyItemsChanged();
                if (req.Kind == AqRequestKind.BuyWfLure || req.Kind == AqRequestKind.BuyShinyCharm)
                {
                    AdapterPlugin.Log.LogInfo(string.Format("shop: {0} bought {1} for ${2}",
                        Game.NameOf(sender) ?? sender.ToString(),
                        req.Kind == AqRequestKind.BuyWfLure ? "the Web Fishing Lure" : "the Shiny Charm",
                        result.Amount));
                    try
                    {
                        EconomyLog.Instance?.OnPurchase(sender, req.Kind.ToString(), (int)result.Amount);
                    }
                    catch
                    {
                    }
                }
            }
            return result;
        }

        public void RequestKeyItem(AqRequestKind kind, bool on, Action<AqResult> done)
        {
            // Without a tank, done runs immediately with an error and no request is built.
            if (_tank == null)
            {
                done(new AqResult { Ok = false, Error = "no world yet" });
                return;
            }
            // The only field filled in is On.
            Request(kind, q => q.On = on, done);
        }

        /// <summary>
        /// Null-safe on req, so even a missing request gets an answer.
        /// </summary>
        private static AqResult ReadOnly(AqRequest req) => new AqResult
        {
            RequestId = req?.RequestId, Ok = false,
            Error = "the aquarium is read-only this session (its file couldn't be loaded for saving; see the log)"
        };

        public RainMessage RainNow()
        {
            // Clients and worlds without working rain get an empty message; only the host builds
            // one from its playtime.
            if (_client || _rain == null || !RainOk)
            {
                return new RainMessage();
            }
            return _rain.Message(Game.PlaytimeSeconds);
        }

        // ------------------------------------------------------------------- HUD

        private void UpdateHud()
        {
            // The hint needs three things at once: the tank is packed, no ghost is active, and the
            // 20-second window is still open.
            bool hint = !_tank.IsPlaced && PlacementGhost.Current == null
                        && Time.unscaledTime < _hintUntil;
            if (hint)
            {
                Hud.Show("tank", $"You're carrying the aquarium: press [{PlaceKey}] to place it");
            }
            else
            {
                Hud.Hide("tank");
            }

            if (Time.unscaledTime >= _messageUntil)
            {
                Hud.Hide("tankmsg");
            }
        }

        private void Flash(string text, bool error = false)
        {
            // Errors are wrapped in a rich-text color tag; either way the line stays up for 4
            // seconds.
            Hud.Show("tankmsg", error ? "<color=#ff8070>" + text + "</color>" : text);
            _messageUntil = Time.unscaledTime + 4f;
        }

        private static void TryChat(string text)
        {
            try
            {
                // Chat failures are ignored, so announcements never interrupt loading, saving or
                // rain.
                Game.LocalChat(text);
            }
            catch
            {
            }
        }

        // ------------------------------------------------------------------- menu

        /// <summary>
        /// Performs (or relays) one request; done receives the host's answer. The menu's
        /// "Asking the host..." appears only while a round trip is actually running.
        /// </summary>
        private void Request(AqRequestKind kind, Action<AqRequest> fill, Action<AqResult> done)
        {
            // A fresh id per request, formatted "N" (32 hex digits, no dashes), lets the answer be
            // matched to its callback.
            var req = new AqRequest { RequestId = Guid.NewGuid().ToString("N"), Kind = kind };
            fill?.Invoke(req);

            if (!_client)
            {
                // On the host the request runs right away under the local id, and done is called
                // before Request returns. MenuItems' Zen item relies on that ordering.
                AqResult local = _host != null
                                     ? (_canSave ? Handle(Identity.SteamId, req) : ReadOnly(req))
                                     : new AqResult { Ok = false, Error = "no world" };
                // a local operation changes the synced state; push it to the clients now
                NetService.Instance?.Poke();
                done(local);
                return;
            }

            // The waiting text is shown only on a client and only while the menu is open.
            if (P.TankMenu != null && P.TankMenu.Open)
            {
                P.TankMenu.Say("Asking the host...");
            }
            // If sending fails, done runs at once with an error; otherwise NetService calls done
            // when the host answers.
            if (NetService.Instance == null || !NetService.Instance.SendRequest(req, done))
            {
                done(new AqResult { RequestId = req.RequestId, Ok = false, Error = "not connected to the host's aquarium" });
            }
        }

        public void OpenMenu()
        {
            if (_tank == null)
            {
                return;
            }
            // Each open starts on the main entries, not a fish page left from before.
            _takeOutPage = -1;
            // Status and MenuItems are passed as methods rather than results, so the menu can
            // rebuild its text and entries from current state.
            P.TankMenu.Show("Aquarium", Status, MenuItems);
        }

        private void OnUse(Player player)
        {
            // The interact hook fires for any player; others using the tank open nothing here.
            if (player != Player.LocalPlayer)
            {
                return;                 // only the local player opens the window
            }
            OpenMenu();
        }

        /// <summary>The window's header: the same text tank.status shows.</summary>
        private string Status()
        {
            if (_tank == null)
            {
                return "";
            }
            // Up to six fish are listed under the status text. P0 shows a 0.42 hunger as a whole
            // percentage, 42.
            string text = TankView.StatusText(_tank);
            if (_tank.State.Fish.Count > 0)
            {
                text += "\n\n" + string.Join("\n", _tank.State.Fish.Take(6)
                    .Select(f => $"{FishLabel(f)}  food {f.Hunger:P0}  health {f.Health:P0}"));
            }
            // With 9 fish the text ends with "...and 3 more".
            if (_tank.State.Fish.Count > 6)
            {
                text += $"\n...and {_tank.State.Fish.Count - 6} more";
            }
            return text;
        }

        private string FishLabel(AqFish f)
        {
            bool native = f.SpeciesId.StartsWith(NativeFish.Prefix);
            // A fish native to the game is labelled Shiny only if Shiny is set; any other fish is
            // also labelled Shiny when Drip is set.
            string name = (f.Shiny || (!native && f.Drip) ? "Shiny " : "") + GameHooks.SpeciesName(P.Cache, f.SpeciesId);
            // Native fish get " (drip)" when Drip is set; all others show their quality in
            // parentheses.
            return native ? name + (f.Drip ? " (drip)" : "") : name + $" ({f.Quality})";
        }

        private List<TankMenu.Item> TakeOutItems()
        {
            List<AqFish> fish = _tank.State.Fish;
            // Ceiling division with a minimum of one page: 17 fish give (17 + 7) / 8 = 3 pages,
            // and 0 fish give 1.
            int pages = Math.Max(1, (fish.Count + TakeOutPerPage - 1) / TakeOutPerPage);
            // Clamps the page after the list shrinks, for example when taking out the last fish of
            // page 3 leaves 2 pages.
            _takeOutPage = Math.Min(_takeOutPage, pages - 1);

            var items = new List<TankMenu.Item>();
            // Page 1 of 17 fish skips 8 and shows the fish at indexes 8 to 15.
            foreach (AqFish f in fish.Skip(_takeOutPage * TakeOutPerPage).Take(TakeOutPerPage).ToList())
            {
                // The fish's uid and label are copied per item, so each click sends its own fish
                // and words its own reply.
                long uid = f.Uid;
                string label = FishLabel(f);
                items.Add(new TankMenu.Item
                {
                    Label = $"{label} {f.WeightKg:0.#} kg",
                    Enabled = !_tank.AttackActive,
                    OnClick = () =>
                        Request(AqRequestKind.TakeOut, q => q.Uid = uid,
                                r => Say(r, $"{label} is lying next to you"))
                });
            }
            // "More fish" wraps with modulo: on page 3 of 3 it returns to the first page.
            if (pages > 1)
            {
                items.Add(new TankMenu.Item
                {
                    Label = $"More fish ({_takeOutPage + 1}/{pages})",
                    OnClick = () => _takeOutPage = (_takeOutPage + 1) % pages
                });
            }
            // Back sets the page to -1, so the next MenuItems call shows the main entries again.
            items.Add(new TankMenu.Item { Label = "Back", OnClick = () => _takeOutPage = -1 });
            return items;
        }

        private List<TankMenu.Item> MenuItems()
        {
            var items = new List<TankMenu.Item>();
            if (_tank == null)
            {
                return items;
            }
            // While a page is set, only the take-out list is shown.
            if (_takeOutPage >= 0)
            {
                return TakeOutItems();
            }

            // The label shows either the remaining cooldown or the action to take; the item is
            // enabled only with no attack running and no cooldown left.
            items.Add(new TankMenu.Item
            {
                Label = (_tank.State.Zen ? "Zen mode is ON" : "Zen mode is OFF")
                        + (_tank.State.ZenCooldownDays > 0f
                               ? " (can change in " + _tank.RealTimeText(_tank.State.ZenCooldownDays) + ")"
                               : _tank.State.Zen ? ": turn off" : ": turn on"),
                Enabled = !_tank.AttackActive && _tank.State.ZenCooldownDays <= 0f,
                OnClick = () => {
                    // captured for the wording: a host's own Request fires done() before returning,
                    // so by then the state is already toggled
                    bool wasZen = _tank.State.Zen;
                    Request(AqRequestKind.ToggleZen, null, r => Say(r, wasZen ? "Zen mode off" : "Zen mode on: no attacks, 10% food and income"));
                }
            });

            // Put in: a dead creature in hand, or a dead one standing next to the tank.
            ulong self = Identity.SteamId;
            // The offered creature can be the held one or a dead boss standing near the tank; the
            // two are compared below to word the label.
            Item held = GamePorts.HeldDeadCreature(self);
            Item offered = GamePorts.Offered(self);
            string heldName = held != null ? held.GetName() : null;
            bool offeredIsBoss = offered != null && offered.Creature != null && offered.Creature.BossType != BossType.None;
            // A null description means the offered creature can't live in the tank.
            bool describable = GamePorts.Describe(offered, out int _) != null;
            bool full = _tank.State.Fish.Count >= _tank.Capacity;
            // The label is picked in this order: nothing offered gives the instructions; an offer
            // that can't live in the tank explains why (bosses separately); a full tank says so;
            // otherwise it names the offer, adding "(next to the tank)" for a boss that isn't
            // held.
            items.Add(new TankMenu.Item
            {
                Label = offered == null
                    ? "Put in a fish (hold a dead fish"
                      + (GamePorts.AllowsBosses(_tank) ? ", or stand a dead boss next to the tank)" : ")")
                    : !describable
                          ? (offeredIsBoss ? $"{offered.GetName()}: bosses fit after the last tank upgrade" : $"{offered.GetName()} can't live in the tank")
                          : full
                    ? "Tank full"
                    : $"Put in: {offered.GetName()}" + (offeredIsBoss && offered != held ? " (next to the tank)" : ""),
                Enabled = offered != null && describable && !full,
                OnClick = () => Request(AqRequestKind.Deposit, null, r => Say(r, "Into the tank it goes"))
            });
            // a boss in hand isn't fed
            if (held != null && held.Creature.BossType != BossType.None)
            {
                held = null;
            }

            // Feed: the held dead fish; with nobody hungry it goes into the auto-feeder's hopper.
            bool anyoneHungry = _tank.State.Fish.Any(f => f.Hunger < _tank.Config.FeedBelow);
            bool hopperRoom = _tank.State.HopperFood < _tank.HopperCapacity;
            // The threshold as a rounded percent for the label: a FeedBelow of 0.6 shows 60.
            int feedSlider = (int)Math.Round(_tank.Config.FeedBelow * 100f);
            // With nobody hungry but room in the hopper, the label says the food goes into the
            // auto-feeder; with neither, the item is disabled.
            items.Add(new TankMenu.Item
            {
                Label = held == null
                        ? "Feed (hold a dead fish)"
                        : anyoneHungry || hopperRoom
                            ? $"Feed: {heldName} (= {_tank.Config.FoodUnitsPerItem} meals"
                              + (anyoneHungry ? "" : ", into the auto-feeder") + ")"
                            : $"Feed: nobody is hungry yet (fish eat below {feedSlider}% food)",
                Enabled = held != null && (anyoneHungry || hopperRoom),
                OnClick = () => Request(AqRequestKind.Feed,
                                        q => q.FoodUnits = _tank.Config.FoodUnitsPerItem,
                                        r => Say(r, "Fed"))
            });

            // Opens the take-out list on the first page; there is no request until a fish is
            // clicked.
            items.Add(new TankMenu.Item
            {
                Label = _tank.State.Fish.Count == 0
                    ? "Take a fish out (the tank is empty)"
                    : _tank.AttackActive
                        ? "Take a fish out (not during an attack)"
                        : $"Take a fish out ({_tank.State.Fish.Count})",
                Enabled = _tank.State.Fish.Count > 0 && !_tank.AttackActive,
                OnClick = () => _takeOutPage = 0
            });

            // Coins are floored for display and for enabling: 12.9 shows $12, and 0.9 leaves the
            // item disabled.
            int tray = (int)Math.Floor(_tank.State.TrayCoins);
            items.Add(new TankMenu.Item
            {
                Label = $"Collect ${tray} (team money)",
                Enabled = tray >= 1,
                OnClick = () => Request(AqRequestKind.Collect, null,
                                        r => Say(r, $"Collected ${r.Amount} (your share)"))
            });

            // one line per upgrade; the host re-checks everything
            foreach (UpgradeType u in (UpgradeType[])Enum.GetValues(typeof(UpgradeType)))
            {
                // A null cost means the upgrade is at max level.
                int? cost = _tank.UpgradeCost(u);
                // The money check here only enables the item; the result's message comes from the
                // host.
                items.Add(new TankMenu.Item
                {
                    Label = cost == null ? UpgradeName(u) + ": max level"
                                         : $"{UpgradeName(u)}: ${cost} (you have ${MoneyManager.Money})",
                    Enabled = cost != null && MoneyManager.Money >= cost.Value,
                    OnClick = () => Request(AqRequestKind.Upgrade, q => q.Upgrade = u,
                                            r => Say(r, UpgradeName(u) + " upgraded"))
                });
            }

            // while attacked the box stays put until the attack ends
            items.Add(new TankMenu.Item
            {
                Label = "Pick up and move (host)",
                Enabled = Game.IsHost && !_client && !_tank.AttackActive,
                OnClick = () => Request(AqRequestKind.Pack, null, r =>
                {
                    // A failed pack shows the host's error. On success, the request has already
                    // run on the host synchronously, so BeginPlacement sees a packed tank.
                    if (!r.Ok)
                    {
                        Say(r, null);
                        return;
                    }
                    P.TankMenu.Close();
                    BeginPlacement();
                })
            });

            return items;
        }

        /// <summary>
        /// Upgrade types without their own label show the enum name.
        /// </summary>
        private static string UpgradeName(UpgradeType u) => u switch
        {
            UpgradeType.Capacity => "Bigger tank",
            UpgradeType.AutoFeeder => "Auto-feeder",
            UpgradeType.Decor => "Decor (+income)",
            _ => u.ToString()
        };

        /// <summary>
        /// Answers appear in the menu only; a missing okText becomes "done" and a missing error
        /// becomes "failed".
        /// </summary>
        private void Say(AqResult r, string okText)
        {
            if (P.TankMenu == null)
            {
                return;
            }
            if (r.Ok)
            {
                P.TankMenu.Say(okText ?? "done");
                return;
            }
            P.TankMenu.Say(r.Error ?? "failed", true);
        }

        // --------------------------------------------------------------- placement

        public void BeginPlacement()
        {
            // The checks run in order: no tank, a client, an already placed tank, then no main
            // island. Each of the last three flashes its own error.
            if (_tank == null)
            {
                return;
            }
            if (_client)
            {
                Flash("Only the host can move the aquarium", true);
                return;
            }
            if (_tank.IsPlaced)
            {
                Flash("Pick the aquarium up first (open it with E)", true);
                return;
            }
            if (Game.ActiveMainIsland < 0)
            {
                Flash("The aquarium can only stand on one of the main islands", true);
                return;
            }

            Camera cam = UnityUtil.ViewCamera();
            // The ghost starts facing the camera's yaw, or 0 without a camera.
            float yaw = cam != null ? cam.transform.eulerAngles.y : 0f;
            // The game supplies ground, blockers, water height and the local player's colliders as
            // checks; the ghost uses them to judge spots.
            var rules = new PlacementRules
            {
                Ground = Game.Ground,
                Blockers = Game.PlacementBlockers,
                WaterHeightAt = Game.WaterHeightAt,
                Ignore = Game.IsLocalPlayerCollider
            };
            // OnPlaced receives the chosen spot; the cancel callback reopens the 20-second hint,
            // and the ghost is scaled like the tank.
            PlacementGhost.Begin(P.Cache, rules, yaw, OnPlaced,
                                 () => _hintUntil = Time.unscaledTime + 20f, _tank.SizeScale);
        }

        private void OnPlaced(Vector3 worldPos, float yaw)
        {
            if (_tank == null)
            {
                return;
            }
            // The island is read again at confirm time, because the player may have left the main
            // islands while placing.
            int island = Game.ActiveMainIsland;
            if (island < 0)
            {
                Flash("The aquarium can only stand on one of the main islands", true);
                return;
            }

            // The position is sent relative to the island origin, which SyncView adds back when
            // drawing.
            Vector3 rel = worldPos - Game.IslandOrigin;
            Request(AqRequestKind.Place, q =>
            {
                q.Island = island;
                q.X = rel.x;
                q.Y = rel.y;
                q.Z = rel.z;
                q.RotY = yaw;
            }, r =>
            {
                // Success or failure is only flashed here; the placed state itself comes from the
                // host's request handling.
                if (r.Ok)
                {
                    Flash("Aquarium placed", false);
                }
                else
                {
                    Flash("Couldn't place it: " + r.Error, true);
                    _hintUntil = Time.unscaledTime + 20f;
                }
            });
        }

        // ------------------------------------------------------------- console

        public void RegisterCommands(DebugConsole c)
        {
            // Builds a multi-line report: load status, file, last save, placement or "never
            // placed", active island, live state, prompt availability, then the Status text.
            c.Register("tank.status", "the world aquarium: file, placement, fish", _ =>
                   _tank == null
                       ? (Game.IsHost
                            ? "no world loaded"
                            : "no tank from the host yet (net.status)")
                       : $"world '{Game.WorldName}' ({_loadStatus})\nfile " + _path
                         + "\nlast save " + (_lastSave?.ToString("HH:mm:ss") ?? $"not yet this session") + "\n"
                         + (_tank.State.Placement == null
                                ? $"never placed"
                                : $"{(_tank.State.Placement.Placed ? "placed" : "packed")}, island {_tank.State.Placement.Island}, at {_tank.State.Placement.X:0.0} {_tank.State.Placement.Y:0.0} {_tank.State.Placement.Z:0.0}, yaw {_tank.State.Placement.RotY:0}")
                         + $"\nactive island {Game.ActiveMainIsland}, live {(_tank.IsLiveOn(Game.ActiveMainIsland) ? "yes" : "no (frozen)")}, interact prompt {(InteractHookOk ? "ok" : "unavailable")}\n" + Status());

            c.Register("dev.island", "DEBUG (host): <n> travel to main island n with the game's own teleport (changes the world's island)", args =>
            {
                if (!Game.IsHost)
                {
                    return "host only";
                }
                // The argument must parse as a byte, and IslandManager then decides whether that
                // number is a main island.
                if (args.Length == 0 || !byte.TryParse(args[0], out byte n))
                {
                    return "usage: dev.island <0-4>";
                }
                if (!IslandManager.IsMainIsland(n))
                {
                    return $"{n} is not a main island";
                }
                // the game's own island teleport
                OnlineIslandManager.TpToSpecificIsland(n);
                return $"travelling to island {n}";
            });

            c.Register("tank.menu", "open the aquarium window", _ =>
            {
                OpenMenu();
                return _tank != null ? "opened" : "no world";
            });

            c.Register("tank.place", $"start placing the packed aquarium (host)", _ =>
            {
                BeginPlacement();
                return "placing";
            });

            c.Register("tank.fill", "DEBUG: add free random fish to the world aquarium", args =>
            {
                if (_tank == null || _client)
                {
                    return "host only (no world)";
                }
                var rng = new System.Random();
                int added = 0;
                // Definitions are shuffled, and only as many as the free capacity are tried;
                // TryDeposit may still refuse some, and only accepted ones are counted.
                foreach (FishDef def in P.Cache.Defs.OrderBy(x => rng.Next()).Take(_tank.Capacity - _tank.State.Fish.Count))
                {
                    // A RelativeWorth of 0.6 gives 20 × 0.6 = 12; anything that rounds to 0
                    // becomes 1.
                    int baseWorth = Math.Max(1, Mathf.RoundToInt(20f * def.Htf.RelativeWorth));
                    // Each fish gets the mean weight and a random quality from 0 to 5, owned by
                    // the local player.
                    if (_tank.TryDeposit(def.Id, def.Htf.WeightKgMean, (Quality)rng.Next(0, 6),
                                         Identity.SteamId, Identity.Name, baseWorth,
                                         out _, out _))
                    {
                        added++;
                    }
                }
                return $"added {added} (debug fish, nothing taken from you)";
            });

            c.Register("tank.tick", "DEBUG: [days] run the world aquarium forward (1 day = 20 real minutes; default 1)", args =>
            {
                if (_tank == null || _client)
                {
                    return "host only (no world)";
                }
                if (!_tank.IsLiveOn(Game.ActiveMainIsland))
                {
                    return "the aquarium isn't placed on this island (it's frozen)";
                }
                // Parsed with the invariant culture so "0.5" works everywhere; a missing or
                // unparsable argument gives 1.
                double days = args.Length > 0 && double.TryParse(args[0],
                                             System.Globalization.NumberStyles.Float,
                                             System.Globalization.CultureInfo.InvariantCulture, out double d)
                                 ? d : 1;
                // Accepts days above 0 up to 30, for example 0.25 or 30, but not 0 or 31.
                if (days <= 0 || days > 30)
                {
                    return $"days must be between 0 and 30";
                }
                // Advance runs outside the frame tick, so Emit forwards its events to the view,
                // console, clients and economy log.
                List<AqEvent> events = _tank.Advance(days, true);
                Emit(events);
                return $"ran {days} day(s) ({_tank.RealTimeText(days)}); {events.Count} event(s)";
            });

            c.Register("rain.status", "the mod's rain: on/off and time to the next change", _ =>
            {
                if (_rain == null)
                {
                    return "no world (rain runs on the host)";
                }
                RainMessage m = _rain.Message(Game.PlaytimeSeconds);
                // The time left is shown as minutes:seconds: 125 seconds reads 2:05.
                return $"{(m.Active ? "raining" : "dry")}, changes in {(int)(m.SecondsLeft / 60f)}:{(int)(m.SecondsLeft % 60f):00}; rain fish "
                       + (RainFishActive ? "biting" : "not biting") + " (RainCondition " + P.Mapping.RainCondition + ")";
            });

            c.Register("rain.start", "DEBUG (host): [minutes] start a shower now (default 5)", args =>
            {
                if (_rain == null)
                {
                    return $"no world";
                }
                // Minutes default to 5; values below 0.1 are raised to 0.1, so the shower lasts at
                // least 6 seconds.
                double m = args.Length > 0 && double.TryParse(args[0],
                                        System.Globalization.NumberStyles.Float,
                                        System.Globalization.CultureInfo.InvariantCulture, out double d)
                               ? d : 5;
                // The scheduler state is written directly; the next HostUpdate sees it through
                // _rain.Update.
                _rain.State.Active = true;
                _rain.State.NextChangeAt = Game.PlaytimeSeconds + Math.Max(0.1, m) * 60d;
                TryChat("It's starting to rain. Rain fish are biting!");
                return $"raining for {m} min";
            });

            c.Register("rain.stop", "DEBUG (host): stop the rain now", _ =>
            {
                if (_rain == null)
                {
                    return "no world";
                }
                _rain.State.Active = false;
                // The next shower is scheduled one mean interval ahead, with no random spread.
                _rain.State.NextChangeAt = Game.PlaytimeSeconds + P.Rain.MeanMinutesBetween * 60d;
                return "dry";
            });

            c.Register("tank.drip", "DEBUG (host): <name> mark a How to Fish fish in the tank as drip, or back (for fish put in before drip was kept)", args =>
            {
                if (_tank == null || _client)
                {
                    return "host only (no world)";
                }
                if (!_canSave)
                {
                    return "the aquarium is read-only this session";
                }
                // Spaces are removed and letters lowered on both sides, so "Piranha Fish" and
                // "piranhafish" match; the first native fish whose name contains it is toggled.
                string name = string.Join(" ", args).Trim().ToLowerInvariant().Replace(" ", "");
                if (name.Length == 0)
                {
                    return $"usage: tank.drip <name>, e.g. tank.drip piranha";
                }
                AqFish f = _tank.State.Fish.FirstOrDefault(
                    x => NativeFish.IsNative(x.SpeciesId)
                         && (GameHooks.SpeciesName(P.Cache, x.SpeciesId) ?? x.SpeciesId)
                              .ToLowerInvariant().Replace(" ", "").Contains(name));
                if (f == null)
                {
                    return "no How to Fish fish in the tank matches '" + name + "'";
                }
                // the view is rebuilt so the fish shows its new look
                f.Drip = !f.Drip;
                // Seq is incremented as for other state changes, then NetService is poked.
                _tank.State.Seq++;
                NetService.Instance?.Poke();
                if (_view != null)
                {
                    Destroy(_view.gameObject);
                    _view = null;
                }
                return $"{GameHooks.SpeciesName(P.Cache, f.SpeciesId)} is now "
                       + (f.Drip ? "drip" : "normal") + " (saved with the next save)";
            });

            c.Register("tank.empty", "DEBUG: remove every fish from the world aquarium (nothing is given back)", args =>
            {
                if (_tank == null || _client)
                {
                    return "host only (no world)";
                }
                // Clears every fish and counts them, with no read-only check; the cleared state is
                // only written at the next save.
                int n = _tank.State.Fish.Count;
                _tank.State.Fish.Clear();
                _tank.State.Seq++;
                return $"removed {n} fish";
            });

            c.Register("tank.attack", "DEBUG: start an attack on the world aquarium", _ =>
            {
                if (_tank == null || _client)
                {
                    return "host only (no world)";
                }
                if (!_tank.IsLiveOn(Game.ActiveMainIsland))
                {
                    return "the aquarium isn't placed on this island";
                }
                // ForceAttack returns no events when it starts nothing, which the reply reports.
                List<AqEvent> events = _tank.ForceAttack();
                Emit(events);
                return events.Count > 0 ? "attack started" : "no attack (empty, already running, or packed)";
            });

            c.Register("tank.defend", "DEBUG: [hp 0-1] hurt the threat (default: kill it)", args =>
            {
                if (_tank == null || _client)
                {
                    return "host only (no world)";
                }
                if (!_tank.AttackActive)
                {
                    return "no attack running";
                }
                // With the creature hook working, the threat is fought in the world instead of
                // through this command.
                if (ThreatHookOk)
                {
                    return $"fight it: punch or shoot the CREATURE next to the tank (tank.status shows its HP)";
                }
                // The HP defaults to 0, which defeats the threat; 0.5 leaves it at half, and the
                // reply reports the value as a percentage.
                float hp = args.Length > 0 && float.TryParse(args[0], System.Globalization.NumberStyles.Float,
                                                             System.Globalization.CultureInfo.InvariantCulture, out float h)
                               ? h : 0f;
                List<AqEvent> events = _tank.ReportThreatHp(hp, 1f);
                Emit(events);
                return events.Count > 0 ? "threat defeated" : $"threat at {hp:P0}";
            });
        }
    }
}
