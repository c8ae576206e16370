using System;
using System.Collections.Generic;
using System.Linq;
using DorlaLix.Data;

namespace DorlaLix.Core
{
    /// <summary>
    /// A fish a player is holding, ready to become a tank fish: weight and
    /// quality plus the four modifiers carried along with it.
    /// </summary>
    public sealed class HeldFish
    {
        public string SpeciesId;
        public float WeightKg;
        public Quality Quality;
        public bool Drip;
        public bool Shiny;
        public float Cookness;             // 0-10
        public float BetMultiplier = 1f;   // 0-1000, default 1
        public float KillScore = 1f;       // 0-100, default 1
    }

    /// <summary>
    /// The host's brain for peer-to-peer aquariums: applies remote player requests
    /// (deposit, feed, collect, upgrade, place/pack, take-out) to the authoritative
    /// Aquarium, stamps them into the tank, and answers. Pure arithmetic and
    /// bookkeeping — no game types — so the full request-handling path runs
    /// headlessly in tests.
    /// </summary>
    public sealed class AquariumHost
    {
        public const int MaxRequestIdLength = 64;
        public const int MaxFoodPerRequest = 1000;

        public readonly Aquarium Tank;
        private readonly IAquariumPorts _ports;

        // A client can only resend the whole request: "deposit my held fish",
        // "take my food", "charge me". If the reply is lost, that resend must
        // get the SAME verdict, not take the next item. Results are therefore
        // cached by (sender, requestId); the client reuses the id until it
        // confirms the outcome.
        private const int SeenLimit = 1024;
        /// <summary>
        /// _seen and _seenOrder always hold the same keys; Remember keeps them in step.
        /// </summary>
        private readonly Dictionary<string, AqResult> _seen = new Dictionary<string, AqResult>();
        private readonly Queue<string> _seenOrder = new Queue<string>();

        public AquariumHost(Aquarium tank, IAquariumPorts ports)
        {
            Tank = tank;
            _ports = ports;
        }

        public AqResult Handle(ulong senderId, AqRequest req)
        {
            if (req == null) return Fail("no request");
            // Guards direct callers too: a bogus kind would otherwise fall
            // through the switch and burn a seen-cache slot.
            if (!Enum.IsDefined(typeof(AqRequestKind), req.Kind)) return Fail("unknown request");
            // A body request must carry an id: it's the idempotency key AND the
            // correlation token the client matches the reply against. The
            // snapshot request stays id-less.
            bool tracked = req.Kind != AqRequestKind.SnapshotPlease;
            if (tracked && string.IsNullOrEmpty(req.RequestId)) return Fail("request id required");
            if (req.RequestId != null && req.RequestId.Length > MaxRequestIdLength)
                return Fail("request id too long");
            // Prefixing the sender keeps two players' identical ids apart. For a snapshot request
            // the id may be null, giving "senderId:", but that key is never looked up or stored.
            string key = senderId + ":" + req.RequestId;
            // A resend gets back the very result object from the first run, with its original
            // Amount and Error.
            if (tracked && _seen.TryGetValue(key, out var cached)) return cached;
            AqResult result;
            // A throw is answered but not remembered, so resending the same id runs the request
            // again rather than repeating the host error.
            try { result = Execute(senderId, req); }
            catch (Exception e) { return new AqResult { RequestId = req.RequestId, Ok = false, Error = "host error: " + e.GetType().Name }; }
            // Stamped here so Fail results from Execute carry the id too, since the client matches
            // every reply by it.
            result.RequestId = req.RequestId;
            if (tracked) Remember(key, result);
            return result;
        }

        private AqResult Execute(ulong sender, AqRequest req)
        {
            switch (req.Kind)
            {
                case AqRequestKind.Deposit:
                    // Every check that can refuse without side effects (room, the fish itself, its
                    // value, the depositor name) comes before TakeHeldFish removes the fish from
                    // the player.
                    if (Tank.State.Fish.Count >= Tank.Capacity) return Fail("tank full");
                    var held = _ports.PeekHeldFish(sender);
                    if (held == null) return Fail("not holding a fish");
                    if (string.IsNullOrEmpty(held.SpeciesId)
                        || !IsFinitePositive(held.WeightKg)
                        || !Enum.IsDefined(typeof(Quality), held.Quality))
                        return Fail("bad fish");
                    int value = _ports.ValueOf(held);
                    if (value < 0) return Fail("bad fish");
                    string name = _ports.NameOf(sender);
                    if (!_ports.TakeHeldFish(sender, held)) return Fail("fish is gone");
                    if (!Tank.TryDeposit(held.SpeciesId, held.WeightKg, held.Quality, sender, name,
                        value, out long uid, out string depositErr, held.Drip, held.Shiny, held.Cookness,
                        held.BetMultiplier, held.KillScore))
                        return Fail(depositErr);
                    // Amount carries the new fish's uid so the client can refer to it later.
                    return new AqResult { Ok = true, Amount = uid };

                case AqRequestKind.Feed:
                    // Zero and negative amounts are refused outright, before FeedableUnits does
                    // any counting.
                    if (req.FoodUnits <= 0 || req.FoodUnits > MaxFoodPerRequest)
                        return Fail("bad food amount");
                    // Takes only the units the tank can use, so an over-eager
                    // click never destroys the surplus.
                    int accept = FeedableUnits(req.FoodUnits);
                    if (accept == 0) return Fail("no fish need food and the hopper is full");
                    int taken = _ports.TakeFood(sender, accept);
                    if (taken <= 0) return Fail("no food in inventory");
                    // Clamped again in case the port hands over more than was asked. Amount
                    // reports what the tank says it used.
                    int used = Tank.Feed(Math.Min(taken, accept));
                    return new AqResult { Ok = true, Amount = used };

                case AqRequestKind.Collect:
                    // Plan first, then pay each share and only withdraw it from
                    // the tray once paid: a failed payout leaves that share in
                    // the tray. Shares are floored, so the remainder stays in the
                    // tray for next time too.
                    int senderShare = 0;
                    string payError = null;
                    foreach (var share in Tank.PlanCollect(_ports.PlayersInLobby()))
                    {
                        try
                        {
                            // Pay runs before Withdraw, so if Pay throws, that share is neither
                            // paid nor removed from the tray.
                            _ports.Pay(share.Key, share.Value);
                            Tank.Withdraw(share.Value);
                            // The requester's Amount counts only a share that was actually paid.
                            if (share.Key == sender) senderShare = share.Value;
                        }
                        catch (Exception e)
                        {
                            // Only the first failure is reported. The remaining shares are still
                            // attempted.
                            payError = payError
                                ?? $"paying {share.Key} failed: {e.GetType().Name}";
                        }
                    }
                    // Non-ok so the requester doesn't confirm a tray emptying
                    // nobody was credited for.
                    return new AqResult { Ok = payError == null, Error = payError, Amount = senderShare };

                case AqRequestKind.Upgrade:
                {
                    if (!Enum.IsDefined(typeof(UpgradeType), req.Upgrade))
                        return Fail("unknown upgrade");
                    // A null cost means no further level exists.
                    int? cost = Tank.UpgradeCost(req.Upgrade);
                    if (cost == null) return Fail("already at max level");
                    // Charge first; the upgrade applies only once the coins are taken.
                    if (!_ports.TryCharge(sender, cost.Value))
                        return Fail("not enough coins");
                    Tank.ApplyUpgrade(req.Upgrade);
                    return new AqResult { Ok = true, Amount = cost.Value };
                }

                case AqRequestKind.ToggleZen:
                    if (!Tank.TryToggleZen(out string toggleError)) return Fail(toggleError);
                    return new AqResult { Ok = true };

                case AqRequestKind.Place:
                    if (!_ports.IsHost(sender)) return Fail("only the host can move the tank");
                    if (!Tank.TryPlace(req.Island, req.X, req.Y, req.Z, req.RotY, out string placeError))
                        return Fail(placeError);
                    return new AqResult { Ok = true };

                case AqRequestKind.Pack:
                    if (!_ports.IsHost(sender)) return Fail("only the host can move the tank");
                    if (!Tank.TryPack(out string packError)) return Fail(packError);
                    return new AqResult { Ok = true };

                case AqRequestKind.TakeOut:
                {
                    // Pulling a fish out is the same for everyone: it goes to
                    // the requesting player. The aquarium must be standing out
                    // in the world and not mid-attack.
                    if (!Tank.IsPlaced) return Fail("the aquarium is packed up");
                    if (Tank.AttackActive) return Fail("not while the tank is under attack");
                    var fish = Tank.State.Fish.Find(f => f.Uid == req.Uid);
                    if (fish == null) return Fail("that fish isn't in the tank");
                    // The handover comes before Remove, so a refused handover leaves the fish in
                    // the tank.
                    if (!_ports.GiveFish(sender, fish))
                        return Fail("couldn't hand the fish over (stand next to the aquarium)");
                    Tank.Remove(req.Uid);
                    return new AqResult { Ok = true, Amount = req.Uid };
                }

                case AqRequestKind.SnapshotPlease:
                    // Carries no id and is never cached, so repeats are always answered afresh.
                    return new AqResult { Ok = true }; // host replies with a snapshot

                default:
                    return Fail("unknown request");
            }
        }

        /// <summary>
        /// How many of the offered food units the tank can actually use now:
        /// fish below the feed threshold plus free hopper space. Counting,
        /// not mutating — the take happens after, for exactly this much.
        /// </summary>
        private int FeedableUnits(int offered)
        {
            int hungry = 0;
            foreach (var f in Tank.State.Fish)
                if (f.Hunger < Tank.Config.FeedBelow) hungry++;
            int hopperSpace = Tank.HopperCapacity - Tank.State.HopperFood;
            // Example: 20 units offered, 3 fish below FeedBelow, and a hopper holding 4 of 10
            // gives min(20, 3 + 6) = 9. Max(0, …) stops a hopper holding more than its capacity
            // from eating into the hungry count.
            return Math.Min(offered, hungry + Math.Max(0, hopperSpace));
        }

        private static bool IsFinitePositive(float v)
            => !float.IsNaN(v) && !float.IsInfinity(v) && v > 0f;

        private static AqResult Fail(string error) => new AqResult { Ok = false, Error = error };

        private void Remember(string key, AqResult r)
        {
            // Skipping duplicates keeps each key in the queue once, so each eviction removes
            // exactly one dictionary entry.
            if (_seen.ContainsKey(key)) return;
            _seen[key] = r;
            _seenOrder.Enqueue(key);
            // Oldest first: after 1024 newer tracked results, a key is forgotten and a resend of
            // it runs afresh.
            while (_seenOrder.Count > SeenLimit)
                _seen.Remove(_seenOrder.Dequeue());
        }
    }

    /// <summary>
    /// Every balance number in one inspectable, serialisable place.
    /// Time unit: SIM DAYS. A sim day is <see cref="TankDayRealMinutes"/>
    /// real minutes, so a fish eats every ~20 real minutes and an attack comes
    /// around every `AttackIntervalDays` sim days (≈ 40 real minutes at default).
    /// </summary>
    public sealed class AquariumConfig
    {
        /// <summary>If true, boss encounters can damage the tank.</summary>
        public bool TankCanBeHitByBosses = false;

        public int BaseCapacity = 6;
        public int CapacityPerLevel = 3;
        public int MaxCapacityLevel = 5;

        /// <summary>
        /// Visual only — how much bigger fish get drawn as the tank is
        /// upgraded, from 1.0 with no capacity upgrades up to this at max.
        /// No game effect: fish stats and rewards are untouched.
        /// </summary>
        public float MaxSizeScale = 1.75f;
        public int MaxAutoFeederLevel = 3;
        public int MaxDecorLevel = 5;

        /// <summary>Food item = this many feed units.</summary>
        public int FoodUnitsPerItem = 8;
        /// <summary>Hopper capacity per auto-feeder level.</summary>
        public int HopperPerLevel = 10;
        /// <summary>Auto-feeder tops a fish up when its hunger falls below this.</summary>
        public float AutoFeedBelow = 0.3f;
        /// <summary>Hunger fraction drained per sim day.</summary>
        public float HungerPerDay = 0.5f;
        /// <summary>
        /// A fish whose hunger is below this counts as hungry when a Feed request is sized.
        /// </summary>
        public float FeedBelow = 0.5f;
        /// <summary>Sim days without food before a fish dies.</summary>
        public float StarveDeathDays = 1f;

        /// <summary>Fish value fraction credited per sim day.</summary>
        public float IncomeRate = 0.22f;
        /// <summary>
        /// Extra income per additional player in the owner's lobby beyond the
        /// first — the shared-aquarium multiplier. Two players → ×1.35, three → ×1.7.
        /// Set to 0 to make the tank single-player.
        /// </summary>
        public float IncomePerExtraPlayer = 0.35f;
        public float DecorIncomeBonusPerLevel = 0.05f;
        /// <summary>Income fraction while in peaceful mode (slower growth but zero danger).</summary>
        public float ZenIncomeRate = 0.1f;
        /// <summary>Hunger drain while in peaceful mode.</summary>
        public float ZenHungerRate = 0.1f;
        /// <summary>
        /// How long Zen Mode is refused after entering or leaving it. Exists
        /// so a sticky interact prompt can't toggle the mode hundreds of
        /// times a second into thousands of queued host messages.
        /// </summary>
        public float ZenToggleCooldownDays = 0.25f;

        /// <summary>Sim days between threats.</summary>
        public float AttackIntervalDays = 2f;

        /// <summary>
        /// Mercy window after placing the tank on an island (or leaving Zen
        /// mode), before a threat can start.
        /// </summary>
        public float AttackGraceDays = 0.1f;
        /// <summary>
        /// How long a threat runs before it kills the weakest fish and ends.
        /// </summary>
        public float AttackTimeoutDays = 0.5f;
        /// <summary>Fish health fraction drained per day the fight runs.</summary>
        public float AttackDrainPerDay = 1f;
        /// <summary>Health of a threat.</summary>
        public int ThreatHp = 400;

        public float HealthRegenPerDay = 0.5f;

        /// <summary>
        /// Real minutes per sim day: the tank's whole tempo. Digestion, the
        /// attack interval and mercy grace all inherit from this, so it's
        /// the one knob that makes the tank faster or slower.
        /// </summary>
        public float TankDayRealMinutes = 20f;

        /// <summary>Longest gap (sim days) a single catch-up advances.</summary>
        public float MaxTickGapDays = 0.05f;

        /// <summary>Upgrade prices by level (coins): capacity 5 levels, auto feeder 3, decor 5.</summary>
        public int[] CapacityPrices = { 200, 400, 800, 1600, 3200 };
        /// <summary>
        /// Each price array keeps one entry per level of its upgrade, so the lengths line up with
        /// MaxCapacityLevel, MaxAutoFeederLevel and MaxDecorLevel.
        /// </summary>
        public int[] AutoFeederPrices = { 300, 900, 2000 };
        public int[] DecorPrices = { 100, 250, 500, 1000, 2000 };

        /// <summary>Max sim days advanced per step — the determinism granularity (a quarter sim hour).</summary>
        public double StepDays = 0.25 / 24.0;
    }

    /// <summary>A fish living in the tank, hunger 0–1 (0 = starving).</summary>
    public sealed class AqFish
    {
        public long Uid;
        public string SpeciesId;
        public float WeightKg;
        public Quality Quality;
        // The four modifiers carried from the held fish, captured at deposit
        // so they survive parking the fish in the tank.
        public bool Drip;
        public bool Shiny;
        public float Cookness;
        public float BetMultiplier = 1f;
        public float KillScore = 1f;
        public ulong DepositorId;
        public string DepositorName;
        /// <summary>Coin value, worked out when the fish was deposited.</summary>
        public int Value;
        public float Hunger = 1f;
        public float Health = 1f;
        /// <summary>
        /// Sim days this fish has gone with no food; it starves once this
        /// reaches StarveDeathDays.
        /// </summary>
        public float StarvedDays;
    }

    /// <summary>An in-progress threat on the tank. Overdue, it kills the weakest fish.</summary>
    public sealed class AqAttack
    {
        /// <summary>Reported by the host's boss encounter.</summary>
        public float ThreatHp;
        public float ThreatMaxHp;
        public float ElapsedDays;
    }

    /// <summary>
    /// Everything a save must persist.
    /// </summary>
    public sealed class AquariumState
    {
        /// <summary>
        /// The serialised contract version. Validation fails on anything but this;
        /// a missing schema deserialises 0.
        /// </summary>
        public const int CurrentSchema = 1;

        /// <summary>
        /// Starts at CurrentSchema so a freshly built state passes validation.
        /// </summary>
        public int Schema = CurrentSchema;
        public long Seq;
        public long NextUid = 1;
        public List<AqFish> Fish = new List<AqFish>();
        /// <summary>Idle income (coins) accumulated, waiting for Collect.</summary>
        public double TrayCoins;
        public int CapacityLevel;
        public int AutoFeederLevel;
        public int DecorLevel;
        public int HopperFood;
        public bool Zen;
        public float ZenCooldownDays;
        public AqAttack Attack;
        /// <summary>Countdown (sim days) until the next threat.</summary>
        public float NextAttackInDays = 2f;
        /// <summary>Sim day the tank was last simulated.</summary>
        public double LastTickDay;
        public TankPlacement Placement;
    }

    /// <summary>
    /// Where the aquarium stands (vanilla-style: you place it down, pick it up):
    /// placed or packed, and on which island at which position.
    /// </summary>
    public sealed class TankPlacement
    {
        public bool Placed;
        public int Island = -1;
        public float X;
        public float Y;
        public float Z;
        public float RotY;
    }
}
