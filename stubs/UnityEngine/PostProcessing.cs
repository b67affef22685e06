// Stand-in for Unity's post-processing stack v2 (UnityEngine.Rendering.PostProcessing): volumes, profiles
// and the effects this project sets, as plain data. Nothing is rendered.
using System.Collections.Generic;

namespace UnityEngine.Rendering.PostProcessing
{
    /// <summary>
    /// Each effect holds ParameterOverride fields that Override both sets and marks as overridden.
    /// A profile creates and lists its effects, and a volume points at a profile, with priority and
    /// weight stored but never blended.
    /// </summary>
    public class ParameterOverride<T>
    {
        public bool overrideState;
        public T value;

        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }
    }

    public sealed class FloatParameter : ParameterOverride<float> { }
    public sealed class IntParameter : ParameterOverride<int> { }
    public sealed class BoolParameter : ParameterOverride<bool> { }
    public sealed class ColorParameter : ParameterOverride<Color> { }
    public sealed class TextureParameter : ParameterOverride<Texture> { }

    public enum KernelSize { Small, Medium, Large, VeryLarge }

    public sealed class KernelSizeParameter : ParameterOverride<KernelSize> { }

    public class PostProcessEffectSettings : ScriptableObject
    {
        public bool active = true;
        public BoolParameter enabled = new BoolParameter();
    }

    public sealed class DepthOfField : PostProcessEffectSettings
    {
        public FloatParameter focusDistance = new FloatParameter(), aperture = new FloatParameter(), focalLength = new FloatParameter();
        public KernelSizeParameter kernelSize = new KernelSizeParameter();
    }

    public sealed class MotionBlur : PostProcessEffectSettings
    {
        public FloatParameter shutterAngle = new FloatParameter();
        public IntParameter sampleCount = new IntParameter();
    }

    public sealed class ColorGrading : PostProcessEffectSettings
    {
        public FloatParameter temperature = new FloatParameter(), tint = new FloatParameter(), saturation = new FloatParameter(),
            contrast = new FloatParameter(), postExposure = new FloatParameter(), brightness = new FloatParameter(), hueShift = new FloatParameter();
    }

    public sealed class Vignette : PostProcessEffectSettings
    {
        public FloatParameter intensity = new FloatParameter(), smoothness = new FloatParameter();
    }

    public sealed class Grain : PostProcessEffectSettings
    {
        public FloatParameter intensity = new FloatParameter(), size = new FloatParameter();
    }

    public sealed class ChromaticAberration : PostProcessEffectSettings
    {
        public FloatParameter intensity = new FloatParameter();
    }

    public sealed class PostProcessProfile : ScriptableObject
    {
        public readonly List<PostProcessEffectSettings> settings = new List<PostProcessEffectSettings>();

        public T AddSettings<T>() where T : PostProcessEffectSettings
        {
            T effect = CreateInstance<T>();
            settings.Add(effect);
            return effect;
        }
    }

    public sealed class PostProcessVolume : MonoBehaviour
    {
        public bool isGlobal;
        public float priority;
        public float weight = 1f;
        public PostProcessProfile sharedProfile;

        // Tells the renderer that volume settings changed; there is no renderer to tell.
        public static void DispatchVolumeSettingsChangedEvent() { }
    }

    public sealed class PostProcessLayer : MonoBehaviour
    {
        public LayerMask volumeLayer;
    }
}
