/*
 * Exposes a fixed, lazily built list of adjustable float settings, each pairing a getter and
 * setter with a label, category, range, coarse and fine steps, unit suffix and optional default.
 * Most entries read and write BepInEx float config entries. A few act on the free camera or on the
 * selected light, and fall back to a fixed value and a no-op when that object is absent. A
 * wrap-around index picks the current entry, and category-wide resets write each entry's default
 * back through its own setter.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace MachinimaTools
{
    internal static class Tuner
    {
        /// <summary>
        /// Cache for the list, filled by the first read of All and reused for the rest of the run.
        /// </summary>
        private static List<Tunable> _params;
        /// <summary>
        /// Position of the current entry; starts at 0 and Cycle keeps it within 0 to Count-1.
        /// </summary>
        private static int _index;

        /// <summary>
        /// Null when there is no Director instance, so the focal-length entry falls back to 50 on
        /// read and skips the write through the null-conditional call.
        /// </summary>
        private static FreeCamRig Cam => Director.Instance == null ? null : Director.Instance.FreeCam;

        /// <summary>
        /// Re-read on every access, so the light entries always act on whichever light is current
        /// at the moment they are called.
        /// </summary>
        private static PlacedLight SelectedLight => Lighting.Instance == null ? null : Lighting.Instance.Current;

        /// <summary>
        /// The clamp guards the index before indexing; the list built below is never empty, so the
        /// upper bound is never below zero.
        /// </summary>
        public static Tunable Selected => All[Mathf.Clamp(_index, 0, All.Count - 1)];

        /// <summary>
        /// Built on first access, so Lens.FovToFocal(60f) for the focal-length default is computed
        /// once at that moment. Light setters that change kelvin, hue or tint also call ApplyColor.
        /// A non-null SelectedLight means Lighting.Instance was non-null when it was read. Category
        /// strings are matched exactly by HasDefaults and ResetCategory. The "Rig" group is split
        /// into two runs, which matters only for code that depends on list order.
        /// </summary>
        public static List<Tunable> All => _params ??= new List<Tunable>
        {
            Make("Track damping", Cfg.AimDamping, 0f, 2f, 0.05f, 0.01f, "s", "Track"),
            Make("Track lead", Cfg.AimLead, 0f, 2f, 0.05f, 0.01f, "s", "Track"),
            Make("Track headroom", Cfg.AimHeadroom, -5f, 10f, 0.25f, 0.05f, "m", "Track"),
            Make("Track deadzone", Cfg.AimDeadzone, 0f, 20f, 0.5f, 0.1f, "°", "Track"),
            Make("Focal length",
                () => Cam == null ? 50f : Lens.FovToFocal(Cam.Fov),
                v => Cam?.SetFocalLength(v),
                8f, 400f, 2f, 0.5f, "mm", "Lens", Lens.FovToFocal(60f)),
            Make("DoF blur focal", Cfg.DofFocalLength, 1f, 300f, 5f, 1f, "mm", "Lens"),
            Make("Aperture", Cfg.Aperture, 0.5f, 32f, 0.2f, 0.05f, " f", "Lens"),
            Make("Focus distance", Cfg.FocusDistance, 0.1f, 500f, 0.5f, 0.1f, "m", "Lens"),
            Make("Focus damping", Cfg.FocusDamping, 0f, 3f, 0.02f, 0.005f, "s", "Lens"),
            Make("Rack duration", Cfg.RackDuration, 0.05f, 10f, 0.1f, 0.02f, "s", "Lens"),
            Make("Shutter angle", Cfg.ShutterAngle, 0f, 360f, 5f, 1f, "°", "Lens"),

            Make("Shake position", Cfg.ShakePosition, 0f, 1f, 0.005f, 0.001f, "m", "Rig"),
            Make("Shake rotation", Cfg.ShakeRotation, 0f, 20f, 0.1f, 0.02f, "°", "Rig"),
            Make("Shake frequency", Cfg.ShakeFrequency, 0.05f, 12f, 0.1f, 0.02f, "", "Rig"),

            Make("Mount offset X", Cfg.MountOffsetX, -10f, 10f, 0.02f, 0.005f, "m", "Mount"),
            Make("Mount offset Y", Cfg.MountOffsetY, -10f, 10f, 0.02f, 0.005f, "m", "Mount"),
            Make("Mount offset Z", Cfg.MountOffsetZ, -10f, 10f, 0.02f, 0.005f, "m", "Mount"),
            Make("Mount pitch", Cfg.MountPitch, -180f, 180f, 1f, 0.2f, "°", "Mount"),
            Make("Mount yaw", Cfg.MountYaw, -180f, 180f, 1f, 0.2f, "°", "Mount"),
            Make("Mount pos damping", Cfg.MountDamping, 0f, 1f, 0.01f, 0.002f, "s", "Mount"),
            Make("Mount rot damping", Cfg.MountRotDamping, 0f, 1f, 0.01f, 0.002f, "s", "Mount"),

            Make("Rig damping", Cfg.RigDamping, 0f, 3f, 0.05f, 0.01f, "s", "Rig"),
            Make("Orbit speed", Cfg.OrbitSpeed, -180f, 180f, 2f, 0.5f, "°/s", "Rig"),
            Make("Orbit radius", Cfg.OrbitRadius, 0.5f, 300f, 0.5f, 0.1f, "m", "Rig"),
            Make("Orbit height", Cfg.OrbitHeight, -50f, 100f, 0.25f, 0.05f, "m", "Rig"),
            Make("Follow distance", Cfg.FollowDistance, 0.5f, 200f, 0.5f, 0.1f, "m", "Rig"),
            Make("Follow height", Cfg.FollowHeight, -50f, 100f, 0.25f, 0.05f, "m", "Rig"),
            Make("Follow side", Cfg.FollowSide, -100f, 100f, 0.25f, 0.05f, "m", "Rig"),

            Make("Light intensity",
                () => SelectedLight == null ? 0f : SelectedLight.Intensity,
                v => { if (SelectedLight != null) SelectedLight.Intensity = v; },
                0f, 60f, 0.5f, 0.1f, "", "Light", 6f),
            Make("Light range",
                () => SelectedLight == null ? 0f : SelectedLight.Light.range,
                v => { if (SelectedLight != null) SelectedLight.Light.range = v; },
                1f, 200f, 1f, 0.25f, "m", "Light", 25f),
            Make("Light cone",
                () => SelectedLight == null ? 0f : SelectedLight.Light.spotAngle,
                v => { if (SelectedLight != null) SelectedLight.Light.spotAngle = v; },
                5f, 170f, 2f, 0.5f, "°", "Light", 45f),
            Make("Light kelvin",
                () => SelectedLight == null ? 5500f : SelectedLight.Kelvin,
                v => { if (SelectedLight != null) { SelectedLight.Kelvin = v; Lighting.Instance.ApplyColor(SelectedLight); } },
                1500f, 12000f, 100f, 25f, "K", "Light", 5500f),
            Make("Light hue",
                () => SelectedLight == null ? 0f : SelectedLight.Hue,
                v => { if (SelectedLight != null) { SelectedLight.Hue = v; Lighting.Instance.ApplyColor(SelectedLight); } },
                0f, 1f, 0.02f, 0.005f, "", "Light", 0f),
            Make("Light tint",
                () => SelectedLight == null ? 0f : SelectedLight.Sat,
                v => { if (SelectedLight != null) { SelectedLight.Sat = v; Lighting.Instance.ApplyColor(SelectedLight); } },
                0f, 1f, 0.05f, 0.01f, "", "Light", 0f),
            Make("Light fade", Cfg.LightFade, 0f, 10f, 0.1f, 0.02f, "s", "Light"),

            Make("Sun intensity", Cfg.SunIntensity, 0f, 8f, 0.1f, 0.02f, "", "Sun"),
            Make("Sun kelvin", Cfg.SunKelvin, 1500f, 12000f, 100f, 25f, "K", "Sun"),
            Make("Sun hue", Cfg.SunHue, 0f, 1f, 0.02f, 0.005f, "", "Sun"),
            Make("Sun tint", Cfg.SunSat, 0f, 1f, 0.05f, 0.01f, "", "Sun"),
            Make("Sun pitch", Cfg.SunPitch, -10f, 90f, 1f, 0.25f, "°", "Sun"),
            Make("Sun yaw", Cfg.SunYaw, 0f, 360f, 2f, 0.5f, "°", "Sun"),
            Make("Ambient intensity", Cfg.AmbientIntensity, 0f, 4f, 0.05f, 0.01f, "", "Ambient"),
            Make("Ambient kelvin", Cfg.AmbientKelvin, 1500f, 12000f, 100f, 25f, "K", "Ambient"),
            Make("Ambient hue", Cfg.AmbientHue, 0f, 1f, 0.02f, 0.005f, "", "Ambient"),
            Make("Ambient tint", Cfg.AmbientSat, 0f, 1f, 0.05f, 0.01f, "", "Ambient"),

            Make("Temperature", Cfg.GradeTemp, -100f, 100f, 2f, 0.5f, "", "Grade"),
            Make("Tint", Cfg.GradeTint, -100f, 100f, 2f, 0.5f, "", "Grade"),
            Make("Saturation", Cfg.GradeSat, -100f, 100f, 2f, 0.5f, "", "Grade"),
            Make("Contrast", Cfg.GradeContrast, -100f, 100f, 2f, 0.5f, "", "Grade"),
            Make("Exposure", Cfg.GradeExposure, -4f, 4f, 0.1f, 0.02f, " ev", "Grade"),
            Make("Hue shift", Cfg.GradeHue, -180f, 180f, 2f, 0.5f, "°", "Grade"),
            Make("Vignette", Cfg.FxVignette, 0f, 1f, 0.02f, 0.005f, "", "Fx"),
            Make("Grain", Cfg.FxGrain, 0f, 1f, 0.02f, 0.005f, "", "Fx"),
            Make("Aberration", Cfg.FxAberration, 0f, 1f, 0.02f, 0.005f, "", "Fx"),
            Make("Fog amount", Cfg.FogIntensity, 0f, 1f, 0.02f, 0.005f, "", "Fog"),
            Make("Fog falloff", Cfg.FogPower, 0.1f, 4f, 0.05f, 0.01f, "", "Fog"),
            Make("Fog near", Cfg.FogNear, 0f, 1f, 0.02f, 0.005f, "", "Fog"),
            Make("Fog far", Cfg.FogFar, 0f, 1f, 0.02f, 0.005f, "", "Fog"),
            Make("Ground fog", Cfg.FogHeight, 0f, 1f, 0.02f, 0.005f, "", "Fog"),
            Make("Fog hue", Cfg.FogHue, 0f, 1f, 0.02f, 0.005f, "", "Fog"),
            Make("Fog saturation", Cfg.FogSat, 0f, 1f, 0.02f, 0.005f, "", "Fog"),
            Make("Fog brightness", Cfg.FogValue, 0f, 1f, 0.02f, 0.005f, "", "Fog"),

            Make("Rain intensity", Cfg.RainIntensity, 0f, 1f, 0.02f, 0.005f, "", "Weather"),
            Make("Rain density", Cfg.RainDensity, 0f, 1f, 0.02f, 0.005f, "", "Weather"),
            Make("Particle amount", Cfg.WeatherAmount, 0.05f, 5f, 0.1f, 0.02f, "x", "Weather"),
            Make("Wind", Cfg.WeatherWind, -15f, 15f, 0.5f, 0.1f, " m/s", "Weather"),

            Make("Pad look speed", Cfg.PadLookSpeed, 10f, 720f, 10f, 2f, "°/s", "Pad"),
            Make("Pad deadzone", Cfg.PadDeadzone, 0f, 0.6f, 0.02f, 0.005f, "", "Pad"),
            Make("Pad curve", Cfg.PadCurve, 0.5f, 4f, 0.1f, 0.02f, "", "Pad"),

            Make("Look sensitivity", Cfg.LookSensitivity, 0.1f, 10f, 0.1f, 0.02f, "", "Camera"),
            Make("Look smoothing", Cfg.LookSmoothing, 0f, 2f, 0.05f, 0.01f, "s", "Camera"),
            Make("Move smoothing", Cfg.MoveSmoothing, 0f, 1f, 0.02f, 0.005f, "s", "Camera"),
            Make("Blend in/out", Cfg.TransitionDuration, 0f, 5f, 0.05f, 0.01f, "s", "Camera"),
        };

        /// <summary>
        /// Entries made through this overload keep Default null unless def is passed. HasDefaults
        /// and ResetCategory skip them.
        /// </summary>
        private static Tunable Make(string label, Func<float> get, Action<float> set,
            float min, float max, float coarse, float fine, string suffix, string category = "Camera",
            float? def = null)
        {
            return new Tunable { Label = label, Category = category, Get = get, Set = set,
                Min = min, Max = max, Coarse = coarse, Fine = fine, Suffix = suffix, Default = def };
        }

        /// <summary>
        /// The entry is captured in both closures, so every read and write goes straight to the
        /// live config value. The default comes from the entry's own DefaultValue, unboxed to
        /// float.
        /// </summary>
        private static Tunable Make(string label, ConfigEntry<float> e, float min, float max,
            float coarse, float fine, string suffix, string category = "Camera")
        {
            return Make(label, () => e.Value, v => e.Value = v, min, max, coarse, fine, suffix,
                category, (float)e.DefaultValue);
        }

        /// <summary>
        /// Returns true as soon as one entry of the category has a default. An unknown category
        /// yields false.
        /// </summary>
        public static bool HasDefaults(string category)
        {
            foreach (var t in All) if (t.Category == category && t.Default.HasValue) return true;
            return false;
        }

        /// <summary>
        /// Entries without a default keep their current value. Defaults go through Set, so the
        /// camera and light entries take effect only when their target exists at the moment of the
        /// reset.
        /// </summary>
        public static void ResetCategory(string category)
        {
            foreach (var t in All)
                if (t.Category == category && t.Default.HasValue) t.Set(t.Default.Value);
        }

        /// <summary>
        /// Accepts any signed step, including steps larger than the list.
        /// </summary>
        public static void Cycle(int direction)
        {
            int n = All.Count;
            // C# % keeps the sign of the left operand, so adding n and taking % again maps
            // negatives into range: with n = 10, index 0 and direction -1, (-1 % 10 + 10) % 10 =
            // 9.
            _index = ((_index + direction) % n + n) % n;
        }
    }
}
