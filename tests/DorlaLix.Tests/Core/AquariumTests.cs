/*
 * Unit tests for the Aquarium model. Tank builds a tank from a config and fills it through
 * TryDeposit. Each test then drives it with Feed, Advance, Collect, attacks, zen, placement or
 * upgrades, and checks the State it exposes. Tests set State fields such as Hunger, Health or
 * NextAttackInDays directly to reach an edge case. Add asserts every setup deposit, so a refusal
 * stops the test with its error text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DorlaLix.Core;
using DorlaLix.Data;
using Xunit;

namespace DorlaLix.Tests.Core;

public class AquariumTests
{
    /// <summary>
    /// Deposits happen in argument order, so State.Fish[i] is the fish made from values[i]; later
    /// tests rely on that index to change Health or Hunger.
    /// </summary>
    static Aquarium Tank(AquariumConfig cfg, params int[] values)
    {
        var tank = new Aquarium(cfg);
        foreach (int v in values) Add(tank, v);
        return tank;
    }

    static long Add(Aquarium tank, int value)
    {
        Assert.True(tank.TryDeposit("wf:trout", 1f, Quality.Normal, 7, "Ann", value, out long uid, out string error), error);
        return uid;
    }

    // A threat timer far enough out that it never fires.
    static AquariumConfig Calm() => new AquariumConfig { AttackIntervalDays = 100f };

    [Fact]
    public void DepositFillsTheTankThenRefuses()
    {
        var tank = Tank(Calm());
        Assert.True(tank.TryDeposit("wf:trout", 1f, Quality.Alpha, 7, "Ann", 10, out long first, out _,
            drip: true, shiny: true, cookness: 50f, betMultiplier: float.NaN));
        var fish = tank.State.Fish[0];
        // The deposit asked for cookness 50 and a NaN bet multiplier; the stored 10 and 1 show
        // that cookness is capped and a non-number multiplier is replaced by 1.
        Assert.Equal((true, true, 10f, 1f), (fish.Drip, fish.Shiny, fish.Cookness, fish.BetMultiplier));
        // Fills the remaining Capacity − 1 slots and appends the first uid, so Distinct proves
        // that every uid in a full tank is unique.
        var uids = Enumerable.Range(1, tank.Capacity - 1).Select(_ => Add(tank, 10)).Append(first).ToList();
        Assert.Equal(tank.Capacity, uids.Distinct().Count());
        Assert.False(tank.TryDeposit("wf:trout", 1f, Quality.Normal, 7, "Ann", 10, out long uid, out string error));
        Assert.Equal(("tank full", 0L, 6), (error, uid, tank.State.Fish.Count));
        Assert.False(Tank(Calm()).TryDeposit("wf:trout", float.NaN, Quality.Normal, 7, "Ann", 10, out _, out error));
        Assert.Equal("bad fish", error);
    }

    [Fact]
    public void FeedTopsUpHungryFishThenFillsOnlyTheHopper()
    {
        var tank = Tank(Calm(), 10, 10);
        tank.State.Fish[0].Hunger = 0.2f;
        tank.State.AutoFeederLevel = 1;
        // Feed returns the units it used. Fish 0 is topped up from 0.2 back to full, and the rest
        // goes into the hopper, which holds 10 at auto-feeder level 1, so 11 of the 50 are taken.
        Assert.Equal(11, tank.Feed(50));
        Assert.Equal((1f, 10), (tank.State.Fish[0].Hunger, tank.State.HopperFood));
        Assert.Equal(0, tank.Feed(5));
    }

    [Fact]
    public void FedFishEarnIncomeThatCollectSharesOut()
    {
        var tank = Tank(Calm(), 100);
        tank.Players = 2;
        tank.State.DecorLevel = 1;
        tank.Advance(1);
        Assert.Equal(100 * 0.22 * 1.05 * 1.35, tank.State.TrayCoins, 0.01);
        var shares = tank.Collect(new ulong[] { 1, 2, 2 });
        // One day earned 100 × 0.22 × 1.05 × 1.35 ≈ 31.185. Player 2 is listed twice but paid
        // once, so each of the two players gets 15 whole coins and the 1.185 left over stays in
        // the tray.
        Assert.Equal(new[] { 15, 15 }, shares.Values);
        Assert.Equal(1.185, tank.State.TrayCoins, 0.01);
    }

    [Fact]
    public void UnfedFishStarvesUnlessTheAutoFeederHasFood()
    {
        var tank = Tank(Calm(), 100);
        Assert.Empty(tank.Advance(2.9));   // hunger runs out at 2 days, death a day later
        double tray = tank.State.TrayCoins;
        var died = Assert.Single(tank.Advance(0.2));
        Assert.Equal((AqEventKind.FishDied, "starved"), (died.Kind, died.Reason));
        Assert.Equal(tray, tank.State.TrayCoins);   // a starving fish earns nothing
        Assert.Empty(tank.State.Fish);

        var fed = Tank(Calm(), 100);
        fed.State.AutoFeederLevel = 1;
        fed.State.HopperFood = 10;
        // With food in the hopper the fish lives past the 3-day starvation point, and two units
        // are drawn from the hopper over the 3.1 days.
        Assert.Empty(fed.Advance(3.1));
        Assert.Equal((1, 8), (fed.State.Fish.Count, fed.State.HopperFood));
    }

    [Fact]
    public void ThreatStartsOnlyLiveAndOnATankWithFish()
    {
        var cfg = new AquariumConfig { HungerPerDay = 0f };
        Assert.Empty(Tank(cfg).Advance(2.5));
        var tank = Tank(cfg, 100);
        Assert.Empty(tank.Advance(2.5, live: false));   // an absence never ends in a threat
        Assert.Equal(cfg.AttackGraceDays, tank.State.NextAttackInDays);
        // From the grace value left by the absence, 0.2 live days are enough to start the attack.
        Assert.Equal(AqEventKind.AttackStarted, Assert.Single(tank.Advance(0.2)).Kind);
        Assert.True(tank.AttackActive);
    }

    [Fact]
    public void OverdueThreatKillsTheWeakestFishAndEnds()
    {
        var cfg = new AquariumConfig { HungerPerDay = 0f };
        var tank = Tank(cfg, 100, 100, 100);
        tank.State.Fish[1].Health = 0.8f;
        tank.State.Fish[2].Health = 0.2f;
        long weak = tank.State.Fish[1].Uid, frail = tank.State.Fish[2].Uid;
        tank.ForceAttack();
        var evs = tank.Advance(0.6);
        // Fish 1 has health 0.8 and fish 2 has 0.2, so the overdue attack kills the lowest health
        // first, then the next lowest, and ends undefeated with fish 0 left.
        Assert.Equal(new[] { AqEventKind.FishDied, AqEventKind.FishDied, AqEventKind.AttackEnded }, evs.Select(e => e.Kind));
        Assert.Equal((frail, "attack", weak, "attack"), (evs[0].Uid, evs[0].Reason, evs[1].Uid, evs[1].Reason));
        Assert.False(evs[2].Defeated);
        Assert.Single(tank.State.Fish);
        Assert.InRange(tank.State.NextAttackInDays, 1.8f, cfg.AttackIntervalDays);
    }

    [Fact]
    public void ThreatReportedAtZeroHpEndsDefeatedAndLocksTheTankUntilThen()
    {
        var tank = Tank(new AquariumConfig(), 100);
        tank.TryPlace(0, 0, 0, 0, 0, out _);
        tank.ForceAttack();
        // All three must be false: while an attack runs, the tank can't switch zen, be packed or
        // be placed on another island.
        Assert.False(tank.TryToggleZen(out _) || tank.TryPack(out _) || tank.TryPlace(1, 0, 0, 0, 0, out _));
        Assert.Empty(tank.ReportThreatHp(150f, 400f));
        Assert.Equal(150f, tank.State.Attack.ThreatHp);
        var end = Assert.Single(tank.ReportThreatHp(0f, 400f));
        Assert.True(end.Kind == AqEventKind.AttackEnded && end.Defeated);
        Assert.False(tank.AttackActive);
        Assert.Single(tank.State.Fish);
    }

    [Fact]
    public void ZenStopsThreatsSlowsTheTankAndHasACooldown()
    {
        var tank = Tank(new AquariumConfig(), 100);
        Assert.True(tank.TryToggleZen(out _));
        Assert.False(tank.TryToggleZen(out string error));
        Assert.Contains("try again in 5:00", error);
        Assert.Empty(tank.Advance(3));   // past the 2-day threat timer
        // In zen mode income and hunger run at 10%: 100 × 0.22 × 0.1 × 3 = 6.6 coins, and hunger
        // drops 0.5 × 0.1 × 3 = 0.15 from full.
        Assert.Equal(100 * 0.22 * 0.1 * 3, tank.State.TrayCoins, 0.01);
        Assert.Equal(1 - 0.5 * 0.1 * 3, tank.State.Fish[0].Hunger, 0.001);
        Assert.True(tank.TryToggleZen(out _));   // cooldown over
        Assert.False(tank.State.Zen);
    }

    [Fact]
    public void PlaceAndPackMoveTheTankAndPlacingGivesGrace()
    {
        var cfg = new AquariumConfig();
        var tank = Tank(cfg);
        tank.State.NextAttackInDays = 0f;
        Assert.False(tank.TryPlace(256, 0, 0, 0, 0, out _));
        Assert.False(tank.TryPlace(1, float.NaN, 0, 0, 0, out _));
        Assert.False(tank.TryPack(out string error));
        Assert.Equal("the tank is already packed", error);
        Assert.True(tank.TryPlace(2, 1, 2, 3, -90, out _));
        Assert.True(tank.IsLiveOn(2) && !tank.IsLiveOn(1));
        // A yaw of −90 is stored as 270, and placing resets the overdue timer from 0 to the grace
        // period.
        Assert.Equal((270f, cfg.AttackGraceDays), (tank.State.Placement.RotY, tank.State.NextAttackInDays));
        Assert.True(tank.TryPack(out _));
        Assert.False(tank.IsPlaced);
    }

    [Fact]
    public void UpgradesClimbThePriceListToTheTopLevel()
    {
        var cfg = new AquariumConfig { MaxDecorLevel = 2 };
        var tank = Tank(cfg);
        var paid = new List<int>();
        // Each UpgradeType is bought until UpgradeCost returns null at its top level, so paid
        // lists the price tables in Enum.GetValues order, with decor cut to two prices by
        // MaxDecorLevel.
        foreach (UpgradeType t in Enum.GetValues(typeof(UpgradeType)))
            while (tank.UpgradeCost(t) is int cost) { paid.Add(cost); Assert.True(tank.ApplyUpgrade(t)); }
        Assert.Equal(cfg.CapacityPrices.Concat(cfg.AutoFeederPrices).Concat(cfg.DecorPrices.Take(2)), paid);
        Assert.False(tank.ApplyUpgrade(UpgradeType.Capacity));
        Assert.Equal((21, 30, 1.75f, 2), (tank.Capacity, tank.HopperCapacity, tank.SizeScale, tank.State.DecorLevel));
    }
}
