using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using DorlaLix.Core;
using DorlaLix.Data;
using DorlaLix.Runtime;

namespace DorlaLix.Adapter
{
    /// <summary>
    /// The multiplayer brain: role selection, the Steam lobby, the channel,
    /// the peers on the host, and for the client the mirror of the
    /// host's tank and its pending requests. Players who don't run DorlaLix
    /// just don't send a hello and get nothing (the tank, WEBFISHING fish
    /// and rain stay host-side); everyone else can do everything.
    ///
    /// For clients the tank is <see cref="ClientMirror"/>.
    ///
    /// Flow: connect -> both send a hello (mod version, protocol, our
    /// WEBFISHING bucket) -> host answers and sends the tank snapshot ->
    /// client sends requests, waits for results, fish tags, key items,
    /// snapshots and rain. Catches the host lands for somebody else go
    /// only to that player.
    /// </summary>
    internal sealed class NetService : MonoBehaviour
    {
        public enum Role { Off, Host, Client }

        public static NetService Instance { get; private set; }
        Plugin P => Plugin.Instance;
        /// <summary>
        /// realtimeSinceStartup ignores Time.timeScale, so cooldowns keep running while the game is
        /// paused or slowed.
        /// </summary>
        double Now => Time.realtimeSinceStartupAsDouble;

        public Role Current => _role;

        readonly SteamLink _link = new SteamLink();
        Role _role = Role.Off;
        float _errorLogAt;

        // ---------- host ----------

        sealed class Peer
        {
            public ulong Id;
            public string Name;
            public NetCompat Compat;           // null until the hello arrives
            /// <summary>
            /// The property pattern is false for a null Compat, so peers with no hello count as
            /// unlinked.
            /// </summary>
            public bool Linked => Compat is { Linked: true };
            public readonly RateLimit Rate = new RateLimit();
            public int Dropped;
            /// <summary>
            /// Negative infinity makes the first cooldown check always pass.
            /// </summary>
            public double LastSnapshot = double.NegativeInfinity; // request cooldown
            public double LastWorldSent = double.NegativeInfinity; // hello-triggered world burst cooldown
            public bool Greeted;               // first hello handled: join logged, warnings chatted once per session
            public bool HasCache;              // was the bucket at the last hello?
        }

        // Only lobby members can connect, but a stranger's hello can carry a
        // huge name or key-item list.
        const int MaxFromClient = 16 * 1024;
        readonly Dictionary<ulong, Peer> _peers = new Dictionary<ulong, Peer>();
        readonly HashSet<ulong> _present = new HashSet<ulong>(); // who's in the lobby now
        readonly AqBroadcaster _bc = new AqBroadcaster();
        /// <summary>WEBFISHING catches whose tag still needs its Item's NetworkObjectId
        /// (the adapter calls OnTagged before the respawn, the Item exists after). Newest last.</summary>
        readonly List<(Item, SpawnTag, float)> _outTags = new List<(Item, SpawnTag, float)>();
        readonly List<(Item, ShinyMark, float)> _outMarks = new List<(Item, ShinyMark, float)>();
        bool? _sentRain;

        // ---------- in-process loopback (debug.net tank test) ----------

        /// <summary>
        /// On the host, net.loopback feeds a pretend client through the
        /// exact encode -> decode path a real one uses (so schema mistakes
        /// show up), comparing states on every delta. It never
        /// touches the real link and stops at world exit.
        /// </summary>
        AqMirror _loop;
        int _loopDeltas, _loopTags, _loopRain;
        string _loopProblem;

        // ---------- client ----------

        ulong _hostId;
        bool _hostAnswered;
        NetCompat _hostCompat;
        double _helloAt = double.NegativeInfinity;
        int _helloTries;
        const int MaxHelloTries = 40;
        AqMirror _mirror;
        bool? _clientRain;
        /// <summary>The host's key-item owner list; null until one arrives.</summary>
        public KeyItemsState ClientKeyItems { get; private set; }
        /// <summary>Tank requests sent to the host, awaiting their result.</summary>
        readonly PendingRequests _pending = new PendingRequests();
        const int MaxKeyItemOwners = 256;

        bool ClientLinked => _role == Role.Client && _hostCompat != null && _hostCompat.Linked;

        /// <summary>The client's copy of the host's tank; null until linked and a snapshot has arrived.</summary>
        public AqMirror ClientMirror => !ClientLinked || _mirror == null || _mirror.State == null ? null : _mirror;

        // ---------- lifecycle ----------

        public static void Check()
        {
            SteamLink.Check();
        }

        void Awake() => Instance = this;

        void Start()
        {
            // When the client's WEBFISHING fish finish loading after WE connect,
            // tell the host so they answer like everyone else (the WEBFISHING
            // equivalent of a late key-item resync).
            if (P != null) P.CacheLoaded += OnCacheLoaded;
        }

        void OnDestroy()
        {
            if (P != null) P.CacheLoaded -= OnCacheLoaded;
        }

        void OnCacheLoaded()
        {
            // A hello is only worth sending once a host is known.
            if (_role != Role.Client || _hostId == 0) return;
            AdapterPlugin.Log.LogInfo("net: WEBFISHING fish set up; telling the host");
            // This hello carries HasCache true. The host treats that as a late cache and re-sends
            // the world.
            Send(_hostId, MyHello());
        }

        void Update()
        {
            // Role turns on as soon as a world actually starts (LocalClient /
            // LocalHost), never on a stale tank: entering an empty world leaves
            // the tank reference in place for a frame.
            var want = Game.InHostedWorld ? Role.Host
                     : (Game.InClientWorld && SteamLink.Available) ? Role.Client
                     : Role.Off;
            if (want != _role) SwitchRole(want);
            if (_role == Role.Off) return;

            try
            {
                bool linked = SteamLink.Available;
                if (_role == Role.Host)
                {
                    // Liveness needs the current roster even when Steam is
                    // unavailable; otherwise a peer who left during that window
                    // could relink when link access returns.
                    _present.Clear();
                    foreach (var id in Game.PlayerIds) _present.Add(id);
                }

                if (linked)
                {
                    _link.Start();
                    _link.Receive(Accept, OnBytes);
                }
                if (_role == Role.Host) HostTick(linked);
                else ClientTick();
            }
            catch (Exception e)
            {
                // Exceptions are still swallowed every frame, but the log gets at most one per 10
                // seconds.
                if (Time.unscaledTime >= _errorLogAt)
                {
                    AdapterPlugin.Log.LogError("net: " + e);
                    _errorLogAt = Time.unscaledTime + 10f;
                }
            }
        }

        void SwitchRole(Role want)
        {
            // The old role's state is torn down before _role changes, because the teardown
            // branches on the old value.
            if (_role == Role.Host)
            {
                foreach (var id in _peers.Keys) _link.Close(id);
                _peers.Clear();
                _bc.Reset();
                _outTags.Clear();
                _outMarks.Clear();
                _sentRain = null;
                _loop = null;
            }
            else if (_role == Role.Client)
            {
                _link.Close(_hostId);
                _pending.FailAll("you left the world");
                ResetClient(0);
                ClientKeyItems = null;
                WfFishService.Instance?.OnClientLeft();
                NativeShiny.Instance?.OnClientLeft();
                // Leaving the world fades any host-driven rain out.
                if (P.RainFx != null) P.RainFx.Target = 0f;
                _clientRain = null;
            }
            // This log runs before the assignment, so it prints old -> new.
            AdapterPlugin.Log.LogInfo($"net: {_role} -> {want}" + (want != Role.Off && !SteamLink.Available ? " (offline lobby: no transport, solo)" : ""));
            _role = want;
            // The join notifications run after _role is set, so anything they call sees the client
            // role.
            if (want == Role.Client) WfFishService.Instance?.OnClientJoined();
            if (want == Role.Client) NativeShiny.Instance?.OnClientJoined();
        }

        // ---------- receive path ----------

        bool Accept(ulong from, int size)
        {
            // Messages from our own Steam id are always refused.
            if (from == Identity.SteamId) return false; // that's us
            // A client accepts bytes only from the host it tracks.
            if (_role == Role.Client) return from == _hostId;
            // The host takes bytes only from current lobby members and only up to MaxFromClient
            // (16 * 1024 = 16384 bytes). A Peer record is created here, before any hello arrives,
            // so rate limiting and drop counts apply from the first packet.
            if (_role != Role.Host || !_present.Contains(from) || size > MaxFromClient) return false;
            if (!_peers.TryGetValue(from, out var peer))
            {
                peer = new Peer { Id = from, Name = Game.NameOf(from) ?? from.ToString() };
                _peers[from] = peer;
            }
            // Rate-limited packets are counted as dropped, not decoded.
            if (peer.Rate.Allow(Now)) return true;
            peer.Dropped++;
            return false;
        }

        void OnBytes(ulong from, byte[] bytes)
        {
            if (from == Identity.SteamId) return;
            // On failure msg is null and err holds the reason. Each receive path reports it.
            var msg = MessageCodec.Decode(bytes, out var err, out _);
            if (_role == Role.Host) HostReceive(from, msg, err);
            else if (_role == Role.Client) ClientReceive(from, msg, err);
        }

        // ============================ host ============================

        Handshake MyHello() => new Handshake
        {
            ModVersion = "1.0.1",
            Protocol = MessageCodec.Protocol,
            // for the WEBFISHING compatibility warning: species ids index a
            // netcode-built array, so they only mean the same fish when the
            // game builds and the fish definitions (min/max mass) match
            GameBuild = Application.version,
            FishDefHash = P.Cache.Loaded ? P.Cache.FishDefHash : null,
            HasCache = P.Cache.Loaded,
            SteamId = Identity.SteamId,
            Name = Identity.Name,
        };

        bool Send(ulong to, IMessage m)
        {
            // Without Steam, Send reports failure without encoding.
            if (!SteamLink.Available) return false;
            byte[] bytes;
            try { bytes = MessageCodec.Encode(m); }
            catch (Exception e)
            {
                AdapterPlugin.Log.LogError($"net: can't encode {m.GetType().Name}: {e.Message}");
                return false;
            }
            return _link.Send(to, bytes);
        }

        /// <summary>Local chat with no exception leaking (the connected-player helpers can throw mid-handshake).</summary>
        static void TryChat(string text)
        {
            try
            {
                Game.LocalChat(text);
            }
            catch
            {
                // Chat text is cosmetic; compatibility is the hello state.
            }
        }

        bool AnyoneListening => _peers.Values.Any(p => p.Linked) || _loop != null;

        void HostTick(bool steam)
        {
            // peers that left the lobby
            foreach (var id in _peers.Keys.Where(k => !_present.Contains(k)).ToList())
            {
                // Peers are removed while iterating a ToList copy of the keys, because changing
                // the dictionary during its own enumeration throws.
                AdapterPlugin.Log.LogInfo($"net: {_peers[id].Name ?? id.ToString()} left");
                _peers.Remove(id);
                _link.Close(id);
            }

            // With no linked peer and no loopback, the broadcaster baseline and queued tags are
            // dropped. _sentRain goes back to null so the next listener gets the current rain
            // state.
            if (!AnyoneListening) { _bc.Reset(); _outTags.Clear(); _outMarks.Clear(); _sentRain = null; return; }

            var tank = TankService.Instance?.HostTank;
            if (tank != null)
            {
                var d = _bc.Tick(tank.State, Now);
                if (d != null) Broadcast(d);
            }

            // Walking backwards lets RemoveAt drop entries without skipping the next one.
            for (int i = _outTags.Count - 1; i >= 0; i--)
            {
                var (item, tag, at) = _outTags[i];
                // A null check on a Unity object also catches destroyed items. Anything still
                // unspawned after 30 seconds is dropped, so the queue can't grow without bound.
                if (item == null || Time.unscaledTime - at > 30f) { _outTags.RemoveAt(i); continue; }
                if (!item.IsSpawned) continue; // still travelling, try again next tick
                tag.ObjectId = item.ObjectId;
                Broadcast(tag);
                _outTags.RemoveAt(i);
            }

            for (int i = _outMarks.Count - 1; i >= 0; i--)
            {
                var (item, mark, at) = _outMarks[i];
                if (item == null || Time.unscaledTime - at > 30f) { _outMarks.RemoveAt(i); continue; }
                if (!item.IsSpawned) continue;
                mark.ObjectId = item.ObjectId;
                Broadcast(mark);
                _outMarks.RemoveAt(i);
            }

            // Rain: send on change
            var rain = TankService.Instance?.RainNow();
            // _sentRain is a nullable bool, so while it is null any rain message differs from it
            // and is sent.
            if (rain != null && _sentRain != rain.Active) { _sentRain = rain.Active; Broadcast(rain); }
        }

        void Broadcast(IMessage m)
        {
            byte[] bytes;
            try { bytes = MessageCodec.Encode(m); }
            catch (Exception e) { AdapterPlugin.Log.LogError($"net: can't encode {m.GetType().Name}: {e.Message}"); return; }
            // The message is encoded once and the same bytes go to every linked peer and the
            // loopback. Peers without a linked hello get nothing.
            if (SteamLink.Available) foreach (var p in _peers.Values) if (p.Linked) _link.Send(p.Id, bytes);
            if (_loop != null) Loopback(bytes);
        }

        void HostReceive(ulong from, IMessage msg, string err)
        {
            if (!_peers.TryGetValue(from, out var peer)) return;
            // Post-increment means the first unreadable message (Dropped 0) is logged, then every
            // 20th after it, so a peer sending garbage can't flood the log.
            if (msg == null) { if (peer.Dropped++ % 20 == 0) AdapterPlugin.Log.LogWarning($"net: unreadable message from {peer.Name}: {err}"); return; }

            switch (msg)
            {
                case Handshake hs:
                    OnHello(peer, hs);
                    break;
                case AqRequest req when peer.Linked:
                    OnRequest(peer, req);
                    break;
                default:
                    peer.Dropped++;
                    break;
            }
        }

        void OnHello(Peer peer, Handshake hs)
        {
            peer.Name = Game.NameOf(peer.Id) ?? peer.Name;
            // Compatibility is recomputed on every hello, so a later hello can link or unlink a
            // peer.
            peer.Compat = NetCompat.Check(MyHello(), hs, peer.Name);
            // Fish cache that came late: re-send the world so they see tank fish.
            if (peer.Greeted && hs.HasCache && !peer.HasCache)
            {
                AdapterPlugin.Log.LogInfo($"net: {peer.Name} set up the WEBFISHING fish");
                TryChat($"{NetCompat.Clean(peer.Name, 32)} can see WEBFISHING fish now.");
                // bypass the 5s spam guard on the world re-send below
                peer.LastWorldSent = double.NegativeInfinity;
            }
            peer.HasCache = hs.HasCache;
            // Every hello is answered, including repeats, so the client's _hostAnswered flag
            // always gets set.
            Send(peer.Id, MyHello());

            // Greeted makes the join log and the warning chat happen once per peer record.
            if (!peer.Greeted)
            {
                peer.Greeted = true;
                AdapterPlugin.Log.LogInfo($"net: {peer.Name} joined with DorlaLix {hs.ModVersion} (protocol {hs.Protocol}, cache {hs.HasCache}): " + (peer.Linked ? "linked" : "not linked") + (peer.Compat.Warnings.Count > 0 ? "; " + string.Join(" ", peer.Compat.Warnings) : ""));
                foreach (var w in peer.Compat.Warnings) TryChat(w);
            }
            if (!peer.Linked) return;

            // Catching the world up isn't rate-limited away: a lobby of fresh
            // joiners must all get it (the five-second guard on LastWorldSent
            // still stops spam from one peer).
            if (Now - peer.LastWorldSent < 5.0) return;
            peer.LastWorldSent = Now;

            var tank = TankService.Instance?.HostTank;
            // Stamping LastSnapshot here means a SnapshotPlease that arrives just after the world
            // burst falls inside the 2-second cooldown.
            if (tank != null) { Send(peer.Id, _bc.SnapshotFor(tank.State, tank.Config)); peer.LastSnapshot = Now; }
            var rain = TankService.Instance?.RainNow();
            if (rain != null) Send(peer.Id, rain);
            var kis = TankService.Instance?.KeyItems;
            if (kis != null) Send(peer.Id, kis.State());

            foreach (var (fishItem, tag) in WfFishService.Instance?.LiveTags() ?? Enumerable.Empty<(Item, SpawnTag)>())
            {
                if (fishItem == null || !fishItem.IsSpawned) continue;
                tag.ObjectId = fishItem.ObjectId;
                Send(peer.Id, tag);
            }
            foreach (var (item, mark) in NativeShiny.Instance?.LiveMarks() ?? Enumerable.Empty<(Item, ShinyMark)>())
            {
                if (item == null || !item.IsSpawned) continue;
                mark.ObjectId = item.ObjectId;
                Send(peer.Id, mark);
            }
        }

        void OnRequest(Peer peer, AqRequest req)
        {
            var host = TankService.Instance?.HostTank;
            if (req.Kind == AqRequestKind.SnapshotPlease)
            {
                // Snapshot requests within 2 seconds of the last snapshot to this peer are dropped
                // without any reply.
                if (host == null || Now - peer.LastSnapshot < 2.0) return;
                Send(peer.Id, _bc.SnapshotFor(host.State, host.Config));
                peer.LastSnapshot = Now;
                return;
            }
            // Without a tank service the client still gets a failure carrying its own RequestId,
            // so its pending entry resolves instead of waiting to expire.
            var res = TankService.Instance?.HandleRemote(peer.Id, req) ?? new AqResult { RequestId = req.RequestId, Ok = false, Error = "no aquarium in this world" };
            Send(peer.Id, res);
            // The request may have changed the tank, so the broadcaster is nudged to send the
            // change promptly.
            _bc.Poke();
        }

        /// <summary>The host's key-item owner list changed (bought, toggled or given) - push it to the tank's sharers.</summary>
        public void OnKeyItemsChanged()
        {
            var kis = TankService.Instance?.KeyItems;
            if (_role == Role.Host && kis != null && AnyoneListening) Broadcast(kis.State());
        }

		/// <summary>One of our tank's native items was native-shinied (quality 3): share that star to the tank's sharers.</summary>
		public void OnShinyMarked(Item item)
		{
			if (_role != Role.Host || item == null || !AnyoneListening) return;
			// Only the newest mark per item is kept. Item1 is the Item in the tuple.
			_outMarks.RemoveAll(t => t.Item1 == item);
			_outMarks.Add((item, new ShinyMark { ItemId = item.ID }, Time.unscaledTime));
		}

        /// <summary>A WEBFISHING catch: the adapter tagged it before the server replaced it; queue the tag until the
        /// new Item has a NetworkObjectId (reel-in to BubblingUp is a couple of seconds).</summary>
        public void OnTagged(Item item, SpawnTag msg)
        {
            if (_role != Role.Host || item == null || msg == null || !AnyoneListening) return;
            _outTags.RemoveAll(t => t.Item1 == item); // shouldn't happen (spawn ids never repeat), but cheap insurance
            _outTags.Add((item, msg, Time.unscaledTime));
        }

        /// <summary>Event-ring entries added outside the tick (connect, debug.tank add|feed from the host's own console).</summary>
        public void OnTankEvents(List<AqEvent> events)
        {
            if (_role == Role.Host && events != null && events.Count > 0)
                _bc.AddEvents(events);
        }

        /// <summary>A mutation on the host with no caller to ack (debug.*): every client re-syncs at once.</summary>
        public void Poke() => _bc.Poke();

        /// <summary>The adapter's catchSomething postfix: catches the host lands for somebody else's aquarium.</summary>
        public void SendCatch(ulong hooker, CatchEvent e)
        {
            // Catches go only to the player who hooked them, and only if that player is linked.
            if (_role != Role.Host || !_peers.TryGetValue(hooker, out var peer) || !peer.Linked) return;
            Send(hooker, e);
        }

        // ---------- loopback (server-less tank test, host only) ----------

        void Loopback(byte[] bytes)
        {
            var msg = MessageCodec.Decode(bytes, out var err);
            switch (msg)
            {
                case AqDelta d:
                    _loop.OnDelta(d); _loopDeltas++;
                    if (!_loop.InSync)
                    {
                        _loopProblem = _loop.LastProblem;
                        var t = TankService.Instance?.HostTank;
                        // When the pretend mirror drifts, it is resynced with a snapshot that also
                        // goes through encode and decode, the same path a real client would use.
                        if (t != null) _loop.OnSnapshot(Decode<AqSnapshot>(MessageCodec.Encode(_bc.SnapshotFor(t.State, t.Config))));
                    }
                    break;
                case SpawnTag: _loopTags++; break;   // fish screen is host-local in this build; counted, not rendered
                case ShinyMark: _loopTags++; break;
                case RainMessage: _loopRain++; break;
                // A null decode means the codec rejected the bytes, and its error is kept for
                // net.status.
                case null: _loopProblem = err; break;
            }
        }

        static T Decode<T>(byte[] b) where T : class, IMessage => MessageCodec.Decode(b, out _) as T;

        // ============================ client ============================

        void ResetClient(ulong hostId)
        {
            // Key items are cleared only when the host itself changes. A reset for the same host
            // keeps the last list.
            if (hostId != _hostId)
                ClientKeyItems = null;
            _hostId = hostId;
            _hostAnswered = false;
            _hostCompat = null;
            _helloAt = double.NegativeInfinity;
            _helloTries = 0;
            // A fresh mirror ensures no tank state from a previous host survives into the new
            // link.
            _mirror = new AqMirror();
        }

        void ClientTick()
        {
            // whose room are we living in? (lobby owner = the host)
            var owner = SteamLink.LobbyOwner;
            // A change of lobby owner means a new host. Every waiting request fails and all
            // per-host state starts over.
            if (owner != _hostId)
            {
                if (_hostId != 0) _link.Close(_hostId);
                _pending.FailAll("the host changed");
                ResetClient(owner);
            }
            // If there is no owner yet, or we own the lobby, there is no host to talk to.
            if (_hostId == 0 || _hostId == Identity.SteamId) return;

            // Before the host answers, a hello goes out every 3 seconds, at most 40 times, which
            // gives up after about 120 seconds of silence.
            if (!_hostAnswered && _helloTries < MaxHelloTries && Now - _helloAt >= 3.0)
            {
                Send(_hostId, MyHello());
                _helloAt = Now;
                // Pre-increment hits MaxHelloTries exactly once, so the give-up line is logged a
                // single time per host.
                if (++_helloTries == MaxHelloTries)
                    AdapterPlugin.Log.LogInfo("net: the host never answered; they probably don't run DorlaLix (the aquarium, WEBFISHING fish and rain stay host-side)");
            }
            if (!ClientLinked) return;

            if (_mirror.ShouldAskForSnapshot(Now))
                Send(_hostId, new AqRequest { Kind = AqRequestKind.SnapshotPlease, RequestId = Guid.NewGuid().ToString("N") });
            _pending.Expire(Now);

            WfFishService.Instance?.RetryRemoteTags();
            NativeShiny.Instance?.RetryRemote();
        }

        void ClientReceive(ulong from, IMessage msg, string err)
        {
            if (from != _hostId) return;
            // Unlike the host side, unreadable messages from the host are logged every time.
            if (msg == null) { AdapterPlugin.Log.LogWarning($"net: unreadable message from the host: {err}"); return; }

            switch (msg)
            {
                case Handshake hs:
                    // _hostAnswered is reset with each new host, so the answer log and warning
                    // chat happen once per host.
                    bool first = !_hostAnswered;
                    _hostAnswered = true;
                    _hostCompat = NetCompat.Check(MyHello(), hs, Game.NameOf(from) ?? "the host");
                    if (first)
                    {
                        AdapterPlugin.Log.LogInfo($"net: host runs DorlaLix {hs.ModVersion}: " + (_hostCompat.Linked ? "linked" : "not linked") + (_hostCompat.Warnings.Count > 0 ? "; " + string.Join(" ", _hostCompat.Warnings) : ""));
                        foreach (var w in _hostCompat.Warnings) TryChat(w);
                        if (_hostCompat.Linked && !P.Cache.Loaded) TryChat("WEBFISHING fish data not found on this PC: run the DorlaLix extractor to see WEBFISHING fish (you'll see How to Fish fish until then).");
                    }
                    break;

                // Every tank, tag, key-item, catch and rain message is ignored until the host's
                // hello has linked us.
                case AqSnapshot snap when ClientLinked:
                    _mirror.OnSnapshot(snap); break;
                case AqDelta d when ClientLinked:
                    _mirror.OnDelta(d); break;
                case AqResult res when ClientLinked:
                    _pending.Resolve(res); break;
                case SpawnTag tag when ClientLinked:
                    WfFishService.Instance?.OnRemoteTag(tag); break;
				case ShinyMark sm when ClientLinked:
					NativeShiny.Instance?.OnRemote(sm); break;
                case KeyItemsState kis when ClientLinked:
                    // A null list or more than MaxKeyItemOwners (256) entries is rejected, and the
                    // previous list stays in place.
                    if (kis.Players != null && kis.Players.Count <= MaxKeyItemOwners) ClientKeyItems = kis;
                    else AdapterPlugin.Log.LogWarning($"net: ignored a shop-owner list of {kis.Players?.Count ?? 0} players (max {MaxKeyItemOwners})");
                    break;
                case CatchEvent ev when ClientLinked:
                    WfFishService.Instance?.OnRemoteCatch(ev); break;
                case RainMessage rain when ClientLinked:
                    OnRain(rain); break;
            }
        }

        void OnRain(RainMessage m)
        {
            if (P.RainFx != null) P.RainFx.Target = m.Active ? 1f : 0f;
            // When the state first becomes known (_clientRain null), only rain is announced, so
            // joining in dry weather stays quiet.
            if (_clientRain != m.Active && (_clientRain.HasValue || m.Active))
                TryChat(m.Active ? "It's raining. Rain fish are biting!" : "The rain has stopped.");
            _clientRain = m.Active;
        }

        /// <summary>Sends a tank request to the host; the callback gets the host's AqResult (or a synthetic failure if they
        /// left/unlinked first). Returns false only when there's no host link at all - the caller decides what a local fallback means.</summary>
        public bool SendRequest(AqRequest req, Action<AqResult> done)
        {
            if (!ClientLinked) return false;
            _pending.Add(req, done, Now);
            // The request is added to pending before sending, so the immediate failure below can
            // find and resolve it. The method still returns true because the callback has already
            // been answered.
            if (!Send(_hostId, req))
                _pending.Resolve(new AqResult { RequestId = req.RequestId, Ok = false, Error = "couldn't reach the host" });
            return true;
        }

        // ---------- debug ----------

        public void RegisterCommands(DebugConsole c)
        {
            c.Register("net.status", "the mod's multiplayer link: role, peers, tank sync", _ =>
            {
                var lines = new List<string>
                {
                    $"role {_role}; steam lobby {(SteamLink.Available ? "yes" : "no (offline: solo, no transport)")}, channel {SteamLink.Channel}",
                    $"sent {_link.MsgsOut} msgs / {_link.BytesOut / 1024.0:0.0} KB, received {_link.MsgsIn} / {_link.BytesIn / 1024.0:0.0} KB, send failures {_link.SendFailures}, dropped {_link.Dropped}" + (_link.LastProblem != null ? "\nlast problem: " + _link.LastProblem : ""),
                };
                if (_role == Role.Host)
                {
                    lines.Add(_peers.Count == 0 ? "no clients have said hello" :
                        string.Join("\n", _peers.Values.Select(p => $"  {DisplayText.VisibleOr(p.Name, p.Id.ToString())}: {(p.Compat == null ? "no hello yet" : (p.Linked ? "linked" : "NOT linked"))}, dropped {p.Dropped}" + (p.Compat is { Warnings.Count: > 0 } ? " - " + string.Join(" ", p.Compat.Warnings) : ""))));
                    lines.Add($"tank sync baseline {(_bc.HasBaseline ? "yes" : "no")}, tags waiting {_outTags.Count}");
                    if (_loop != null) lines.Add($"loopback: {_loopDeltas} deltas, {_loopTags} fish tags, {_loopRain} rain msgs; mirror {(_loop.InSync ? "in sync" : "OUT of sync")} seq {_loop.State?.Seq}, resyncs {_loop.Resyncs}" + (_loopProblem != null ? ", last problem: " + _loopProblem : ""));
                }
                else if (_role == Role.Client)
                {
                    lines.Add($"host {_hostId}: " + (_hostAnswered ? (ClientLinked ? "linked" : "NOT linked") : $"no answer yet ({_helloTries} hellos)") + (_hostCompat is { Warnings.Count: > 0 } ? " - " + string.Join(" ", _hostCompat.Warnings) : ""));
                    if (_mirror != null) lines.Add($"tank copy: {(_mirror.InSync ? "in sync" : _mirror.State == null ? "none yet" : "resyncing")}, seq {_mirror.State?.Seq}, {_mirror.Applied} deltas, {_mirror.Resyncs} resyncs, {_pending.Count} requests waiting" + (_mirror.LastProblem != null ? ", last problem: " + _mirror.LastProblem : ""));
                    lines.Add("WEBFISHING tags: " + (WfFishService.Instance?.RemoteStatus ?? "n/a"));
                }
                return string.Join("\n", lines);
            });

            c.Register("net.loopback", "DEBUG (host): <on|off> feed a pretend client through the real encode/decode path and check it stays in sync", a =>
            {
                if (_role != Role.Host) return "host only (load a world)";
                // Switching off just drops the mirror. If no real peer is linked, the next
                // HostTick resets the broadcaster.
                if (a.Length > 0 && a[0] == "off") { _loop = null; return "loopback off"; }
                var tank = TankService.Instance?.HostTank;
                if (tank == null) return "no world tank yet";
                _loop = new AqMirror();
                _loopDeltas = _loopTags = _loopRain = 0;
                _loopProblem = null;
                // The starting snapshot also goes through encode and decode so schema mistakes
                // surface at once.
                _loop.OnSnapshot(Decode<AqSnapshot>(MessageCodec.Encode(_bc.SnapshotFor(tank.State, tank.Config))));
                // Clearing _sentRain makes the next HostTick push the current rain through the new
                // loopback.
                _sentRain = null;
                // Only the WEBFISHING tags are replayed here.
                foreach (var (fishItem, tag) in WfFishService.Instance?.LiveTags() ?? Enumerable.Empty<(Item, SpawnTag)>())
                {
                    if (fishItem == null || !fishItem.IsSpawned) continue;
                    tag.ObjectId = fishItem.ObjectId;
                    Loopback(MessageCodec.Encode(tag));
                }
                return "loopback on: snapshot " + (_loop.InSync ? "ok" : "FAILED " + _loop.LastProblem) + "; watch net.status";
            });
        }
    }
}
