/*
 * Makes a mod object usable through the game's look-at and interact flow by adding an Interactable
 * subclass on a child GameObject. Attach builds that object inactive, adds a trigger box, fills
 * the base class's private collider, outline and text-target fields by reflection, then activates
 * it, so the fields are in place before Unity runs the component's Awake and OnEnable. Hover shows
 * a prompt plus the pick-up input text; UnHover, Interact and OnDestroy hide it, and Interact then
 * calls OnUse with the player.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using DorlaLix.Runtime;

namespace DorlaLix.Adapter
{
    /// <summary>
    /// An aquarium interactable built on the game's own <c>Interactable</c>: a trigger collider on
    /// the Interactable layer, with the base class's private fields filled in by reflection.
    /// Hover/Interact show and hide the look-at text through PlayerUI and call back on use.
    /// </summary>
    public sealed class TankInteractable : Interactable
    {
        public Action<Player>? OnUse;
        public Func<string>? Prompt;
        private string? _text;

        /// <summary>
        /// Throws if the Interactable layer is undefined, since NameToLayer returns -1 for an
        /// unknown name.
        /// </summary>
        public static void Check()
        {
            Game.Require(typeof(Interactable), "_interactCol", "_modelsToOutline", "_textTarget",
                nameof(Hover), nameof(UnHover), nameof(Interact));
            Game.Require(typeof(PlayerUI), nameof(PlayerUI.SetLookAtText), nameof(PlayerUI.HideLookAtText));
            Game.Require(typeof(SpriteManager), nameof(SpriteManager.GetPickUpInput));
            if (LayerMask.NameToLayer("Interactable") < 0) { throw new MissingMemberException("layer Interactable"); }
        }

        /// <summary>Wire-up reads the view's own geometry: call it after the outline renderers exist.</summary>
        public static TankInteractable Attach(TankView view, Action<Player> onUse)
            => Attach(view.InteractPoint, view.OuterSize, view.OutlineParts.ToArray(), null, onUse);

        public static TankInteractable Attach(Transform at, Vector3 size, GameObject[] outline,
            Func<string>? prompt, Action<Player> onUse)
        {
            var go = new GameObject("DorlaLix Interact");
            go.SetActive(false);
            // Parented without keeping world position, so the object sits at the anchor's local
            // origin.
            go.transform.SetParent(at, false);
            go.layer = LayerMask.NameToLayer("Interactable");
            go.tag = "Interactable";
            var col = go.AddComponent<BoxCollider>();
            col.isTrigger = true;
            // Padded by 0.1 on each axis, e.g. a size of 1 × 0.5 × 0.5 becomes 1.1 × 0.6 × 0.6, so
            // the trigger encloses the given size.
            col.size = size + new Vector3(0.1f, 0.1f, 0.1f);
            var it = go.AddComponent<TankInteractable>();
            AccessTools.Field(typeof(Interactable), "_interactCol").SetValue(it, col);
            AccessTools.Field(typeof(Interactable), "_modelsToOutline").SetValue(it, outline);
            AccessTools.Field(typeof(Interactable), "_textTarget").SetValue(it, go.transform);
            it.OnUse = onUse;
            it.Prompt = prompt;
            go.SetActive(true);
            return it;
        }

        public override void Hover()
        {
            // The text is built only when hovering begins, not while it continues; a null or
            // throwing Prompt leaves the default Aquarium.
            if (!_isHovering)
            {
                string prompt = "Aquarium";
                try { prompt = Prompt?.Invoke() ?? prompt; } catch { }
                _text = prompt + " " + SpriteManager.GetPickUpInput();
                PlayerUI.SetLookAtText(_text, TextTarget);
            }
            base.Hover();
        }

        public override void UnHover()
        {
            // Hides the same string that was shown, as stored in _text.
            PlayerUI.HideLookAtText(_text!);
            base.UnHover();
        }

        public override void Interact(Player player)
        {
            base.Interact(player);
            // The prompt is hidden before OnUse runs.
            PlayerUI.HideLookAtText(_text!);
            OnUse?.Invoke(player);
        }

        protected override void OnDestroy()
        {
            // Clears the prompt if the object is destroyed while still being looked at.
            if (_isHovering) { PlayerUI.HideLookAtText(_text!); }
            base.OnDestroy();
        }
    }
}
