// Stands in for part of Unity's UnityEngine assembly (ParticleSystem module): particle systems keep their settings,
// and each frame their particles age, move, die and are emitted at the set rate. Nothing is drawn.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Keeps every particle setting on the system itself, with the module structs reading and
    /// writing those fields. Each frame, Step ages and moves the particles, removes dead ones, and
    /// emits new ones from the rate and bursts. Particles travel in straight lines at their start
    /// velocity.
    /// </summary>
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10 }
    public enum ParticleSystemRenderSpace { View, World, Local, Facing, Velocity }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderSpace alignment { get; set; }
        public ParticleSystemRenderMode renderMode { get; set; }
    }

    /// <summary>The modules are views onto the system's own settings, so a copy in a local variable sets them.</summary>
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        private bool _loop = true, _playOnAwake = true, _startSize3D, _startRotation3D;
        private float _duration = 5f;
        private int _maxParticles = 1000;
        private MinMaxCurve _startLifetime = 5f, _startSpeed = 5f, _startSize = 1f, _startSizeX = 1f, _startSizeY = 1f, _startSizeZ = 1f;
        private MinMaxCurve _startRotation = 0f, _startRotationX = 0f, _startRotationY = 0f, _startRotationZ = 0f, _gravityModifier = 0f;
        private MinMaxGradient _startColor = Color.white;
        private ParticleSystemSimulationSpace _simulationSpace;
        private ParticleSystemScalingMode _scalingMode = ParticleSystemScalingMode.Local;
        private bool _emissionOn = true, _shapeOn = true, _sizeOn, _colorOn, _velocityOn, _forceOn, _rotationOn, _subEmittersOn;
        private MinMaxCurve _rateOverTime = 10f, _rateOverDistance = 0f, _sizeOverLifetime = 1f;
        private MinMaxGradient _colorOverLifetime = Color.white;
        private Burst[] _bursts = new Burst[0];
        private ParticleSystemShapeType _shapeType = ParticleSystemShapeType.Cone;
        private Vector3 _shapeRotation, _shapeScale = Vector3.one;

        [System.NonSerialized] private readonly List<Particle> _particles = new List<Particle>();
        [System.NonSerialized] private bool _playing, _emitting;
        [System.NonSerialized] private float _time, _owed;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public ForceOverLifetimeModule forceOverLifetime => new ForceOverLifetimeModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public SubEmittersModule subEmitters => new SubEmittersModule(this);

        public bool isEmitting => _emitting;
        public int particleCount => _particles.Count;

        internal override void Enable()
        {
            if (_playOnAwake) Play(false);
        }

        private IEnumerable<ParticleSystem> With(bool children) => children ? GetComponentsInChildren<ParticleSystem>() : new[] { this };

        public void Play(bool withChildren = true)
        {
            foreach (var ps in With(withChildren))
            {
                if (!ps._emitting) ps._time = 0f;
                ps._playing = ps._emitting = true;
            }
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var ps in With(withChildren))
            {
                ps._emitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) { ps._particles.Clear(); ps._playing = false; }
            }
        }

        /// <summary>New particles start at the emitter (inside the box, for a box shape), moving along its forward.</summary>
        public void Emit(int count)
        {
            var t = transform;
            bool world = _simulationSpace == ParticleSystemSimulationSpace.World;
            for (int i = 0; i < count && _particles.Count < _maxParticles; i++)
            {
                var at = _shapeOn && _shapeType == ParticleSystemShapeType.Box
                    ? Quaternion.Euler(_shapeRotation) * Vector3.Scale(_shapeScale, new Vector3(Random.value - 0.5f, Random.value - 0.5f, Random.value - 0.5f))
                    : Vector3.zero;
                // Every shape type sends particles straight along forward, from the origin or from
                // inside the box. In Unity, cone, sphere, hemisphere and circle shapes spread
                // their directions.
                var velocity = Vector3.forward * _startSpeed.Sample();
                float life = _startLifetime.Sample();
                // A new particle gets only position, velocity and lifetimes here. Start size,
                // rotation and color are stored but not applied to it.
                _particles.Add(new Particle
                {
                    position = world ? t.TransformPoint(at) : at,
                    velocity = world ? t.TransformDirection(velocity) : velocity,
                    startLifetime = life,
                    remainingLifetime = life,
                });
            }
            if (_particles.Count > 0) _playing = true;
        }

        public int GetParticles(Particle[] particles)
        {
            int n = Mathf.Min(particles.Length, _particles.Count);
            _particles.CopyTo(0, particles, 0, n);
            return n;
        }

        public void SetParticles(Particle[] particles, int size)
        {
            _particles.Clear();
            _particles.AddRange(particles.Take(size).Where(p => p.remainingLifetime > 0f));
        }

        internal static void Simulate(float dt)
        {
            foreach (var ps in Object.Alive<ParticleSystem>(false)) ps.Step(dt);
        }

        private void Step(float dt)
        {
            for (int i = _particles.Count - 1; i >= 0; i--)
            {
                var p = _particles[i];
                p.remainingLifetime -= dt;
                // Velocity never changes after emission in this stub. Gravity modifier and the
                // size, color, velocity, force and rotation over lifetime settings are stored but
                // never applied, where Unity would apply them.
                p.position += p.velocity * dt;
                if (p.remainingLifetime <= 0f) _particles.RemoveAt(i); else _particles[i] = p;
            }
            if (_emitting)
            {
                float from = _time;
                _time += dt;
                if (!_loop && _time >= _duration) _emitting = false;
                else if (_emissionOn)
                {
                    // Only the time rate drives emission here, and rate over distance is stored
                    // but ignored.
                    _owed += _rateOverTime.Sample() * dt;
                    int n = (int)_owed;
                    _owed -= n;
                    // Bursts here have only a time and a count. Unity's bursts also carry a cycle
                    // count, repeat interval and probability.
                    foreach (var b in _bursts)
                        if (b.time >= from && b.time < _time) n += (int)b.count.Sample();
                    Emit(n);
                    if (_time >= _duration) _time -= _duration;
                }
            }
            if (!_emitting && _particles.Count == 0) _playing = false;
        }

        /// <summary>
        /// Unity's Particle also has size, rotation, color and other properties. This one has only
        /// these four.
        /// </summary>
        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startLifetime { get; set; }
            public float remainingLifetime { get; set; }
        }

        public struct Burst
        {
            public Burst(float _time, MinMaxCurve _count) { time = _time; count = _count; }

            public float time { get; set; }
            public MinMaxCurve count { get; set; }
        }

        public struct MinMaxCurve
        {
            private readonly float _min, _max;

            public MinMaxCurve(float constant) : this(constant, constant) { }
            public MinMaxCurve(float min, float max) { _min = min; _max = max; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { _min = _max = multiplier; this.curve = curve; }

            public AnimationCurve curve { get; }

            // A value between the two constants (for a curve: its multiplier).
            internal float Sample() => _min == _max ? _min : Random.Range(_min, _max);

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color) { this.color = color; gradient = null; }
            public MinMaxGradient(Gradient gradient) { color = Color.white; this.gradient = gradient; }

            public Color color { get; }
            public Gradient gradient { get; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct MainModule
        {
            private readonly ParticleSystem _ps;
            internal MainModule(ParticleSystem ps) { _ps = ps; }

            public bool loop { get => _ps._loop; set => _ps._loop = value; }
            public bool playOnAwake { get => _ps._playOnAwake; set => _ps._playOnAwake = value; }
            public bool startSize3D { get => _ps._startSize3D; set => _ps._startSize3D = value; }
            public bool startRotation3D { get => _ps._startRotation3D; set => _ps._startRotation3D = value; }
            public float duration { get => _ps._duration; set => _ps._duration = value; }
            public int maxParticles { get => _ps._maxParticles; set => _ps._maxParticles = value; }
            public MinMaxCurve startLifetime { get => _ps._startLifetime; set => _ps._startLifetime = value; }
            public MinMaxCurve startSpeed { get => _ps._startSpeed; set => _ps._startSpeed = value; }
            public MinMaxCurve startSize { get => _ps._startSize; set => _ps._startSize = value; }
            public MinMaxCurve startSizeX { get => _ps._startSizeX; set => _ps._startSizeX = value; }
            public MinMaxCurve startSizeY { get => _ps._startSizeY; set => _ps._startSizeY = value; }
            public MinMaxCurve startSizeZ { get => _ps._startSizeZ; set => _ps._startSizeZ = value; }
            public MinMaxCurve startRotation { get => _ps._startRotation; set => _ps._startRotation = value; }
            public MinMaxCurve startRotationX { get => _ps._startRotationX; set => _ps._startRotationX = value; }
            public MinMaxCurve startRotationY { get => _ps._startRotationY; set => _ps._startRotationY = value; }
            public MinMaxCurve startRotationZ { get => _ps._startRotationZ; set => _ps._startRotationZ = value; }
            public MinMaxCurve gravityModifier { get => _ps._gravityModifier; set => _ps._gravityModifier = value; }
            public MinMaxGradient startColor { get => _ps._startColor; set => _ps._startColor = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => _ps._simulationSpace; set => _ps._simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => _ps._scalingMode; set => _ps._scalingMode = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem _ps;
            internal EmissionModule(ParticleSystem ps) { _ps = ps; }

            public bool enabled { get => _ps._emissionOn; set => _ps._emissionOn = value; }
            public MinMaxCurve rateOverTime { get => _ps._rateOverTime; set => _ps._rateOverTime = value; }
            public MinMaxCurve rateOverDistance { get => _ps._rateOverDistance; set => _ps._rateOverDistance = value; }
            public void SetBursts(Burst[] bursts) => _ps._bursts = (Burst[])bursts.Clone();
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem _ps;
            internal ShapeModule(ParticleSystem ps) { _ps = ps; }

            public bool enabled { get => _ps._shapeOn; set => _ps._shapeOn = value; }
            public ParticleSystemShapeType shapeType { get => _ps._shapeType; set => _ps._shapeType = value; }
            public Vector3 rotation { get => _ps._shapeRotation; set => _ps._shapeRotation = value; }
            public Vector3 scale { get => _ps._shapeScale; set => _ps._shapeScale = value; }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem _ps;
            internal SizeOverLifetimeModule(ParticleSystem ps) { _ps = ps; }

            public bool enabled { get => _ps._sizeOn; set => _ps._sizeOn = value; }
            public MinMaxCurve size { get => _ps._sizeOverLifetime; set => _ps._sizeOverLifetime = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem _ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { _ps = ps; }

            public bool enabled { get => _ps._colorOn; set => _ps._colorOn = value; }
            public MinMaxGradient color { get => _ps._colorOverLifetime; set => _ps._colorOverLifetime = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem _ps;
            internal VelocityOverLifetimeModule(ParticleSystem ps) { _ps = ps; }

            public bool enabled { get => _ps._velocityOn; set => _ps._velocityOn = value; }
        }

        public struct ForceOverLifetimeModule
        {
            private readonly ParticleSystem _ps;
            internal ForceOverLifetimeModule(ParticleSystem ps) { _ps = ps; }

            public bool enabled { get => _ps._forceOn; set => _ps._forceOn = value; }
        }

        public struct RotationOverLifetimeModule
        {
            private readonly ParticleSystem _ps;
            internal RotationOverLifetimeModule(ParticleSystem ps) { _ps = ps; }

            public bool enabled { get => _ps._rotationOn; set => _ps._rotationOn = value; }
        }

        public struct SubEmittersModule
        {
            private readonly ParticleSystem _ps;
            internal SubEmittersModule(ParticleSystem ps) { _ps = ps; }

            public bool enabled { get => _ps._subEmittersOn; set => _ps._subEmittersOn = value; }
        }
    }
}
