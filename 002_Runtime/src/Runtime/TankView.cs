using System;
using System.Collections.Generic;
using System.Linq;
using DorlaLix.Core;
using DorlaLix.Data;
using UnityEngine;
using UnityEngine.UI;
using Text = UnityEngine.UI.Text;

namespace DorlaLix.Runtime
{
    // Aquarium scenery: rimmed tank, sand floor, tinted water.
    // Built at runtime; all box-shaped with shadows off.
    public sealed class TankView : MonoBehaviour
    {
        /// <summary>
        /// Interior size at scale 1; Scale multiplies it by SizeScale.
        /// </summary>
        public static readonly Vector3 BaseSize = new Vector3(3.0f, 1.6f, 1.4f);
        public static readonly Color DefaultWater = new Color(0.62f, 0.84f, 0.95f, 0.35f);
        private static readonly Color AttackWater = new Color(1.0f, 0.45f, 0.45f, 0.35f);

        public const float Frame = 0.06f;      // rim/base thickness
        public const float SandTop = 0.16f;    // sand plane; water starts here
        public const float WaterFill = 0.9f;   // water depth factor
        /// <summary>
        /// StartThreat looks up this species first.
        /// </summary>
        private const string ThreatSpecies = "wf:void_voidfish";

        public Vector3 Size = BaseSize;
        public Color WaterColor { get; private set; } = DefaultWater;
        public float SizeScale { get; private set; } = 1f;

        public BoxCollider Solid { get; private set; }
        public Transform InteractPoint { get; private set; }

        // Optional threat anchor; when unset, the stand-in threat or the tank
        // itself is used.
        public Transform ExternalThreat;

        // When set, an attack spawns a visible stand-in threat fish.
        public bool UseStandInThreat = true;

        private SpriteCache _cache;
        private Transform _fishRoot;
        private readonly Dictionary<long, GameObject> _fish = new Dictionary<long, GameObject>();
        private readonly List<Material> _materials = new List<Material>();
        /// <summary>
        /// Uids whose fish object could not be built; Sync skips them until they leave the model
        /// state, so creation is not retried every call.
        /// </summary>
        private readonly HashSet<long> _unrenderable = new HashSet<long>();
        private Material _water;
        private TankThreat _threat;
        private bool _attackActive;
        private bool? _endedDefeated;
        /// <summary>
        /// Flash strength from 0 to 1. Rammed and the drain timer set it to 1, and Update lowers it
        /// by 2.5 per second, so a full pulse fades in 0.4 seconds.
        /// </summary>
        private float _pulse;
        private float _nextDrainPulse;
        private PlainBlend _waterBlend = PlainBlend.Multiply;

        // Height of the water surface above the tank's base.
        public float WaterTop => Frame + Size.y * WaterFill;

        private Transform _sign;
        private Text _signText;
        private RectTransform _hpFill;
        private GameObject _hpBar;
        private Material _frame;

        private bool StandInActive => _threat != null && !_threat.Leaving;

        // Any attack, with or without the stand-in threat.
        public bool UnderAttack => _attackActive;

        public Vector3 ThreatPosition => ExternalThreat != null
            ? ExternalThreat.position
            : (_threat != null ? _threat.transform.position : transform.position);

        // Outer bounds of the frame: Size plus two frame thicknesses.
        public Vector3 OuterSize => Size + Vector3.one * 0.12f;

        private readonly List<GameObject> _outlineParts = new List<GameObject>();
        public IReadOnlyList<GameObject> OutlineParts => _outlineParts;

        /// <summary>
        /// Scale must run before BuildShell and BuildSign, because both read Size.
        /// </summary>
        public static TankView Create(SpriteCache cache, Vector3 groundPosition, Quaternion facing,
            float sizeScale = 1f)
        {
            var go = new GameObject("DorlaLix Tank");
            go.transform.SetPositionAndRotation(groundPosition, facing);
            var t = go.AddComponent<TankView>();
            t._cache = cache;
            t.Scale(sizeScale);
            t.BuildShell(ghost: false);
            t.BuildSign();
            return t;
        }

        // Collider-less ghost for placement previews.
        public static TankView CreateGhost(SpriteCache cache, float sizeScale = 1f)
        {
            var go = new GameObject("DorlaLix Tank Ghost");
            var t = go.AddComponent<TankView>();
            t._cache = cache;
            t.Scale(sizeScale);
            t.BuildShell(ghost: true);
            return t;
        }

        private void Scale(float s)
        {
            // NaN falls back to 1; other values clamp, so 4 gives 3 and a 9 x 4.8 x 4.2 interior.
            SizeScale = float.IsNaN(s) ? 1f : Mathf.Clamp(s, 0.5f, 3f);
            Size = BaseSize * SizeScale;
        }

        // Green frame when the spot is clear, red when not.
        public void SetGhostValid(bool valid)
        {
            if (_frame != null)
            {
                SpriteMaterial.SetColor(_frame, valid
                    ? new Color(0.3f, 0.95f, 0.4f)
                    : new Color(1f, 0.3f, 0.25f));
            }

            // Only WaterColor changes here; Update lerps from it every frame, so the water takes
            // the new tint on the next frame.
            WaterColor = valid
                ? new Color(0.75f, 1f, 0.78f, 0.35f)
                : new Color(1f, 0.7f, 0.7f, 0.35f);
        }

        /// <summary>
        /// The base slab fills 0 to t, and the 0.1-thick sand sits on it, with its top at t + 0.1 =
        /// 0.16 = SandTop. Posts run from t up to s.y + t, and the rims are centred at s.y + 1.5t,
        /// so they sit on top of the posts. The water spans SandTop to WaterTop, which at scale 1
        /// is 1.34 deep.
        /// </summary>
        private void BuildShell(bool ghost)
        {
            var frame = _frame = Plain(new Color(0.22f, 0.16f, 0.11f), PlainBlend.Opaque);
            var sand = Plain(new Color(0.86f, 0.78f, 0.58f), PlainBlend.Opaque);
            _water = Plain(WaterColor, _waterBlend);
            float t = Frame;  // thickness
            Vector3 s = Size;
            Vector3 h = s / 2f;

            Block("Base", new Vector3(0f, t / 2f, 0f),
                new Vector3(s.x + 2f * t, t, s.z + 2f * t), frame);
            Block("Sand", new Vector3(0f, t + 0.05f, 0f),
                new Vector3(s.x, 0.1f, s.z), sand);

            // Corner posts, then rims along all four top edges.
            foreach (float px in new[] { -h.x - t / 2f, h.x + t / 2f })
            foreach (float pz in new[] { -h.z - t / 2f, h.z + t / 2f })
            {
                Block("Post", new Vector3(px, s.y / 2f + t, pz),
                    new Vector3(t, s.y, t), frame);
            }

            Block("RimFront", new Vector3(0f, s.y + t * 1.5f, -h.z - t / 2f),
                new Vector3(s.x + 2f * t, t, t), frame);
            Block("RimBack", new Vector3(0f, s.y + t * 1.5f, h.z + t / 2f),
                new Vector3(s.x + 2f * t, t, t), frame);
            Block("RimLeft", new Vector3(-h.x - t / 2f, s.y + t * 1.5f, 0f),
                new Vector3(t, t, s.z), frame);
            Block("RimRight", new Vector3(h.x + t / 2f, s.y + t * 1.5f, 0f),
                new Vector3(t, t, s.z), frame);

            float depth = WaterTop - SandTop;
            Block("Water", new Vector3(0f, SandTop + depth / 2f, 0f),
                new Vector3(s.x, depth, s.z), _water);

            // Ghosts stop here, so they get no collider, interaction point or fish parent.
            if (ghost) return;

            var col = Solid = gameObject.AddComponent<BoxCollider>();
            col.size = OuterSize;
            // Centring at half height puts the collider's bottom on the tank's ground pivot.
            col.center = new Vector3(0f, col.size.y / 2f, 0f);

            var pointGo = new GameObject("Interact");
            InteractPoint = pointGo.transform;
            InteractPoint.SetParent(transform, false);
            // Centre of the tank, for interaction prompts.
            InteractPoint.localPosition = new Vector3(0f, Frame + Size.y / 2f, 0f);

            var fishGo = new GameObject("Fish");
            _fishRoot = fishGo.transform;
            _fishRoot.SetParent(transform, false);
        }

        private void BuildSign()
        {
            var font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
            var go = new GameObject("Sign", typeof(RectTransform), typeof(Canvas));
            go.transform.SetParent(transform, false);
            go.GetComponent<Canvas>().renderMode = RenderMode.WorldSpace;
            var rt = (RectTransform)go.transform;
            // 900 x 270 units at a scale of 0.0025 gives a 2.25 m x 0.675 m sign, placed 0.55
            // above the rim top.
            rt.sizeDelta = new Vector2(900f, 270f);
            rt.localScale = Vector3.one * 0.0025f;
            rt.localPosition = new Vector3(0f, Size.y + Frame + 0.55f, 0f);
            _sign = rt;

            var bg = UiBox(rt, new Color(0.05f, 0.07f, 0.1f, 0.8f));
            Fill(bg, 0f, 0f, 1f, 1f);
            _signText = new GameObject("Text", typeof(RectTransform), typeof(Text))
                .GetComponent<Text>();
            _signText.rectTransform.SetParent(rt, false);
            Fill(_signText.rectTransform, 0.03f, 0.18f, 0.97f, 0.96f);
            _signText.font = font;
            _signText.fontSize = 46;
            _signText.alignment = TextAnchor.UpperCenter;
            _signText.supportRichText = true;
            _signText.color = Color.white;
            _signText.horizontalOverflow = HorizontalWrapMode.Wrap;
            _signText.verticalOverflow = VerticalWrapMode.Overflow;

            // Threat health bar under the text; shown during attacks.
            var hpBg = UiBox(rt, new Color(0.2f, 0.05f, 0.05f, 0.9f));
            Fill(hpBg, 0.1f, 0.05f, 0.9f, 0.14f);
            _hpFill = UiBox(hpBg, new Color(0.9f, 0.2f, 0.25f, 1f));
            Fill(_hpFill, 0f, 0f, 1f, 1f);
            _hpBar = hpBg.gameObject;
            _hpBar.SetActive(false);
        }

        // Reconcile the rendered fish with the model state.
        public void Sync(Aquarium tank)
        {
            AquariumState s = tank.State;
            // The loop below removes objects whose uid is gone, trims _unrenderable to live uids,
            // and then creates or updates each live fish.
            var live = new HashSet<long>(s.Fish.Select(f => f.Uid));

            // ToList copies the stale keys first, because _fish is changed while they are walked.
            foreach (long uid in _fish.Keys.Where(u => !live.Contains(u)).ToList())
            {
                if (_fish[uid] != null)
                    Destroy(_fish[uid]);
                _fish.Remove(uid);
            }

            _unrenderable.IntersectWith(live);
            foreach (AqFish f in s.Fish)
            {
                // A go that is null covers fish objects destroyed elsewhere; they are rebuilt.
                if (!_fish.TryGetValue(f.Uid, out GameObject go) || go == null)
                {
                    if (_unrenderable.Contains(f.Uid)) continue;
                    go = AddFish(f);
                    if (go == null) { _unrenderable.Add(f.Uid); continue; }
                }
                var swim = go.GetComponent<TankSwim>();
                if (swim != null)
                {
                    // Hungry slows the fish only once hunger reaches zero, which the sign counts
                    // as starving.
                    swim.Hungry = f.Hunger <= 0f;
                    swim.Scared = UnderAttack;
                }
                // Tint is the larger of sickness and the attack pulse. Health 0 gives 0.5, and a
                // fresh pulse during an attack gives 0.8.
                float sick = (1f - f.Health) * 0.5f;
                var blend = new Color(1f, 0.2f, 0.2f);
                go.GetComponent<SpriteFish>()?.Blend(blend,
                    Mathf.Max(sick, UnderAttack ? _pulse * 0.8f : 0f));
            }

            // This is set after the fish loop, so Scared and the pulse tint above use the value
            // from the previous Sync.
            _attackActive = s.Attack != null;

            if (UseStandInThreat)
            {
                if (s.Attack != null && _threat == null)
                    StartThreat();
                if (s.Attack == null && StandInActive)
                {
                    _threat.Leave(_endedDefeated ?? false);
                    _endedDefeated = null;
                }
            }
            else
            {
                if (StandInActive)
                    _threat.Leave(false);
                if (_attackActive && Time.time >= _nextDrainPulse)
                {
                    _pulse = 1f;
                    _nextDrainPulse = Time.time + 2.5f;
                }
            }

            if (s.Attack != null && _hpFill != null)
                _hpFill.anchorMax = new Vector2(
                    s.Attack.ThreatMaxHp > 0f ? Mathf.Clamp01(s.Attack.ThreatHp / s.Attack.ThreatMaxHp) : 1f, 1f);
            if (_hpBar != null)
                _hpBar.SetActive(s.Attack != null);

            UpdateSign(tank);
        }

        // React to simulation events that need visual handling.
        public void OnEvents(IEnumerable<AqEvent> events)
        {
            foreach (AqEvent ev in events)
            {
                if (ev.Kind == AqEventKind.FishDied
                    && _fish.TryGetValue(ev.Uid, out GameObject go) && go != null)
                {
                    // Hand the body to DeadFloat instead of removing it at once.
                    _fish.Remove(ev.Uid);
                    Destroy(go.GetComponent<TankSwim>());
                    go.AddComponent<DeadFloat>().Init(this);
                }
                else if (ev.Kind == AqEventKind.AttackEnded)
                {
                    if (StandInActive)
                        _threat.Leave(ev.Defeated);
                    else
                        _endedDefeated = ev.Defeated;
                }
            }
        }

        private GameObject AddFish(AqFish f)
        {
            FishDef def = _cache.Find(f.SpeciesId);
            // Species with no sprite definition fall back to the game's 3D model.
            if (def == null) return AddNativeFish(f);

            // Limit the length so the opaque body fits the water height.
            float opaqueLen = Mathf.Max(0.2f, OpaqueSize(def).y);
            float water = WaterTop - SandTop;
            // Length is the smallest of the natural length, 40% of tank width, and the length
            // whose opaque height fills 80% of the water. At scale 1 with opaque height 0.5 per
            // unit length, the caps are 1.2 and 1.34 * 0.8 / 0.5 = 2.14.
            float len = Mathf.Min(
                SpriteFish.LengthMeters(def, 1f), Size.x * 0.4f, water * 0.8f / opaqueLen);

            // The sprite is created at mid-water and reparented with its world position kept;
            // TankSwim.Init then moves it to a random point.
            Vector3 waterMid = transform.TransformPoint(0f, SandTop + water / 2f, 0f);
            var sprite = SpriteFish.Create(_cache, def, f.Quality, waterMid, len, f.Shiny || f.Drip);
            if (sprite == null) return null;
            sprite.transform.SetParent(_fishRoot, worldPositionStays: true);

            Vector2 opaque = OpaqueSize(def);
            var swim = sprite.gameObject.AddComponent<TankSwim>();
            // Seeding from the uid gives each fish the same random path sequence every time it is
            // built; the cast keeps only the low 32 bits.
            swim.Init(this, len * opaque.x / 2f, len * Mathf.Max(0.2f, opaque.y) / 2f, (int)f.Uid);
            _fish[f.Uid] = sprite.gameObject;
            return sprite.gameObject;
        }

        // Fish with no sprite: use the game's 3D model instead.
        private GameObject AddNativeFish(AqFish f)
        {
            GameObject go;
            // A missing hook yields null, which marks the fish unrenderable. A throwing hook is
            // logged and treated the same way.
            try { go = GameHooks.NativeFishModel?.Invoke(f.SpeciesId, f.Drip); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"tank: no model for {f.SpeciesId}: {e.Message}");
                return null;
            }
            if (go == null) return null;

            Renderer[] rs = go.GetComponentsInChildren<Renderer>();
            if (rs.Length == 0) { Destroy(go); return null; }
            // Combined bounds of every renderer give the model's full world-space extent.
            Bounds b = rs[0].bounds;
            foreach (Renderer r in rs) b.Encapsulate(r.bounds);

            float len = Mathf.Max(b.size.x, b.size.z);
            float height = b.size.y;
            float water = WaterTop - SandTop;
            // At scale 1 the caps are 1.2 (width) and 1.12 (depth), so a 2 m model becomes 1.12
            // long. It is shrunk further if its height would pass 80% of the water depth.
            float target = Mathf.Min(len, Size.x * 0.4f, Size.z * 0.8f);
            float scale = len > 0.01f ? target / len : 1f;
            if (height * scale > water * 0.8f) scale = water * 0.8f / Mathf.Max(0.01f, height);

            // The scale is applied before reparenting, and world position is kept, so the model
            // stays where the hook placed it.
            go.transform.localScale *= scale;
            go.transform.SetParent(_fishRoot, worldPositionStays: true);
            foreach (Renderer r in rs)
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            if (f.Shiny)
            {
                try { ShinyLook.Apply(go, true); }
                catch (Exception e) { Plugin.Log.LogWarning($"tank: shiny look: {e.Message}"); }
            }

            var swim = go.AddComponent<TankSwim>();
            swim.Model3D = true;
            swim.Init(this, len * scale / 2f, height * scale / 2f, (int)f.Uid);
            _fish[f.Uid] = go;
            return go;
        }

        // Size of the first frame mesh, at least 0.2 per axis; one when missing.
        private Vector2 OpaqueSize(FishDef def)
        {
            Mesh m = _cache.FrameMesh(def, 0);
            if (m == null) return Vector2.one;
            var b = m.bounds;
            return new Vector2(Mathf.Max(0.2f, b.size.x), Mathf.Max(0.2f, b.size.y));
        }

        // Use the dedicated attack fish when present; otherwise the largest
        // loaded fish.
        private void StartThreat()
        {
            FishDef def = _cache.Find(ThreatSpecies)
                ?? _cache.Defs.OrderByDescending(d => d.Wf.AvgSizeCm).FirstOrDefault();
            if (def == null) return;

            SpriteFish sprite = SpriteFish.Create(
                _cache, def, Quality.Normal, transform.position, 1.6f, false);
            if (sprite == null) return;
            _endedDefeated = null;
            sprite.transform.SetParent(transform, worldPositionStays: true);
            _threat = sprite.gameObject.AddComponent<TankThreat>();
            _threat.Init(this);
        }

        // Visible reaction when the fish rams the glass.
        public void Rammed() { _pulse = 1f; }

        private void UpdateSign(Aquarium tank)
        {
            if (_signText == null) return;
            _signText.text = StatusText(tank);
        }

        public static string StatusText(Aquarium tank)
        {
            AquariumState s = tank.State;
            double minutesPerDay = tank.Config.TankDayRealMinutes;
            string Countdown(double days)
            {
                // Days become real seconds. For 0.5 days at 20 minutes per day, that is 600 s,
                // shown as "10:00"; negative time shows "0:00".
                double sec = Math.Max(0, days * minutesPerDay * 60);
                return $"{(int)(sec / 60)}:{(int)(sec % 60):00}";
            }
            // Hungry counts only fish below FeedBelow that are not yet starving, so no fish is
            // counted twice.
            int hungry = s.Fish.Count(f => f.Hunger < tank.Config.FeedBelow && f.Hunger > 0);
            int starving = s.Fish.Count(f => f.Hunger <= 0);
            // The attack line counts down to AttackTimeoutDays from the attack's start. Zen mode
            // replaces the countdown to the next attack.
            string line = s.Attack != null
                ? $"<color=#ff5a5a><b>ATTACK!</b> Defend the tank: {Countdown(tank.Config.AttackTimeoutDays - s.Attack.ElapsedDays)}</color>"
                : s.Zen ? "<color=#9fe0a8>Zen: no attacks</color>"
                : $"Next attack in {Countdown(s.NextAttackInDays)}";
            string status = starving > 0 ? $"<color=#ff9a5a>{starving} starving</color>"
                : hungry > 0 ? $"{hungry} hungry: feed me" : "All fed";
            return $"<b>Aquarium</b>  {s.Fish.Count}/{tank.Capacity} fish   Tray {s.TrayCoins:0.0}\n{line}\n{status}";
        }

        private void Update()
        {
            _pulse = Mathf.Max(0f, _pulse - Time.deltaTime * 2.5f);
            if (_water != null)
            {
                // During an attack the water holds a 25% red tint and rises toward full red with
                // each pulse; otherwise it shows WaterColor.
                float lerp = UnderAttack ? 0.25f + 0.75f * _pulse : 0f;
                SpriteMaterial.SetColor(_water, Color.Lerp(WaterColor, AttackWater, lerp));
            }
        }

        private void LateUpdate()
        {
            Camera cam = UnityUtil.ViewCamera();
            if (cam == null || _sign == null) return;
            // Flattening y turns the sign only about the vertical axis to face the camera. It is
            // skipped when the camera is almost directly above.
            Vector3 to = _sign.position - cam.transform.position;
            to.y = 0f;
            if (to.sqrMagnitude > 0.0001f)
                _sign.rotation = Quaternion.LookRotation(to, Vector3.up);
        }

        // Null color picks the default water colour for the blend mode.
        public void SetWater(PlainBlend blend, Color? color)
        {
            // Blend and colour are stored even before the water material exists, since BuildShell
            // creates the material from them. The material is updated only when present.
            _waterBlend = blend;
            if (color.HasValue) WaterColor = color.Value;
            else if (blend == PlainBlend.Additive) WaterColor = new Color(0.04f, 0.12f, 0.2f, 0.35f);
            else WaterColor = DefaultWater;

            if (_water == null) return;
            SpriteMaterial.SetBlend(_water, blend);
            SpriteMaterial.SetColor(_water, WaterColor);
        }

        // Random point inside the water for something of this scale.
        public Vector3 RandomInside(float halfLen, float halfHeight, System.Random rng)
        {
            // Margins keep the fish's body off the glass: the full half-length along x, 0.6 of it
            // along z, plus 0.05. For width 3 and halfLen 0.6, x spans ±0.85. Each range is at
            // least 0.05.
            float x = Mathf.Max(0.05f, Size.x / 2f - halfLen - 0.05f);
            float z = Mathf.Max(0.05f, Size.z / 2f - halfLen * 0.6f - 0.05f);
            float lo = SandTop + halfHeight + 0.03f;
            float hi = WaterTop - halfHeight - 0.03f;
            // A fish too tall for the band is held at mid-water height.
            if (hi < lo) lo = hi = (SandTop + WaterTop) / 2f;
            var local = new Vector3(
                (float)(rng.NextDouble() * 2 - 1) * x,
                lo + (float)rng.NextDouble() * (hi - lo),
                (float)(rng.NextDouble() * 2 - 1) * z);
            return transform.TransformPoint(local);
        }

        private GameObject Block(string name, Vector3 localPos, Vector3 scale, Material m)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            // Shell blocks have no colliders; only the root's Solid box collides.
            Destroy(go.GetComponent<Collider>());
            go.transform.SetParent(transform, false);
            go.transform.localPosition = localPos;
            go.transform.localScale = scale;
            var r = go.GetComponent<MeshRenderer>();
            r.sharedMaterial = m;
            // Every block except the water is listed for outlining.
            if (name != "Water") _outlineParts.Add(go);
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            return go;
        }

        private Material Plain(Color c, PlainBlend blend)
        {
            Material m = SpriteMaterial.CreatePlain(c, blend);
            // Each material is tracked so OnDestroy can free it.
            _materials.Add(m);
            return m;
        }

        private static RectTransform UiBox(Transform parent, Color c)
        {
            var go = new GameObject("Box", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            var img = go.GetComponent<Image>();
            img.color = c;
            img.raycastTarget = false;
            return (RectTransform)go.transform;
        }

        private static void Fill(RectTransform rt, float x0, float y0, float x1, float y1)
        {
            rt.anchorMin = new Vector2(x0, y0);
            rt.anchorMax = new Vector2(x1, y1);
            // Zero offsets make the rect match its anchor box exactly.
            rt.offsetMin = rt.offsetMax = Vector2.zero;
        }

        private void OnDestroy()
        {
            foreach (Material m in _materials)
            {
                if (m != null) Destroy(m);
            }
        }

        // Mirror facing so the fish always heads the way it is travelling.
        public static void FaceTravel(Transform t, Vector3 delta, float baseScale)
        {
            Camera cam = UnityUtil.ViewCamera();
            if (cam == null) return;
            // Mirroring follows the sign of the motion along the camera's right axis. Near-zero
            // sideways motion keeps the current facing, which avoids flicker.
            float lateral = Vector3.Dot(delta, cam.transform.right);
            if (Mathf.Abs(lateral) < 0.0001f) return;
            Vector3 s = t.localScale;
            s.x = Mathf.Abs(baseScale) * (lateral >= 0 ? 1f : -1f);
            t.localScale = s;
        }
    }
}
