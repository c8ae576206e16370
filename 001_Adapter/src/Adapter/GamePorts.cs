/*
 * Connects the aquarium core to the running game through the IAquariumPorts members. It finds what
 * a player offers, which is either a dead creature they hold or the nearest dead boss close to a
 * top-level tank, and turns it into a HeldFish with a coin value. It also destroys offered items,
 * converts held creatures into food, charges and pays coins, and spawns a stored fish back beside
 * the player. PeekHeldFish records the value it measured, ValueOf reads that record, and
 * TakeHeldFish describes the offer again and compares the two before destroying anything. Check
 * must run first, because it binds the _weight accessor that Describe and GiveFish call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Connection;
using FishNet.Managing;
using HarmonyLib;
using UnityEngine;
using DorlaLix.Core;
using DorlaLix.Data;
using DorlaLix.Runtime;

namespace DorlaLix.Adapter;

internal sealed class GamePorts : IAquariumPorts
{
    /// <summary>
    /// Radius around the tank position within which a dead boss counts as offered.
    /// </summary>
    public const float BossReach = 12f;
    /// <summary>
    /// GiveFish refuses when the player is farther than this from the tank centre; the test
    /// compares squared lengths, so the limit is 900.
    /// </summary>
    const float MaxTakeOutDistance = 30f;
    /// <summary>
    /// Holds only the value from the latest PeekHeldFish, looked up by the HeldFish that peek
    /// returned.
    /// </summary>
    readonly Dictionary<HeldFish, int> _values = new();
    static AccessTools.FieldRef<Item, float> _weight;

    /// <summary>
    /// Game.Require confirms that every member used here exists before any of them is touched, and
    /// the last step binds the private _weight field.
    /// </summary>
    public static void Check()
    {
        Game.Require(typeof(Player), nameof(Player.Holding));
        Game.Require(typeof(PlayerHolding), nameof(PlayerHolding.HeldItem));
        Game.Require(typeof(Item), nameof(Item.SyncedHolder), nameof(Item.Creature), nameof(Item.DestroyItem),
            nameof(Item.IsDestroying), nameof(Item.TotalWorth), nameof(Item.RandomizedWeight), "_weight");
        Game.Require(typeof(Creature), nameof(Creature.DeadCreatures), nameof(Creature.BossType), nameof(Creature.IsDead),
            nameof(Creature.ServerKillOnSpawn), nameof(Creature._isDrip), nameof(Creature._syncedRandomWeight));
        Game.Require(typeof(Player), nameof(Player.Transform));
        Game.Require(typeof(Server), nameof(Server.Spawn));
        Game.Require(typeof(MoneyManager), nameof(MoneyManager.Money), nameof(MoneyManager.AddMoney),
            nameof(MoneyManager.RemoveMoney), nameof(MoneyManager.Instance), "_money");
        NativeFish.Check();
        _weight = AccessTools.FieldRefAccess<Item, float>("_weight");
    }

    /// <summary>
    /// Returns null when no listed player has that SteamID.
    /// </summary>
    static Player PlayerOf(ulong id) => PlayerManager.Players.FirstOrDefault(p => p != null && p.SteamID == id);
    static Aquarium Tank => TankService.Instance?.Tank;

    // Dead creature, not destroying, still held, owned by the player.
    public static Item HeldDeadCreature(ulong id)
    {
        var player = PlayerOf(id);
        var item = player != null && player.Holding != null ? player.Holding.HeldItem : null;
        // The item must be held by this very player and must not already be on its way out.
        if (item == null || item.IsDestroying || item.SyncedHolder != player) return null;
        var creature = item.Creature;
        return creature != null && creature.IsDead ? item : null;
    }

    // A held dead creature, or a dead boss near the tank. A boss needs the tank's top rung.
    public static Item Offered(ulong id)
    {
        var item = HeldDeadCreature(id);
        if (item != null) return item;
        var tank = Tank;
        var at = TankService.Instance?.TankPosition;
        // Bosses are only considered when the tank exists, sits at its top capacity rung, and has
        // a known position.
        if (tank == null || !AllowsBosses(tank) || at == null) return null;
        // Picks the nearest qualifying boss: with bosses at 5 and 10 units, both inside 12, the
        // one at 5 wins.
        return Creature.DeadCreatures
            .Where(c => c != null && c.BossType != BossType.None
                        && !c.IsDestroying && !c.IsDeinitializing
                        && Vector3.Distance(c.transform.position, at.Value) <= BossReach)
            .OrderBy(c => Vector3.Distance(c.transform.position, at.Value))
            .FirstOrDefault();
    }

    /// <summary>
    /// For example, CapacityLevel 3 against a MaxCapacityLevel of 3 allows bosses, while 2 does
    /// not.
    /// </summary>
    public static bool AllowsBosses(Aquarium tank) => tank.State.CapacityLevel >= tank.Config.MaxCapacityLevel;

    // Only values we know about are trusted; one that cannot be measured stays out. value is -1 when unknown.
    public static HeldFish Describe(Item item, out int value)
    {
        // Starts at -1 so that every null return reports an unknown value.
        value = -1;
        if (item == null) return null;
        var tag = WfFishService.Instance?.TagOf(item);
        if (tag != null)
        {
            // Fish tagged by WfFishService are valued as worth times weight multiplier, truncated:
            // 100 × 1.5 gives 150.
            value = (int)(tag.Worth * tag.WeightMultiplier);
            return new HeldFish
            {
                SpeciesId = tag.SpeciesId, WeightKg = tag.WeightKg, Quality = tag.Quality,
                Drip = tag.Shiny, Shiny = tag.Shiny,
                Cookness = item.Cookness, BetMultiplier = item.BettingMultiplier, KillScore = item.KillScoreMultiplier,
            };
        }
        var creature = item.Creature;
        // a boss off the top tank, and anything we cannot measure, is left alone
        if (creature != null && creature.BossType != BossType.None
                ? Tank == null || !AllowsBosses(Tank)
                : !NativeFish.CanLiveInTank(creature))
            return null;
        // When WfFishService is absent, the cap is int.MaxValue and TotalWorth passes unchanged.
        var regular = WfFishService.Instance?.MaxRegularWorth ?? int.MaxValue;
        value = Mathf.Min(item.TotalWorth, regular);         // stolen bosses cannot be passed off at boss prices
        // The weight is the base weight times the random factor, e.g. 2 × 1.5 = 3 kg; a result of
        // zero or less is stored as 0.01.
        var weight = _weight(item) * item.RandomizedWeight;
        var id = NativeFish.IdOf(item);
        NativeFish.RememberName(id, NativeShiny.Plain(item.GetName()));
        return new HeldFish
        {
            SpeciesId = id, WeightKg = weight > 0 ? weight : 0.01f, Quality = Quality.Normal,
            Drip = creature != null && creature.IsDrip, Shiny = NativeShiny.Instance != null && NativeShiny.Instance.Is(item),
            Cookness = item.Cookness, BetMultiplier = item.BettingMultiplier, KillScore = item.KillScoreMultiplier,
        };
    }

    // Peek and take agree: whatever peek valued is what gets removed. Changed or gone means nothing happens.
    public HeldFish PeekHeldFish(ulong playerId)
    {
        _values.Clear();      // receipts from an earlier sale are dead weight now
        // When nothing is offered, Describe receives null and returns null, so no value is
        // recorded.
        var fish = Describe(Offered(playerId), out var value);
        if (fish != null) _values[fish] = value;
        return fish;
    }

    public bool TakeHeldFish(ulong playerId, HeldFish fish)
    {
        // The offer is found and measured again, because the item may have changed or vanished
        // since the peek.
        var item = Offered(playerId);
        var now = Describe(item, out _);
        // Compares the identifying fields, including an exact float match on weight; the value and
        // the extra multipliers are not compared.
        if (now == null || now.SpeciesId != fish.SpeciesId || now.Quality != fish.Quality
            || now.WeightKg != fish.WeightKg || now.Drip != fish.Drip || now.Shiny != fish.Shiny)
            return false;
        // Clears the tag record before the item is destroyed.
        WfFishService.Instance?.Forget(item);
        item.DestroyItem();
        return true;
    }

    /// <summary>
    /// Any fish other than the one from the latest peek reports -1.
    /// </summary>
    public int ValueOf(HeldFish fish) => _values.TryGetValue(fish, out var v) ? v : -1;

    public int TakeFood(ulong playerId, int units)
    {
        // Beyond this guard the amount asked for does not affect the result, which is always
        // FoodUnitsPerItem.
        if (units <= 0) return 0;
        var item = HeldDeadCreature(playerId);
        if (item == null || item.Creature.BossType != BossType.None) return 0;
        // Swallows ledger errors so that a logging failure cannot block the food conversion.
        try { EconomyLog.Instance?.OnFood(item); } catch { }     // the ledger line keeps the catch
        WfFishService.Instance?.Forget(item);
        item.DestroyItem(3);
        return Plugin.Instance.Aquarium.FoodUnitsPerItem;
    }

    // The wallet is server-authoritative; Money is a network-synced display of the host's value, so charge there.
    public bool TryCharge(ulong playerId, int coins)
    {
        // Reads the host-side field when a MoneyManager instance exists, and otherwise falls back
        // to the static Money value.
        var balance = MoneyManager.Instance != null ? MoneyManager.Instance._money.Value : MoneyManager.Money;
        // Refuses negative charges and shortfalls: a balance of 50 cannot cover 60.
        if (coins < 0 || balance < coins) return false;
        MoneyManager.RemoveMoney(coins, PlayerOf(playerId));
        return true;
    }

    public void Pay(ulong playerId, int coins)
    {
        // Zero and negative payments are ignored.
        if (coins <= 0) return;
        MoneyManager.AddMoney(coins, PlayerOf(playerId));
        // touching the ledger here must never be able to void a player's rescue payment
        try { EconomyLog.Instance?.OnPaid(playerId, coins); } catch { }
    }

    // taken fish lands 0.8m from the player towards the tank
    public bool GiveFish(ulong playerId, AqFish fish)
    {
        var player = PlayerOf(playerId);
        if (player == null || player.Transform == null || fish == null || Server.Instance == null) return false;
        var at = player.Transform.position;
        var centre = TankService.Instance?.TankPosition;
        if (centre == null || (centre.Value - at).sqrMagnitude > MaxTakeOutDistance * MaxTakeOutDistance) return false;
        // The direction is flattened to the ground plane, so the fish lands level with the player
        // rather than angled toward the tank height.
        var dir = centre.Value - at; dir.y = 0;
        // Guards against a tank directly above or below the player, where normalising a zero
        // vector would give no direction.
        if (dir.sqrMagnitude < 0.001f) dir = Vector3.forward;
        dir.Normalize();
        // Example: a player at the origin with the tank at (10,5,0) gives a direction of (1,0,0)
        // and a spawn point of (0.8,1.2,0).
        var pos = at + dir * 0.8f + Vector3.up * 1.2f;
        Creature body;
        FishDef def = null;
        // Native species reuse the game's prefab, while others need a cache definition whose Id
        // matches exactly, plus WfFishService to build the body.
        if (NativeFish.IsNative(fish.SpeciesId))
            body = NativeFish.Prefab(fish.SpeciesId);
        else
        {
            def = Plugin.Instance.Cache.Find(fish.SpeciesId);
            if (def == null || def.Id != fish.SpeciesId || WfFishService.Instance == null) return false;
            body = WfFishService.Instance.BodyOf(def);
        }
        if (body == null) return false;
        // Cross(up, dir) faces the fish across the line to the tank; for a dir of (1,0,0) it faces
        // (0,0,-1).
        var created = UnityEngine.Object.Instantiate(body, pos, Quaternion.LookRotation(Vector3.Cross(Vector3.up, dir)));
        try
        {
            if (def != null) WfFishService.Instance.TagTakenOut(created, fish, def);
            else
            {
                var baseWeight = _weight(created);
                if (baseWeight > 0)
                {
                    // The game weight is restored as a ratio: 3 kg over a 2 kg base gives 1.5,
                    // clamped to between 0.05 and 50.
                    var scale = Mathf.Clamp(fish.WeightKg / baseWeight, 0.05f, 50f);
                    created._syncedRandomWeight.Value = scale == 1f ? 1.0002f : scale;
                }
                created._isDrip.Value = fish.Drip;
                if (fish.Shiny) NativeShiny.Instance?.Mark(created, "taken out of the tank");
            }
            // persisted extras, clamped
            created._cookness.Value = Finite(fish.Cookness, 0f, 0f, 10f);
            created._bettingMultiplier.Value = Finite(fish.BetMultiplier, 1f, 0f, 1000f);
            created._killScoreMultiplier.Value = Finite(fish.KillScore, 1f, 0f, 100f);
            // Marks the creature dead before it is networked, so it arrives as a dead fish the
            // player can carry.
            created.ServerKillOnSpawn();
            Server.Instance.Spawn(created.gameObject);
            return true;
        }
        catch (Exception e)
        {
            // Once the fish is networked, reporting failure would let the tank keep a copy as
            // well, so the fish is counted as taken out.
            if (created != null && created.IsSpawned)
            {
                // spawn can throw after the fish is already networked - keep the fish
                AdapterPlugin.Log.LogWarning($"take-out: the fish is out, but spawning reported: {e.Message}");
                return true;
            }
            AdapterPlugin.Log.LogWarning($"take-out failed, the fish stays in the tank: {e.Message}");
            // Undoes both tag registrations and the object, so that a failed take-out leaves
            // nothing behind.
            if (created != null)
            {
                WfFishService.Instance?.Forget(created);
                NativeShiny.Instance?.Forget(created);
                UnityEngine.Object.Destroy(created.gameObject);
            }
            return false;
        }
    }

    static float Finite(float v, float fallback, float min, float max) =>
        float.IsNaN(v) || float.IsInfinity(v) ? fallback : Mathf.Clamp(v, min, max);

    public IReadOnlyCollection<ulong> PlayersInLobby() => Game.PlayerIds;
    public string NameOf(ulong playerId) => Game.NameOf(playerId) ?? "player";
    /// <summary>
    /// True only on the host machine, and only for the local player's own id.
    /// </summary>
    public bool IsHost(ulong playerId) => Game.IsHost && playerId == Identity.SteamId;
}
