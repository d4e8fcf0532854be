// Stand-in for UnityEngine's ParticleSystem (its main, emission, shape and size-over-lifetime modules,
// MinMaxCurve, MinMaxGradient, Burst) and ParticleSystemRenderer. Particles are not simulated: the
// settings are kept, and Play/Emit count what would have been emitted.

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0,
        StopEmitting = 1
    }

    public enum ParticleSystemSimulationSpace
    {
        Local = 0,
        World = 1,
        Custom = 2
    }

    public enum ParticleSystemShapeType
    {
        Sphere = 0,
        Hemisphere = 2,
        Cone = 4,
        Box = 5,
        Circle = 10
    }

    public enum ParticleSystemRenderMode
    {
        Billboard = 0,
        Stretch = 1,
        HorizontalBillboard = 2,
        VerticalBillboard = 3,
        Mesh = 4,
        None = 5
    }

    public enum ParticleSystemCurveMode
    {
        Constant = 0,
        Curve = 1,
        TwoCurves = 2,
        TwoConstants = 3
    }

    public enum ParticleSystemGradientMode
    {
        Color = 0,
        Gradient = 1,
        TwoColors = 2,
        TwoGradients = 3,
        RandomColor = 4
    }

    // Unity gives every particle system its renderer.
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        private float _duration = 5f;
        private bool _loop = true;
        private MinMaxCurve _startLifetime = 5f;
        private MinMaxCurve _startSpeed = 5f;
        private MinMaxCurve _startSize = 1f;
        private MinMaxGradient _startColor = Color.white;
        private MinMaxCurve _gravityModifier = 0f;
        private ParticleSystemSimulationSpace _simulationSpace = ParticleSystemSimulationSpace.Local;
        private int _maxParticles = 1000;
        private bool _emissionEnabled = true;
        private MinMaxCurve _rateOverTime = 10f;
        private Burst[] _bursts = new Burst[0];
        private bool _shapeEnabled = true;
        private ParticleSystemShapeType _shapeType = ParticleSystemShapeType.Cone;
        private float _angle = 25f;
        private float _radius = 1f;
        private bool _sizeEnabled;
        private MinMaxCurve _size = 1f;

        /// <summary>
        /// A new system starts stopped, whereas Unity starts a system on its own when playOnAwake
        /// is set, which is the default.
        /// </summary>
        [field: System.NonSerialized] public bool isPlaying { get; private set; }

        // Not simulated: what was emitted since the last clear, capped at maxParticles.
        [field: System.NonSerialized] public int particleCount { get; private set; }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);

        /// <summary>
        /// On the first Play, the maxCount of every burst is added at once, with burst times and
        /// minCount ignored, and rateOverTime is never emitted. Unity emits bursts at their times
        /// and emits by rate as time passes. For example, bursts of 3 and 5 give a particleCount of
        /// 8.
        /// </summary>
        public void Play(bool withChildren = true)
        {
            if (isPlaying) return;
            isPlaying = true;
            if (!_emissionEnabled) return;
            int burst = 0;
            foreach (Burst b in _bursts) burst += b.maxCount;
            Emit(burst);
        }

        /// <summary>
        /// Particles left by StopEmitting stay counted for good, since nothing here ages them; in
        /// Unity they live out their lifetime and disappear.
        /// </summary>
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            isPlaying = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) Clear();
        }

        /// <summary>
        /// The count only grows, capped at maxParticles, until Clear; Unity's emitted particles die
        /// when their lifetime runs out. For example, with maxParticles 1000, a count of 990 and
        /// Emit(20), the count becomes 1000.
        /// </summary>
        public void Emit(int count) => particleCount = Mathf.Min(_maxParticles, particleCount + Mathf.Max(0, count));

        public void Clear(bool withChildren = true) => particleCount = 0;

        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant)
            {
                mode = ParticleSystemCurveMode.Constant;
                constantMin = constantMax = constant;
                curve = null;
                curveMultiplier = 0f;
            }

            public MinMaxCurve(float min, float max)
            {
                mode = ParticleSystemCurveMode.TwoConstants;
                constantMin = min;
                constantMax = max;
                curve = null;
                curveMultiplier = 0f;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                mode = ParticleSystemCurveMode.Curve;
                constantMin = constantMax = 0f;
                this.curve = curve;
                curveMultiplier = multiplier;
            }

            public ParticleSystemCurveMode mode { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float constant { get => constantMax; set => constantMin = constantMax = value; }
            public AnimationCurve curve { get; set; }
            public float curveMultiplier { get; set; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color)
            {
                mode = ParticleSystemGradientMode.Color;
                colorMin = colorMax = color;
            }

            public MinMaxGradient(Color min, Color max)
            {
                mode = ParticleSystemGradientMode.TwoColors;
                colorMin = min;
                colorMax = max;
            }

            public ParticleSystemGradientMode mode { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Color color { get => colorMax; set => colorMin = colorMax = value; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        public struct Burst
        {
            public Burst(float time, short count)
            {
                this.time = time;
                minCount = maxCount = count;
            }

            public float time { get; set; }
            public short minCount { get; set; }
            public short maxCount { get; set; }
        }

        public struct MainModule
        {
            private readonly ParticleSystem _ps;
            internal MainModule(ParticleSystem ps) => _ps = ps;

            public float duration { get => _ps._duration; set => _ps._duration = value; }
            public bool loop { get => _ps._loop; set => _ps._loop = value; }
            public MinMaxCurve startLifetime { get => _ps._startLifetime; set => _ps._startLifetime = value; }
            public MinMaxCurve startSpeed { get => _ps._startSpeed; set => _ps._startSpeed = value; }
            public MinMaxCurve startSize { get => _ps._startSize; set => _ps._startSize = value; }
            public MinMaxGradient startColor { get => _ps._startColor; set => _ps._startColor = value; }
            public MinMaxCurve gravityModifier { get => _ps._gravityModifier; set => _ps._gravityModifier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => _ps._simulationSpace; set => _ps._simulationSpace = value; }
            public int maxParticles { get => _ps._maxParticles; set => _ps._maxParticles = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem _ps;
            internal EmissionModule(ParticleSystem ps) => _ps = ps;

            public bool enabled { get => _ps._emissionEnabled; set => _ps._emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => _ps._rateOverTime; set => _ps._rateOverTime = value; }

            public void SetBursts(Burst[] bursts) => _ps._bursts = bursts != null ? (Burst[])bursts.Clone() : new Burst[0];
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem _ps;
            internal ShapeModule(ParticleSystem ps) => _ps = ps;

            public bool enabled { get => _ps._shapeEnabled; set => _ps._shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => _ps._shapeType; set => _ps._shapeType = value; }
            public float angle { get => _ps._angle; set => _ps._angle = value; }
            public float radius { get => _ps._radius; set => _ps._radius = value; }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem _ps;
            internal SizeOverLifetimeModule(ParticleSystem ps) => _ps = ps;

            public bool enabled { get => _ps._sizeEnabled; set => _ps._sizeEnabled = value; }
            public MinMaxCurve size { get => _ps._size; set => _ps._size = value; }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public float velocityScale { get; set; }
        public float lengthScale { get; set; } = 2f;
    }
}
