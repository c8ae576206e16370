/*
 * Checks AquariumHost.Handle, which takes one player's AqRequest and answers with an AqResult,
 * against a real Aquarium and a fake set of ports. The fake's public fields set up each case: what
 * the player holds, their food and coins, who is in the lobby and whose payment throws. Each test
 * sends requests through Ask and checks Ok, Error and Amount, then the tank's state and the fake's
 * fields afterward.
 */
using System;
using System.Collections.Generic;
using DorlaLix.Core;
using DorlaLix.Data;
using Xunit;

namespace DorlaLix.Tests.Core;

public class AquariumHostTests
{
    /// <summary>
    /// ValueOf always answers 50, NameOf gives "P" plus the id, and only player 1 counts as host.
    /// </summary>
    sealed class Ports : IAquariumPorts
    {
        public HeldFish Held;
        public bool Gone, GiveOk = true;
        public int Food, Coins;
        public ulong[] Lobby = { 1, 2 };
        public ulong Broke;   // paying this player throws
        public readonly Dictionary<ulong, int> Paid = new();
        public HeldFish PeekHeldFish(ulong p) => Held;
        /// <summary>
        /// Setting Gone makes the fish vanish between the host's peek and its take.
        /// </summary>
        public bool TakeHeldFish(ulong p, HeldFish f) { if (Gone) return false; Held = null; return true; }
        public int ValueOf(HeldFish f) => 50;
        /// <summary>
        /// Hands over at most what Food holds: asking for 5 with Food 3 returns 3 and leaves 0.
        /// </summary>
        public int TakeFood(ulong p, int units) { int n = Math.Min(units, Food); Food -= n; return n; }
        public bool TryCharge(ulong p, int coins) { if (coins > Coins) return false; Coins -= coins; return true; }
        public void Pay(ulong p, int coins) { if (p == Broke) throw new InvalidOperationException(); Paid[p] = coins; }
        public IReadOnlyCollection<ulong> PlayersInLobby() => Lobby;
        public string NameOf(ulong p) => "P" + p;
        public bool IsHost(ulong p) => p == 1;
        public bool GiveFish(ulong p, AqFish f) => GiveOk;
    }

    readonly Ports _ports = new();
    readonly Aquarium _tank = new(new AquariumConfig());
    readonly AquariumHost _host;
    int _n;

    public AquariumHostTests() => _host = new AquariumHost(_tank, _ports);

    /// <summary>
    /// Sends as player 2 by default, who is not host; the counter gives ids r1, r2 and so on, so no
    /// two calls count as a resend.
    /// </summary>
    AqResult Ask(AqRequestKind kind, ulong from = 2, int food = 0, UpgradeType up = 0, long uid = 0)
        => _host.Handle(from, new AqRequest { RequestId = "r" + ++_n, Kind = kind, FoodUnits = food, Upgrade = up, Uid = uid });

    static void Refused(AqResult r, string error) => Assert.Equal((false, error), (r.Ok, r.Error));

    static HeldFish Trout() => new HeldFish { SpeciesId = "wf:trout", WeightKg = 2f, Quality = Quality.Shining };

    /// <summary>
    /// Deposits a bass straight into the tank, bypassing the host, and returns its uid.
    /// </summary>
    long Put() { _tank.TryDeposit("wf:bass", 1f, Quality.Normal, 1, "P1", 10, out long uid, out _); return uid; }

    [Fact]
    public void DepositTakesTheHeldFishIntoTheTank()
    {
        Refused(Ask(AqRequestKind.Deposit), "not holding a fish");
        _ports.Held = Trout();
        // A NaN weight must be refused as a bad fish.
        _ports.Held.WeightKg = float.NaN;
        Refused(Ask(AqRequestKind.Deposit), "bad fish");
        _ports.Held = Trout();
        _ports.Gone = true;
        Refused(Ask(AqRequestKind.Deposit), "fish is gone");
        _ports.Gone = false;
        var r = Ask(AqRequestKind.Deposit);
        var fish = Assert.Single(_tank.State.Fish);
        Assert.True(r.Ok);
        // Amount carries the new fish's uid, the value comes from ValueOf and the name from
        // NameOf(2).
        Assert.Equal((r.Amount, 50, "P2", Quality.Shining), (fish.Uid, fish.Value, fish.DepositorName, fish.Quality));
        Assert.Null(_ports.Held);
        while (_tank.State.Fish.Count < _tank.Capacity) Put();
        _ports.Held = Trout();
        Refused(Ask(AqRequestKind.Deposit), "tank full");
        Assert.NotNull(_ports.Held);
    }

    [Fact]
    public void FeedTakesOnlyTheFoodTheTankCanUse()
    {
        Refused(Ask(AqRequestKind.Feed, food: 0), "bad food amount");
        // With no fish and a full hopper, the host refuses before it looks at the player's food.
        Refused(Ask(AqRequestKind.Feed, food: 5), "no fish need food and the hopper is full");
        Put(); Put();
        _tank.State.Fish.ForEach(f => f.Hunger = 0.1f);
        Refused(Ask(AqRequestKind.Feed, food: 5), "no food in inventory");
        _ports.Food = 20;
        var r = Ask(AqRequestKind.Feed, food: 5);
        // Two fish at 0.1 hunger use only 2 of the 5 units asked for, so Food goes from 20 to 18.
        Assert.Equal((true, 2L, 18), (r.Ok, r.Amount, _ports.Food));
    }

    [Fact]
    public void CollectPaysEachPlayerAndKeepsAFailedShareInTheTray()
    {
        _tank.State.TrayCoins = 101;
        _ports.Lobby = new ulong[] { 1, 2, 3 };
        _ports.Broke = 3;
        var r = Ask(AqRequestKind.Collect);
        Assert.False(r.Ok);
        Assert.StartsWith("paying 3 failed", r.Error);
        // 101 coins split three ways gives 33 each; players 1 and 2 are paid 66 in total, so the
        // tray keeps 101 - 66 = 35, which is the failed 33 plus the 2 left over.
        Assert.Equal(33, r.Amount);
        Assert.Equal(new Dictionary<ulong, int> { [1] = 33, [2] = 33 }, _ports.Paid);
        Assert.Equal(35, _tank.State.TrayCoins);
    }

    [Fact]
    public void UpgradeChargesTheCostThenApplies()
    {
        _ports.Coins = 150;
        Refused(Ask(AqRequestKind.Upgrade, up: UpgradeType.Capacity), "not enough coins");
        Refused(Ask(AqRequestKind.Upgrade, up: (UpgradeType)9), "unknown upgrade");
        _ports.Coins = 250;
        var r = Ask(AqRequestKind.Upgrade, up: UpgradeType.Capacity);
        // Paying 200 leaves 250 - 200 = 50 coins and raises the capacity level from 0 to 1.
        Assert.Equal((true, 200L, 50, 1), (r.Ok, r.Amount, _ports.Coins, _tank.State.CapacityLevel));
        _tank.State.AutoFeederLevel = 3;
        Refused(Ask(AqRequestKind.Upgrade, up: UpgradeType.AutoFeeder), "already at max level");
        // The refused upgrade charged nothing.
        Assert.Equal(50, _ports.Coins);
    }

    [Fact]
    public void ZenSnapshotAndUnknownRequests()
    {
        Assert.True(Ask(AqRequestKind.ToggleZen).Ok);
        // A second toggle right after the first is refused.
        Assert.StartsWith("Zen mode was changed recently", Ask(AqRequestKind.ToggleZen).Error);
        Assert.True(_host.Handle(2, new AqRequest { Kind = AqRequestKind.SnapshotPlease }).Ok);
        // A snapshot needs no request id, but a deposit does.
        Refused(_host.Handle(2, new AqRequest { Kind = AqRequestKind.Deposit }), "request id required");
        Refused(Ask(AqRequestKind.BuyWfLure), "unknown request");
    }

    [Fact]
    public void OnlyTheHostPlacesAndPacks()
    {
        Refused(Ask(AqRequestKind.Place), "only the host can move the tank");
        Assert.True(Ask(AqRequestKind.Place, from: 1).Ok);
        Refused(Ask(AqRequestKind.Pack), "only the host can move the tank");
        Assert.True(Ask(AqRequestKind.Pack, from: 1).Ok);
        Assert.False(_tank.IsPlaced);
    }

    [Fact]
    public void TakeOutHandsTheFishOverFromAPlacedCalmTank()
    {
        long uid = Put();
        Refused(Ask(AqRequestKind.TakeOut, uid: uid), "the aquarium is packed up");
        // The tank starts packed; placing it at zeros makes take-out possible.
        _tank.TryPlace(0, 0, 0, 0, 0, out _);
        Refused(Ask(AqRequestKind.TakeOut, uid: uid + 1), "that fish isn't in the tank");
        _ports.GiveOk = false;
        Refused(Ask(AqRequestKind.TakeOut, uid: uid), "couldn't hand the fish over (stand next to the aquarium)");
        _ports.GiveOk = true;
        _tank.ForceAttack();
        Refused(Ask(AqRequestKind.TakeOut, uid: uid), "not while the tank is under attack");
        // Reporting the threat at 0 of 1 hp must let the take-out through again.
        _tank.ReportThreatHp(0f, 1f);
        var r = Ask(AqRequestKind.TakeOut, uid: uid);
        Assert.Equal((true, uid), (r.Ok, r.Amount));
        Assert.Empty(_tank.State.Fish);
    }

    [Fact]
    public void AResentRequestGetsTheSameAnswer()
    {
        var req = new AqRequest { RequestId = "abc", Kind = AqRequestKind.Deposit };
        _ports.Held = Trout();
        var first = _host.Handle(2, req);
        _ports.Held = Trout();
        // The resend returns the very same result object and deposits nothing, even though a fish
        // is held again.
        Assert.Same(first, _host.Handle(2, req));
        Assert.Single(_tank.State.Fish);
        Assert.True(_host.Handle(3, req).Ok);   // the same id from another player is their own request
        Assert.Equal(2, _tank.State.Fish.Count);
    }
}
