// Stands in for part of How to Fish's Assembly-CSharp: the world: saves, server, money, islands, game data, light, Steam lobby.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using FishNet.Object;
using FishNet.Object.Synchronizing;
using Steamworks;
using UnityEngine;

public static class SaveManager
{
    /// <summary>What a save holds; a new one is made at each save.</summary>
    public class ServerSaveObject
    {
        public string Name;
        public double Playtime;
        public int Money;
        public byte Island;
        public List<SavedWorldItem> WorldItems = new List<SavedWorldItem>();
        public List<SavedPlayer> Players = new List<SavedPlayer>();
    }

    private const int StartMoney = 100;
    private static readonly JsonSerializerOptions Json = new JsonSerializerOptions { IncludeFields = true, WriteIndented = true };
    /// <summary>Game time when CurServerSave's playtime was taken.</summary>
    private static float _since;

    public static ServerSaveObject CurServerSave { get; private set; }

    public static double GetTotalPlaytime() => CurServerSave == null ? 0d : CurServerSave.Playtime + (Time.time - _since);

    private static string PathOf(string name) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HowToFish", "Saves", name + ".json");

    /// <summary>Opens the named save, or starts a new world of that name: money, island, the items in the world and each
    /// player's. A player the save does not know starts with a fishing rod.</summary>
    internal static void LoadServer(string name)
    {
        string path = PathOf(name);
        CurServerSave = File.Exists(path)
            ? JsonSerializer.Deserialize<ServerSaveObject>(File.ReadAllText(path), Json)
            : new ServerSaveObject { Name = name, Money = StartMoney };
        _since = Time.time;
        MoneyManager.AddMoney(CurServerSave.Money, null);
        OnlineIslandManager.TpToSpecificIsland(CurServerSave.Island);
        foreach (SavedWorldItem w in CurServerSave.WorldItems)
            w.Item.Spawn(new Vector3(w.Position[0], w.Position[1], w.Position[2]));
        foreach (Player p in PlayerManager.Players)
        {
            SavedPlayer saved = CurServerSave.Players.Find(s => s.SteamID == p.SteamID);
            if (saved != null) p.Holding.Load(saved);
            else p.Holding.Hold(Server.SpawnItem(GameInfo.GetSpawnable("fishingrod"), p.transform.position));
        }
    }

    internal static void Close() => CurServerSave = null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SaveServer(bool autosave)
    {
        var save = new ServerSaveObject
        {
            Name = CurServerSave.Name, Playtime = GetTotalPlaytime(), Money = MoneyManager.Money, Island = OnlineIslandManager.CurIsland,
        };
        foreach (Item item in UnityEngine.Object.FindObjectsByType<Item>(FindObjectsInactive.Exclude))
        {
            Vector3 at = item.transform.position;
            if (item.IsSpawned && !item.IsDestroying && item.Holder == null)
                save.WorldItems.Add(new SavedWorldItem { Item = SavedItem.Of(item), Position = new[] { at.x, at.y, at.z } });
        }
        foreach (Player p in PlayerManager.Players)
            save.Players.Add(new SavedPlayer
            {
                SteamID = p.SteamID, HeldItem = SavedItem.Of(p.Holding.HeldItem),
                InventoryItems = p.Holding.Slots.Select(s => SavedItem.Of(s.Item)).ToList(),
            });
        string path = PathOf(save.Name);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, JsonSerializer.Serialize(save, Json));
        CurServerSave = save;
        _since = Time.time;
        if (!autosave) ChatManager.ChatMessage("Game saved.");
    }
}

/// <summary>One item in a save; an empty hotbar slot is one that does not exist.</summary>
public class SavedItem
{
    public bool Exists;
    public int ItemID;
    /// <summary>The item's randomised weight.</summary>
    public float Weight = 1f;
    public bool Dead, Drip;

    internal static SavedItem Of(Item item) => item == null ? new SavedItem() : new SavedItem
    {
        Exists = true, ItemID = item.ID, Weight = item.RandomizedWeight,
        Dead = item.Creature != null && item.Creature.IsDead, Drip = item.Creature != null && item.Creature.IsDrip,
    };

    internal Item Spawn(Vector3 position)
    {
        if (!Exists) return null;
        Item item = Server.SpawnItem(GameInfo.GetSpawnable(ItemID), position);
        if (item is Creature c) c.LoadFromSave(this);
        return item;
    }
}

public class SavedWorldItem
{
    public SavedItem Item;
    public float[] Position;
}

public class SavedPlayer
{
    public ulong SteamID;
    public SavedItem HeldItem;
    public List<SavedItem> InventoryItems = new List<SavedItem>();
}

public class Server : NetworkBehaviour
{
    public static Server Instance { get; private set; }

    private void Awake() => Instance = this;

    /// <summary>A new item from its prefab, spawned on the network.</summary>
    internal static T SpawnItem<T>(T prefab, Vector3 position) where T : Item
    {
        T item = Instantiate(prefab, position, Quaternion.identity);
        Instance.Spawn(item.gameObject);
        return item;
    }

    /// <summary>A player's hit on a creature, sent to the server.</summary>
    public void HitCreature(Creature creature, Player player, int damage) => RpcLogic___HitCreature_2773813024(creature, player, damage);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RpcLogic___HitCreature_2773813024(Creature creature, Player player, int damage)
    {
        if (creature == null || creature.IsDead) return;
        creature._hp.Value -= damage;
        if (creature._hp.Value <= 0) creature.OnDeath(player);
    }
}

public class MoneyManager : NetworkBehaviour
{
    public static MoneyManager Instance { get; private set; }
    /// <summary>This game's copy of the money; _money is the server's, synced to everyone.</summary>
    public static int Money { get; private set; }
    public SyncVar<int> _money = new SyncVar<int>(0);
    /// <summary>The Steam channel the game's own network traffic uses.</summary>
    private const int GameChannel = 0;

    private void Awake() => Instance = this;

    /// <summary>The sync of _money between running copies: the host's game sends it to the lobby's other members each second
    /// of game time, a guest's game takes it from the lobby owner.</summary>
    private void Update()
    {
        CSteamID lobby = SteamManager.CurrentLobbyID;
        if (lobby == CSteamID.Nil) return;
        if (IsServerInitialized)
        {
            if (Time.frameCount % 60 != 0) return;
            GCHandle value = GCHandle.Alloc(BitConverter.GetBytes(_money.Value), GCHandleType.Pinned);
            for (int i = 0; i < SteamMatchmaking.GetNumLobbyMembers(lobby); i++)
            {
                var to = new SteamNetworkingIdentity();
                to.SetSteamID64(SteamMatchmaking.GetLobbyMemberByIndex(lobby, i).m_SteamID);
                if (to.GetSteamID64() != SteamUser.GetSteamID().m_SteamID)
                    SteamNetworkingMessages.SendMessageToUser(ref to, value.AddrOfPinnedObject(), sizeof(int), 8, GameChannel);
            }
            value.Free();
            return;
        }
        var messages = new IntPtr[16];
        for (int i = 0, n = SteamNetworkingMessages.ReceiveMessagesOnChannel(GameChannel, messages, messages.Length); i < n; i++)
        {
            SteamNetworkingMessage_t m = SteamNetworkingMessage_t.FromIntPtr(messages[i]);
            if (m.m_identityPeer.GetSteamID64() == SteamMatchmaking.GetLobbyOwner(lobby).m_SteamID && m.m_cbSize == sizeof(int))
                Money = _money.Value = Marshal.ReadInt32(m.m_pData);
            SteamNetworkingMessage_t.Release(messages[i]);
        }
    }

    public static void AddMoney(int amount, Player player) => Money = Instance._money.Value += amount;

    public static void RemoveMoney(int amount, Player player) => Money = Instance._money.Value -= amount;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SellItem(Item item)
    {
        int worth = item.TotalWorth;
        AddMoney(worth, item.LastHolder);
        ChatManager.ChatMessage($"Sold {item.GetName()} for ${worth}.");
        item.DestroyItem(2);
    }
}

public class IslandInfo
{
    public string Name;
    public Island Island;
}

public class IslandManager : MonoBehaviour
{
    internal static IslandManager _instance;
    internal IslandInfo[] _islandInfos = new IslandInfo[0];

    /// <summary>The islands are all in the scene here, so they are loading only until the world is there.</summary>
    public static bool IsLoading => _instance == null;

    private void Awake() => _instance = this;

    public static bool IsMainIsland(byte island) => _instance != null && island < _instance._islandInfos.Length;

    internal static IslandInfo Get(byte island) => _instance._islandInfos[island];
}

public class OnlineIslandManager : NetworkBehaviour
{
    public static OnlineIslandManager Instance { get; private set; }
    /// <summary>The island loaded now.</summary>
    public static byte ActiveIsland { get; private set; }
    /// <summary>The main island the world is at.</summary>
    public static byte CurIsland { get; private set; }

    private void Awake() => Instance = this;

    /// <summary>Everyone travels to the main island: they arrive on its shore, the boat moors at its dock.</summary>
    public static void TpToSpecificIsland(byte island)
    {
        if (!IslandManager.IsMainIsland(island)) return;
        IslandInfo info = IslandManager.Get(island);
        ActiveIsland = CurIsland = island;
        Island.CurIsland = info.Island;
        foreach (Player p in PlayerManager.Players)
            p.transform.SetPositionAndRotation(Island.IslandPos + Island.Arrival, Quaternion.identity);
        if (BoatManager.Boat != null) BoatManager.Boat.transform.position = Island.IslandPos + Island.Dock;
        ChatManager.ChatMessage($"Welcome to {info.Name}!");
    }
}

public class Island : MonoBehaviour
{
    internal static readonly Vector3 Arrival = new Vector3(0f, 1f, -10f), Dock = new Vector3(0f, 0f, -45f);

    public static Island CurIsland { get; internal set; }
    /// <summary>The current island's origin.</summary>
    public static Vector3 IslandPos => CurIsland != null ? CurIsland.transform.position : Vector3.zero;
    public bool IsMini;
}

public static class GameInfo
{
    public static LayerMask LevelLayer => LayerMask.GetMask("Level");
    /// <summary>Every bait, cheapest first.</summary>
    public static readonly List<BaitInfo> AllBaits = new List<BaitInfo>();
    internal static readonly List<Item> Spawnables = new List<Item>();

    public static int GetIndexOfBait(BaitInfo bait) => AllBaits.IndexOf(bait);

    public static Item GetSpawnable(int id) => Spawnables.Find(i => i.ID == id);

    /// <summary>By prefab name, ignoring case and spaces, as chat commands type it.</summary>
    public static Item GetSpawnable(string name) =>
        Spawnables.Find(i => string.Equals(i.name.Replace(" ", ""), name.Replace(" ", ""), StringComparison.OrdinalIgnoreCase));
}

public static class WaterManager
{
    /// <summary>The sea is calm and at height 0 everywhere.</summary>
    public static float GetWaterHeight(Vector3 position) => 0f;
}

public class ShaderManager : MonoBehaviour
{
    internal static ShaderManager _instance;
    /// <summary>The sun.</summary>
    internal Transform _mainLight;

    private void Awake() => _instance = this;
}

public static class ParticleManager
{
    public class Particles
    {
        public ParticleSystem ParticleSystem;
    }

    internal static readonly Dictionary<string, Particles> _particles = new Dictionary<string, Particles>();

    /// <summary>Plays the named effect at a point.</summary>
    public static void Play(string name, Vector3 position)
    {
        ParticleSystem ps = _particles[name].ParticleSystem;
        ps.transform.position = position;
        ps.Play();
    }
}

public class SteamManager : MonoBehaviour
{
    /// <summary>The Steam lobby of this game; Nil when playing alone.</summary>
    public static CSteamID CurrentLobbyID { get; internal set; }

    /// <summary>Steam's callbacks run on the game's frames.</summary>
    private void Update() => SteamAPI.RunCallbacks();

    public static bool IsCurrentLobbyMember(CSteamID user)
    {
        for (int i = 0; i < SteamMatchmaking.GetNumLobbyMembers(CurrentLobbyID); i++)
            if (SteamMatchmaking.GetLobbyMemberByIndex(CurrentLobbyID, i) == user) return true;
        return false;
    }
}

public static class ConnectionManager
{
    /// <summary>Whether the game talks through Steam (a lobby) rather than playing offline.</summary>
    public static bool IsUsingSteam { get; internal set; }
}

public static class BoatManager
{
    public static Boat Boat { get; internal set; }
}

public class Boat : MonoBehaviour
{
    public SkinPreset SkinPreset;
}
