using System;
using UnityEngine;

namespace DorlaLix.Runtime {

    /// <summary>World-placement rules on their own, without any tank behind them.</summary>
    public sealed class PlacementRules {

        /// <summary>Layers the ground ray and the blocking check look at; everything
        /// by default.</summary>
        public LayerMask Ground = ~0;
        public LayerMask Blockers = ~0;
        public Func<Vector3, float> WaterHeightAt;
        public Func<Collider, bool> Ignore;
        public float MaxSlopeDeg = 25f;
        public float MaxStep = 0.35f;
        public float MinDistance = 1.5f;
        public float MaxDistance = 8f;
    }

    /// <summary>
    /// One placement of an aquarium in the world.
    ///
    /// What floats is a ghost: a copy that shows where the thing would go, in two
    /// colours depending on whether Confirm will take it. Left click confirms,
    /// Escape and the right click cancels, R turns it. None of it is a keybind the
    /// game knows about.
    ///
    /// Only one placement runs at a time: starting another cancels the current one.
    /// </summary>
    public sealed class PlacementGhost : MonoBehaviour {

        public static PlacementGhost Current { get; private set; }

        public KeyCode RotateKey = KeyCode.R;

        PlacementRules _rules;
        Action<Vector3, float> _onConfirm;
        Action _onCancel;
        TankView _ghost;
        Vector3 _size;
        float _yaw;
        bool _valid;
        Vector3 _pos;
        int _startFrame;
        string _why = "";

        /// <summary>
        /// Starts a placement: builds a ghost tank (sizeScale is handed to it) and
        /// the object that moves it around, and calls onConfirm with the chosen
        /// position and yaw, or onCancel when the player gives up.
        /// </summary>
        public static PlacementGhost Begin(SpriteCache cache, PlacementRules rules, float startYaw,
                                           Action<Vector3, float> onConfirm, Action onCancel, float sizeScale = 1f) {
            // The old placement's onCancel runs here, with Current already cleared, before the new
            // ghost exists.
            if (Current != null) Current.Cancel();
            var ghost = TankView.CreateGhost(cache, sizeScale);
            var owner = new GameObject("DorlaLix Placement").AddComponent<PlacementGhost>();
            owner._ghost = ghost;
            owner._size = ghost.OuterSize;
            owner._rules = rules ?? new PlacementRules();
            owner._yaw = startYaw;
            owner._onConfirm = onConfirm;
            owner._onCancel = onCancel;
            // Used below to ignore the click that started this placement.
            owner._startFrame = Time.frameCount;
            Current = owner;
            return owner;
        }

        /// <summary>Give the placement up.</summary>
        public void Cancel() {
            // The callback is copied and called after Finish, so Current is already null and the
            // callback can start a new placement without cancelling it.
            var f = _onCancel;
            Finish();
            f?.Invoke();
        }

        void Finish() {
            if (Current == this) Current = null;
            Hud.Hide("placement");
            if (_ghost != null) Destroy(_ghost.gameObject);
            Destroy(gameObject);
        }

        void Update() {
            var cam = UnityUtil.ViewCamera();
            // While one of the mod's windows has the cursor, the ghost hides and
            // nothing here reacts to input.
            var blocked = ModUi.BlocksGame;
            _ghost.gameObject.SetActive(cam != null && !blocked);
            if (cam == null || blocked) return;

            // The yaw stays within 0 to 360. For example, yaw 0 with Shift gives (0 - 15 + 360) %
            // 360 = 345.
            if (Keys.Down(RotateKey)) _yaw = (_yaw + (Input.GetKey(KeyCode.LeftShift) ? -15f : 15f) + 360f) % 360f;

            _valid = Evaluate(cam.transform, out _pos, out _why);
            _ghost.transform.SetPositionAndRotation(_pos, Quaternion.Euler(0, _yaw, 0));
            _ghost.SetGhostValid(_valid);
            Hud.Show("placement", "<b>Placing the aquarium</b>   [Left click] place   [" + RotateKey + "] rotate   [Right click] cancel" +
                     (_valid ? "" : "\n<color=#ff8070>" + _why + "</color>"));

            // Skipped for two frames, so the click that started the placement is not taken as one.
            if (Time.frameCount <= _startFrame + 1) return;
            if (Input.GetMouseButtonDown(1) || Keys.Down(KeyCode.Escape)) {
                Cancel();
                return;
            }
            if (Input.GetMouseButtonDown(0) && _valid) {
                // These values are copied before Finish so the callback still gets the last
                // evaluated spot.
                var f = _onConfirm;
                var pos = _pos;
                var yaw = _yaw;
                Finish();
                f?.Invoke(pos, yaw);
            }
        }

        /// <summary>Where the tank would stand, and whether it fits.</summary>
        bool Evaluate(Transform cam, out Vector3 pos, out string why) {
            // This is a fallback spot 4 units ahead, so the ghost has somewhere to be drawn when
            // the ray misses.
            pos = cam.position + cam.forward * 4f;

            var r = _rules;
            // The ray reaches 3 past MaxDistance (11 by default), so a far hit reports "Too far
            // away" rather than "Aim at the ground".
            if (!Physics.Raycast(cam.position, cam.forward, out var hit, r.MaxDistance + 3f, r.Ground, QueryTriggerInteraction.Ignore)) {
                why = "Aim at the ground";
                return false;
            }
            pos = hit.point;

            // Distance is measured horizontally, so height differences do not count.
            var flat = hit.point - cam.position;
            flat.y = 0;
            if (flat.magnitude > r.MaxDistance) { why = "Too far away"; return false; }
            if (flat.magnitude < r.MinDistance) { why = "Too close to you"; return false; }
            if (Vector3.Angle(hit.normal, Vector3.up) > r.MaxSlopeDeg) { why = "Too steep"; return false; }

            // The middle and the four corners all need ground under them, and
            // together they tell how uneven that ground is.
            var rot = Quaternion.Euler(0, _yaw, 0);
            var hx = _size.x / 2f;
            var hz = _size.z / 2f;
            float high = float.MinValue, low = float.MaxValue;
            foreach (var corner in new[] { Vector3.zero, new Vector3(-hx, 0, -hz), new Vector3(hx, 0, -hz), new Vector3(-hx, 0, hz), new Vector3(hx, 0, hz) }) {
                // Each ray starts MaxStep + 1.5 above the hit (1.85 by default) and runs 2 *
                // MaxStep + 3 (3.7), ending the same 1.85 below it.
                if (!Physics.Raycast(hit.point + rot * corner + Vector3.up * (r.MaxStep + 1.5f), Vector3.down, out var down,
                                     r.MaxStep * 2f + 3f, r.Ground, QueryTriggerInteraction.Ignore)) {
                    why = "Not enough ground under it";
                    return false;
                }
                high = Mathf.Max(high, down.point.y);
                low = Mathf.Min(low, down.point.y);
            }
            // The tank stands at the highest corner, so no corner sinks into the ground and the
            // others float at most MaxStep.
            pos = new Vector3(hit.point.x, high, hit.point.z);
            if (high - low > r.MaxStep) { why = "Ground too uneven"; return false; }

            // Only the lowest corner going under counts, and only when there is a
            // water surface to ask about.
            if (r.WaterHeightAt != null && low < r.WaterHeightAt(pos) + 0.20f) { why = "Can't stand in water"; return false; }

            // The space the tank will occupy must be free. It is lifted a little off
            // the ground so the uneven ground under the corners does not count, and
            // shaved on the sides so things touching the glass are allowed.
            const float shave = 0.03f;   // contact is not overlap: walls sit against the glass
            // With defaults, the box starts 0.175 above pos and still reaches pos.y + _size.y. For
            // a height of 1, half.y is 0.4125 and the centre is 0.5875 up.
            var riseSkip = r.MaxStep * 0.5f;
            var half = new Vector3(hx - shave, (_size.y - riseSkip) / 2f, hz - shave);
            foreach (var col in Physics.OverlapBox(pos + Vector3.up * (riseSkip + half.y), half, rot, r.Blockers, QueryTriggerInteraction.Ignore)) {
                // The ghost's own colliders would always overlap.
                if (col == null || col.transform.IsChildOf(_ghost.transform)) continue;
                if (r.Ignore != null && r.Ignore(col)) continue;
                why = "Blocked by " + Nice(col.name);
                return false;
            }

            why = "";
            return true;
        }

        /// <summary>
        /// For example, "Crate (Clone)" becomes "Crate". A name starting with '(' is kept whole.
        /// </summary>
        static string Nice(string name) {
            var i = name.IndexOf('(');
            return (i > 0 ? name.Substring(0, i) : name).Trim();
        }

        /// <summary>
        /// This covers destruction that does not go through Finish; neither callback is invoked
        /// then.
        /// </summary>
        void OnDestroy() {
            if (_ghost != null) Destroy(_ghost.gameObject);
            if (Current == this) {
                Current = null;
                Hud.Hide("placement");
            }
        }
    }
}
