using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using DorlaLix.Data;

namespace DorlaLix.Core
{
    /// <summary>Something that happened while the tank was simulated.</summary>
    public sealed class AqEvent
    {
        public AqEventKind Kind;
        public long Uid;
        public string SpeciesId;
        public string Reason;
        /// <summary>
        /// Set only on AttackEnded: true when the host reported the threat at zero HP.
        /// </summary>
        public bool Defeated;
    }

    /// <summary>
    /// The Aquarium is a *deterministic* per-tank simulation.
    ///
    /// Every rule in this file is pure arithmetic on the tank data passed in.
    /// It reads NO world state beyond what the caller hands it, consumes NO
    /// RNG, and has NO clock of its own — time only moves when the host passes
    /// it a day amount. Two machines, same start state, same days in, same
    /// state out.
    /// </summary>
    public sealed class Aquarium
    {
        public readonly AquariumConfig Config;
        public AquariumState State;

        /// <summary>Coordinates further out than this from the world origin are refused.</summary>
        public const float MaxCoordinate = 100000f;

        /// <summary>
        /// How many players are using this aquarium (present in its lobby).
        /// One player gets the base income; each extra player multiplies it by
        /// (1 + IncomePerExtraPlayer).
        /// </summary>
        public int Players = 1;

        public Aquarium(AquariumConfig config, AquariumState state = null)
        {
            Config = config ?? new AquariumConfig();
            // A fresh tank starts a full attack interval away.
            State = state ?? new AquariumState { NextAttackInDays = Config.AttackIntervalDays };
        }

        /// <summary>Fish the tank can hold.</summary>
        public int Capacity => Config.BaseCapacity + State.CapacityLevel * Config.CapacityPerLevel;

        /// <summary>
        /// How big the fish are drawn: 1.0 with no capacity upgrades, growing
        /// linearly to MaxSizeScale when the capacity level hits its max. Pure
        /// presentation — the fish's simulated size (WeightKg) never changes.
        /// </summary>
        public float SizeScale
        {
            get
            {
                // Clamped to 1..3. A NaN setting gives 1, since Math.Max/Min would pass NaN
                // through.
                float maxScale = float.IsNaN(Config.MaxSizeScale) ? 1f : Math.Max(1f, Math.Min(3f, Config.MaxSizeScale));
                // This also guards the division below.
                if (Config.MaxCapacityLevel <= 0) return 1f;
                // The level is clamped to 0..MaxCapacityLevel. E.g. max 4, level 2, MaxSizeScale
                // 2: t = 0.5, scale 1.5.
                float t = (float)Math.Max(0, Math.Min(Config.MaxCapacityLevel, State.CapacityLevel)) / Config.MaxCapacityLevel;
                return 1f + (maxScale - 1f) * t;
            }
        }

        /// <summary>
        /// The income multiplier from shared ownership: 1.0 for one player, and
        /// each extra player adds IncomePerExtraPlayer on top.
        /// </summary>
        public float PlayerIncomeFactor => 1f + Config.IncomePerExtraPlayer * Math.Max(0, Players - 1);

        /// <summary>Food units the hopper can hold.</summary>
        public int HopperCapacity => State.AutoFeederLevel * Config.HopperPerLevel;

        public bool AttackActive => State.Attack != null;

        // ----------------------------------------------- depositing

        /// <summary>A held fish goes in. Fails if the tank is full.</summary>
        public bool TryDeposit(string speciesId, float weightKg, Quality quality,
            ulong depositorId, string depositorName, int value, out long uid, out string error,
            bool drip = false, bool shiny = false, float cookness = 0f,
            float betMultiplier = 1f, float killScore = 1f)
        {
            // uid stays 0 on every refusal.
            uid = 0;
            if (string.IsNullOrEmpty(speciesId))
            {
                error = "no species";
                return false;
            }
            // A full tank refuses before the fish itself is checked.
            if (State.Fish.Count >= Capacity)
            {
                error = "tank full";
                return false;
            }
            // The negated test also rejects NaN weight. A value of 0 is accepted.
            if (value < 0 || !(weightKg > 0f) || float.IsInfinity(weightKg) ||
                !Enum.IsDefined(typeof(Quality), quality))
            {
                error = "bad fish";
                return false;
            }
            // Post-increment: uids are never reissued, even after the fish is removed.
            uid = State.NextUid++;
            // The optional numbers are made finite and clamped here, so deposited fish pass
            // IsValid's finite check.
            State.Fish.Add(new AqFish
            {
                Uid = uid,
                SpeciesId = speciesId,
                WeightKg = weightKg,
                Quality = quality,
                Drip = drip,
                Shiny = shiny,
                DepositorId = depositorId,
                DepositorName = depositorName,
                Value = value,
                Cookness = Finite(cookness, 0f, 0f, 10f),
                BetMultiplier = Finite(betMultiplier, 1f, 0f, 1000f),
                KillScore = Finite(killScore, 1f, 0f, 100f),
            });
            // Every state change bumps Seq; refusals leave it alone.
            State.Seq++;
            error = null;
            return true;
        }

        /// <summary>A non-finite value (NaN / Infinity) falls back to the given default.</summary>
        private static float Finite(float v, float fallback, float min, float max)
        {
            // Needed because Math.Max/Min would pass NaN through.
            if (float.IsNaN(v) || float.IsInfinity(v)) return fallback;
            return Math.Max(min, Math.Min(max, v));
        }

        // ----------------------------------------------- feeding

        /// <summary>
        /// Manual feeding: each unit tops up the single hungriest fish (if
        /// anything is below FeedBelow) or, failing that, goes in the hopper.
        /// Returns how many units were actually used — the caller only burns
        /// that many of the player's items, so an over-eager click wastes
        /// nothing.
        /// </summary>
        public int Feed(int units)
        {
            int used = 0;
            // Zero or negative units do nothing and return 0.
            for (; used < units; used++)
            {
                // Ties go to the lowest uid, so every machine feeds the same fish.
                AqFish hungriest = State.Fish
                    .Where(f => f.Hunger < Config.FeedBelow)
                    .OrderBy(f => f.Hunger)
                    .ThenBy(f => f.Uid)
                    .FirstOrDefault();
                if (hungriest == null) break;
                hungriest.Hunger = 1f;
                hungriest.StarvedDays = 0f;
            }
            // Leftover units fill the hopper up to capacity. E.g. 5 units, 2 hungry fish, hopper 8
            // of 10: 2 fed, 2 hopped, returns 4.
            int hop = Math.Min(units - used, HopperCapacity - State.HopperFood);
            if (hop > 0) { State.HopperFood += hop; used += hop; }
            if (used > 0) State.Seq++;
            return used;
        }

        // ----------------------------------------------- tray

        /// <summary>
        /// Share out the tray: all players currently in the lobby get an equal share.
        /// Returns the share each recipient gets; whatever the remainder is
        /// stays in the tray to be shared out next time.
        /// </summary>
        public Dictionary<ulong, int> Collect(IReadOnlyCollection<ulong> presentPlayers)
        {
            var shares = PlanCollect(presentPlayers);
            foreach (var s in shares)
            {
                // Each share leaves the tray; the remainder stays.
                Withdraw(s.Value);
            }
            return shares;
        }

        /// <summary>
        /// Work out each recipient's share WITHOUT touching the tray, so the
        /// caller can pay first and withdraw each share once it was paid.
        /// </summary>
        public Dictionary<ulong, int> PlanCollect(IReadOnlyCollection<ulong> presentPlayers)
        {
            var shares = new Dictionary<ulong, int>();
            // Duplicates are dropped so nobody is paid twice. Null counts as nobody.
            var present = presentPlayers?.Distinct().ToList() ?? new List<ulong>();
            if (present.Count == 0) return shares;
            // E.g. 10.7 coins and 3 players: 3 each, with 1.7 left in the tray.
            int share = (int)Math.Floor(State.TrayCoins / present.Count);
            // With fewer coins than players, nothing is planned.
            if (share <= 0) return shares;
            foreach (var p in present) shares[p] = share;
            return shares;
        }

        /// <summary>Remove a committed share from the tray (host authority).</summary>
        public void Withdraw(int coins)
        {
            if (coins <= 0) return;
            // Clamped so the tray never goes negative, which IsValid rejects.
            State.TrayCoins = Math.Max(0d, State.TrayCoins - coins);
            State.Seq++;
        }

        public AqFish Remove(long uid)
        {
            var index = State.Fish.FindIndex(f => f.Uid == uid);
            // An unknown uid gives null and leaves Seq alone.
            if (index < 0) return null;
            var removed = State.Fish[index];
            State.Fish.RemoveAt(index);
            State.Seq++;
            return removed;
        }

        // ----------------------------------------------- upgrades

        public int? UpgradeCost(UpgradeType type)
        {
            int have = Level(type);
            var prices = Prices(type);
            // Null once the level reaches the price list, which Prices cuts to the max level.
            return have >= prices.Length ? (int?)null : prices[have];
        }

        /// <summary>
        /// Apply a purchased upgrade (the host has already taken the coins).
        /// </summary>
        public bool ApplyUpgrade(UpgradeType type)
        {
            // Refused at max level. Coins are not touched here either way.
            if (UpgradeCost(type) == null) return false;
            switch (type)
            {
                case UpgradeType.Capacity: State.CapacityLevel++; break;
                case UpgradeType.AutoFeeder: State.AutoFeederLevel++; break;
                case UpgradeType.Decor: State.DecorLevel++; break;
            }
            State.Seq++;
            return true;
        }

        // ----------------------------------------------- placement (vanilla-style)

        public bool IsPlaced => State.Placement != null && State.Placement.Placed;

        /// <summary>True when the (placed) aquarium is standing on the player's current island.</summary>
        public bool IsLiveOn(int activeIsland) => IsPlaced && State.Placement.Island == activeIsland;

        /// <summary>
        /// Pick the aquarium up and put it back down. Refused mid-attack. Placing a
        /// packed tank gives it at least the grace window before the next threat.
        /// </summary>
        public bool TryPlace(int island, float x, float y, float z, float rotY, out string error)
        {
            error = null;
            if (AttackActive) { error = "can't move the tank during an attack"; return false; }
            // Placed islands are 0..255. IsValid allows -1 only for an unplaced tank.
            if (island < 0 || island > 255) { error = "bad island"; return false; }
            foreach (float c in new[] { x, y, z, rotY })
                if (float.IsNaN(c) || float.IsInfinity(c) || Math.Abs(c) > MaxCoordinate) { error = "bad position"; return false; }
            bool wasPlaced = IsPlaced;
            // RotY is wrapped into [0, 360), so -90 becomes 270.
            State.Placement = new TankPlacement
            {
                Placed = true, Island = island, X = x, Y = y, Z = z,
                RotY = ((rotY % 360f) + 360f) % 360f,
            };
            // Only putting down a packed or never-placed tank grants grace; moving a placed tank
            // keeps its countdown. Max keeps a timer already longer.
            if (!wasPlaced) State.NextAttackInDays = Math.Max(State.NextAttackInDays, Config.AttackGraceDays);
            State.Seq++;
            return true;
        }

        /// <summary>Pack the tank away. Refused mid-attack.</summary>
        public bool TryPack(out string error)
        {
            error = null;
            if (AttackActive) { error = "can't pack the tank during an attack"; return false; }
            if (!IsPlaced) { error = "the tank is already packed"; return false; }
            // The last position is kept; only Placed clears.
            State.Placement.Placed = false;
            State.Seq++;
            return true;
        }

        /// <summary>
        /// This moves the baseline without simulating, so the next TickTo skips the held span.
        /// </summary>
        public void Hold(double tankDay) => State.LastTickDay = tankDay;

        public bool TryToggleZen(out string error)
        {
            if (AttackActive) { error = "can't change Zen mode during an attack"; return false; }
            if (State.ZenCooldownDays > 0f)
            {
                error = "Zen mode was changed recently: try again in " + RealTimeText(State.ZenCooldownDays) + " (counts down while the tank is on your island)";
                return false;
            }
            State.Zen = !State.Zen;
            // Leaving Zen sets the longer cooldown. E.g. toggle cooldown 0.1 and grace 1 give 1.5
            // days.
            State.ZenCooldownDays = State.Zen
                ? Config.ZenToggleCooldownDays
                : Math.Max(Config.ZenToggleCooldownDays, Config.AttackGraceDays * 1.5f);
            if (!State.Zen)
                State.NextAttackInDays = Math.Max(State.NextAttackInDays, Config.AttackGraceDays);
            State.Seq++;
            error = null;
            return true;
        }

        /// <summary>
        /// The HOST reports what the actual boss HP is. The sim can't know
        /// whether the fight ended on its own — only whether the fish are alive.
        /// A threat at zero HP ends the attack as defeated.
        /// </summary>
        public List<AqEvent> ReportThreatHp(float hp, float maxHp)
        {
            var events = new List<AqEvent>();
            if (State.Attack == null) return events;
            // Always take the real numbers, clamped at zero.
            State.Attack.ThreatMaxHp = Math.Max(maxHp, 0f);
            State.Attack.ThreatHp = Math.Max(hp, 0f);
            // Goes by the reported hp, so a negative value also ends the attack as defeated.
            if (hp <= 0f) EndAttack(events, defeated: true);
            // Seq is bumped on every report, even when the attack goes on.
            State.Seq++;
            return events;
        }

        /// <summary>
        /// Catch the tank up to <paramref name="tankDay"/> (in sim days) since the
        /// host last simulated it. The gap advanced is capped at MaxTickGapDays.
        /// </summary>
        public List<AqEvent> TickTo(double tankDay)
        {
            double days = tankDay - State.LastTickDay;
            // Set before the early return: a tankDay behind the last tick moves the baseline back
            // and advances nothing.
            State.LastTickDay = tankDay;
            if (days <= 0) return new List<AqEvent>();
            // Days past MaxTickGapDays are dropped, not carried over. This advance runs live.
            return Advance(Math.Min(days, Config.MaxTickGapDays));
        }

        /// <summary>The save just loaded this tank: refresh absence-derived timers.</summary>
        public void OnWorldLoaded(double tankDay)
        {
            State.LastTickDay = tankDay;
            // Cuts a saved cooldown down to the longest a toggle can set.
            State.ZenCooldownDays = Math.Min(State.ZenCooldownDays, Math.Max(Config.ZenToggleCooldownDays, Config.AttackGraceDays * 1.5f));
            State.Seq++;
        }

        /// <summary>
        /// Real-world duration of a number of sim days, as the tank's rate
        /// dictates (TankDayRealMinutes is how many real minutes equal one sim
        /// day). Used for cooldown wording so what players read matches what
        /// the countdown actually shows — even if a tuner changes the ratio.
        /// </summary>
        public string RealTimeText(double days)
        {
            // E.g. 0.05 days at 20 real minutes a day is 60 s, shown as "1:00". Negative days show
            // "0:00".
            double secs = Math.Max(0, days * Config.TankDayRealMinutes * 60.0);
            int m = (int)(secs / 60), s = (int)(secs % 60);
            return string.Format("{0}:{1:00}", m, s);
        }

        /// <summary>
        /// How many sim days some play time is, given the tank's rate.
        /// </summary>
        public double TankDays(double playtimeSeconds)
            => playtimeSeconds / 60.0 / Config.TankDayRealMinutes;

        /// <summary>
        /// Advance the sim by <paramref name="days"/> sim days in fixed steps.
        /// <paramref name="live"/> is false when catching up an absence: then
        /// nothing attacks, and new attacks can't begin either — the tank does
        /// not spring a surprise threat on a player who merely opens their game
        /// after a long night offline. (Threats are about paying attention.)
        /// </summary>
        public List<AqEvent> Advance(double days, bool live = true)
        {
            var events = new List<AqEvent>();
            if (days <= 0) return events;

            double remaining = days;
            bool sawAttackStart = false;
            // Tolerance: steps are rounded to float, so the remainder may never reach exactly
            // zero.
            while (remaining > 1e-9)
            {
                // E.g. 1 day at StepDays 0.25 runs four steps. The last step takes whatever is
                // left.
                float step = (float)Math.Min(Config.StepDays, remaining);
                // Once an attack starts in this call, the remaining steps run as catch-up: no
                // drain, and the attack clock is frozen.
                Step(step, events, live && !sawAttackStart);
                if (!sawAttackStart && events.Exists(e => e.Kind == AqEventKind.AttackStarted))
                    sawAttackStart = true;
                remaining -= step;
            }
            State.Seq++;
            return events;
        }

        // Float accumulation: many small steps summed rarely land exactly on a
        // countdown's end, so timers compare with this tolerance.
        private const float TimerEps = 0.0001f;

        private void Step(float dt, List<AqEvent> events, bool live)
        {
            var s = State;
            var c = Config;

            // The Zen cooldown also counts down in catch-up steps.
            if (s.ZenCooldownDays > 0f) s.ZenCooldownDays = Math.Max(0f, s.ZenCooldownDays - dt);

            // E.g. IncomeRate 0.1, decor level 2 at 0.1, no Zen, 2 players at 0.5: 0.1 × 1.2 × 1.5
            // = 0.18 coins per point of Value per day.
            float income = c.IncomeRate * (1f + s.DecorLevel * c.DecorIncomeBonusPerLevel)
                         * (s.Zen ? c.ZenIncomeRate : 1f) * PlayerIncomeFactor;

            // Iterate backwards: fish get pruned as they die.
            for (int i = s.Fish.Count - 1; i >= 0; i--)
            {
                var fish = s.Fish[i];
                fish.Hunger = Math.Max(0f, fish.Hunger - c.HungerPerDay
                    * (s.Zen ? c.ZenHungerRate : 1f) * dt);

                // Auto-feeder tops up fish that would otherwise go hungry.
                if (fish.Hunger < c.AutoFeedBelow && s.AutoFeederLevel > 0 && s.HopperFood > 0)
                {
                    s.HopperFood--;
                    fish.Hunger = 1f;
                    fish.StarvedDays = 0f;
                }

                // Only fish with food left earn. Healing pauses while an attack runs.
                if (fish.Hunger > 0f)
                {
                    s.TrayCoins += fish.Value * income * dt;
                    if (s.Attack == null)
                        fish.Health = Math.Min(1f, fish.Health + c.HealthRegenPerDay * dt);
                }
                else
                {
                    // Starving time builds only at zero hunger and is cleared only by feeding.
                    fish.StarvedDays += dt;
                    if (fish.StarvedDays >= c.StarveDeathDays - TimerEps)
                    {
                        Kill(i, "starved", events);
                        // Skips the attack drain for a fish already removed.
                        continue;
                    }
                }

                // Drain applies only in live steps.
                if (s.Attack != null && live)
                {
                    fish.Health -= c.AttackDrainPerDay * dt;
                    if (fish.Health <= 0f)
                    {
                        fish.Health = 0f;
                        Kill(i, "attack", events);
                    }
                }
            }

            if (s.Attack != null)
            {
                // A live attack waits out absence: it ends when the host reports
                // the fight won, and runs out against the timeout if the boss
                // just keeps hitting.
                if (!live) return;
                s.Attack.ElapsedDays += dt;
                // An emptied tank ends the attack as not defeated.
                if (s.Fish.Count == 0)
                {
                    EndAttack(events, defeated: false);
                }
                else if (s.Attack.ElapsedDays >= c.AttackTimeoutDays - TimerEps)
                {
                    // A timeout costs exactly one fish, the weakest, then ends the attack. The
                    // tank is non-empty here, as WeakestIndex needs.
                    int weakest = WeakestIndex();
                    Kill(weakest, "attack", events);
                    EndAttack(events, defeated: false);
                }
            }
            else if (!s.Zen)
            {
                // The countdown runs only without an attack and outside Zen.
                s.NextAttackInDays -= dt;
                if (!live)
                {
                    // Catch-up clamps the threat timer into its grace window, so
                    // no threat starts right after an absence.
                    s.NextAttackInDays = Math.Max(s.NextAttackInDays, c.AttackGraceDays);
                }
                else if (s.NextAttackInDays <= TimerEps)
                {
                    // An empty tank skips the threat and restarts a full interval.
                    if (s.Fish.Count > 0)
                    {
                        // Placeholder HP until the host reports the real numbers. No fish is
                        // drained in the step the attack starts.
                        s.Attack = new AqAttack { ThreatHp = 1f, ThreatMaxHp = 1f };
                        events.Add(new AqEvent { Kind = AqEventKind.AttackStarted });
                    }
                    else
                    {
                        s.NextAttackInDays = c.AttackIntervalDays;
                    }
                }
            }
        }

        /// <summary>
        /// Start a threat NOW, if none is running and the tank holds fish.
        /// </summary>
        public List<AqEvent> ForceAttack()
        {
            var events = new List<AqEvent>();
            // Ignores Zen and the countdown; the countdown resets when the attack ends.
            if (State.Attack != null || State.Fish.Count == 0) return events;
            State.Attack = new AqAttack { ThreatHp = 1f, ThreatMaxHp = 1f };
            events.Add(new AqEvent { Kind = AqEventKind.AttackStarted });
            State.Seq++;
            return events;
        }

        /// <summary>Weakest fish, ties broken by uid so it's always the same one.</summary>
        private int WeakestIndex()
        {
            // Returns 0 on an empty list, so callers must check for fish first.
            int best = 0;
            for (int i = 1; i < State.Fish.Count; i++)
            {
                var a = State.Fish[i]; var b = State.Fish[best];
                // Lowest health first, then lowest value, then lowest uid.
                if (a.Health < b.Health || (a.Health == b.Health && (a.Value < b.Value || (a.Value == b.Value && a.Uid < b.Uid))))
                    best = i;
            }
            return best;
        }

        private void Kill(int index, string reason, List<AqEvent> events)
        {
            var fish = State.Fish[index];
            // Removes by index. The Step loop walks backwards, so the indices it has yet to visit
            // stay valid.
            State.Fish.RemoveAt(index);
            events.Add(new AqEvent { Kind = AqEventKind.FishDied, Uid = fish.Uid, SpeciesId = fish.SpeciesId, Reason = reason });
        }

        private void EndAttack(List<AqEvent> events, bool defeated)
        {
            State.Attack = null;
            // Won or lost, the next threat is a full interval away.
            State.NextAttackInDays = Config.AttackIntervalDays;
            events.Add(new AqEvent { Kind = AqEventKind.AttackEnded, Defeated = defeated });
        }

        /// <summary>
        /// Any other type reads as Decor.
        /// </summary>
        private int Level(UpgradeType t) => t == UpgradeType.AutoFeeder ? State.AutoFeederLevel
            : t == UpgradeType.Capacity ? State.CapacityLevel : State.DecorLevel;

        private int[] Prices(UpgradeType t) => (t == UpgradeType.AutoFeeder ? Config.AutoFeederPrices
            : t == UpgradeType.Capacity ? Config.CapacityPrices : Config.DecorPrices)
            .Take(t == UpgradeType.AutoFeeder ? Config.MaxAutoFeederLevel
                : t == UpgradeType.Capacity ? Config.MaxCapacityLevel : Config.MaxDecorLevel)
            .ToArray();

        /// <summary>Cheap content hash for debugging desyncs.</summary>
        public string Hash() => AquariumSync.HashOf(State);

        /// <summary>
        /// False for a tank the host must not simulate and must never publish:
        /// unknown schema, missing fish list, non-finite or out-of-range numbers
        /// (the negation form also catches NaN).
        /// </summary>
        public bool IsValid(out string why)
        {
            why = null;
            var s = State;
            if (s.Schema < 1 || s.Schema > AquariumState.CurrentSchema) { why = $"schema {s.Schema}"; return false; }
            if (s.Fish == null) { why = "no fish list"; return false; }
            if (s.Fish.Any(f => f == null || string.IsNullOrEmpty(f.SpeciesId))) { why = "fish without a species"; return false; }
            // IsFinite catches the NaN that the < 0 test misses.
            if (s.TrayCoins < 0 || !double.IsFinite(s.TrayCoins)) { why = "bad tray"; return false; }
            foreach (var f in s.Fish)
                if (new[] { f.WeightKg, f.Cookness, f.BetMultiplier, f.KillScore, f.Hunger, f.Health, f.StarvedDays }.Any(v => !float.IsFinite(v)))
                { why = "bad fish numbers"; return false; }
            if (s.Fish.Select(f => f.Uid).Distinct().Count() != s.Fish.Count) { why = "duplicate fish uid"; return false; }
            // NextUid must lie above every uid, so TryDeposit never reissues one.
            if (s.Fish.Any(f => f.Uid >= s.NextUid)) { why = "uid counter behind fish"; return false; }
            if (s.Placement != null)
            {
                var p = s.Placement;
                // -1 is allowed only while not placed, as checked below.
                if (p.Island < -1 || p.Island > 255) { why = "bad placement island"; return false; }
                foreach (float c in new[] { p.X, p.Y, p.Z, p.RotY })
                    if (float.IsNaN(c) || float.IsInfinity(c) || Math.Abs(c) > MaxCoordinate) { why = "bad placement"; return false; }
                if (p.Placed && p.Island < 0) { why = "placed without an island"; return false; }
            }
            return true;
        }
    }
}
