// Stands in for How to Fish's scenes and assets (stand-in only, not a game type): a plain world and the player's actions in it.
using System;
using System.Collections.Generic;
using System.Linq;
using FishNet;
using FishNet.Managing.Client;
using FishNet.Object;
using Steamworks;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>Stand-in only. A host program or a test starts a world with it (five main islands, the last two saltwater, each
/// with ground, a bait shop, a TNT shop and a shopkeeper; a slot machine on the first; the boat) and makes the player act.
/// Each action goes through the game's own code, which is where the behaviour lives.</summary>
public static class StandInWorld
{
    /// <summary>The lobby a game opens when the Steam settings put this user in one.</summary>
    private const ulong LobbyId = 109775241021923328UL;

    // name, kind, length (m), weight (kg), worth, hit points, boss
    private static readonly (string, Type, float, float, int, int, BossType)[] Creatures =
    {
        ("Perch", typeof(Fish), 0.3f, 0.4f, 12, 20, BossType.None),
        ("Carp", typeof(Fish), 0.6f, 3f, 25, 40, BossType.None),
        ("Trout", typeof(RunningFish), 0.5f, 1.5f, 30, 30, BossType.None),
        ("Pike", typeof(AttackingFish), 1.2f, 8f, 55, 80, BossType.None),
        ("Crayfish", typeof(Crab), 0.15f, 0.1f, 8, 10, BossType.None),
        ("Catfish", typeof(Fish), 1.5f, 20f, 70, 120, BossType.None),
        ("Sturgeon", typeof(RunningFish), 2f, 40f, 120, 160, BossType.None),
        ("Mackerel", typeof(Fish), 0.4f, 1f, 18, 25, BossType.None),
        ("Tuna", typeof(RunningFish), 1.8f, 60f, 110, 150, BossType.None),
        ("Barracuda", typeof(AttackingFish), 1.4f, 12f, 80, 90, BossType.None),
        ("Shore Crab", typeof(Crab), 0.25f, 0.5f, 15, 15, BossType.None),
        ("Lake Serpent", typeof(Fish), 6f, 400f, 1000, 600, BossType.LakeSerpent),
        ("Kraken", typeof(Creature), 8f, 900f, 2000, 900, BossType.Kraken),
    };

    // name, cost, catches with their weights
    private static readonly (string, int, (string, float)[])[] Baits =
    {
        ("Worm", 10, new[] { ("Perch", 40f), ("Carp", 25f), ("Trout", 20f), ("Crayfish", 10f), ("Old Boot", 5f) }),
        ("Minnow", 40, new[] { ("Carp", 20f), ("Pike", 25f), ("Catfish", 25f), ("Sturgeon", 15f), ("Lake Serpent", 2f) }),
        ("Squid", 100, new[] { ("Mackerel", 35f), ("Tuna", 20f), ("Barracuda", 20f), ("Shore Crab", 25f), ("Gold Coin", 3f), ("Kraken", 2f) }),
        // A special bait: too few catches to be a general lure.
        ("Glow Jig", 250, new[] { ("Tuna", 60f), ("Barracuda", 40f) }),
    };

    private static readonly string[] IslandNames = { "Pebble Isle", "Reed Island", "Mossy Key", "Coral Atoll", "Storm Reef" };

    private static GameObject _root, _content;

    public static Player Me => Player.LocalPlayer;
    public static Item Held => Me.Holding.HeldItem;
    public static int Money => MoneyManager.Money;
    /// <summary>Every chat line the game showed in this world, oldest first.</summary>
    public static IReadOnlyList<string> Chat => ChatManager.Lines;
    /// <summary>The look-at prompt on screen, or null.</summary>
    public static string Prompt => PlayerUI.LookAtText;

    /// <summary>The game starts up and loads its assets: items, creatures, baits and their catch tables. As in the game, this
    /// comes before BepInEx loads the plugins; StartHosted does it when it has not happened (or EngineLoop.Reset undid it).</summary>
    public static void Boot()
    {
        if (_content != null) return;
        GameInfo.AllBaits.Clear();
        GameInfo.Spawnables.Clear();
        _content = new GameObject("Assets");
        _content.SetActive(false);
        BuildContent();
    }

    /// <summary>Starts a world from the named save, or a new world of that name, with this machine's Steam user as the player.
    /// asHost: false joins as a guest instead: no server and no save.</summary>
    public static void StartHosted(string saveName, bool asHost = true)
    {
        Boot();
        Leave();
        ChatManager.Lines.Clear();
        SlotMachineManager.RollEndsAt = 0f;
        InstanceFinder.IsServerStarted = asHost;
        InstanceFinder.IsClientStarted = true;
        _root = new GameObject("How to Fish");
        InstanceFinder.ClientManager = Child("Network", _root.transform, Vector3.zero).AddComponent<ClientManager>();
        GameObject managers = Child("Managers", _root.transform, Vector3.zero);
        managers.AddComponent<NetworkObject>();
        managers.AddComponent<Server>();
        managers.AddComponent<SteamManager>();
        managers.AddComponent<MoneyManager>();
        managers.AddComponent<OnlineIslandManager>();
        managers.AddComponent<IslandManager>();
        managers.AddComponent<PlayerUI>();
        managers.AddComponent<ShaderManager>()._mainLight = Child("Sun", _root.transform, new Vector3(0f, 100f, 0f)).AddComponent<Light>().transform;
        ParticleManager._particles["Smoke"] = new ParticleManager.Particles
        {
            ParticleSystem = Child("Smoke", _root.transform, Vector3.zero).AddComponent<ParticleSystem>(),
        };
        ParticleManager._particles["Smoke"].ParticleSystem.GetComponent<ParticleSystemRenderer>().sharedMaterial = Paint("Smoke", Color.gray);
        Server.Instance.Spawn(managers);
        BuildIslands();
        var lobby = new CSteamID(LobbyId);
        SteamManager.CurrentLobbyID = SteamMatchmaking.GetNumLobbyMembers(lobby) > 0 ? lobby : CSteamID.Nil;
        ConnectionManager.IsUsingSteam = SteamManager.CurrentLobbyID != CSteamID.Nil;
        // The host's world holds the lobby's other players too; the local player comes last, as it is the LocalPlayer.
        for (int i = 0; asHost && i < SteamMatchmaking.GetNumLobbyMembers(lobby); i++)
            if (SteamMatchmaking.GetLobbyMemberByIndex(lobby, i) != SteamUser.GetSteamID()) BuildGuest(SteamMatchmaking.GetLobbyMemberByIndex(lobby, i).m_SteamID);
        BuildPlayer();
        if (asHost) SaveManager.LoadServer(saveName);
        else OnlineIslandManager.TpToSpecificIsland(0);
    }

    /// <summary>Leaves the world without saving; its objects are gone at the end of the frame.</summary>
    public static void Leave()
    {
        foreach (Item item in Object.FindObjectsByType<Item>(FindObjectsInactive.Exclude)) Object.Destroy(item.gameObject);
        Object.Destroy(_root);
        PlayerManager.Players.Clear();
        SaveManager.Close();
        SteamManager.CurrentLobbyID = CSteamID.Nil;
        ConnectionManager.IsUsingSteam = false;
        InstanceFinder.IsServerStarted = InstanceFinder.IsClientStarted = false;
        InstanceFinder.ClientManager = null;
    }

    /// <summary>A new item of that name in hand; a creature comes dead, as if just caught.</summary>
    public static Item Give(string itemName)
    {
        Item item = Server.SpawnItem(Spawnable(itemName), Me.transform.position);
        if (item is Creature c) c.ServerKillOnSpawn();
        Me.Holding.Hold(item);
        return item;
    }

    public static void Hold(Item item) => Me.Holding.Hold(item);

    /// <summary>The rod comes to hand with that bait on, and something from the bait's table bites and hangs on the line.</summary>
    public static Item Bite(string baitName)
    {
        FishingRod rod = Rod();
        rod.Bait.SetInfo(GameInfo.AllBaits.FirstOrDefault(b => b.name.Equals(baitName, StringComparison.OrdinalIgnoreCase))
            ?? throw new ArgumentException($"no bait '{baitName}' (there are: {string.Join(", ", GameInfo.AllBaits.Select(b => b.name))})"));
        return CreatureManager.Bite(rod.Bait);
    }

    /// <summary>A boss takes the bait (the lake's on a freshwater island, the sea's on a saltwater one) and its fight
    /// starts; Land() ends it.</summary>
    public static Creature BossFight()
    {
        FishingRod rod = Rod();
        List<(BaitInfo Bait, Item Boss)> bosses = GameInfo.AllBaits
            .SelectMany(b => b.ItemWeights.Where(w => w.Fishable.ItemToSpawn is Creature { BossType: not BossType.None }).Select(w => (b, w.Fishable.ItemToSpawn)))
            .ToList();
        var (bait, boss) = bosses[OnlineIslandManager.CurIsland < 3 ? 0 : bosses.Count - 1];
        rod.Bait.SetInfo(bait);
        CreatureManager.HookItem(boss, rod.Bait);
        return rod.Bait.ServerItemOnBait as Creature;
    }

    /// <summary>Reels in what hangs on the line and punches it until it dies: a catch ends up in hand, a boss lies on the
    /// shore. Null when nothing bit.</summary>
    public static Item Land()
    {
        Item item = Me.Holding.Find<FishingRod>()?.ReelIn();
        if (item is Creature c)
            while (!c.IsDead) Me.Hit(c);
        if (item != null && (item.Creature == null || item.Creature.BossType == BossType.None)) Me.Holding.Hold(item);
        return item;
    }

    /// <summary>Sells what is in hand; returns the money it brought (0 with empty hands).</summary>
    public static int Sell()
    {
        Item item = Me.Holding.HeldItem;
        if (item == null) return 0;
        int before = Money;
        MoneyManager.SellItem(item);
        return Money - before;
    }

    /// <summary>Throws the TNT in hand (or a new stick) a few metres ahead and sets it off; returns the dead creatures the
    /// blast brought up.</summary>
    public static List<Creature> Tnt()
    {
        int before = Creature.DeadCreatures.Count;
        Item tnt = Me.Holding.HeldItem != null && Me.Holding.HeldItem.Explosive != null ? Me.Holding.Drop() : Server.SpawnItem(Spawnable("TNT"), Vector3.zero);
        tnt.transform.position = Me.transform.position + Me.transform.forward * 10f;
        tnt.Explosive.ForceExplosion(Me);
        return Creature.DeadCreatures.Skip(before).ToList();
    }

    /// <summary>Drops the held item into the slot machine; true when the machine took it.</summary>
    public static bool SlotMachine()
    {
        Item item = Me.Holding.Drop();
        if (item == null) return false;
        var machine = Object.FindFirstObjectByType<global::SlotMachine>();
        item.transform.position = machine.transform.position;
        machine.OnTriggerStay(item.GetComponent<Collider>());
        return item.IsDestroying;
    }

    /// <summary>Puts the held item into hotbar slot n (0 to 3); what the slot held comes to hand.</summary>
    public static void Hotbar(int slot) => Me.Holding.PutInSlot(slot);

    public static void Save() => SaveManager.SaveServer(false);

    /// <summary>Everyone travels to main island n (0 to 4).</summary>
    public static void Teleport(int island) => OnlineIslandManager.TpToSpecificIsland((byte)island);

    /// <summary>Walks up to the thing and looks at it; true when the player now looks at something to use.</summary>
    public static bool LookAt(GameObject target)
    {
        BoxCollider box = target.GetComponentInChildren<Interactable>() is Interactable it && it.GetComponent<BoxCollider>() is BoxCollider own
            ? own : target.GetComponentInChildren<BoxCollider>();
        Vector3 aim = box != null ? box.transform.TransformPoint(box.center) : target.transform.position;
        Vector3 size = box != null ? Vector3.Scale(box.size, box.transform.lossyScale) : Vector3.zero;
        Transform me = Me.transform;
        Vector3 away = me.position - aim;
        away.y = 0f;
        float stand = 1.5f + Mathf.Max(Mathf.Abs(size.x), Mathf.Abs(size.z)) / 2f;
        if (away.magnitude > stand) me.position = new Vector3(aim.x, me.position.y, aim.z) + away.normalized * stand;
        me.rotation = Quaternion.LookRotation(-away);
        Camera.main.transform.LookAt(aim);
        Me.Look();
        return Me.LookingAt != null;
    }

    /// <summary>Looks at the nearest thing whose name (or item name) has that text in it, a usable one first.</summary>
    public static bool LookAt(string name)
    {
        bool Named(string n) => n != null && n.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0;
        Transform found = Object.FindObjectsByType<Transform>(FindObjectsInactive.Exclude)
            .Where(t => (Named(t.name) || Named(t.GetComponent<Item>()?.GetName())) && !t.IsChildOf(Me.transform))
            .OrderBy(t => t.GetComponentInChildren<Interactable>() == null)
            .ThenBy(t => (t.position - Me.transform.position).sqrMagnitude)
            .FirstOrDefault();
        return found != null && LookAt(found.gameObject);
    }

    /// <summary>The interact key.</summary>
    public static void Interact() => Me.Use();

    /// <summary>Walks up to the nearest thing of that name and punches it; true when a creature took the punch.</summary>
    public static bool Punch(string name)
    {
        LookAt(name);
        return Me.Punch();
    }

    private static FishingRod Rod()
    {
        FishingRod rod = Me.Holding.Find<FishingRod>() ?? throw new InvalidOperationException("the player has no fishing rod (Give(\"Fishing Rod\"))");
        Me.Holding.Hold(rod);
        return rod;
    }

    private static Item Spawnable(string name) => GameInfo.GetSpawnable(name)
        ?? throw new ArgumentException($"no item '{name}' (there are: {string.Join(", ", GameInfo.Spawnables.Select(i => i.GetName()))})");

    // ---- the world ----

    private static void BuildContent()
    {
        Material plain = Paint("Plain", new Color(0.6f, 0.6f, 0.65f)), drip = Paint("Drip", new Color(1f, 0.8f, 0.2f));

        var rod = (FishingRod)NewItem(typeof(FishingRod), "Fishing Rod", new Vector3(0.05f, 0.05f, 1.8f), 20, plain);
        rod._skinPreset = Skins("Rod skins", ("Birch", Rarity.Common), ("Bamboo", Rarity.Uncommon), ("Carbon", Rarity.Rare), ("Golden", Rarity.Legendary));
        GameObject bait = Child("Bait", rod.transform, new Vector3(0f, 0f, 0.9f));
        bait.AddComponent<MeshFilter>();
        bait.AddComponent<MeshRenderer>().sharedMaterial = plain;
        bait.AddComponent<Bait>();
        NewItem(typeof(Item), "TNT", new Vector3(0.2f, 0.3f, 0.2f), 5, Paint("TNT", Color.red)).gameObject.AddComponent<Explosive>();
        Item coin = NewItem(typeof(Item), "Gold Coin", new Vector3(0.05f, 0.01f, 0.05f), 50, drip);
        coin._currency = Currency.Money;
        var fishables = new Dictionary<string, Fishable>
        {
            ["Old Boot"] = Fishable(NewItem(typeof(Item), "Old Boot", new Vector3(0.15f, 0.2f, 0.3f), 1, plain)),
            ["Gold Coin"] = Fishable(coin),
        };
        foreach (var (name, kind, length, kg, worth, hp, boss) in Creatures)
        {
            var c = (Creature)NewItem(kind, name, new Vector3(length * 0.3f, length * 0.3f, length), worth, plain);
            c._weight = kg;
            c._maxHp = hp;
            c._bossType = boss;
            c._disableOnShiny = c.transform.GetChild(0).gameObject;
            c._enableOnShiny = Look(c.gameObject, "Drip", c.Mesh, drip);
            c._enableOnShiny.SetActive(false);
            fishables[name] = Fishable(c);
        }
        foreach (var (name, cost, table) in Baits)
        {
            var info = Asset<BaitInfo>(name);
            info.Cost = cost;
            info.Mesh = new Mesh { name = name, bounds = new Bounds(Vector3.zero, new Vector3(0.04f, 0.04f, 0.08f)) };
            info.ItemWeights.AddRange(table.Select(t => new ItemInfoWeight { Fishable = fishables[t.Item1], Weight = t.Item2 }));
            GameInfo.AllBaits.Add(info);
        }
        bait.GetComponent<Bait>().SetInfo(GameInfo.AllBaits[0]);
        global::SlotMachine.AvailableItems = new Item[] { rod };
    }

    private static void BuildIslands()
    {
        Material wood = Paint("Wood", new Color(0.55f, 0.4f, 0.25f));
        var infos = new IslandInfo[IslandNames.Length];
        for (int i = 0; i < infos.Length; i++)
        {
            GameObject isle = Child(IslandNames[i], _root.transform, new Vector3(i * 2000f, 0f, 0f));
            infos[i] = new IslandInfo { Name = IslandNames[i], Island = isle.AddComponent<Island>() };
            GameObject ground = Child("Ground", isle.transform, Vector3.zero);
            ground.layer = LayerMask.NameToLayer("Level");
            ground.AddComponent<BoxCollider>().size = new Vector3(80f, 2f, 80f);
            BaitInfo sold = GameInfo.AllBaits[(i + 1) / 2];
            Counter<BaitPurchasable>(isle, sold.name + " Shop", new Vector3(8f, 1f, 6f), wood)._bait = sold;
            var tnt = Counter<ItemPurchasable>(isle, "TNT Shop", new Vector3(8f, 1f, 10f), wood);
            tnt._itemToPurchase = GameInfo.GetSpawnable("TNT");
            tnt._price = 25;
            Child("Shopkeeper", isle.transform, new Vector3(10.5f, 1f, 8f)).AddComponent<NPC>();
        }
        IslandManager._instance._islandInfos = infos;
        GameObject slots = Child("Slot Machine", infos[0].Island.transform, new Vector3(-8f, 1f, 6f));
        var trigger = slots.AddComponent<BoxCollider>();
        trigger.isTrigger = true;
        trigger.size = new Vector3(1.5f, 2f, 1.5f);
        slots.AddComponent<global::SlotMachine>();
        Boat boat = Child("Boat", _root.transform, Island.Dock).AddComponent<Boat>();
        boat.SkinPreset = Skins("Boat skins", ("Rowboat", Rarity.Common), ("Pirate", Rarity.Epic), ("Swan", Rarity.Legendary));
        BoatManager.Boat = boat;
    }

    private static void BuildPlayer()
    {
        GameObject go = Child("Player", _root.transform, Vector3.zero);
        go.AddComponent<NetworkObject>();
        go.AddComponent<Rigidbody>();
        var body = go.AddComponent<BoxCollider>();
        body.center = new Vector3(0f, 0.9f, 0f);
        body.size = new Vector3(0.6f, 1.8f, 0.6f);
        var holding = go.AddComponent<PlayerHolding>();
        holding._hand = Child("Hand", go.transform, new Vector3(0.4f, 1.2f, 0.5f)).transform;
        holding.Slots = Enumerable.Range(1, 4).Select(n =>
        {
            var slot = Child("Slot " + n, go.transform, Vector3.zero).AddComponent<InventorySlot>();
            slot._filter = slot.gameObject.AddComponent<MeshFilter>();
            slot._renderer = slot.gameObject.AddComponent<MeshRenderer>();
            slot._renderer.enabled = false;
            slot._renderer.sharedMaterial = Paint("Slot", Color.white);
            return slot;
        }).ToArray();
        go.AddComponent<PlayerThinking>();
        GameObject eyes = Child("Camera", go.transform, new Vector3(0f, 1.6f, 0f));
        eyes.tag = "MainCamera";
        eyes.transform.localRotation = Quaternion.Euler(20f, 0f, 0f);    // resting gaze: the ground a few steps ahead
        eyes.AddComponent<Camera>();
        var player = go.AddComponent<Player>();
        player.SteamID = SteamUser.GetSteamID().m_SteamID;
        player.SteamName = SteamFriends.GetPersonaName();
        Server.Instance.Spawn(go);
    }

    /// <summary>Another machine's player as the host's game knows it: who it is and what it holds.</summary>
    private static void BuildGuest(ulong steamId)
    {
        GameObject go = Child("Player " + steamId, _root.transform, Vector3.zero);
        go.AddComponent<NetworkObject>();
        go.AddComponent<PlayerHolding>()._hand = go.transform;
        go.AddComponent<Player>().SteamID = steamId;
        Server.Instance.Spawn(go);
    }

    private static Item NewItem(Type kind, string name, Vector3 size, int worth, Material paint)
    {
        GameObject go = Child(name.Replace(" ", ""), _content.transform, Vector3.zero);
        go.AddComponent<NetworkObject>();
        go.AddComponent<BoxCollider>().size = size;
        var item = (Item)go.AddComponent(kind);
        item._id = GameInfo.Spawnables.Count;
        item._displayName = name;
        item._worth = worth;
        item._mesh = new Mesh { name = name, bounds = new Bounds(Vector3.zero, size) };
        Look(go, "Model", item._mesh, paint);
        GameInfo.Spawnables.Add(item);
        return item;
    }

    private static GameObject Look(GameObject on, string name, Mesh mesh, Material paint)
    {
        GameObject look = Child(name, on.transform, Vector3.zero);
        look.AddComponent<MeshFilter>().sharedMesh = mesh;
        look.AddComponent<MeshRenderer>().sharedMaterial = paint;
        return look;
    }

    private static T Counter<T>(GameObject isle, string name, Vector3 at, Material paint) where T : Purchasable
    {
        GameObject go = Child(name, isle.transform, at);
        go.layer = LayerMask.NameToLayer("Interactable");
        var box = go.AddComponent<BoxCollider>();
        box.center = new Vector3(0f, 0.5f, 0f);
        box.size = new Vector3(2f, 1f, 1f);
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name, bounds = new Bounds(box.center, box.size) };
        go.AddComponent<MeshRenderer>().sharedMaterial = paint;
        var counter = go.AddComponent<T>();
        counter._interactCol = box;
        counter._modelsToOutline = new[] { go };
        counter._textTarget = go.transform;
        return counter;
    }

    private static Fishable Fishable(Item item)
    {
        var f = Asset<Fishable>(item.name);
        f.ItemToSpawn = item;
        return f;
    }

    private static SkinPreset Skins(string name, params (string Name, Rarity Rarity)[] skins)
    {
        var preset = Asset<SkinPreset>(name);
        preset.Skins.AddRange(skins.Select(s => new Skin { Name = s.Name, Rarity = s.Rarity }));
        return preset;
    }

    private static T Asset<T>(string name) where T : ScriptableObject
    {
        var asset = ScriptableObject.CreateInstance<T>();
        asset.name = name;
        return asset;
    }

    private static Material Paint(string name, Color color)
    {
        var paint = new Material(Shader.Find("Standard")) { name = name };
        paint.SetColor("_Color", color);
        return paint;
    }

    private static GameObject Child(string name, Transform parent, Vector3 localPosition)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        return go;
    }
}
