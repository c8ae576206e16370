/*
 * Hooks the game through Harmony and Steamworks. A postfix keeps Player.BlockInputs true while
 * ModUi.BlocksGame holds. A prefix/postfix pair around SaveManager.SaveServer syncs host money
 * first and writes the world sidecar only when a new CurServerSave object appears. A prefix on
 * SlotMachine.OnTriggerStay takes over for tagged dead fish on a host. Install methods look up the
 * members they need before patching. SteamLink carries byte messages on one Steam Networking
 * Messages channel, accepts sessions only from current lobby members, and keeps traffic counters
 * and the last problem.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx.Logging;
using HarmonyLib;
using Steamworks;
using UnityEngine;
using DorlaLix.Core;
using DorlaLix.Data;
using DorlaLix.Runtime;

namespace DorlaLix.Adapter
{
    /// <summary>
    /// While the mod's own UI blocks the game, <c>Player.BlockInputs</c> reports true.
    /// </summary>
    internal static class InputBlockPatch
    {
        /// <summary>
        /// Patches the property getter so the game's own input checks see the block; if the getter
        /// is gone it throws MissingMemberException at install time rather than leaving input
        /// unblocked.
        /// </summary>
        public static void Install(Harmony h)
        {
            var getter = AccessTools.PropertyGetter(typeof(Player), "BlockInputs")
                ?? throw new MissingMemberException("Player.BlockInputs getter");
            h.Patch(getter, postfix: new HarmonyMethod(typeof(InputBlockPatch), nameof(Postfix)));
        }

        /// <summary>
        /// Only ever turns false into true, so input the game itself already blocked is never
        /// unblocked by the mod.
        /// </summary>
        private static void Postfix(ref bool __result)
        {
            if (!__result && ModUi.BlocksGame) { __result = true; }
        }

        public static void InstallCursor()
        {
            Game.Require(typeof(PlayerCamera), "ToggleMouse");
            // GameHooks.RestoreCursor is given a delegate that calls
            // PlayerCamera.ToggleMouse(false), after the Require check on that member.
            GameHooks.RestoreCursor = () => PlayerCamera.ToggleMouse(false);
        }
    }

    /// <summary>
    /// Full server save. When SaveServer has produced a new CurServerSave, the world sidecar
    /// is written behind it; CurServerSave is captured in the Prefix and compared in the Postfix.
    ///
    /// Money: on a host, the static MoneyManager.Money is brought in line with the synced
    /// value before the save is written.
    /// </summary>
    internal static class SavePatch
    {
        /// <summary>
        /// Looked up by reflection and may be null, hence the null-conditional Invoke in Prefix;
        /// the setter is static, so Invoke gets a null target.
        /// </summary>
        private static readonly MethodInfo SetMoney = AccessTools.PropertySetter(typeof(MoneyManager), "Money");

        public static void Install(Harmony h)
        {
            var save = AccessTools.Method(typeof(SaveManager), nameof(SaveManager.SaveServer), new[] { typeof(bool) })
                ?? throw new MissingMemberException("SaveManager.SaveServer(bool)");
            h.Patch(save,
                prefix: new HarmonyMethod(typeof(SavePatch), nameof(Prefix)),
                postfix: new HarmonyMethod(typeof(SavePatch), nameof(Postfix)));
        }

        /// <summary>
        /// __state carries the CurServerSave reference seen before the save so Postfix can tell
        /// whether SaveServer replaced it; the money sync runs before the original method, and its
        /// failures are only logged so the save still proceeds.
        /// </summary>
        private static void Prefix(out SaveManager.ServerSaveObject __state)
        {
            __state = SaveManager.CurServerSave;
            try
            {
                var mm = MoneyManager.Instance;
                // Only the host rewrites the static value, and only when it differs from
                // _money.Value.
                if (mm != null && Game.IsHost && MoneyManager.Money != mm._money.Value)
                {
                    SetMoney?.Invoke(null, new object[] { mm._money.Value });
                }
            }
            catch (Exception e) { AdapterPlugin.Log.LogWarning("money sync before save: " + e.Message); }
        }

        private static void Postfix(SaveManager.ServerSaveObject __state)
        {
            // Compared by reference, not content: if SaveServer left the same object or none, no
            // sidecar is written, so the sidecar only follows a save that produced a new object.
            if (SaveManager.CurServerSave is null || ReferenceEquals(SaveManager.CurServerSave, __state)) { return; }
            // A sidecar failure is logged as an error and does not propagate into the game's save
            // call.
            try { TankService.Instance?.OnNativeSaved(); }
            catch (Exception e) { AdapterPlugin.Log.LogError($"world sidecar save failed: {e}"); }
        }
    }

    /// <summary>
    /// On a host, for our dead fish dropped into the slot machine we destroy the item and run
    /// the game's own roll for its last holder, arming a Legendary skin first when the species
    /// forces it. Anything that isn't one of ours keeps the game's behaviour. Exceptions go to
    /// the log and leave the call to the game.
    /// </summary>
    internal static class SlotMachinePatch
    {
        /// <summary>
        /// Checks the game members the roll path touches, several of them private and reached by
        /// name, before patching OnTriggerStay.
        /// </summary>
        public static void Install(Harmony h)
        {
            Game.Require(typeof(SlotMachine), nameof(SlotMachine.OnTriggerStay), "IsRolling",
                nameof(SlotMachine.AvailableItems), "ExcludeBoat");
            Game.Require(typeof(SlotMachineManager), "RollRandom", "SetCheatSkin");
            Game.Require(typeof(ItemManager), nameof(ItemManager.Get));
            Game.Require(typeof(Item), "Holder", "LastHolder", "SkinPreset", nameof(Item.DestroyItem));
            Game.Require(typeof(SkinPreset), "Skins", "GetRandomSkinIndex");
            h.Patch(AccessTools.Method(typeof(SlotMachine), nameof(SlotMachine.OnTriggerStay)),
                prefix: new HarmonyMethod(typeof(SlotMachinePatch), nameof(Prefix)));
        }

        /// <summary>
        /// Returning false from a Harmony prefix skips the original; TryRoll returns true when it
        /// handled the item, so its result is negated, and any exception returns true so the game
        /// runs its own trigger logic.
        /// </summary>
        private static bool Prefix(Collider other)
        {
            try { return !TryRoll(other); }
            catch (Exception e)
            {
                AdapterPlugin.Log.LogError("slot machine (left to the game): " + e);
                return true;
            }
        }

        /// <returns>true when the prefix has already rolled; false to let the game's own method run.</returns>
        private static bool TryRoll(Collider other)
        {
            // Not host, a roll already running, or no fish service: the game handles the trigger
            // as usual.
            if (!Game.IsHost || SlotMachine.IsRolling || WfFishService.Instance is null) { return false; }
            var item = ItemManager.Get(other);
            var tag = WfFishService.Instance.TagOf(item);
            // Items without a fish tag are not ours and go to the game.
            if (item == null || tag is null) { return false; }
            // From here the item is ours, so every exit returns true: the game's method is
            // suppressed even when nothing is rolled, such as a fish still held or already being
            // destroyed.
            if (item.Holder != null || item.IsDestroying) { return true; }
            var creature = item.Creature;
            // Only a dead creature whose tag has Drip set is rolled; a live or non-Drip fish of
            // ours is ignored by both the mod and the game.
            if (creature == null || !creature.IsDead || !tag.Drip) { return true; }
            // Holder is already known to be null here, so this resolves to LastHolder.
            var player = item.Holder != null ? item.Holder : item.LastHolder;
            if (player == null) { return true; }

            var def = Plugin.Instance.Cache.Find(tag.SpeciesId);
            // ForceLegendary runs only when the species def is found and
            // Economy.ForcesHighTierSkin agrees; forceHigh ends up true only if a preset was
            // actually armed.
            bool forceHigh = def is not null && Economy.ForcesHighTierSkin(def) && ForceLegendary();
            try
            {
                // The service forgets the item before it is destroyed, then the game's roll runs
                // for the player.
                WfFishService.Instance.Forget(item);
                item.DestroyItem(4);
                SlotMachineManager.RollRandom(player);
            }
            finally
            {
                // The armed skin is cleared with a null item and byte.MaxValue even when
                // destruction or the roll throws, so a forced Legendary cannot carry over into a
                // later roll.
                if (forceHigh) { SlotMachineManager.SetCheatSkin(null, byte.MaxValue); }
            }
            AdapterPlugin.Log.LogInfo(
                $"slot machine: {(def?.Name ?? tag.SpeciesId)} ({tag.Quality}) rolled for {player.SteamName}" +
                (forceHigh ? ", Legendary guaranteed" : ""));
            return true;
        }

        /// <returns>true when a Legendary skin preset was found and armed for the next roll.</returns>
        private static bool ForceLegendary()
        {
            // Item and preset pairs; a null item marks the boat's preset.
            var candidates = new System.Collections.Generic.List<(Item, SkinPreset)>();
            // Collects each slot item whose preset has at least one Legendary skin; a null
            // AvailableItems is treated as empty.
            foreach (var slot in SlotMachine.AvailableItems ?? Array.Empty<Item>())
            {
                if (slot != null && HasLegendary(slot.SkinPreset)) { candidates.Add((slot, slot.SkinPreset)); }
            }
            var boatPreset = BoatManager.Boat != null ? BoatManager.Boat.SkinPreset : null;
            // The boat counts only when the machine does not exclude it and its preset has a
            // Legendary skin.
            if (!SlotMachine.ExcludeBoat && HasLegendary(boatPreset)) { candidates.Add((null, boatPreset)); }
            if (candidates.Count == 0) { return false; }
            // Integer Random.Range excludes its upper bound, so with 3 candidates it returns 0, 1
            // or 2.
            var pick = candidates[UnityEngine.Random.Range(0, candidates.Count)];
            SlotMachineManager.SetCheatSkin(pick.Item1, pick.Item2.GetRandomSkinIndex(Rarity.Legendary));
            return true;
        }

        /// <summary>
        /// A null preset counts as having no Legendary skin.
        /// </summary>
        private static bool HasLegendary(SkinPreset p) => p != null && p.Skins.Any(s => s.Rarity == Rarity.Legendary);
    }

    /// <summary>
    /// Fish/boat transport over Steam P2P messages, accepted only from members of the
    /// current lobby.
    /// </summary>
    internal sealed class SteamLink
    {
        public const int Channel = 0x5746; // ASCII 'WF'
        private const int SendFlags = 40;
        private Callback<SteamNetworkingMessagesSessionRequest_t>? _onRequest;
        private Callback<SteamNetworkingMessagesSessionFailed_t>? _onFailed;

        /// <summary>
        /// Running totals updated by Send and Receive; Dropped counts both rejected incoming
        /// messages and those whose handling threw.
        /// </summary>
        public long BytesOut, BytesIn, MsgsOut, MsgsIn, SendFailures, Dropped;
        public string? LastProblem;

        public static void Check()
        {
            Game.Require(typeof(SteamManager), "IsCurrentLobbyMember", nameof(SteamManager.CurrentLobbyID));
            Game.Require(typeof(ConnectionManager), nameof(ConnectionManager.IsUsingSteam));
        }

        /// <summary>
        /// True only when the connection uses Steam and a lobby is joined.
        /// </summary>
        public static bool Available => ConnectionManager.IsUsingSteam && SteamManager.CurrentLobbyID != CSteamID.Nil;

        /// <summary>
        /// 0 when not in a lobby, otherwise the owner's 64-bit Steam ID.
        /// </summary>
        public static ulong LobbyOwner => SteamManager.CurrentLobbyID == CSteamID.Nil
            ? 0UL : SteamMatchmaking.GetLobbyOwner(SteamManager.CurrentLobbyID).m_SteamID;

        /// <summary>
        /// A second call returns at once; the callback objects are held in fields so their
        /// Steamworks.NET registrations stay alive.
        /// </summary>
        public void Start()
        {
            if (_onRequest is not null) { return; }
            _onRequest = Callback<SteamNetworkingMessagesSessionRequest_t>.Create(OnSessionRequest);
            _onFailed = Callback<SteamNetworkingMessagesSessionFailed_t>.Create(OnSessionFailed);
        }

        private void OnSessionRequest(SteamNetworkingMessagesSessionRequest_t r)
        {
            try
            {
                ulong steamId = r.m_identityRemote.GetSteamID64();
                // A session is accepted only from a nonzero ID that is a member of the current
                // lobby; any other request is logged and left unaccepted.
                if (steamId != 0 && SteamManager.IsCurrentLobbyMember(new CSteamID(steamId)))
                {
                    SteamNetworkingMessages.AcceptSessionWithUser(ref r.m_identityRemote);
                }
                else { AdapterPlugin.Log.LogInfo($"net: ignored a session request from {steamId} (not in this lobby)"); }
            }
            catch (Exception e) { AdapterPlugin.Log.LogWarning("net: session request: " + e.Message); }
        }

        private void OnSessionFailed(SteamNetworkingMessagesSessionFailed_t f)
        {
            // Builds a readable reason from the failure info; if reading it throws, a generic
            // message is stored instead.
            try { LastProblem = $"session with {f.m_info.m_identityRemote.GetSteamID64()} failed: {f.m_info.m_eEndReason} {f.m_info.m_szEndDebug}"; }
            catch { LastProblem = "session failed"; }
            AdapterPlugin.Log.LogInfo("net: " + LastProblem);
        }

        /// <returns>false if Steam refused.</returns>
        public bool Send(ulong to, byte[] data)
        {
            // A zero recipient or null or empty data is refused up front and, unlike a Steam
            // refusal, not counted in SendFailures.
            if (to == 0 || data is null || data.Length == 0) { return false; }
            var id = new SteamNetworkingIdentity();
            id.SetSteamID64(to);
            // Pinned so the array's address stays valid during the native send; the finally frees
            // the handle on every path.
            var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                var result = SteamNetworkingMessages.SendMessageToUser(
                    ref id, handle.AddrOfPinnedObject(), (uint)data.Length, SendFlags, Channel);
                if (result != EResult.k_EResultOK)
                {
                    SendFailures++;
                    LastProblem = $"send to {to}: {result}";
                    return false;
                }
                BytesOut += data.Length;
                MsgsOut++;
                return true;
            }
            finally { handle.Free(); }
        }

        /// <summary>
        /// The caller owns releasing each pointer.
        /// <paramref name="accept"/> gets the declared size before the byte[] is allocated, so a lobby
        /// member cannot hold us at large allocations they declare instead of sending.
        /// </summary>
        public void Receive(Func<ulong, int, bool> accept, Action<ulong, byte[]> onMessage)
        {
            // Drain, bounded by a few bursts so a flood of peers can't stall the game thread.
            for (int pass = 0; pass < 8; pass++)
            {
                // Fills _buf with up to 32 message pointers from the channel and returns how many
                // it wrote.
                int n = SteamNetworkingMessages.ReceiveMessagesOnChannel(Channel, _buf, _buf.Length);
                for (int i = 0; i < n; i++)
                {
                    // The finally releases each native message whether it was delivered, dropped
                    // or threw, including when onMessage throws.
                    try
                    {
                        var m = SteamNetworkingMessage_t.FromIntPtr(_buf[i]);
                        ulong from = m.m_identityPeer.GetSteamID64();
                        // Size is checked against MessageCodec.MaxBytes and the accept callback
                        // before allocating, so an oversized or unwanted message costs no managed
                        // array.
                        if (m.m_cbSize <= 0 || m.m_cbSize > MessageCodec.MaxBytes || from == 0 || !accept(from, m.m_cbSize))
                        {
                            Dropped++;
                            continue;
                        }
                        var data = new byte[m.m_cbSize];
                        Marshal.Copy(m.m_pData, data, 0, m.m_cbSize);
                        BytesIn += data.Length;
                        MsgsIn++;
                        onMessage(from, data);
                    }
                    catch (Exception e) { Dropped++; AdapterPlugin.Log.LogWarning("net: bad message: " + e.Message); }
                    finally { SteamNetworkingMessage_t.Release(_buf[i]); }
                }
                // A short batch means the queue is drained; a full batch of 32 may leave more, so
                // another pass runs, up to 8 passes or 256 messages per call.
                if (n < _buf.Length) { break; }
            }
        }

        /// <summary>
        /// Peer 0 is ignored, and any error from closing is swallowed.
        /// </summary>
        public void Close(ulong peer)
        {
            if (peer == 0) { return; }
            try
            {
                var id = new SteamNetworkingIdentity();
                id.SetSteamID64(peer);
                SteamNetworkingMessages.CloseSessionWithUser(ref id);
            }
            catch { }
        }

        /// <summary>
        /// Reused buffer of native message pointers; its length caps one receive batch.
        /// </summary>
        private readonly IntPtr[] _buf = new IntPtr[32];
    }

}
