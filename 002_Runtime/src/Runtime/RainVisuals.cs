/*
 * Drives a rain effect from a single Unity component. Each LateUpdate eases a blend weight toward
 * Target, then uses it to thicken and tint the fog, dim the main light and grey the skybox, draw
 * falling streaks as one quad mesh around the camera, and feed a cloned cloud particle system.
 * Fog, light and sky values are snapshotted as a base and rewritten from that base every frame. A
 * base is re-taken when something else changed the value since the last write, so outside changes
 * are adopted. When the blend reaches zero, or the component is destroyed, the base values are
 * written back and created objects are torn down.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using DorlaLix.Core;

namespace DorlaLix.Runtime
{
    public sealed class RainVisuals : MonoBehaviour
    {
        // ---- screen-space streaks ----
        private const int Drops = 500;
        /// <summary>
        /// Horizontal radius around the camera that holds the drops; the fixed 44-unit mesh bounds
        /// match its diameter.
        /// </summary>
        private const float Radius = 22f;
        /// <summary>
        /// Respawn height above the camera; NewDrop scales it by 0.6 to 1, giving 9.6 to 16 units.
        /// </summary>
        private const float Top = 16f;
        private const float Speed = 12f;
        /// <summary>
        /// Full length and width of each streak quad; UpdateStreaks uses half of each per side.
        /// </summary>
        private const float StreakLen = 0.7f;
        private const float StreakWidth = 0.025f;

        // ---- tunables ----
        public float LightDim = 0.55f;
        /// <summary>
        /// Fog density multiplier at full weight; at weight 0.5 the density is multiplied by
        /// Lerp(1, 2.5, 0.5) = 1.75.
        /// </summary>
        public float FogDensityMul = 2.5f;
        public Color FogColor = new Color(0.52f, 0.56f, 0.6f);
        /// <summary>
        /// SkyGrey sets how far sky colours move toward the grey target; SkyDim darkens that
        /// target.
        /// </summary>
        public float SkyGrey = 0.8f;
        public float SkyDim = 0.75f;
        public Color CloudColor = new Color(0.13f, 0.14f, 0.17f, 1f);
        public float CloudHeight = 30f;
        public float CloudMinSize = 30f;
        public float CloudMaxSize = 60f;
        /// <summary>
        /// Scales only the vertical start size, so a 30–60 wide puff is 10.5–21 tall.
        /// </summary>
        public float CloudFlatness = 0.35f;
        public float CloudSpread = 260f;
        /// <summary>
        /// Particle population wanted at full weight; maxParticles is set 200 above it.
        /// </summary>
        public int CloudCount = 700;
        // ---- state ----
        private float _amount;            // current world blend 0..1
        /// <summary>
        /// Clamped to 0..1 when read, so values outside that range are safe.
        /// </summary>
        public float Target;              // desired weight (set each tick)
        public float Amount => _amount;

        /// <summary>
        /// True once a nonzero weight has been written; it gates base recapture and the one-time
        /// restore.
        /// </summary>
        private bool _managing;
        /// <summary>
        /// The last written values let the next frame tell whether something else changed the
        /// setting.
        /// </summary>
        private float _baseDensity, _writtenDensity;
        private float _baseIntensity, _writtenIntensity;
        private Color _baseFog, _writtenFog;
        private Light _light;

        private GameObject _streaksGo;
        private Mesh _mesh;
        private Material _streakMat;
        private Material _sky;
        private Dictionary<int, Color> _skyBase;
        private Vector3[] _drops;            // streak head positions (x,z fixed per drop)
        /// <summary>
        /// Four vertices per drop, in the order the triangles built in BuildStreaks expect.
        /// </summary>
        private Vector3[] _verts;

        private ParticleSystem _clouds;
        /// <summary>
        /// Set so a template hook that returns nothing is not retried every frame; RebuildClouds
        /// clears it.
        /// </summary>
        private bool _cloudsTried;
        private const float CloudLifeMin = 25f;
        private const float CloudLifeMax = 35f;
        private bool _dismissed;

        /// <summary>
        /// Reused particle buffer for DismissClouds, grown only when too small.
        /// </summary>
        private ParticleSystem.Particle[] _parts;

        private void LateUpdate()
        {
            // A step of deltaTime/6 means a full 0-to-1 fade takes six seconds.
            _amount = Mathf.MoveTowards(_amount, Mathf.Clamp01(Target), Time.deltaTime / 6f);
            var cam = UnityUtil.ViewCamera();

            // Tied to Target rather than the blend, so clouds start fading at once while fog and
            // sky still ease out.
            if (Target <= 0f) DismissClouds();

            if (_amount <= 0f)
            {
                // ApplyEnvironment(0) writes the base values back. Clearing _managing makes the
                // next rain spell take fresh bases.
                if (_managing) { ApplyEnvironment(0f); RestoreSky(); _managing = false; }
                Show(false);
                return;
            }

            ApplyEnvironment(_amount);
            ApplySky(_amount);
            _managing = true;
            // The environment is still blended when there is no camera; only streaks and clouds
            // need one.
            if (cam == null) { Show(false); return; }

            UpdateStreaks(cam);
            // While Target is zero the clouds are not touched, so a dismissed system is not
            // restarted mid-fade.
            if (Target > 0f) UpdateClouds(cam);
        }

        // ========================= environment =========================

        private void ApplyEnvironment(float w)
        {
            // Fog.
            float dens = RenderSettings.fogDensity;
            // Example: base 0.01 at weight 1 writes 0.025. If the map then sets 0.02, the mismatch
            // makes 0.02 the new base.
            if (!_managing || Mathf.Abs(dens - _writtenDensity) > 1e-7f) _baseDensity = dens;
            _writtenDensity = _baseDensity * Mathf.Lerp(1f, FogDensityMul, w);
            RenderSettings.fogDensity = _writtenDensity;

            Color fc = RenderSettings.fogColor;
            // Colours are compared exactly, unlike the tolerance used for density.
            if (!_managing || fc != _writtenFog) _baseFog = fc;
            // Even at full weight the fog colour goes only 70% of the way to FogColor.
            _writtenFog = Color.Lerp(_baseFog, FogColor, w * 0.7f);
            RenderSettings.fogColor = _writtenFog;

            // Directional light (the sun is per-map; find it via the hook).
            var l = MainLight();
            if (l != null)
            {
                // A different light, such as after a map change, takes its own intensity as the
                // base. This keeps the previous light's dimmed value out.
                if (l != _light)
                {
                    _light = l;
                    _baseIntensity = l.intensity;
                    _writtenIntensity = l.intensity;
                }
                // Same adoption rule as the fog density, with a 1e-5 tolerance.
                if (!_managing || Mathf.Abs(l.intensity - _writtenIntensity) > 1e-5f) _baseIntensity = l.intensity;
                _writtenIntensity = _baseIntensity * Mathf.Lerp(1f, LightDim, w);
                l.intensity = _writtenIntensity;
            }
        }

        /// <summary>
        /// Prefers the hook and swallows its exceptions; otherwise falls back to
        /// RenderSettings.sun, which may be null.
        /// </summary>
        private Light MainLight()
        {
            try
            {
                var l = GameHooks.MainLight?.Invoke();
                if (l != null) return l;
            }
            catch { }
            return RenderSettings.sun;
        }

        /// <summary>Sky dimming: snapshot each skybox shader's color properties once,
        /// then blend toward a dark grey. Re-snapshots if the skybox itself changes.</summary>
        private void ApplySky(float w)
        {
            var sky = RenderSettings.skybox;
            if (sky == null) return;

            // The old skybox gets its colours back before the new one is snapshotted.
            if (sky != _sky)
            {
                RestoreSky();
                _sky = sky;
                _skyBase = new Dictionary<int, Color>();
                var shader = sky.shader;
                int n = shader.GetPropertyCount();
                for (int i = 0; i < n; i++)
                {
                    // Only colour-typed shader properties are captured and dimmed.
                    if (shader.GetPropertyType(i) != UnityEngine.Rendering.ShaderPropertyType.Color) continue;
                    int id = shader.GetPropertyNameId(i);
                    _skyBase[id] = sky.GetColor(id);
                }
            }

            foreach (var kv in _skyBase)
            {
                var c = kv.Value;
                // Luminance-weighted grey with a slight blue boost. For (0.4, 0.6, 0.9), lum =
                // 0.573, and after SkyDim the target is about (0.43, 0.43, 0.45).
                float lum = c.r * 0.3f + c.g * 0.59f + c.b * 0.11f;
                var dim = new Color(lum, lum, lum * 1.05f, c.a) * SkyDim;
                // Multiplying a Color also scales alpha, so the original alpha is put back.
                dim.a = c.a;
                // Always blended from the snapshot, so repeated frames never compound the dimming.
                sky.SetColor(kv.Key, Color.Lerp(c, dim, w * SkyGrey));
            }
        }

        /// <summary>
        /// Dropping the snapshot forces ApplySky to take a fresh one next time.
        /// </summary>
        private void RestoreSky()
        {
            if (_sky != null && _skyBase != null)
                foreach (var kv in _skyBase) _sky.SetColor(kv.Key, kv.Value);
            _sky = null;
            _skyBase = null;
        }

        private void OnDestroy()
        {
            // Writing weight 0 restores base fog and light; skipped if nothing was ever written.
            if (_managing) ApplyEnvironment(0f);
            RestoreSky();
            if (_streaksGo != null) { Destroy(_streaksGo); Destroy(_mesh); Destroy(_streakMat); }
            if (_clouds != null) Destroy(_clouds.gameObject);
        }

        // ========================= streaks =========================

        private void UpdateStreaks(Camera cam)
        {
            Vector3 cp = cam.transform.position;

            // Don't draw streaks underwater. Without the water hook there is no
            // surface and streaks are always drawn.
            float surfaceY = float.NegativeInfinity;
            // A throwing or missing hook leaves the surface at negative infinity, so streaks
            // always draw.
            try { if (GameHooks.WaterHeightAt != null) surfaceY = GameHooks.WaterHeightAt(cp); } catch { }
            if (cp.y < surfaceY)
            {
                if (_streaksGo != null && _streaksGo.activeSelf) _streaksGo.SetActive(false);
                return;
            }

            // Built lazily on the first frame streaks are needed.
            if (_streaksGo == null) BuildStreaks();
            if (!_streaksGo.activeSelf) _streaksGo.SetActive(true);

            Vector3 right = cam.transform.right;
            right.y = 0f;
            // Flattening the camera's right vector keeps streaks vertical; the world X axis covers
            // the degenerate case. Each side is 0.0125 units.
            right = right.sqrMagnitude > 1e-6f ? right.normalized * (StreakWidth / 2f) : Vector3.right * (StreakWidth / 2f);
            Vector3 up = Vector3.up * (StreakLen / 2f);
            float dt = Time.deltaTime;

            for (int i = 0; i < Drops; i++)
            {
                Vector3 d = _drops[i];
                d.y -= Speed * dt;
                // A drop is recycled when it falls 6 units below the camera, drops below the water
                // surface, or leaves the horizontal radius as the camera moves.
                bool stale = d.y < cp.y - 6f || d.y < surfaceY ||
                             new Vector2(d.x - cp.x, d.z - cp.z).sqrMagnitude > Radius * Radius;
                if (stale) d = NewDrop(cp, true);
                _drops[i] = d;

                int v = i * 4;
                _verts[v + 0] = d - right - up;
                _verts[v + 1] = d + right - up;
                _verts[v + 2] = d + right + up;
                _verts[v + 3] = d - right + up;
            }
            _mesh.vertices = _verts;
            // A fixed box centred on the camera avoids recomputing bounds and keeps the mesh from
            // being culled.
            _mesh.bounds = new Bounds(cp, new Vector3(44f, 40f, 44f));

            // With additive blending, scaling the colour by the blend fades streaks out, since
            // black adds nothing.
            SpriteMaterial.SetColor(_streakMat, new Color(0.30f, 0.33f, 0.38f) * _amount);
        }

        private void BuildStreaks()
        {
            _streaksGo = new GameObject("DorlaLix Rain");
            // Survives scene loads; OnDestroy destroys it explicitly.
            DontDestroyOnLoad(_streaksGo);

            _mesh = new Mesh { name = "wf_rain" };
            // Hint for a mesh whose vertices are rewritten every frame.
            _mesh.MarkDynamic();
            _drops = new Vector3[Drops];
            _verts = new Vector3[Drops * 4];
            var tris = new int[Drops * 6];

            var cam = UnityUtil.ViewCamera();
            Vector3 cp = cam != null ? cam.transform.position : Vector3.zero;
            for (int i = 0; i < Drops; i++)
            {
                // Initial drops spread from 6 below to 16 above the camera, so rain does not start
                // as one sheet at the top.
                _drops[i] = NewDrop(cp, false);
                int v = i * 4, t = i * 6;
                // Two triangles per quad sharing vertices 0 and 2.
                tris[t + 0] = v + 0; tris[t + 1] = v + 2; tris[t + 2] = v + 1;
                tris[t + 3] = v + 0; tris[t + 4] = v + 3; tris[t + 5] = v + 2;
            }
            _mesh.vertices = _verts;
            _mesh.triangles = tris;

            var mf = _streaksGo.AddComponent<MeshFilter>();
            mf.sharedMesh = _mesh;
            var mr = _streaksGo.AddComponent<MeshRenderer>();
            _streakMat = SpriteMaterial.CreatePlain(Color.black, PlainBlend.Additive);
            // Culling is disabled so the flat quads show from either side.
            if (_streakMat != null && _streakMat.HasProperty("_Cull"))
                _streakMat.SetFloat("_Cull", (float)UnityEngine.Rendering.CullMode.Off);
            mr.sharedMaterial = _streakMat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
        }

        private static Vector3 NewDrop(Vector3 cp, bool top)
        {
            Vector2 r = UnityEngine.Random.insideUnitCircle * Radius;
            // With top set, y is 9.6–16 above the camera; otherwise it is 6 below to 16 above.
            float y = top ? cp.y + Top * (0.6f + UnityEngine.Random.value * 0.4f)
                          : cp.y - 6f + UnityEngine.Random.value * Radius;
            return new Vector3(cp.x + r.x, y, cp.z + r.y);
        }

        // ========================= clouds =========================

        private void UpdateClouds(Camera cam)
        {
            if (_clouds == null && !_cloudsTried) BuildClouds();
            if (_clouds == null) return;

            // Follow the player horizontally, sit above the camera. Slow glide.
            Vector3 target = cam.transform.position + Vector3.up * CloudHeight;
            // Sets a minimum absolute height: a camera at y = -10 gives 20, which is raised to 34.
            target.y = Mathf.Max(target.y, CloudHeight + 4f);
            // A Lerp factor of deltaTime·0.2 makes the emitter trail the camera slowly.
            _clouds.transform.position = Vector3.Lerp(_clouds.transform.position, target, Time.deltaTime * 0.2f);

            // At half weight want = 350, an emission rate of about 11.7 per second. With 25–35 s
            // lifetimes that sustains roughly that many puffs.
            int want = Mathf.RoundToInt(CloudCount * _amount);
            var em = _clouds.emission;
            em.rateOverTime = want / 30f;

            // Restarts after a dismissal or whenever emission has stopped.
            if (_dismissed || !_clouds.isEmitting) { _clouds.Play(true); _dismissed = false; }

            int have = _clouds.particleCount;
            // Tops up when below 70% of want, at most 25 per frame. With want 350 and have 200, 25
            // are emitted.
            if (have < want * 0.7f) _clouds.Emit(Mathf.Min(25, want - have));
        }

        private void BuildClouds()
        {
            // Set first so a failed build is not retried until RebuildClouds.
            _cloudsTried = true;
            ParticleSystem template = null;
            try { template = GameHooks.CloudTemplate?.Invoke(); } catch { }
            if (template == null) return;

            var go = Instantiate(template.gameObject);
            go.name = "DorlaLix Rain Clouds";
            DontDestroyOnLoad(go);
            // Resets rotation and scale inherited from the template.
            go.transform.rotation = Quaternion.identity;
            go.transform.localScale = Vector3.one;

            _clouds = go.GetComponent<ParticleSystem>();
            // Clears anything the template already spawned before it is reconfigured.
            _clouds.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            // Strip inherited children so sub-emitters are gone for good.
            foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true))
                if (ps != _clouds) ps.gameObject.SetActive(false);

            var main = _clouds.main;
            main.loop = true;
            main.duration = 10f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(CloudLifeMin, CloudLifeMax);
            main.startSize3D = true;
            main.startSizeX = new ParticleSystem.MinMaxCurve(CloudMinSize, CloudMaxSize);          // identical across
            main.startSizeY = new ParticleSystem.MinMaxCurve(CloudMinSize * CloudFlatness, CloudMaxSize * CloudFlatness);
            main.startSizeZ = new ParticleSystem.MinMaxCurve(CloudMinSize, CloudMaxSize);          // the horizontal
            main.startRotation3D = true;
            main.startRotationX = 0f;                                                   // axis so the spin doesn't
            main.startRotationY = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);    // read as cloud movement
            main.startRotationZ = 0f;
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.3f, 1.2f);
            main.startColor = CloudColor;
            main.gravityModifier = 0f;
            // World simulation keeps puffs in place while the emitter glides.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.scalingMode = ParticleSystemScalingMode.Local;
            main.maxParticles = CloudCount + 200;

            var shape = _clouds.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.rotation = Vector3.zero;
            // Spawn box 260 wide and 8 tall, centred on the emitter.
            shape.scale = new Vector3(CloudSpread, 8f, CloudSpread);

            var velo = _clouds.velocityOverLifetime;
            velo.enabled = false;
            var force = _clouds.forceOverLifetime;
            force.enabled = false;
            var rot = _clouds.rotationOverLifetime;
            rot.enabled = false;

            var size = _clouds.sizeOverLifetime;
            size.enabled = true;
            // Puffs grow from 15% to full size over the first fifth of life and shrink away in the
            // last fifth.
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.15f), new Keyframe(0.2f, 1f), new Keyframe(0.8f, 1f), new Keyframe(1f, 0f)));

            var col = _clouds.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            // Alpha fades in and out on the same 0.2/0.8 points as the size curve.
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.95f, 0.2f),
                        new GradientAlphaKey(0.95f, 0.8f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;

            var emission = _clouds.emission;
            emission.enabled = true;
            // The rate starts at zero; UpdateClouds sets it from the blend each frame.
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(0f);
            emission.rateOverDistance = new ParticleSystem.MinMaxCurve(0f);
            emission.SetBursts(new ParticleSystem.Burst[0]);

            var subs = _clouds.subEmitters;
            subs.enabled = false;

            var r = go.GetComponent<ParticleSystemRenderer>();
            if (r != null) r.alignment = ParticleSystemRenderSpace.World;
            DarkenMaterials(r);

            var cam = UnityUtil.ViewCamera();
            if (cam != null) go.transform.position = cam.transform.position + Vector3.up * CloudHeight;
        }

        /// <summary>
        /// The next UpdateClouds builds a new system from the template.
        /// </summary>
        public void RebuildClouds()
        {
            if (_clouds != null) Destroy(_clouds.gameObject);
            _clouds = null;
            _cloudsTried = false;
            _dismissed = false;
        }

        /// <summary>Stop emitting and fade the remaining puffs over a couple of seconds
        /// instead of clearing them instantly. Called when the target weight drops to zero.</summary>
        private void DismissClouds()
        {
            // Runs once per dismissal; UpdateClouds clears the flag when it restarts emission.
            if (_clouds == null || _dismissed) return;
            _dismissed = true;

            // Stops emission but keeps the existing particles.
            _clouds.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            int n = _clouds.particleCount;
            if (n == 0) return;

            if (_parts == null || _parts.Length < n) _parts = new ParticleSystem.Particle[n];
            // GetParticles returns the actual count, which is used instead of the earlier
            // estimate.
            n = _clouds.GetParticles(_parts);
            for (int i = 0; i < n; i++)
                _parts[i].remainingLifetime = Mathf.Min(_parts[i].remainingLifetime, UnityEngine.Random.Range(2f, 12f));
            _clouds.SetParticles(_parts, n);
        }

        private void DarkenMaterials(ParticleSystemRenderer r)
        {
            if (r == null) return;
            var mats = r.sharedMaterials;
            // Our own copies — never touch the shared material.
            var log = new List<string>();
            for (int i = 0; i < mats.Length; i++)
            {
                if (mats[i] == null) continue;
                // Each slot gets its own copy, so the template's materials are left unchanged.
                var m = new Material(mats[i]);
                m.name = mats[i].name + " (DorlaLix storm)";
                var changed = new List<string>();
                // Only the tint colors; emission goes to black.
                foreach (var p in new[] { "_BaseColor", "_Color", "_TintColor", "_MainColor" })
                {
                    if (!m.HasProperty(p)) continue;
                    // Keeps each property's alpha and replaces only its RGB with CloudColor.
                    float a = m.GetColor(p).a;
                    m.SetColor(p, new Color(CloudColor.r, CloudColor.g, CloudColor.b, a));
                    changed.Add(p);
                }
                if (m.HasProperty("_EmissionColor")) { m.SetColor("_EmissionColor", Color.black); changed.Add("_EmissionColor=black"); }
                mats[i] = m;
                log.Add(m.shader.name + " [" + string.Join(", ", changed) + "]");
            }
            // sharedMaterials returns an array, so the edited array must be assigned back to take
            // effect.
            r.sharedMaterials = mats;
            Debug.Log("[DorlaLix] rain clouds: smoke copy, materials " + string.Join("; ", log));
        }


        private void Show(bool on)
        {
            // Only toggles when the active state differs.
            if (_streaksGo != null && _streaksGo.activeSelf != on) _streaksGo.SetActive(on);
        }
    }
}
