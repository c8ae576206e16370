// Stands in for part of How to Fish's Assembly-CSharp: the player, what it holds, its hotbar, looking and using, its UI and chat.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using FishNet.Object;
using UnityEngine;

public class Player : NetworkBehaviour
{
    /// <summary>How far a player reaches to use or punch a thing.</summary>
    private const float Reach = 4f;

    public static Player LocalPlayer { get; private set; }

    public ulong SteamID { get; internal set; }
    public string SteamName { get; internal set; }
    public Rigidbody Rigidbody => GetComponent<Rigidbody>();
    public Transform Transform => transform;
    public PlayerHolding Holding => GetComponent<PlayerHolding>();
    /// <summary>The thing the player looks at and could use, or null.</summary>
    public Interactable LookingAt { get; private set; }

    public bool BlockInputs
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => PlayerThinking.IsThinking;
    }

    private void Awake()
    {
        LocalPlayer = this;
        PlayerManager.Players.Add(this);
    }

    private void OnDestroy()
    {
        PlayerManager.Players.Remove(this);
        if (LocalPlayer == this) LocalPlayer = null;
    }

    private void Update()
    {
        if (this != LocalPlayer) return;    // another machine's player: its own game takes its input
        Look();
        if (Input.GetKeyDown(KeyCode.E)) Use();
        if (Input.GetMouseButtonDown(0)) Punch();
    }

    /// <summary>Hovers what the camera points at within reach, and lets go of what it pointed at before.</summary>
    public void Look()
    {
        Camera cam = Camera.main;
        Interactable seen = null;
        if (!BlockInputs && cam != null && Physics.Raycast(cam.transform.position, cam.transform.forward, out RaycastHit hit, Reach,
                LayerMask.GetMask("Interactable"), QueryTriggerInteraction.Collide))
            seen = FindObjectsByType<Interactable>(FindObjectsInactive.Exclude).FirstOrDefault(i => i._interactCol == hit.collider);
        if (seen == LookingAt) return;
        if (LookingAt != null) LookingAt.UnHover();
        LookingAt = seen;
        if (seen != null) seen.Hover();
    }

    /// <summary>The interact key: uses what the player looks at.</summary>
    public void Use()
    {
        if (!BlockInputs && LookingAt != null) LookingAt.Interact(this);
    }

    /// <summary>Left click: punches the creature ahead, within reach; true when it landed.</summary>
    public bool Punch()
    {
        Camera cam = Camera.main;
        if (BlockInputs || cam == null || !Physics.Raycast(cam.transform.position, cam.transform.forward, out RaycastHit hit, Reach,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore) || ItemManager.Get(hit.collider) is not Creature creature)
            return false;
        Hit(creature);
        return true;
    }

    /// <summary>A punch at the creature; the server deals it.</summary>
    public void Hit(Creature creature) => Server.Instance.HitCreature(creature, this, 25);
}

/// <summary>The item in the player's hand and the hotbar slots beside it.</summary>
public class PlayerHolding : MonoBehaviour
{
    public Item HeldItem { get; private set; }
    public InventorySlot[] Slots = new InventorySlot[0];
    internal Transform _hand;

    private Player Owner => GetComponent<Player>();

    /// <summary>Takes the item in hand, off the hotbar if it is there; what was held goes to a free hotbar slot, or is
    /// dropped when there is none.</summary>
    public void Hold(Item item)
    {
        if (HeldItem == item) return;
        Array.Find(Slots, s => s.Item == item)?.SetItem(null);
        if (HeldItem != null)
        {
            int free = Array.FindIndex(Slots, s => s.Item == null);
            if (free >= 0) PutInSlot(free);
            else Drop();
        }
        HeldItem = item;
        item.gameObject.SetActive(true);
        item.transform.SetParent(_hand, false);
        item.transform.localPosition = Vector3.zero;
        item.SetHolder(Owner);
    }

    /// <summary>Drops the held item at the player's feet, a step ahead.</summary>
    public Item Drop()
    {
        Item item = HeldItem;
        if (item == null) return null;
        Release(item);
        item.transform.SetParent(null, true);
        item.transform.position = transform.position + transform.forward * 1.2f + Vector3.up * 0.3f;
        return item;
    }

    /// <summary>Puts the held item into hotbar slot n; what the slot held comes to hand.</summary>
    public void PutInSlot(int n)
    {
        Item stored = Slots[n].Item, held = HeldItem;
        if (held != null)
        {
            Release(held);
            held.gameObject.SetActive(false);
        }
        Slots[n].SetItem(held);
        if (stored != null) Hold(stored);
    }

    /// <summary>The first item of that kind in hand or on the hotbar.</summary>
    public T Find<T>() where T : Item =>
        HeldItem as T ?? Slots.Select(s => s.Item as T).FirstOrDefault(i => i != null);

    internal void Release(Item item)
    {
        if (HeldItem != item) return;
        HeldItem = null;
        item.SetHolder(null);
    }

    internal void Load(SavedPlayer saved)
    {
        for (int i = 0; i < Slots.Length && i < saved.InventoryItems.Count; i++)
        {
            Item item = saved.InventoryItems[i].Spawn(transform.position);
            if (item == null) continue;
            item.gameObject.SetActive(false);
            Slots[i].SetItem(item);
        }
        Item held = saved.HeldItem.Spawn(transform.position);
        if (held != null) Hold(held);
    }
}

/// <summary>A hotbar slot: shows its item's mesh to the UI camera.</summary>
public class InventorySlot : MonoBehaviour
{
    internal MeshFilter _filter;
    internal Renderer _renderer;

    public Item Item { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetItem(Item item)
    {
        Item = item;
        _filter.sharedMesh = item != null ? item.Mesh : null;
        _renderer.enabled = item != null;
    }
}

public static class PlayerManager
{
    public static readonly List<Player> Players = new List<Player>();
}

public static class PlayerCamera
{
    /// <summary>true frees the cursor for a menu; false locks it back to the camera.</summary>
    public static void ToggleMouse(bool free)
    {
        Cursor.lockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = free;
    }
}

/// <summary>The game's own journal view (Tab). While the player is thinking, the game takes no input.</summary>
public class PlayerThinking : MonoBehaviour
{
    public static bool IsThinking { get; private set; }

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Tab)) IsThinking = !IsThinking;
    }
}

/// <summary>The look-at prompt, the money and the latest chat lines on screen.</summary>
public class PlayerUI : MonoBehaviour
{
    public static string LookAtText { get; private set; }

    /// <summary>Shows the prompt (in the game it floats by the target).</summary>
    public static void SetLookAtText(string text, Transform target) => LookAtText = text;

    /// <summary>Hides the prompt, unless another prompt has taken its place meanwhile.</summary>
    public static void HideLookAtText(string text)
    {
        if (LookAtText == text) LookAtText = null;
    }

    private void OnGUI()
    {
        if (LookAtText != null) GUI.Box(new Rect(Screen.width / 2f - 150, Screen.height / 2f + 30, 300, 48), LookAtText);
        GUILayout.BeginArea(new Rect(10, Screen.height - 160, 600, 150));
        GUILayout.Label("$" + MoneyManager.Money);
        foreach (string line in ChatManager.Lines.Skip(Math.Max(0, ChatManager.Lines.Count - 5))) GUILayout.Label(line);
        GUILayout.EndArea();
    }
}

public static class SpriteManager
{
    /// <summary>The key glyph shown in prompts for picking up and using.</summary>
    public static string GetPickUpInput() => "[E]";
}

/// <summary>Something a player can look at for a prompt and use: the look hits its collider. The fields are the scene's wiring.</summary>
public class Interactable : MonoBehaviour
{
    internal Collider _interactCol;
    internal GameObject[] _modelsToOutline;
    internal Transform _textTarget;
    protected bool _isHovering;

    protected Transform TextTarget => _textTarget != null ? _textTarget : transform;

    public virtual void Hover() => _isHovering = true;

    public virtual void UnHover() => _isHovering = false;

    public virtual void Interact(Player player) { }

    protected virtual void OnDestroy() { }
}

public static class ChatManager
{
    /// <summary>Every line the chat showed, oldest first.</summary>
    public static readonly List<string> Lines = new List<string>();

    public static void ChatMessage(string message) => Lines.Add(message);
}
