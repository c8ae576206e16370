/*
 * Harmony postfix on InventorySlot.SetItem that redraws a slot holding a fish tagged by
 * WfFishService. The slot shows frame 0 of that species' sprite, tinted by quality, on the cached
 * frame mesh. Materials are cached by species, quality and shininess, and each slot's stock
 * material is remembered on first swap. When an untagged item later lands in such a slot, the
 * stock material is put back. Install must run before any SetItem call, since it binds the private
 * field accessors the postfix reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using DorlaLix.Core;
using DorlaLix.Data;
using DorlaLix.Runtime;

namespace DorlaLix.Adapter;

internal static class HotbarIconPatch
{
    /// <summary>
    /// Stock material for each slot currently showing a sprite; it is added on the first swap and
    /// removed on restore.
    /// </summary>
    static readonly Dictionary<InventorySlot, Material> Original = new();
    /// <summary>
    /// Sprite materials keyed as "id|quality", with "|shiny" appended for shiny fish, for example
    /// "7|Rare|shiny".
    /// </summary>
    static readonly Dictionary<string, Material> Materials = new();
    static AccessTools.FieldRef<InventorySlot, MeshFilter> _filter;
    static AccessTools.FieldRef<InventorySlot, Renderer> _renderer;

    public static void Install(Harmony h)
    {
        Game.Require(typeof(InventorySlot), nameof(InventorySlot.SetItem), "_filter", "_renderer");
        Game.Require(typeof(Item), nameof(Item.Mesh), nameof(Item.InventoryMeshScale));
        _filter = AccessTools.FieldRefAccess<InventorySlot, MeshFilter>("_filter");
        _renderer = AccessTools.FieldRefAccess<InventorySlot, Renderer>("_renderer");
        h.Patch(AccessTools.Method(typeof(InventorySlot), nameof(InventorySlot.SetItem)),
            postfix: new HarmonyMethod(typeof(HotbarIconPatch), nameof(Postfix)));
    }

    static void Postfix(InventorySlot __instance, Item item)
    {
        // Logs rather than throws, so a failure here cannot break the game's own SetItem call.
        try { Apply(__instance, item); }
        catch (Exception e) { AdapterPlugin.Log.LogWarning($"hotbar icon: {e.Message}"); }
    }

    static void Apply(InventorySlot slot, Item item)
    {
        var filter = _filter(slot);
        var renderer = _renderer(slot);
        if (filter == null || renderer == null) return;
        var tag = item != null ? WfFishService.Instance?.TagOf(item) : null;
        var cache = Plugin.Instance.Cache;
        var def = tag != null ? cache.Find(tag.SpeciesId) : null;
        // An empty slot also lands here, since a null item yields no tag.
        if (def == null)
        {
            // an ordinary item in a slot that held us: put the stock slot material back
            if (Original.TryGetValue(slot, out var original)) { renderer.sharedMaterial = original; Original.Remove(slot); }
            return;
        }
        var mesh = cache.FrameMesh(def, 0);
        var sprite = cache.Frame(def, 0, tag.Shiny);
        if (mesh == null || sprite == null) return;
        // Saved only once per slot, so a second fish in a row does not overwrite the stock
        // material with a sprite material.
        if (!Original.ContainsKey(slot)) Original[slot] = renderer.sharedMaterial;
        var key = def.Id + "|" + tag.Quality + (tag.Shiny ? "|shiny" : "");
        // A cached entry that Unity has since destroyed compares equal to null and is rebuilt.
        if (!Materials.TryGetValue(key, out var material) || material == null)
            Materials[key] = material = SpriteMaterial.Create(sprite, SpriteFish.Tint(tag.Quality));
        if (material == null) return;
        var scale = 1f;
        var itemMesh = item.Mesh;
        // Matches the stock icon size: bounds of 0.4×0.2×0.1 with InventoryMeshScale 2 give 0.8,
        // and the result never drops below 0.05.
        if (itemMesh != null) scale = Mathf.Max(itemMesh.bounds.size.x, itemMesh.bounds.size.y, itemMesh.bounds.size.z) * item.InventoryMeshScale;
        filter.mesh = mesh;
        renderer.sharedMaterial = material;
        filter.transform.localScale = Vector3.one * Mathf.Max(0.05f, scale);
        // the UI camera looks along its own forward; without this the textured face shows edge-on
        var cam = Camera.allCameras.FirstOrDefault(c => c != null && c.targetTexture != null && (c.cullingMask & (1 << filter.gameObject.layer)) != 0);
        if (cam != null)
            filter.transform.rotation = Quaternion.LookRotation(filter.transform.position - cam.transform.position, cam.transform.up);
        else filter.transform.localRotation = Quaternion.identity;    // no camera to face: back to stock
    }
}
