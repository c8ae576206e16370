// Stands in for part of How to Fish's Assembly-CSharp: bites, explosions, boss fights, the slot machine, shops and NPCs.
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class CreatureManager
{
    /// <summary>Server: something takes the bait; a catch from its table is hooked on it.</summary>
    public static Item Bite(Bait bait)
    {
        HookItem(GetRandomItem(bait.Info).ItemToSpawn, bait);
        return bait.ServerItemOnBait;
    }

    /// <summary>A catch from the bait's table, by weight.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Fishable GetRandomItem(BaitInfo baitInfo)
    {
        float roll = Random.value * baitInfo.ItemWeights.Sum(w => w.Weight);
        foreach (ItemInfoWeight w in baitInfo.ItemWeights)
            if ((roll -= w.Weight) < 0f) return w.Fishable;
        return baitInfo.ItemWeights[^1].Fishable;
    }

    /// <summary>Server: the catch comes into the world on the bait, at a random weight and full health; a boss starts its fight.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void HookItem(Item itemPrefab, Bait bait)
    {
        FishingRod rod = bait.FishingRod;
        Item item = Server.SpawnItem(itemPrefab, bait.transform.position);
        item.LastPlayer = rod.Holder != null ? rod.Holder : rod.LastPlayer;
        bait.ServerItemOnBait = item;
        if (item is not Creature c) return;
        c._syncedRandomWeight.Value = Random.Range(0.5f, 1.5f);
        c._isDrip.Value = Random.value < 0.02f;
        c._hp.Value = c.MaxHp;
        if (c.BossType != BossType.None) BossManager.InitializeBossFight(c);
    }
}

public static class ExplosionManager
{
    /// <summary>Server: the item blows up, and the blast brings a few dead fish up from the cheapest bait's waters.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ServerExplode(Item item)
    {
        Vector3 at = item.transform.position;
        item.DestroyItem(1);
        ParticleManager.Play("Smoke", at);
        for (int i = 0; i < 3; i++)
        {
            Vector2 off = Random.insideUnitCircle * 2f;
            Item fish = Server.SpawnItem(CreatureManager.GetRandomItem(GameInfo.AllBaits[0]).ItemToSpawn, at + new Vector3(off.x, 0.5f, off.y));
            if (fish is not Creature c) continue;
            c._syncedRandomWeight.Value = Random.Range(0.5f, 1.5f);
            c.ServerKillOnSpawn();
        }
    }
}

public static class BossManager
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void InitializeBossFight(Creature creature) => ChatManager.ChatMessage($"{creature.GetName()} rises from the deep!");
}

/// <summary>Feed it a dead drip creature and it spins for a skin.</summary>
public class SlotMachine : MonoBehaviour
{
    public static bool IsRolling => Time.time < SlotMachineManager.RollEndsAt;
    /// <summary>The items whose skins it gives.</summary>
    public static Item[] AvailableItems;
    public static bool ExcludeBoat;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerStay(Collider other)
    {
        Item item = ItemManager.Get(other);
        if (IsRolling || item == null || item.Holder != null || item.IsDestroying || item.LastHolder == null) return;
        Creature c = item.Creature;
        if (c == null || !c.IsDead || !c.IsDrip) return;
        item.DestroyItem(4);
        SlotMachineManager.RollRandom(item.LastHolder);
    }
}

public static class SlotMachineManager
{
    internal static float RollEndsAt;
    private static Item _cheatItem;
    private static byte _cheatSkin = byte.MaxValue;

    /// <summary>Decides the next roll: that skin of the item, or of the boat when item is null; skin 255 lets chance decide again.</summary>
    public static void SetCheatSkin(Item item, byte skinIndex)
    {
        _cheatItem = item;
        _cheatSkin = skinIndex;
    }

    /// <summary>A two-second spin that gives the player a skin of one of the available items or of the boat.</summary>
    public static void RollRandom(Player player)
    {
        RollEndsAt = Time.time + 2f;
        Item item = _cheatItem;
        if (_cheatSkin == byte.MaxValue)
        {
            Item[] items = SlotMachine.AvailableItems.Where(i => i.SkinPreset != null).ToArray();
            int pick = Random.Range(0, items.Length + (SlotMachine.ExcludeBoat ? 0 : 1));
            item = pick < items.Length ? items[pick] : null;
        }
        SkinPreset preset = item != null ? item.SkinPreset : BoatManager.Boat.SkinPreset;
        Skin skin = preset.Skins[_cheatSkin == byte.MaxValue ? Random.Range(0, preset.Skins.Count) : _cheatSkin];
        ChatManager.ChatMessage($"{player.SteamName} won the {skin.Rarity} {skin.Name} skin for the {(item != null ? item.GetName() : "boat")}!");
    }
}

/// <summary>A shop counter: looking at it shows what it sells and the price, using it buys.</summary>
public abstract class Purchasable : Interactable
{
    private string _prompt;

    protected abstract string What { get; }
    protected abstract int Price { get; }
    protected abstract void Give(Player player);

    public override void Hover()
    {
        if (!_isHovering) PlayerUI.SetLookAtText(_prompt = $"{What}\n${Price} {SpriteManager.GetPickUpInput()}", TextTarget);
        base.Hover();
    }

    public override void UnHover()
    {
        PlayerUI.HideLookAtText(_prompt);
        base.UnHover();
    }

    public override void Interact(Player player)
    {
        if (MoneyManager.Money < Price)
        {
            ChatManager.ChatMessage($"You can't afford {What}.");
            return;
        }
        MoneyManager.RemoveMoney(Price, player);
        Give(player);
    }
}

/// <summary>Sells a bait: it goes on the player's rod.</summary>
public class BaitPurchasable : Purchasable
{
    internal BaitInfo _bait;

    protected override string What => _bait.name;
    protected override int Price => _bait.Cost;
    protected override void Give(Player player) => player.Holding.Find<FishingRod>()?.Bait.SetInfo(_bait);
}

public class ItemPurchasable : Purchasable
{
    internal Item _itemToPurchase;
    internal int _price;

    protected override string What => _itemToPurchase.GetName();
    protected override int Price => _price;
    protected override void Give(Player player) => player.Holding.Hold(Server.SpawnItem(_itemToPurchase, player.transform.position));
}

public class NPC : MonoBehaviour { }
