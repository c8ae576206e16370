using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using DorlaLix.Core;
using DorlaLix.Runtime;

namespace DorlaLix.Adapter
{
    /// Everything the adapter needs to know about HOW TO FISH's own creatures, in one place. HOW TO FISH has no
    /// plugin interface: its fish are plain game objects (Creature / Item), so reflection is the seam. Nothing
    /// else in the adapter pokes at those members directly; if the game renames something this is the file
    /// to change.
    internal static class NativeFish
    {
        /// Species ids of native creatures carry this prefix in front of the creature's object name.
        public const string Prefix = "htf:";

        /// <summary>
        /// Bound once by Check from the game's private field names. Model reads through these
        /// delegates, so Check has to have run before any model is built.
        /// </summary>
        private static AccessTools.FieldRef<Creature, GameObject> _normalLook, _dripLook;
        private static AccessTools.FieldRef<Item, Mesh> _iconMesh;

        /// Resolve the adapter's members on the How to Fish assembly (Game.Require reports a missing one).
        public static void Check()
        {
            // Prefab lookup of a creature from its id.
            Game.Require(typeof(GameInfo), "GetSpawnable");
            // The normal and drip looks are two sibling GameObjects on the creature.
            Game.Require(typeof(Creature), "_disableOnShiny", "_enableOnShiny");
            // The item mesh, used when a creature has no visible mesh of its own.
            Game.Require(typeof(Item), "_mesh");
            // Each field is reported through Game.Require before it is bound here, so a renamed
            // field shows up in that report too.
            _normalLook = AccessTools.FieldRefAccess<Creature, GameObject>("_disableOnShiny");
            _dripLook = AccessTools.FieldRefAccess<Creature, GameObject>("_enableOnShiny");
            _iconMesh = AccessTools.FieldRefAccess<Item, Mesh>("_mesh");
        }

        /// Species ids from How to Fish are "htf:" plus the creature's object name.
        public static bool IsNative(string speciesId) =>
            speciesId != null && speciesId.StartsWith(Prefix, StringComparison.Ordinal);

        /// The species id of a How to Fish item: the name of its spawnable prefab, or the item's own object
        /// name without "(Clone)" when there is no prefab for its id.
        public static string IdOf(Item item)
        {
            // GetSpawnable gives null when the id has no prefab. The live object's own name stands
            // in then, so an id always comes out.
            Item prefab = GameInfo.GetSpawnable(item.ID);
            return Prefix + (prefab != null ? prefab.name : item.name.Replace("(Clone)", "").Trim());
        }

        /// The creature prefab for a species id, or null when the id is not native or names no creature.
        public static Creature Prefab(string speciesId)
        {
            if (!IsNative(speciesId)) return null;
            // The lookup key has its spaces dropped and is lowercased, so "htf:Foo Fish",
            // "htf:FooFish" and "htf:foofish" all reach the same prefab. The "as" cast turns a
            // non-creature spawnable into null.
            return GameInfo.GetSpawnable(speciesId.Substring(Prefix.Length).Replace(" ", "").ToLowerInvariant()) as Creature;
        }

        /// Creatures worth keeping alive in a water tank: fish and crabs, never a boss.
        public static bool CanLiveInTank(Creature c) =>
            c != null && c.BossType == BossType.None && (c is Fish || c is Crab);

        /// Remembers the display name for a species id.
        public static void RememberName(string speciesId, string name)
        {
            // Empty ids and names are ignored, and a later name for the same id replaces the
            // earlier one.
            if (!string.IsNullOrEmpty(speciesId) && !string.IsNullOrEmpty(name)) Names[speciesId] = name;
        }

        /// The display name for a species id: the remembered one, else for a native id its object name
        /// split at its capitals ("htf:FooFish" -> "Foo Fish"); null when there is neither.
        public static string Name(string speciesId)
        {
            if (speciesId == null) return null;
            if (Names.TryGetValue(speciesId, out string n)) return n;
            if (!IsNative(speciesId)) return null;
            string b = speciesId.Substring(Prefix.Length);
            var s = new System.Text.StringBuilder(b.Length + 4);
            for (int i = 0; i < b.Length; i++)
            {
                // A space goes in only where a lowercase letter is followed by a capital, so runs
                // of capitals stay together: "htf:BigTNT" gives "Big TNT", and "htf:TNTFish" stays
                // "TNTFish".
                if (i > 0 && char.IsUpper(b[i]) && char.IsLower(b[i - 1])) s.Append(' ');
                s.Append(b[i]);
            }
            return s.ToString();
        }

        private static readonly Dictionary<string, string> Names = new Dictionary<string, string>();

        // ===================================================================================== model cloning (TANK)
        // A creature can't be instantiated as a tank model (its AI and audio own real systems), so this copies
        // the creature's visible meshes and materials under a plain transform. The drip variant uses the
        // creature's own drip look instead of its normal one.

        /// A mesh-cloned model of a How to Fish creature, or null when no such creature or no visible mesh
        /// is found. drip picks the creature's drip look when it has one.
        public static GameObject Model(string speciesId, bool drip)
        {
            Creature c = Prefab(speciesId);
            if (c == null) { AdapterPlugin.Log.LogWarning("tank: no How to Fish creature named " + speciesId); return null; }
            var model = new GameObject("DorlaLix " + c.name + (drip ? " (drip)" : ""));
            Transform src = c.transform;
            GameObject normal = _normalLook(c), dripLook = _dripLook(c);
            // The off look is whichever look wasn't chosen. When both looks are missing or are the
            // same object, off equals on, and Include then excludes nothing for it.
            GameObject on = drip && dripLook != null ? dripLook : normal, off = on == dripLook ? normal : dripLook;
            bool Include(Transform x) =>
                // The other look's subtree never counts, or the model would show both looks at once.
                (off == null || off == on || !x.IsChildOf(off.transform)) && Shown(x, src, on != null ? on.transform : null);
            if (drip && dripLook == null) AdapterPlugin.Log.LogWarning(
                "tank: " + speciesId + " has no drip look; showing the normal one");
            var cloned = new List<(Mesh mesh, Material[] mats, Transform ancestor)>();
            // Inactive children are included here (true). Whether they count is decided by
            // Include, so a look that is switched off on the prefab can still be cloned.
            foreach (MeshFilter mf in c.GetComponentsInChildren<MeshFilter>(true))
            {
                MeshRenderer mr = mf.GetComponent<MeshRenderer>();
                if (mr != null && mf.sharedMesh != null && Include(mf.transform))
                    cloned.Add((mf.sharedMesh, mr.sharedMaterials, mf.transform));
            }
            foreach (SkinnedMeshRenderer sk in c.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (sk.sharedMesh != null && Include(sk.transform))
                    cloned.Add((sk.sharedMesh, sk.sharedMaterials, sk.transform));
            // With no visible mesh, the item mesh stands in, drawn with the first mesh renderer's materials.
            if (cloned.Count == 0 && _iconMesh(c) is Mesh iconMesh
                && c.GetComponentsInChildren<Renderer>(true).FirstOrDefault(r => r is MeshRenderer || r is SkinnedMeshRenderer) is Renderer any)
                cloned.Add((iconMesh, any.sharedMaterials, any.transform));
            foreach (var m in cloned)
            {
                var holder = new GameObject(m.mesh.name);
                holder.transform.SetParent(model.transform, false);
                // Position and rotation are expressed in the creature root's local space, which
                // removes the root's scale. The model's localScale, set once at the end, puts that
                // scale back.
                holder.transform.localPosition = src.InverseTransformPoint(m.ancestor.position);
                holder.transform.localRotation = Quaternion.Inverse(src.rotation) * m.ancestor.rotation;
                Vector3 ls = src.lossyScale;
                // The scale is the per-axis ratio to the root's world scale. For example, a mesh
                // at lossy scale (2,2,2) under a root at (4,4,4) gets a local scale of 0.5.
                holder.transform.localScale = new Vector3(
                    m.ancestor.lossyScale.x / ls.x, m.ancestor.lossyScale.y / ls.y, m.ancestor.lossyScale.z / ls.z);
                holder.AddComponent<MeshFilter>().sharedMesh = m.mesh;
                holder.AddComponent<MeshRenderer>().sharedMaterials = m.mats;
            }
            // Destroy only takes effect later in the frame, so null is returned here and the
            // caller never sees the empty model.
            if (cloned.Count == 0) { UnityEngine.Object.Destroy(model); AdapterPlugin.Log.LogWarning("tank: no visible mesh found for " + speciesId); return null; }
            model.transform.localScale = src.localScale;
            AdapterPlugin.Log.LogInfo($"tank: model for {speciesId}{(drip ? " (drip)" : "")}: {cloned.Count} mesh(es) ({string.Join(", ", cloned.Select(p => p.mesh.name))})");
            return model;
        }

        /// True when the transform and every ancestor up to the creature's root is active, except the one
        /// subtree that counts as switched on (the chosen look's root).
        private static bool Shown(Transform t, Transform root, Transform switchedOnAtSpawn)
        {
            // The walk stops at the creature root, so any parents above the prefab's root don't
            // count. Inactive objects inside the chosen look still hide their meshes; only the
            // look's own root counts as switched on.
            for (Transform x = t; x != null; x = x == root ? null : x.parent)
                if (!x.gameObject.activeSelf && x != switchedOnAtSpawn) return false;
            return true;
        }
    }
}
