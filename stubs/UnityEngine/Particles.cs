// Stand-in for Unity's particle system (ParticleSystem, its modules, ParticleSystemRenderer, Gradient):
// the settings as plain data and whether it plays; nothing is simulated or drawn.
namespace UnityEngine
{
    /// <summary>
    /// A ParticleSystem made by GameObject.AddComponent gets a ParticleSystemRenderer beside it.
    /// The system keeps one object for each module, and curves and gradients hold only constants or
    /// key arrays.
    /// </summary>
    public enum ParticleSystemSimulationSpace { Local, World }

    public enum ParticleSystemShapeType { Sphere = 0, Box = 5 }

    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1 }

    public sealed class ParticleSystem : Component
    {
        /// <summary>
        /// Nothing here reads playOnAwake, so a new system stays not playing until Play is called,
        /// unlike Unity, which starts it on Awake.
        /// </summary>
        public bool isPlaying { get; private set; }

        public void Play() { isPlaying = true; }
        public void Pause() { isPlaying = false; }

        // Unity's modules are handles onto the system; here each is one object the system keeps.
        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public VelocityOverLifetimeModule velocityOverLifetime { get; } = new VelocityOverLifetimeModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new SizeOverLifetimeModule();
        public NoiseModule noise { get; } = new NoiseModule();

        public struct MinMaxCurve
        {
            public float constantMin, constantMax;

            public MinMaxCurve(float constant) { constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color color;
            public Gradient gradient;

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient { color = color };
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient { gradient = gradient };
        }

        public sealed class MainModule
        {
            public ParticleSystemSimulationSpace simulationSpace;
            public int maxParticles = 1000;
            public bool playOnAwake = true, loop = true;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, gravityModifier;
            public MinMaxGradient startColor = Color.white;
        }

        public sealed class EmissionModule
        {
            public MinMaxCurve rateOverTime = 10f;
        }

        public sealed class ShapeModule
        {
            public ParticleSystemShapeType shapeType;
            public Vector3 scale = Vector3.one;
        }

        public sealed class VelocityOverLifetimeModule
        {
            public bool enabled;
            public ParticleSystemSimulationSpace space;
            public MinMaxCurve x, z;
        }

        public sealed class ColorOverLifetimeModule
        {
            public bool enabled;
            public MinMaxGradient color;
        }

        public sealed class SizeOverLifetimeModule
        {
            public bool enabled;
        }

        public sealed class NoiseModule
        {
            public bool enabled;
            public float frequency = 0.5f;
            public MinMaxCurve strength = 1f, scrollSpeed;
        }
    }

    public sealed class ParticleSystemRenderer : Component
    {
        public Material material { get; set; }
        public Material sharedMaterial => material;
        public ParticleSystemRenderMode renderMode { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public sealed class Gradient
    {
        /// <summary>
        /// In this stub these keys can be set only through SetKeys, whereas Unity's colorKeys and
        /// alphaKeys have public setters.
        /// </summary>
        public GradientColorKey[] colorKeys { get; private set; } = new GradientColorKey[0];
        public GradientAlphaKey[] alphaKeys { get; private set; } = new GradientAlphaKey[0];

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }
    }
}
