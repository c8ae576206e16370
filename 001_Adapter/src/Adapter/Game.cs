/*
 * Wraps the game's SDK members behind static helpers. Check and Require confirm by reflection that
 * named members exist, throwing MissingMemberException for the first one missing. The remaining
 * properties read host state, world identity, islands, layers, players and chat directly from the
 * game's singletons. Several getters return -1, 0, null or false instead of throwing when a
 * manager, save or local player is absent.
 */
using System;
using System.Linq;
using System.Reflection;
using FishNet;
using HarmonyLib;
using UnityEngine;
using DorlaLix.Runtime;

namespace DorlaLix.Adapter
{
    // Thin, strict wrapper over SDK members. One compile-time reference to each
    // type; plugins never reference these.
    internal static class Game
    {
        /// <summary>
        /// Called from InstallTank, so any missing member here stops the world aquarium and every
        /// feature gated on it.
        /// </summary>
        public static void Check()
        {
            Require(typeof(SaveManager), "CurServerSave", "GetTotalPlaytime", "SaveServer");
            Require(typeof(SaveManager.ServerSaveObject), "Name");
            Require(typeof(Server), "Instance");
            Require(typeof(Player), "LocalPlayer", "SteamID", "SteamName", "Rigidbody", "BlockInputs", "Transform");
            Require(typeof(PlayerManager), "Players");
            Require(typeof(OnlineIslandManager), "Instance", "ActiveIsland", "CurIsland", "TpToSpecificIsland");
            Require(typeof(IslandManager), "_instance", "_islandInfos"); // private, reached via AccessTools
            Require(typeof(IslandManager), "IsLoading", "IsMainIsland");
            Require(typeof(Island), "CurIsland", "IslandPos");
            Require(typeof(GameInfo), "LevelLayer");
            Require(typeof(WaterManager), "GetWaterHeight");
            Require(typeof(ChatManager), "ChatMessage");
        }

        /// <summary>
        /// Matches by name only, across public, non-public, instance and static members; a member
        /// that exists with a different type or signature still passes.
        /// </summary>
        public static void Require(Type t, params string[] members)
        {
            foreach (var m in members)
                if (t.GetMember(m, BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.Instance | BindingFlags.Static).Length == 0)
                    throw new MissingMemberException(t.Name + "." + m + " not found");
        }

        public static bool IsHost => Server.Instance != null && Server.Instance.IsServerInitialized;
        /// <summary>
        /// Needs a running server, a loaded save and a local player all at once, so it is false
        /// during menus and loading.
        /// </summary>
        public static bool InHostedWorld => IsHost && SaveManager.CurServerSave != null && Player.LocalPlayer != null;

        /// <summary>
        /// Client-side counterpart: false on the host, and also false before FishNet's client has
        /// started.
        /// </summary>
        public static bool InClientWorld =>
            !IsHost && Player.LocalPlayer != null && InstanceFinder.IsClientStarted;
        public static string WorldId
        {
            get
            {
                var s = SaveManager.CurServerSave;
                var steam = Identity.SteamId;
                // Formed as "<steam id>:<save name>". It is null when there is no save or the
                // Steam id is 0, so callers must handle null.
                return s != null && steam != 0 ? steam + ":" + s.Name : null;
            }
        }
        public static string WorldName => SaveManager.CurServerSave?.Name;
        public static double PlaytimeSeconds => SaveManager.GetTotalPlaytime();

        // ---- Islands ----

        // The active island if it is a main (non-mini) island, else -1.
        public static int ActiveMainIsland
        {
            get
            {
                // Any of these missing or loading yields -1 rather than a stale island.
                if (OnlineIslandManager.Instance == null || IslandManager.IsLoading
                    || Island.CurIsland == null) return -1;
                byte island = OnlineIslandManager.ActiveIsland;
                // A main island that is currently a mini island also yields -1.
                return IslandManager.IsMainIsland(island) && !Island.CurIsland.IsMini
                    ? island : -1;
            }
        }

        /// <summary>
        /// Unlike ActiveMainIsland, this falls back to 0, not -1, when there is no manager.
        /// </summary>
        public static int CurrentMainIsland
            => OnlineIslandManager.Instance != null ? OnlineIslandManager.CurIsland : 0;

        public static int MainIslandCount
        {
            get
            {
                // Reads private fields through AccessTools. When the instance or array is
                // unavailable, the count falls back to 5.
                var inst = AccessTools.Field(typeof(IslandManager), "_instance")?.GetValue(null);
                var infos = inst == null ? null
                    : AccessTools.Field(typeof(IslandManager), "_islandInfos")?.GetValue(inst) as Array;
                return infos?.Length ?? 5; // M0-M4
            }
        }

        public static Vector3 IslandOrigin => Island.IslandPos;

        public static LayerMask Ground => GameInfo.LevelLayer;
        /// <summary>
        /// The complement of the three named layers, so every other layer blocks placement.
        /// </summary>
        public static LayerMask PlacementBlockers => ~LayerMask.GetMask("Ignore Raycast", "UI", "Water");
        public static float WaterHeightAt(Vector3 p) => WaterManager.GetWaterHeight(p);

        public static bool LocalInputBlocked => Player.LocalPlayer == null || Player.LocalPlayer.BlockInputs;

        // True for the local player's own colliders: part of its hierarchy, or
        // attached to its rigidbody.
        public static bool IsLocalPlayerCollider(Collider c)
        {
            var p = Player.LocalPlayer;
            if (p == null || c == null) return false;
            // IsChildOf covers colliders in the player's hierarchy; the rigidbody check catches
            // colliders attached to the player body from outside that hierarchy.
            return c.transform.IsChildOf(p.transform)
                || (c.attachedRigidbody != null && c.attachedRigidbody == p.Rigidbody);
        }

        /// <summary>
        /// Null player entries are skipped, so the array length can be smaller than the Players
        /// collection.
        /// </summary>
        public static ulong[] PlayerIds =>
            PlayerManager.Players.Where(p => p != null).Select(p => p.SteamID).ToArray();

        /// <summary>
        /// Returns null when no player has that id.
        /// </summary>
        public static string NameOf(ulong id) =>
            PlayerManager.Players.FirstOrDefault(p => p != null && p.SteamID == id)?.SteamName;

        public static void LocalChat(string message) =>
            ChatManager.ChatMessage("<color=#e6b422>[DorlaLix]</color> " + message);
    }
}
