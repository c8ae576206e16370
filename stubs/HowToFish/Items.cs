// Stands in for part of How to Fish's Assembly-CSharp: items and creatures, fishing rods and baits, skins.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using UnityEngine;

public enum Currency { None, Money, Euro }

public enum BossType { None, LakeSerpent, Kraken }

public enum Rarity { Common, Uncommon, Rare, Epic, Legendary }

/// <summary>Anything a player can pick up, store, sell or drop. The internal fields are the prefab's settings.</summary>
public class Item : NetworkBehaviour
{
    internal int _id;
    internal string _displayName;
    /// <summary>Kilograms at a randomised weight of 1.</summary>
    internal float _weight = 1f;
    internal int _worth;
    internal Currency _currency;
    internal Mesh _mesh;
    internal float _inventoryMeshScale = 1f;
    internal SkinPreset _skinPreset;
    public SyncVar<float> _syncedRandomWeight = new SyncVar<float>(1f);
    public SyncVar<float> _cookness = new SyncVar<float>(0f);
    public SyncVar<float> _bettingMultiplier = new SyncVar<float>(1f);
    public SyncVar<float> _killScoreMultiplier = new SyncVar<float>(1f);

    public int ID => _id;
    public Creature Creature => this as Creature;
    public FishingRod FishingRod => this as FishingRod;
    public Explosive Explosive => GetComponent<Explosive>();
    public int DefaultWorth => _worth;
    /// <summary>What it sells for: its worth scaled by how heavy this one came out.</summary>
    public int TotalWorth => Mathf.RoundToInt(_worth * RandomizedWeight);
    public Currency Currency => _currency;
    public float RandomizedWeight => _syncedRandomWeight.Value;
    public float Cookness => _cookness.Value;
    public float BettingMultiplier => _bettingMultiplier.Value;
    public float KillScoreMultiplier => _killScoreMultiplier.Value;
    public Mesh Mesh => _mesh;
    public float InventoryMeshScale => _inventoryMeshScale;
    public SkinPreset SkinPreset => _skinPreset;
    public Player Holder { get; private set; }
    /// <summary>The holder as the network last reported it; the host's own view is the holder itself.</summary>
    public Player SyncedHolder => Holder;
    public Player LastHolder { get; private set; }
    /// <summary>The last player who held or hooked it.</summary>
    public Player LastPlayer { get; internal set; }
    public bool IsDestroying { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetName() => _displayName;

    internal void SetHolder(Player player)
    {
        Holder = player;
        if (player != null) LastHolder = LastPlayer = player;
    }

    /// <summary>Server: takes the item out of the world. effect picks the puff it leaves, by the index of the player behind it (255: nobody).</summary>
    public void DestroyItem(byte effect = 0, byte playerIndex = byte.MaxValue)
    {
        if (IsDestroying) return;
        IsDestroying = true;
        if (Holder != null) Holder.Holding.Release(this);
        Destroy(gameObject);
    }
}

/// <summary>A living thing: it bites, fights and dies, and a dead one can be carried, sold or cooked.</summary>
public class Creature : Item
{
    public static readonly List<Creature> DeadCreatures = new List<Creature>();

    internal int _maxHp = 10;
#pragma warning disable CS0649 // read by the game's journal, which is not rebuilt here
    internal bool _excludeFromJournal;
#pragma warning restore CS0649
    internal BossType _bossType;
    /// <summary>The normal look, switched off on a drip creature, and the drip look switched on instead.</summary>
    internal GameObject _disableOnShiny, _enableOnShiny;
    public SyncVar<int> _hp = new SyncVar<int>(0);
    public SyncVar<bool> _isDrip = new SyncVar<bool>(false);

    public BossType BossType => _bossType;
    public int MaxHp => _maxHp;
    public bool IsDrip => _isDrip.Value;
    public bool IsDead { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath(Player killer)
    {
        IsDead = true;
        _hp.Value = 0;
        DeadCreatures.Add(this);
        if (BossType != BossType.None)
            ChatManager.ChatMessage($"{GetName()} was defeated" + (killer != null ? $" by {killer.SteamName}!" : "!"));
    }

    /// <summary>Server: it comes into the world dead (fish a blast brings up, fish handed out).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ServerKillOnSpawn() => OnDeath(null);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadFromSave(SavedItem savedItem)
    {
        _syncedRandomWeight.Value = savedItem.Weight;
        _isDrip.Value = savedItem.Drip;
        _hp.Value = savedItem.Dead ? 0 : MaxHp;
        if (savedItem.Dead && !IsDead)
        {
            IsDead = true;
            DeadCreatures.Add(this);
        }
    }

    private void OnDestroy() => DeadCreatures.Remove(this);
}

public class Fish : Creature { }

public class AttackingFish : Fish { }

public class RunningFish : Fish { }

public class Crab : Creature { }

public class Skin
{
    public string Name;
    public Rarity Rarity;
}

/// <summary>The skins the slot machine can give for one item (or the boat).</summary>
public class SkinPreset : ScriptableObject
{
    public List<Skin> Skins = new List<Skin>();

    public byte GetRandomSkinIndex(Rarity rarity)
    {
        var of = Enumerable.Range(0, Skins.Count).Where(i => Skins[i].Rarity == rarity).ToList();
        return of.Count > 0 ? (byte)of[Random.Range(0, of.Count)] : byte.MaxValue;
    }
}

public class FishingRod : Item
{
    public Bait Bait => GetComponentInChildren<Bait>(true);

    /// <summary>Pulls what hangs on the bait out of the water; it lands a step ahead of whoever fished it.</summary>
    public Item ReelIn()
    {
        Item item = Bait.ServerItemOnBait;
        if (item == null) return null;
        Bait.ServerItemOnBait = null;
        Transform by = (Holder != null ? Holder : LastPlayer).transform;
        item.transform.position = by.position + by.forward * 2f + Vector3.up * 0.5f;
        return item;
    }
}

/// <summary>The bait at the end of a rod's line; what it hooks hangs on it until reeled in.</summary>
public class Bait : MonoBehaviour
{
    public BaitInfo Info { get; private set; }
    public FishingRod FishingRod => GetComponentInParent<FishingRod>(true);
    public Item ServerItemOnBait { get; internal set; }

    public void SetInfo(BaitInfo info)
    {
        Info = info;
        GetComponent<MeshFilter>().sharedMesh = info.Mesh;
    }
}

public class BaitInfo : ScriptableObject
{
    public int Cost;
    public Mesh Mesh;
    public List<ItemInfoWeight> ItemWeights = new List<ItemInfoWeight>();
}

public class ItemInfoWeight
{
    public Fishable Fishable;
    public float Weight;
}

public class Fishable : ScriptableObject
{
    public Item ItemToSpawn;
}

public class Explosive : MonoBehaviour
{
    public Player PlayerWhoForcedExplosion { get; private set; }

    /// <summary>A player sets it off at once instead of waiting for the fuse.</summary>
    public void ForceExplosion(Player player)
    {
        PlayerWhoForcedExplosion = player;
        ExplosionManager.ServerExplode(GetComponent<Item>());
    }
}

public static class ItemManager
{
    public static Item Get(Collider collider) => collider != null ? collider.GetComponentInParent<Item>() : null;
}
