using System.Collections.Generic;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;

namespace MachinimaTools
{
    /// <summary>One placed light: a real Unity <see cref="Light"/> in the open world.</summary>
    internal class PlacedLight
    {
        /// <summary>
        /// LocalPos and LocalRot are in camera space for Camera follow and in Anchor space for
        /// Target follow; None ignores them.
        /// </summary>
        public GameObject Go;
        public Light Light;
        public Follow Mode;
        public Transform Anchor;
        public Vector3 LocalPos;
        public Quaternion LocalRot;
        public float Hue, Sat;      // 0..1, sat 0 = plain temperature
        public float Kelvin = 5500f;
        public float Intensity = 6f;
        public bool On = true;
        public float Level = 1f;    // 0..1 current brightness fraction, glides toward On

        public enum Follow
        {
            None,
            Camera,
            Target,
        }
    }

    /// <summary>
    /// Scene lighting, two ways — on the existing sun and ambient, and with lights of our own we can place
    /// anywhere in the world and attach to the camera or the target.
    ///
    /// Temperature plus a hue, intensity and range per light is the whole vocabulary.
    /// </summary>
    internal class Lighting : MonoBehaviour
    {
        public static Lighting Instance { get; private set; }

        public readonly List<PlacedLight> Lights = new List<PlacedLight>();
        public int Selected = -1;
        /// <summary>
        /// Null whenever Selected is out of range, including -1 when nothing is selected.
        /// </summary>
        public PlacedLight Current => Selected >= 0 && Selected < Lights.Count ? Lights[Selected] : null;

        // Remembered so flipping a toggle off puts everything back how we found it.
        private Light _sun;
        private float _sunIntensity;
        private Color _sunColor;
        private Quaternion _sunRot;
        private LightShadows _sunShadows;
        private bool _sunSaved;
        private bool _ambSaved;
        private AmbientMode _ambMode;
        private Color _ambLight, _ambSky, _ambEq, _ambGround, _ambSet;
        private float _ambIntensity;

        public bool SunFound => _sun != null;

        private void Awake() { Instance = this; }

        private void OnDestroy()
        {
            Release();
            if (Instance == this) Instance = null;
        }

        public void Tick(FreeCamRig cam)
        {
            // Drops entries whose GameObject has been destroyed. It runs in reverse so RemoveAt
            // doesn't skip the next entry. Selected is then clamped, to -1 when the list is empty.
            for (int i = Lights.Count - 1; i >= 0; i--) if (Lights[i].Go == null) Lights.RemoveAt(i);
            if (Selected >= Lights.Count) Selected = Lights.Count - 1;

            // Checked every frame; the Restore calls do nothing unless something was saved.
            if (Cfg.SunOverride.Value) ApplySun(); else RestoreSun();
            if (Cfg.AmbientOverride.Value) ApplyAmbient(); else RestoreAmbient();

            float fade = Cfg.LightFade.Value;
            float dt = Time.unscaledDeltaTime;
            foreach (var p in Lights)
            {
                // Glide to the target rather than snap, eased at both ends.
                float want = p.On ? 1f : 0f;
                // Fade is the seconds for a full 0→1 glide; with fade 0.5 and a 16ms frame, Level
                // moves 0.032. Unscaled time keeps fades at their speed in slow motion or pause.
                p.Level = fade > 0.001f ? Mathf.MoveTowards(p.Level, want, dt / fade) : want;
                float eased = p.Level * p.Level * (3f - 2f * p.Level);
                p.Light.intensity = p.Intensity * eased;
                // Disabled once effectively dark, so a faded light costs nothing, shadows
                // included.
                p.Light.enabled = eased > 0.001f;

                switch (p.Mode)
                {
                    case PlacedLight.Follow.Camera:
                        p.Go.transform.SetPositionAndRotation(cam.Position + Quaternion.Euler(cam.EulerAngles) * p.LocalPos,
                                                              Quaternion.Euler(cam.EulerAngles) * p.LocalRot);
                        break;
                    case PlacedLight.Follow.Target:
                        // A target that has gone away leaves the light fixed where it last was.
                        if (p.Anchor == null) { p.Mode = PlacedLight.Follow.None; break; }
                        p.Go.transform.SetPositionAndRotation(p.Anchor.TransformPoint(p.LocalPos), p.Anchor.rotation * p.LocalRot);
                        break;
                }
            }
        }

        /// <summary>Puts the sun and ambient back and removes every placed light.</summary>
        public void Release()
        {
            RestoreSun();
            RestoreAmbient();
            ClearLights();
        }

        /// <summary>A point light by default: unlike a spot it lights everything around it.</summary>
        public string Add(bool spot, FreeCamRig cam)
        {
            var go = new GameObject("MachinimaTools.Light");
            var l = go.AddComponent<Light>();
            l.type = spot ? LightType.Spot : LightType.Point;
            l.intensity = 6f;
            l.range = 25f;
            l.spotAngle = 45f;
            l.shadows = LightShadows.Soft;
            l.color = Color.white;
            go.transform.SetPositionAndRotation(cam.Position, Quaternion.Euler(cam.EulerAngles));

            // Intensity is copied from the light so fading scales from its starting brightness.
            var p = new PlacedLight { Go = go, Light = l, Intensity = l.intensity };
            Lights.Add(p);
            Selected = Lights.Count - 1;
            return $"{(spot ? "Spot" : "Point")} light {Lights.Count} placed here";
        }

        public string MoveHere(FreeCamRig cam)
        {
            var p = Current;
            if (p == null) return "No light selected";
            // Moving a light detaches it from whatever it was following.
            p.Mode = PlacedLight.Follow.None;
            p.Go.transform.SetPositionAndRotation(cam.Position, Quaternion.Euler(cam.EulerAngles));
            return $"Light {Selected + 1} moved";
        }

        /// <summary>Attach a light to the camera (a torch that travels with it) or to the target
        /// (stays put relative to it while it moves).</summary>
        public string Attach(PlacedLight.Follow mode, FreeCamRig cam)
        {
            var p = Current;
            if (p == null) return "No light selected";
            p.Mode = mode;
            var t = p.Go.transform;
            switch (mode)
            {
                case PlacedLight.Follow.Camera:
                    // The inverse of the Camera placement in Tick, so attaching keeps the light
                    // exactly where it is.
                    var inv = Quaternion.Inverse(Quaternion.Euler(cam.EulerAngles));
                    p.LocalPos = inv * (t.position - cam.Position);
                    p.LocalRot = inv * t.rotation;
                    return $"Light {Selected + 1} rides the camera";
                case PlacedLight.Follow.Target:
                    if (cam.AimTarget == null) { p.Mode = PlacedLight.Follow.None; return "Need a target"; }
                    p.Anchor = cam.AimTarget.transform;
                    // Anchor-space position and rotation, so the light doesn't jump at the moment
                    // of attaching.
                    p.LocalPos = p.Anchor.InverseTransformPoint(t.position);
                    p.LocalRot = Quaternion.Inverse(p.Anchor.rotation) * t.rotation;
                    return $"Light {Selected + 1} follows {cam.AimTarget.GetDisplayName()}";
                default:
                    return $"Light {Selected + 1} fixed";
            }
        }

        public string Remove()
        {
            var p = Current;
            if (p == null) return "No light selected";
            if (p.Go != null) Destroy(p.Go);
            Lights.RemoveAt(Selected);
            // The next light takes the removed index; removing the last one selects the one
            // before, and an empty list gives -1.
            Selected = Mathf.Min(Selected, Lights.Count - 1);
            return "Light removed";
        }

        public bool AnyOn
        {
            get
            {
                foreach (var p in Lights) if (p.On) return true;
                return false;
            }
        }

        /// <summary>All lights off if any is on, otherwise all on.</summary>
        public string ToggleAll()
        {
            if (Lights.Count == 0) return "No lights placed";
            // If any light is on, all go off; only when all are off do they all come on.
            bool on = !AnyOn;
            foreach (var p in Lights) p.On = on;
            return on ? "Lights on" : "Lights off";
        }

        public string ToggleSelected()
        {
            var p = Current;
            if (p == null) return "No light selected";
            p.On = !p.On;
            return $"Light {Selected + 1} {(p.On ? "on" : "off")}";
        }

        /// <summary>Kill every placed light in one go.</summary>
        public void ClearLights()
        {
            foreach (var p in Lights) { if (p.Go != null) Destroy(p.Go); }
            Lights.Clear();
            Selected = -1;
        }

        /// <summary>Tint from temperature plus a hue so a single knob turns from warm down through clean and on around
        /// to cool — simpler than colour-picking.</summary>
        public static Color Tinted(float kelvin, float hue, float sat)
        {
            var kColor = Mathf.CorrelatedColorTemperatureToRGB(kelvin);
            // Zero saturation is plain colour temperature.
            if (sat <= 0.001f) return kColor;
            var c = Color.HSVToRGB(hue, 1f, 1f);
            // Saturation is just how much of the hue gets stirred in.
            return Color.Lerp(kColor, kColor * c * 1.6f, sat);
        }

        public void ApplyColor(PlacedLight p)
        {
            p.Light.color = Tinted(p.Kelvin, p.Hue, p.Sat);
        }

        #region Sun

        private Light FindSun()
        {
            Light best = null;
            foreach (var l in FindObjectsOfType<Light>())
            {
                if (l.type == LightType.Directional && l.enabled)
                {
                    // The brightest enabled directional light is taken as the sun.
                    if (best == null || l.intensity > best.intensity) best = l;
                }
            }
            return best;
        }

        private void ApplySun()
        {
            if (_sun == null)
            {
                _sun = FindSun();
                // A newly found sun hasn't had its original state captured yet.
                _sunSaved = false;
            }
            if (_sun == null) return;

            // Originals are captured once per sun, and the sliders are seeded from them, so
            // turning the override on changes nothing until a slider moves.
            if (!_sunSaved)
            {
                _sunIntensity = _sun.intensity;
                _sunColor = _sun.color;
                _sunRot = _sun.transform.rotation;
                _sunShadows = _sun.shadows;
                Cfg.SunIntensity.Value = _sunIntensity;
                var e = _sunRot.eulerAngles;
                // Pitch is folded into -180..180, so 350° reads as -10°.
                Cfg.SunPitch.Value = e.x > 180f ? e.x - 360f : e.x;
                Cfg.SunYaw.Value = e.y;
                _sunSaved = true;
            }

            _sun.intensity = Cfg.SunIntensity.Value;
            _sun.color = Tinted(Cfg.SunKelvin.Value, Cfg.SunHue.Value, Cfg.SunSat.Value);
            // Roll is always zero under the override.
            _sun.transform.rotation = Quaternion.Euler(Cfg.SunPitch.Value, Cfg.SunYaw.Value, 0f);
            // Shadows on a directional light are a real cost; off is a legitimate setting.
            _sun.shadows = Cfg.SunShadows.Value ? LightShadows.Soft : LightShadows.None;
        }

        private void RestoreSun()
        {
            if (_sun == null || !_sunSaved) return;
            _sun.intensity = _sunIntensity;
            _sun.color = _sunColor;
            _sun.transform.rotation = _sunRot;
            _sun.shadows = _sunShadows;
            _sunSaved = false;
            // Drop the cached reference so the next scene's sun gets found rather than using a dead one.
            _sun = null;
        }
        #endregion

        #region Ambient

        private void ApplyAmbient()
        {
            // A new scene brings its own ambient over ours: that one is what to put back.
            if (!_ambSaved || RenderSettings.ambientMode != AmbientMode.Flat || !RenderSettings.ambientLight.Equals(_ambSet))
            {
                _ambMode = RenderSettings.ambientMode;
                _ambLight = RenderSettings.ambientLight;
                _ambSky = RenderSettings.ambientSkyColor;
                _ambEq = RenderSettings.ambientEquatorColor;
                _ambGround = RenderSettings.ambientGroundColor;
                _ambIntensity = RenderSettings.ambientIntensity;
                _ambSaved = true;
            }

            // One flat ambient colour from a single tint, so the whole world shares it.
            RenderSettings.ambientMode = AmbientMode.Flat;
            var c = Tinted(Cfg.AmbientKelvin.Value, Cfg.AmbientHue.Value, Cfg.AmbientSat.Value) * Cfg.AmbientIntensity.Value;
            // Remembered so the next frame can tell whether something else replaced it.
            RenderSettings.ambientLight = _ambSet = c;
        }

        private void RestoreAmbient()
        {
            if (!_ambSaved) return;
            RenderSettings.ambientMode = _ambMode;
            RenderSettings.ambientLight = _ambLight;
            RenderSettings.ambientSkyColor = _ambSky;
            RenderSettings.ambientEquatorColor = _ambEq;
            RenderSettings.ambientGroundColor = _ambGround;
            RenderSettings.ambientIntensity = _ambIntensity;
            _ambSaved = false;
        }

        #endregion
    }
}
