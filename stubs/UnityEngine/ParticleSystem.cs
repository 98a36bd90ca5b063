// Stand-in for Unity's ParticleSystem, its module views and ParticleSystemRenderer: settings and play state are stored, particles are only counted.
namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4 }
    public enum ParticleSystemRenderMode { Billboard = 0 }

    /// AddComponent brings the renderer along through RequireComponent.
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        // Settings live in plain fields here, so a copied component carries them; the module structs write through.
        bool m_loop = true, m_playOnAwake = true, m_emissionEnabled = true, m_shapeEnabled = true, m_colorEnabled;
        float m_duration = 5f, m_radius = 1f;
        int m_maxParticles = 1000;
        MinMaxCurve m_startLifetime = 5f, m_startSpeed = 5f, m_startSize = 1f, m_rateOverTime = 10f;
        MinMaxGradient m_startColor = Color.white, m_color = Color.white;
        ParticleSystemSimulationSpace m_simulationSpace;
        ParticleSystemShapeType m_shapeType = ParticleSystemShapeType.Cone;

        /// A new system plays at once, as Unity's playOnAwake default does.
        public bool isPlaying { get; private set; } = true;
        public int particleCount { get; private set; }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

        public void Play() => isPlaying = true;
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            isPlaying = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) particleCount = 0;
        }
        public void Clear() => particleCount = 0;
        /// <summary>
        /// Particles never age or die in this stub, so the count falls only through Clear or a
        /// clearing Stop. In Unity they expire after their lifetime.
        /// </summary>
        public void Emit(int count) => particleCount = Mathf.Min(m_maxParticles, particleCount + Mathf.Max(0, count));

        public struct MainModule
        {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem system) => s = system;
            public bool loop { get => s.m_loop; set => s.m_loop = value; }
            public float duration { get => s.m_duration; set => s.m_duration = value; }
            public bool playOnAwake { get => s.m_playOnAwake; set => s.m_playOnAwake = value; }
            public int maxParticles { get => s.m_maxParticles; set => s.m_maxParticles = value; }
            public MinMaxCurve startLifetime { get => s.m_startLifetime; set => s.m_startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.m_startSpeed; set => s.m_startSpeed = value; }
            public MinMaxCurve startSize { get => s.m_startSize; set => s.m_startSize = value; }
            public MinMaxGradient startColor { get => s.m_startColor; set => s.m_startColor = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.m_simulationSpace; set => s.m_simulationSpace = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem system) => s = system;
            public bool enabled { get => s.m_emissionEnabled; set => s.m_emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => s.m_rateOverTime; set => s.m_rateOverTime = value; }
            /// <summary>
            /// The bursts are dropped, unlike Unity, which stores them on the module.
            /// </summary>
            public void SetBursts(Burst[] bursts) { }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem system) => s = system;
            public bool enabled { get => s.m_shapeEnabled; set => s.m_shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => s.m_shapeType; set => s.m_shapeType = value; }
            public float radius { get => s.m_radius; set => s.m_radius = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem system) => s = system;
            public bool enabled { get => s.m_colorEnabled; set => s.m_colorEnabled = value; }
            public MinMaxGradient color { get => s.m_color; set => s.m_color = value; }
        }

        // Curves, gradients and bursts are set but never read back here.
        public struct MinMaxCurve
        {
            /// <summary>
            /// The constant is discarded, so reading a curve back gives an empty default. Unity
            /// keeps the constant the curve was made from.
            /// </summary>
            public static implicit operator MinMaxCurve(float constant) => default;
        }

        public struct MinMaxGradient
        {
            public static implicit operator MinMaxGradient(Color color) => default;
            public static implicit operator MinMaxGradient(Gradient gradient) => default;
        }

        public struct Burst
        {
            public Burst(float _time, short _count) { }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
    }
}
