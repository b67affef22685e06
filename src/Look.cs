/*
 * Copies the mod's config values into color grading, vignette, grain, chromatic aberration, fog
 * and rain settings that it adds to a post-processing profile. A caller invokes Tick repeatedly.
 * Tick hashes the config into a stamp and rewrites the settings only on the first call or when the
 * stamp changes, and it reports whether a write happened. Rain needs a texture taken from an
 * already loaded SobelRain. That texture and the searched flag are static, so they are shared by
 * every instance until RetryRain allows another search.
 */
using UnityEngine;
using RoR2;
using UnityEngine.Rendering.PostProcessing;

namespace MachinimaTools;

internal class Look
{
    private readonly ColorGrading _grade;
    private readonly Vignette _vignette;
    private readonly Grain _grain;
    private readonly ChromaticAberration _aberration;
    private readonly RampFog _fog;
    private readonly SobelRain _rain;
    /// <summary>
    /// Static, so a texture found by one instance also serves all later instances.
    /// </summary>
    private static Texture _rainTex;
    private static bool _rainLooked;

    /// <summary>
    /// Stamp of the config last written; together with _written it lets Tick skip unchanged frames.
    /// </summary>
    private int _stamp;
    private bool _written;

    public static bool AnyOn => Cfg.GradeOn.Value || Cfg.FxOn.Value || Cfg.FogOn.Value || Cfg.RainOn.Value;

    public Look(PostProcessProfile profile)
    {
        _grade = profile.AddSettings<ColorGrading>();
        _vignette = profile.AddSettings<Vignette>();
        _grain = profile.AddSettings<Grain>();
        _aberration = profile.AddSettings<ChromaticAberration>();
        _fog = profile.AddSettings<RampFog>();
        _rain = profile.AddSettings<SobelRain>();
        // Every effect starts inactive, so nothing renders until the first Write sets the flags
        // from config.
        _grade.active = _vignette.active = _grain.active = _aberration.active = false;
        _fog.active = _rain.active = false;
    }

    public bool Tick()
    {
        // Searches at most once until RetryRain clears the flag; a finished search changes the
        // stamp through the texture check.
        if (Cfg.RainOn.Value && !_rainLooked) FindRainTexture();
        int s = Stamp();
        // The _written check forces the first write even if the stamp happens to equal the field's
        // default of zero.
        if (_written && s == _stamp) return false;
        _stamp = s; _written = true;
        Write();
        return true;
    }

    private void Write()
    {
        bool on = Cfg.GradeOn.Value;
        _grade.active = on;
        if (on)
        {
            On(_grade);
            Set(_grade.temperature, Cfg.GradeTemp.Value);
            Set(_grade.tint, Cfg.GradeTint.Value);
            Set(_grade.saturation, Cfg.GradeSat.Value);
            Set(_grade.contrast, Cfg.GradeContrast.Value);
            Set(_grade.postExposure, Cfg.GradeExposure.Value);
            // Brightness follows exposure scaled by 25, so an exposure of 0.4 gives a brightness
            // of 10.
            Set(_grade.brightness, Cfg.GradeExposure.Value * 25f);
            Set(_grade.hueShift, Cfg.GradeHue.Value);
        }

        bool fx = Cfg.FxOn.Value;
        // The three effects switch on together, but Enable then turns each one off whose amount is
        // at or below 0.001.
        _vignette.active = _grain.active = _aberration.active = fx;
        if (fx)
        {
            Enable(_vignette, Cfg.FxVignette.Value);
            Set(_vignette.intensity, Cfg.FxVignette.Value);
            Set(_vignette.smoothness, 0.35f);
            Enable(_grain, Cfg.FxGrain.Value);
            Set(_grain.intensity, Cfg.FxGrain.Value);
            Set(_grain.size, 1.2f);
            Enable(_aberration, Cfg.FxAberration.Value);
            Set(_aberration.intensity, Cfg.FxAberration.Value);
        }

        bool fog = Cfg.FogOn.Value;
        _fog.active = fog;
        if (fog)
        {
            On(_fog);
            Set(_fog.fogIntensity, Cfg.FogIntensity.Value);
            Set(_fog.fogPower, Cfg.FogPower.Value);
            Set(_fog.fogZero, Cfg.FogNear.Value);
            Set(_fog.fogOne, Cfg.FogFar.Value);
            Set(_fog.fogHeightIntensity, Cfg.FogHeight.Value);
            // One HSV color drives the fog; the start color is that color times 0.6, alpha
            // included, so HSV (0,1,1) gives (0.6,0,0,0.6).
            Color c = Color.HSVToRGB(Cfg.FogHue.Value, Cfg.FogSat.Value, Cfg.FogValue.Value);
            Set(_fog.fogColorStart, c * 0.6f);
            Set(_fog.fogColorMid, c);
            Set(_fog.fogColorEnd, c);
        }

        // Rain stays inactive while no texture has been found, even when the rain setting is on.
        bool rain = Cfg.RainOn.Value && _rainTex != null;
        _rain.active = rain;
        if (rain)
        {
            On(_rain);
            _rain.rainTexture.overrideState = true;
            _rain.rainTexture.value = _rainTex;
            Set(_rain.rainIntensity, Cfg.RainIntensity.Value);
            Set(_rain.rainDensity, Cfg.RainDensity.Value);
            Set(_rain.outlineScale, 1f);
            Set(_rain.rainColor, new Color(0.8f, 0.9f, 1f, 1f));
        }
    }

    /// <summary>
    /// Order-dependent hash over every value Write reads, plus whether the rain texture exists, so
    /// finding the texture forces a rewrite; int overflow wraps in the default unchecked context.
    /// </summary>
    private static int Stamp()
    {
        int h = 17;
        h = Mix(h, Cfg.GradeOn.Value);
        h = Mix(h, Cfg.GradeTemp.Value); h = Mix(h, Cfg.GradeTint.Value);
        h = Mix(h, Cfg.GradeSat.Value); h = Mix(h, Cfg.GradeContrast.Value);
        h = Mix(h, Cfg.GradeExposure.Value); h = Mix(h, Cfg.GradeHue.Value);
        h = Mix(h, Cfg.FxOn.Value);
        h = Mix(h, Cfg.FxVignette.Value); h = Mix(h, Cfg.FxGrain.Value); h = Mix(h, Cfg.FxAberration.Value);
        h = Mix(h, Cfg.FogOn.Value);
        h = Mix(h, Cfg.FogIntensity.Value); h = Mix(h, Cfg.FogPower.Value);
        h = Mix(h, Cfg.FogNear.Value); h = Mix(h, Cfg.FogFar.Value); h = Mix(h, Cfg.FogHeight.Value);
        h = Mix(h, Cfg.FogHue.Value); h = Mix(h, Cfg.FogSat.Value); h = Mix(h, Cfg.FogValue.Value);
        h = Mix(h, Cfg.RainOn.Value); h = Mix(h, Cfg.RainIntensity.Value); h = Mix(h, Cfg.RainDensity.Value);
        // Without this term, a texture found later would leave the stamp unchanged and rain would
        // not be written.
        h = Mix(h, _rainTex != null);
        return h;
    }

    private static int Mix(int h, float v) => h * 31 + v.GetHashCode();
    private static int Mix(int h, bool v) => h * 31 + (v ? 1 : 0);

    private static void FindRainTexture()
    {
        // Set before searching, so a failed search is not repeated on every Tick.
        _rainLooked = true;
        foreach (SobelRain r in Resources.FindObjectsOfTypeAll<SobelRain>())
        {
            if (r == null || r.rainTexture == null) continue;
            if (r.rainTexture.value == null) continue;
            _rainTex = r.rainTexture.value;
            Log.Info($"Rain texture found: {_rainTex.name}");
            return;
        }
        Log.Warn("No rain texture loaded yet. Visit a stage with rain first.");
    }

    /// <summary>
    /// Empty string means no search has run since start or since the last RetryRain.
    /// </summary>
    public static string RainStatus => _rainTex != null ? "ready" : (_rainLooked ? "no texture loaded yet" : "");
    public static void RetryRain() { _rainLooked = false; }

    private static void On(PostProcessEffectSettings s)
    {
        s.enabled.overrideState = true;
        s.enabled.value = true;
    }

    /// <summary>
    /// An amount of 0.0005 leaves the effect disabled, while 0.002 enables it.
    /// </summary>
    private static void Enable(PostProcessEffectSettings s, float amount)
    {
        s.enabled.overrideState = true;
        s.enabled.value = amount > 0.001f;
    }

    private static void Set(FloatParameter p, float v) { p.overrideState = true; p.value = v; }
    private static void Set(ColorParameter p, Color v) { p.overrideState = true; p.value = v; }
}
