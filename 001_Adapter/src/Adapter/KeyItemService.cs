using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Configuration;
using HarmonyLib;
using Steamworks;
using UnityEngine;
using DorlaLix.Core;
using DorlaLix.Data;
using DorlaLix.Runtime;

namespace DorlaLix.Adapter
{
    /// <summary>
    /// The web-fishing-only items: the Web Fishing Lure and the Shiny Charm. Each is bought at a display stand the
    /// mod builds on a free spot beside a shop counter (the lure) or behind the shop's NPC (the charm) on the island
    /// that carries it. The buy prompt comes from the same TankInteractable machinery as the cosmetic racks.
    /// </summary>
    internal sealed class KeyItemService : MonoBehaviour
    {
        public static KeyItemService? Instance { get; private set; }

        /// <summary>Toggle the Web Fishing Lure (only used while you own it).</summary>
        public KeyCode LureKey = KeyCode.L;
        /// <summary>Toggle the Shiny Charm with a Ctrl+ chord (so a bare L still toggles the lure).</summary>
        public KeyCode CharmKey = KeyCode.L;
        private Plugin P => Plugin.Instance!;
        /// <summary>Island the stands were last built for; rebuilt when the player moves to another.</summary>
        private int _standIsland = -2;
        /// <summary>Stand retries (rebuild attempts) since this island came up; stops after ten rather than pounding every island forever.</summary>
        private int _standTries;
        /// <summary>Unscaled time of the next retry.</summary>
        private float _nextTry;
        /// <summary>
        /// Throttles the error log to one entry per 10 s of unscaled time.
        /// </summary>
        private float _errorAt;
        private ShopStand? _lureStand, _charmStand;
        /// <summary>Whether this island's stands are the debug ones (shop.here); reset when the player moves to another island.</summary>
        private bool _standsHere;
        private static readonly Color CharmColour = new(0.75f, 0.92f, 1f);

        // Rendering: the charm's orb floats over every opted-in player's head; a switched-on lure renders that player's
        // special baits colour-inverted.
        private readonly Dictionary<ulong, GlowOrb> _orbs = new();
        private readonly Dictionary<ulong, GameObject> _invertedBaits = new();

        /// <summary>Startup self-check: the bait/fishing reflection this depends on.</summary>
        public static void Check()
        {
            Game.Require(typeof(BaitPurchasable), "_bait");
            Game.Require(typeof(ItemPurchasable), "_itemToPurchase");
            Game.Require(typeof(Item), "FishingRod");
            Game.Require(typeof(FishingRod), "Bait");
            Game.Require(typeof(BaitInfo), "Mesh");
            Game.Require(typeof(GameInfo), "AllBaits");
        }

        private void Awake() => Instance = this;

        /// <summary>
        /// The host's TankService copy wins. Clients fall back to the copy NetService received.
        /// </summary>
        public static List<PlayerKeyItems>? Players => TankService.Instance?.KeyItems?.Players ?? NetService.Instance?.ClientKeyItems?.Players;
        public static PlayerKeyItems? Of(ulong id) => Players?.FirstOrDefault(p => p != null && p.SteamId == id);

        private void Update()
        {
            // Outside a world, stands, orbs, inverted baits and HUD lines are all removed every
            // frame.
            if (!Game.InHostedWorld && !Game.InClientWorld) { ClearAll(); return; }
            try
            {
                UpdateStands();
                UpdateVisuals();
                UpdateInput();
            }
            catch (System.Exception e)
            {
                if (Time.unscaledTime >= _errorAt) { AdapterPlugin.Log.LogError("shop: " + e); _errorAt = Time.unscaledTime + 10f; }
            }
        }

        private void UpdateStands()
        {
            int isleIdx = Game.ActiveMainIsland;
            if (isleIdx != _standIsland)
            {
                // Moving island drops the debug placement, resets the retry count and waits 2 s
                // before the first attempt.
                _standsHere = false;
                DestroyStands(); // a world-built stand points at the old island's shop; rebuild on this one
                _standIsland = isleIdx;
                _standTries = 0;
                _nextTry = Time.unscaledTime + 2f;
            }
            if (isleIdx < 0) return;
            // A negative WfLureIsland means the last main island. For example, with 5 main islands
            // the lure goes on island 4.
            int lureIsleTarget = P.Mapping.WfLureIsland < 0 ? Game.MainIslandCount - 1 : P.Mapping.WfLureIsland;
            bool needLure = isleIdx == lureIsleTarget && _lureStand == null;
            bool needCharm = isleIdx == P.Mapping.ShinyCharmIsland && _charmStand == null;
            if (_standsHere || !(needLure || needCharm) || Time.unscaledTime < _nextTry || _standTries >= 10) return;
            _nextTry = Time.unscaledTime + 3f;
            // Attempts run 3 s apart, so the tenth comes about 2 + 9 × 3 = 29 s after arrival. The
            // warning is logged once, and that attempt still runs.
            if (++_standTries == 10)
                AdapterPlugin.Log.LogWarning($"shop: no How to Fish shop or NPC found on island {isleIdx}; the mod's stand isn't placed there");
            var counter = FindShop(out var palette);
            // The lure needs a counter. The charm can anchor on an NPC alone.
            if (needLure && counter != null) _lureStand = BuildLure(counter, palette);
            if (needCharm) _charmStand = BuildCharm(counter);
        }

        /// <summary>The lure stand, on a free patch of ground beside the given counter.</summary>
        private ShopStand? BuildLure(Purchasable counter, Material? palette) => Build(counter, BesideCounter(counter.transform, +1),
            "DorlaLix Web Fishing Lure", LureDisplay(palette), LurePrompt, UseLure);

        /// <summary>
        /// The charm stand goes behind the shop's NPC, else beside the given counter. Returns null when there is
        /// neither an NPC nor a counter to anchor on.
        /// </summary>
        private ShopStand? BuildCharm(Purchasable? counter)
        {
            var npc = FindNpc();
            if (npc == null && counter == null) return null;
            var glow = GlowOrb.Create("Shiny Charm display", 0.12f, CharmColour);
            if (npc != null)
                return Build(npc, BehindNpc(npc.transform), "DorlaLix Shiny Charm", glow.gameObject, CharmPrompt, UseCharm);
            // Side -1 puts the charm on the opposite side of the counter from the lure, which uses
            // +1.
            return Build(counter!, BesideCounter(counter!.transform, -1), "DorlaLix Shiny Charm", glow.gameObject, CharmPrompt, UseCharm);
        }

        /// <summary>The active NPC nearest the island's origin (within 500 m).</summary>
        private static NPC? FindNpc()
        {
            var origin = Game.IslandOrigin;
            return UnityEngine.Object.FindObjectsByType<NPC>(FindObjectsInactive.Exclude)
                .Where(n => n != null && n.isActiveAndEnabled && Flat(n.transform.position - origin) < 500f)
                .OrderBy(n => Flat(n.transform.position - origin)).FirstOrDefault();
        }

        /// <summary>The anchor's right/forward axes, flattened to the level.</summary>
        private static (Vector3 Right, Vector3 Forward) Axes(Transform a)
        {
            var r = a.right; r.y = 0f; var f = a.forward; f.y = 0f;
            // An axis pointing almost straight up or down flattens to near zero length, so a world
            // axis is used instead of normalizing it.
            if (r.sqrMagnitude < 1e-3f) r = Vector3.right;
            if (f.sqrMagnitude < 1e-3f) f = Vector3.forward;
            return (r.normalized, f.normalized);
        }

        /// <summary>Candidates either side of a counter: past each end first (beside a counter beats over the back of it), then over its back.</summary>
        private static Vector3[] BesideCounter(Transform a, int side)
        {
            var (r, f) = Axes(a);
            // For side +1 the order is: 1.6 m and 2.6 m right, 1.6 m left, 1.6 m ahead, 1.6 m
            // behind, then 3.6 m right.
            return new[] { r * 1.6f * side, r * 2.6f * side, -r * 1.6f * side, f * 1.6f, -f * 1.6f, r * 3.6f * side };
        }

        /// <summary>Behind the NPC first, then off each shoulder.</summary>
        private static Vector3[] BehindNpc(Transform a)
        {
            var (r, f) = Axes(a);
            return new[] { -f * 1.4f, -f * 2f, -f * 1.4f + r * 0.9f, -f * 1.4f - r * 0.9f, -f * 2.6f, r * 1.6f, -r * 1.6f };
        }

        /// <summary>
        /// The counter the lure stand goes beside: a bait or item counter on this island that isn't on the boat,
        /// preferring the bait counter closest to the island's origin; otherwise the one with the most counters
        /// around it, then the nearest.
        /// </summary>
        private static Purchasable? FindShop(out Material? palette)
        {
            palette = null;
            var origin = Game.IslandOrigin;
            var all = Counters();
            var onIsle = all.Where(p => p is BaitPurchasable || p is ItemPurchasable).ToList();
            // Any bait counter wins outright. Only without one are counters ranked by how many
            // others lie within 12 m.
            var pick = onIsle.Where(p => p is BaitPurchasable).OrderBy(p => Flat(p.transform.position - origin)).FirstOrDefault()
                ?? onIsle.OrderByDescending(p => Neighbours(p, all)).ThenBy(p => Flat(p.transform.position - origin)).FirstOrDefault();
            if (pick != null)
                palette = pick.GetComponentsInChildren<Renderer>().Select(r => r.sharedMaterial).FirstOrDefault(m => m != null);
            return pick;
        }

        private static List<Purchasable> Counters()
        {
            var origin = Game.IslandOrigin;
            var boat = BoatManager.Boat != null ? BoatManager.Boat.transform : null;
            return UnityEngine.Object.FindObjectsByType<Purchasable>(FindObjectsInactive.Exclude)
                .Where(p => p != null && p.isActiveAndEnabled
                    && !(boat != null && p.transform.IsChildOf(boat))
                    && Flat(p.transform.position - origin) < 500f).ToList();
        }

        private static int Neighbours(Purchasable p, List<Purchasable> all) =>
            all.Count(o => o != p && Flat(o.transform.position - p.transform.position) < 12f);

        /// <summary>
        /// Horizontal distance only. Height is ignored.
        /// </summary>
        private static float Flat(Vector3 d) { d.y = 0; return d.magnitude; }

        /// <summary>
        /// Where a world point is, from the player: straight line plus the eight-way bearing relative to where the
        /// camera points, so the value in a screenshot is self-explanatory.
        /// </summary>
        private static string FromMe(Vector3 at)
        {
            var me = Player.LocalPlayer != null ? Player.LocalPlayer.Transform : null;
            var cam = Camera.main != null ? Camera.main.transform : me;
            if (me == null || cam == null) return $"at {at}";
            var to = at - me.position;
            float d = Flat(to);
            // Within 2 m no bearing is given.
            if (d < 2f) return "right here";
            var f = cam.forward; f.y = 0; to.y = 0;
            // The angle is signed about world up, so a positive value is to the right.
            float deg = Vector3.SignedAngle(f.sqrMagnitude > 1e-4f ? f : Vector3.forward, to, Vector3.up);
            string[] eight = { "ahead", "ahead-right", "right", "behind-right", "behind", "behind-left", "left", "ahead-left" };
            // Each sector is 45°, and Repeat wraps negative values. For example, -90° gives -2,
            // which wraps to 6, "left", and 135° gives 3, "behind-right".
            return $"{d:0} m {eight[(int)Mathf.Repeat(Mathf.Round(deg / 45f), 8f)]}";
        }

        /// <summary>
        /// Builds a stand on the first clearly free patch among the candidate spots around the anchor (over level
        /// ground no higher than the anchor; nothing else physical within reach). The stand faces along the anchor's
        /// forward axis.
        /// </summary>
        private ShopStand? Build(Component anchor, Vector3[] offsets, string name, GameObject display, System.Func<string> prompt, System.Action<Player> use)
        {
            var a = anchor.transform;
            var facing = Axes(a).Forward;
            foreach (var off in offsets)
            {
                var at = a.position + off;
                // The ray starts 1.5 m above the spot and reaches 6 m down. A normal.y of at least
                // 0.7 means a slope of about 45° or less, and the ground may sit at most 0.5 m
                // above the anchor. The box spans 0.1 to 1.5 m above the hit, and ground layers
                // are masked out so the floor itself never blocks.
                if (Physics.Raycast(at + Vector3.up * 1.5f, Vector3.down, out var hit, 6f, Game.Ground, QueryTriggerInteraction.Ignore)
                    && hit.normal.y >= 0.7f && hit.point.y <= a.position.y + 0.5f
                    && !Physics.CheckBox(hit.point + Vector3.up * 0.8f, new Vector3(0.35f, 0.7f, 0.35f), Quaternion.identity, Game.PlacementBlockers & ~Game.Ground, QueryTriggerInteraction.Ignore))
                {
                    var stand = ShopStand.Create(name, hit.point, Quaternion.LookRotation(facing, Vector3.up), display, 1.05f);
                    // Buy prompt centred on the stand: TankInteractable measures rendered bounds, which for a stand holding an
                    // orb is that ~1.5 m sphere, so the prompt tracked the orb instead of the pedestal. Size it for the pedestal.
                    var promptPoint = new GameObject("InteractPoint").transform;
                    promptPoint.SetParent(stand.transform, false);
                    promptPoint.localPosition = new Vector3(0f, stand.Size.y / 2f, 0f);
                    // A failed prompt attach still keeps the stand.
                    try { TankInteractable.Attach(promptPoint, stand.Size, stand.Outline, prompt, use); }
                    catch (System.Exception e) { AdapterPlugin.Log.LogWarning("shop stand prompt unavailable: " + e.Message); }
                    AdapterPlugin.Log.LogInfo($"shop: {name} next to {a.name} ({anchor.GetType().Name} at {a.position}) at {hit.point}, {FromMe(hit.point)}");
                    return stand;
                }
            }
            // When no spot fits, the display built for this stand is destroyed so it is not left
            // orphaned in the scene.
            Destroy(display);
            AdapterPlugin.Log.LogWarning($"shop: no free ground next to {a.name} for {name}");
            return null;
        }

        /// <summary>
        /// The lure display: the most expensive general-lure bait at lure size, wearing the nearest counter's palette,
        /// with the shiny look. Without either, a plain pink sphere.
        /// </summary>
        private GameObject LureDisplay(Material? palette)
        {
            var best = GameInfo.AllBaits
                .Where(b => b != null && b.Mesh != null && WfFishService.Instance != null && WfFishService.Instance.IsGeneralLure(b))
                .OrderByDescending(b => b.Cost).FirstOrDefault();
            if (best == null || palette == null)
                return GlowOrb.Create("Web Fishing Lure display", 0.08f, new Color(1f, 0.6f, 0.9f)).gameObject;
            var root = new GameObject("Web Fishing Lure display");
            var bait = new GameObject("Lure");
            bait.transform.SetParent(root.transform, false);
            bait.AddComponent<MeshFilter>().sharedMesh = best.Mesh;
            bait.AddComponent<MeshRenderer>().sharedMaterial = palette;
            float span = Mathf.Max(best.Mesh.bounds.size.x, Mathf.Max(best.Mesh.bounds.size.y, best.Mesh.bounds.size.z));
            // The mesh's largest extent is scaled to 0.35. For example, a 0.7-long mesh gets scale
            // 0.5. The 0.01 floor avoids dividing by a degenerate size.
            bait.transform.localScale = Vector3.one * (0.35f / Mathf.Max(0.01f, span));
            // Sit the lure in the display's middle (the mesh's own centre, not its base) and nudge it clear of the pedestal top.
            bait.transform.localPosition = -best.Mesh.bounds.center * bait.transform.localScale.x + Vector3.up * 0.15f;
            ShinyLook.Apply(root, sparkle: true);
            return root;
        }

        // --- stands ---
        private void DestroyStands() { if (_lureStand != null) Destroy(_lureStand.gameObject); if (_charmStand != null) Destroy(_charmStand.gameObject); _lureStand = _charmStand = null; }

        // --- buying ---

        private static PlayerKeyItems? Me => Of(Identity.SteamId);

        private string LurePrompt()
        {
            var mine = Me;
            return mine == null || !mine.WfLure ? $"Web Fishing Lure\n${P.Mapping.WfLurePrice}" : $"Web Fishing Lure (yours)\n[{LureKey}] switch {(mine.WfLureOn ? "off" : "on")}";
        }
        private string CharmPrompt()
        {
            var mine = Me;
            // ShinyCharmOff has the inverted sense, so the prompt offers "on" while the charm is
            // off.
            return mine == null || !mine.ShinyCharm ? $"Shiny Charm\n${P.Mapping.ShinyCharmPrice}" : $"Shiny Charm (yours)\n[Ctrl+{CharmKey}] switch {(mine.ShinyCharmOff ? "on" : "off")}";
        }
        private void UseLure(Player player)
        {
            // Stand use by any other player is ignored. Only the local player buys or toggles
            // here.
            if (player != Player.LocalPlayer) return;
            if (Me?.WfLure == true) SetLure(!Me.WfLureOn);
            else TankService.Instance?.RequestKeyItem(AqRequestKind.BuyWfLure, false, r => Chat(r.Ok
                ? $"<b>You bought the Web Fishing Lure!</b> While it's on, only WEBFISHING fish bite. Press {LureKey} to switch it off and on."
                : "Couldn't buy the Web Fishing Lure: " + r.Error));
        }
        private void UseCharm(Player player)
        {
            if (player != Player.LocalPlayer) return;
            // Passing the off flag switches the charm on when it is off and off when it is on.
            if (Me?.ShinyCharm == true) SetCharm(Me.ShinyCharmOff);
            else TankService.Instance?.RequestKeyItem(AqRequestKind.BuyShinyCharm, false, r => Chat(r.Ok
                ? $"<b><color=#fff6a0>You bought the Shiny Charm!</color></b> Shiny fish are now 1 in 500 for you (bosses stay 1 in 100). Ctrl+{CharmKey} switches it off and on."
                : "Couldn't buy the Shiny Charm: " + r.Error));
        }
        private void SetLure(bool on) => TankService.Instance?.RequestKeyItem(AqRequestKind.SetWfLure, on, r => Chat(r.Ok
            ? on ? "Web Fishing Lure <b>on</b>: only WEBFISHING fish bite." : "Web Fishing Lure <b>off</b>." : "Web Fishing Lure: " + r.Error));
        private void SetCharm(bool on) => TankService.Instance?.RequestKeyItem(AqRequestKind.SetShinyCharm, on, r => Chat(r.Ok
            ? on ? "Shiny Charm <b>on</b>: shiny fish are 1 in 500 for you." : "Shiny Charm <b>off</b>." : "Shiny Charm: " + r.Error));

        private void UpdateInput()
        {
            // The HUD indicator belongs to whoever owns the item, even with input blocked.
            var mine = Me;
            // The HUD lines are updated before the input-block check, so they stay correct while
            // input is blocked.
            if (mine?.WfLureOn == true) Hud.ShowSmall("wflure", $"Web Fishing Lure: on  [{LureKey}]");
            else Hud.Hide("wflure");
            if (mine?.ShinyCharm == true && !mine.ShinyCharmOff) Hud.ShowSmall("wfshinycharm", $"Shiny Charm: on  [Ctrl+{CharmKey}]");
            else Hud.Hide("wfshinycharm");
            if (mine == null || Game.LocalInputBlocked) return;
            bool ctrl = Keys.CtrlHeld;
            // Ctrl is handled first and returns. Ctrl+L never also toggles the lure, even though
            // both keys default to L.
            if (ctrl && mine.ShinyCharm && Keys.Down(CharmKey)) { SetCharm(mine.ShinyCharmOff); return; }
            if (!ctrl && mine.WfLure && Keys.Down(LureKey)) SetLure(!mine.WfLureOn);
        }

        /// <summary>
        /// Chat failures are swallowed so request callbacks never throw.
        /// </summary>
        private static void Chat(string text) { try { Game.LocalChat(text); } catch { } }

        public void RegisterCommands(DebugConsole c)
        {
            c.Register("shop.status", "the mod's shop: stands on this island and who owns what", _ =>
            {
                int lureIsle = P.Mapping.WfLureIsland < 0 ? Game.MainIslandCount - 1 : P.Mapping.WfLureIsland;
                var lines = new List<string> {
                    $"Web Fishing Lure: island {lureIsle} for ${P.Mapping.WfLurePrice}, stand {(_lureStand != null ? FromMe(_lureStand.transform.position) : "not on this island")}",
                    $"Shiny Charm: island {P.Mapping.ShinyCharmIsland} for ${P.Mapping.ShinyCharmPrice}, stand {(_charmStand != null ? FromMe(_charmStand.transform.position) : "not on this island")}",
                    $"you are on island {Game.ActiveMainIsland}" };
                foreach (var p in Players ?? new List<PlayerKeyItems>())
                    lines.Add("  " + DisplayText.VisibleOr(Game.NameOf(p.SteamId), p.SteamId.ToString()) + ": lure " + (p.WfLure ? p.WfLureOn ? "on" : "off" : "no") + ", charm " + (p.ShinyCharm ? p.ShinyCharmOff ? "off" : "on" : "no"));
                return string.Join("\n", lines);
            });
            c.Register("shop.give", "DEBUG (host): <lure|charm> give yourself a shop item for free ('shop.give none' takes both back)", a =>
            {
                var ki = TankService.Instance?.KeyItems;
                if (ki == null) return "host only (load a world)";
                var w = a.Length > 0 ? a[0].ToLowerInvariant() : "";
                // One argument per item, lure then charm. The item not named gets null, and "none"
                // passes false for both.
                if (w == "lure") ki.Grant(Identity.SteamId, true, null);
                else if (w == "charm") ki.Grant(Identity.SteamId, null, true);
                else if (w == "none") ki.Grant(Identity.SteamId, false, false);
                else return "usage: shop.give <lure|charm|none>";
                // Pushes the changed ownership out through NetService.
                NetService.Instance?.OnKeyItemsChanged();
                return w == "none" ? "taken back" : "you have the " + (w == "lure" ? "Web Fishing Lure (on; L switches it)" : "Shiny Charm");
            });
            c.Register("shop.list", "the shop counters on this island, nearest first (where the mod's stands can go)", _ =>
            {
                if (Game.ActiveMainIsland < 0) return "stand on a main island";
                var all = Counters();
                var me = Player.LocalPlayer != null ? Player.LocalPlayer.Transform : null;
                var pick = FindShop(out var _);
                var lines = all.OrderBy(p => me != null ? Flat(p.transform.position - me.position) : 0f).Take(20)
                    .Select(p => $"{(p == pick ? "* " : "  ")}{p.name.Replace("(Purchasable)", "").Trim()} [{p.GetType().Name}], {FromMe(p.transform.position)}, {Neighbours(p, all)} counters around").ToList();
                lines.Insert(0, $"island {Game.ActiveMainIsland}: {all.Count} counters (* = where the Web Fishing Lure stand goes)");
                var npc = FindNpc();
                lines.Add(npc != null ? $"NPC (the Shiny Charm stand goes behind it): {npc.name}, {FromMe(npc.transform.position)}" : "no NPC on this island");
                return string.Join("\n", lines);
            });
            c.Register("shop.here", "DEBUG: put both shop stands on this island (next to its shop) until you leave it", _ =>
            {
                if (Game.ActiveMainIsland < 0) return "stand on a main island";
                DestroyStands();
                var counter = FindShop(out var palette);
                if (counter != null) _lureStand = BuildLure(counter, palette);
                _charmStand = BuildCharm(counter);
                // Stops UpdateStands rebuilding on this island until the player moves to another.
                _standsHere = true;
                return $"Web Fishing Lure: {(_lureStand != null ? FromMe(_lureStand.transform.position) : "no room or no shop")}"
                    + $"; Shiny Charm: {(_charmStand != null ? FromMe(_charmStand.transform.position) : "no room or no shop/NPC")}";
            });
        }

        private void UpdateVisuals()
        {
            // Ids seen this frame. Orbs and baits of players no longer listed are removed after
            // the loop.
            var seen = new HashSet<ulong>();
            foreach (var player in PlayerManager.Players)
            {
                if (player == null) continue;
                var id = player.SteamID; seen.Add(id);
                var keys = Of(id);
                // Charm orb above the head.
                if (keys?.ShinyCharm == true && !keys.ShinyCharmOff && player.Transform != null)
                {
                    // Unity's null check also catches an orb destroyed elsewhere, which is then
                    // recreated.
                    if (!_orbs.TryGetValue(id, out var orb) || orb == null) _orbs[id] = orb = GlowOrb.Create("DorlaLix Shiny Charm", 0.07f, CharmColour);
                    orb.transform.position = player.Transform.position + Vector3.up * 2.05f;
                }
                else if (_orbs.TryGetValue(id, out var stale))
                {
                    if (stale != null) Destroy(stale.gameObject);
                    _orbs.Remove(id);
                }
                // Special baits, colour-inverted, while this player has the lure switched on.
                var rod = player.Holding != null && player.Holding.HeldItem != null ? player.Holding.HeldItem.FishingRod : null;
                var bait = rod != null && rod.Bait != null ? rod.Bait.gameObject : null;
                bool inverted = keys?.WfLureOn == true && bait != null;
                if (_invertedBaits.TryGetValue(id, out var old))
                {
                    // A changed bait or a lure switched off first removes the look from the old
                    // bait.
                    if (old != bait || !inverted) { if (old != null) ShinyLook.Remove(old); _invertedBaits.Remove(id); }
                }
                // The Is check keeps the look from being reapplied every frame.
                if (inverted && !ShinyLook.Is(bait!))
                {
                    ShinyLook.Apply(bait!, sparkle: false);
                    _invertedBaits[id] = bait!;
                }
            }
            // ToList copies the keys so the dictionary can be modified inside the loop.
            foreach (var id in _orbs.Keys.Where(id => !seen.Contains(id)).ToList()) { if (_orbs[id] != null) Destroy(_orbs[id].gameObject); _orbs.Remove(id); }
            foreach (var id in _invertedBaits.Keys.Where(id => !seen.Contains(id)).ToList()) { if (_invertedBaits[id] != null) ShinyLook.Remove(_invertedBaits[id]!); _invertedBaits.Remove(id); }
        }

        private void ClearAll()
        {
            // Reset to -2 so the next world counts as an island change.
            DestroyStands(); _standIsland = -2;
            foreach (var o in _orbs.Values) if (o != null) Destroy(o.gameObject);
            _orbs.Clear();
            foreach (var b in _invertedBaits.Values) if (b != null) ShinyLook.Remove(b);
            _invertedBaits.Clear();
            Hud.Hide("wflure"); Hud.Hide("wfshinycharm");
        }
    }
}
