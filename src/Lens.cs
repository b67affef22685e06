using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

namespace MachinimaTools
{
    /// <summary>
    /// Depth of field (manual, or tracking the aimed target) and motion blur, on one global post-processing volume built
    /// in code — no asset bundles. Tracking focus follows the distance to the entity the camera is aimed at.
    /// </summary>
    internal class Lens : MonoBehaviour
    {
        public FocusMode Mode = FocusMode.Off;

        public enum FocusMode
        {
            Off,
            Manual,
            Track,
        }

        private PostProcessVolume _volume;
        private PostProcessProfile _profile;
        private UnityEngine.Rendering.PostProcessing.DepthOfField _dof;
        private MotionBlur _blur;
        private Look _look;
        private bool _built;

        public float BlurFocalLength
        {
            get
            {
                // Unlinked, the configured length is used as is. Linked, it comes from the
                // free-cam FOV, or 60° (≈20.8mm) when there is no Director, and is held to
                // 1..300mm.
                if (!Cfg.LinkDofToLens.Value) return Cfg.DofFocalLength.Value;
                var fov = Director.Instance != null ? Director.Instance.FreeCam.Fov : 60f;
                return Mathf.Clamp(FovToFocal(fov), 1f, 300f);
            }
        }

        /// <summary>Current focus distance the DoF uses, metres.</summary>
        public float CurrentFocus { get; private set; } = 10f;

        private bool _racking;
        public bool Racking => _racking;
        private float _rackFrom, _rackTo, _rackStart;
        private float _focusVelocity;

        // Dirty tracking sent to PostProcessVolume.DispatchVolumeSettingsChangedEvent.
        private float _lastFocus, _lastAperture, _lastFocal, _lastShutter;
        private bool _lastDofOn, _lastBlurOn;
        private bool _dirtyInit;

        /// <summary>Lens FOV for a focal length on a 24mm-tall sensor (full-frame stills format).</summary>
        public static float FocalToFov(float mm)
        {
            // Half of a 24mm sensor height is 12mm, so 50mm gives 2·atan(12/50) ≈ 27°. The floor
            // of 1mm keeps zero or negative lengths from dividing by zero or flipping the angle.
            return 2f * Mathf.Atan(12f / Mathf.Max(1f, mm)) * Mathf.Rad2Deg;
        }

        public static float FovToFocal(float fov)
        {
            // Inverse of FocalToFov. The FOV is clamped to 1..179° so the tangent stays finite and
            // positive; 60° gives 12/tan(30°) ≈ 20.8mm.
            return 12f / Mathf.Tan(Mathf.Clamp(fov, 1f, 179f) * 0.5f * Mathf.Deg2Rad);
        }

        private void Build(CameraRigController rig)
        {
            // Tick calls this every frame, so it must do nothing once built.
            if (_built) return;

            _profile = ScriptableObject.CreateInstance<PostProcessProfile>();
            // The profile exists only in code, so it is kept out of the hierarchy and away from
            // scene unloading.
            _profile.hideFlags = HideFlags.HideAndDontSave;

            _dof = _profile.AddSettings<UnityEngine.Rendering.PostProcessing.DepthOfField>();
            // Override marks the parameter as set by this profile; whether each effect applies is
            // switched through active in Tick.
            _dof.enabled.Override(true);
            _dof.active = true;
            _dof.focusDistance.Override(10f);
            _dof.aperture.Override(2.8f);
            _dof.focalLength.Override(50f);
            _dof.kernelSize.Override(KernelSize.Large);

            _blur = _profile.AddSettings<MotionBlur>();
            _blur.enabled.Override(true);
            _blur.active = true;
            _blur.shutterAngle.Override(180f);
            _blur.sampleCount.Override(10);

            _look = new Look(_profile);

            var go = new GameObject("MachinimaTools.Lens");
            // Built once, so the volume has to outlive scene loads.
            DontDestroyOnLoad(go);
            go.layer = ResolveVolumeLayer(rig);
            _volume = go.AddComponent<PostProcessVolume>();
            _volume.isGlobal = true;
            // High priority so this global volume wins over the game's own volumes where they
            // overlap.
            _volume.priority = 1e4f;
            _volume.weight = 0f; // only turn it on when a PP effect is actually wanted
            _volume.sharedProfile = _profile;
            _built = true;
            Log.Info($"Lens volume built on layer {go.layer}.");
        }

        private static PostProcessLayer FindLayer(CameraRigController rig)
        {
            if (rig != null && rig.sceneCam != null)
            {
                var l = rig.sceneCam.GetComponent<PostProcessLayer>();
                if (l) return l;
            }
            foreach (var c in Camera.allCameras)
            {
                var l = c.GetComponent<PostProcessLayer>();
                if (l) return l;
            }
            return null;
        }

        /// <summary>Pin the volume to whichever layer the game's post-processing uses, or nothing renders.</summary>
        private static int ResolveVolumeLayer(CameraRigController rig)
        {
            var pl = FindLayer(rig);
            if (pl == null)
            {
                Log.Warn("No PostProcessLayer, DoF won't render.");
                return 0;
            }
            int mask = pl.volumeLayer.value;
            // The lowest set bit of the layer's volume mask; a mask of 0b1000_0000 gives layer 7.
            // An empty mask falls back to layer 0.
            if (mask == 0) return 0;
            for (int i = 0; i < 32; i++)
                if ((mask & (1 << i)) != 0) return i;
            return 0;
        }

        public void Tick(CameraRigController rig, FreeCamRig cam)
        {
            Build(rig);
            if (!_built) return;

            bool dofOn = Mode != FocusMode.Off;
            bool blurOn = Cfg.MotionBlurEnabled.Value;
            // At weight 0 the rest is skipped, including focus updates, so CurrentFocus is stale
            // until an effect is turned on.
            _volume.weight = (dofOn || blurOn || Look.AnyOn) ? 1f : 0f;
            if (_volume.weight <= 0f) return;

            // Focus is settled before it is written into the DoF below.
            UpdateFocus(cam);

            _dof.active = dofOn;
            if (dofOn)
            {
                _dof.focusDistance.value = CurrentFocus;
                _dof.aperture.value = Cfg.Aperture.Value;
                _dof.focalLength.value = BlurFocalLength;
            }
            _blur.active = blurOn;
            if (blurOn) _blur.shutterAngle.value = EffectiveShutter();

            // Look reports its own changes, which forces a dispatch even when the lens values are
            // unchanged.
            bool lookChanged = _look.Tick();
            MarkDirtyIfChanged(dofOn, blurOn, lookChanged);
        }

        /// <summary>Cinematic shutter compensation: when time is slowed, widen the angle so each recorded frame still
        /// integrates the motion it would at full speed — the blur is set by that, not by how slowly we're watching.
        /// Capped at 360 (exposing for a full frame).</summary>
        private float EffectiveShutter()
        {
            float angle = Cfg.ShutterAngle.Value;
            if (!Cfg.CompensateShutter.Value) return angle;
            float ts = Time.timeScale;
            // Faster than real time is not narrowed, only slow motion is widened.
            if (ts <= 0.001f || ts >= 1f) return angle; // paused, or already at full speed — leave it alone
            return Mathf.Clamp(angle / ts, 0f, 360f);   // 180deg @ 0.5x -> 360deg; slower than that it clamps at 360
        }

        private void UpdateFocus(FreeCamRig cam)
        {
            if (_racking)
            {
                // Smoothstep through the rack so it eases at both ends.
                float t = (Time.unscaledTime - _rackStart) / Mathf.Max(0.05f, Cfg.RackDuration.Value);
                // Clamping t to 1 makes the last frame land exactly on the rack target.
                if (t >= 1f) { t = 1f; _racking = false; }
                // Smoothstep: t = 0.25 gives 0.156, t = 0.5 gives 0.5.
                float eased = t * t * (3f - 2f * t);
                CurrentFocus = Mathf.Lerp(_rackFrom, _rackTo, eased);
                // Written back so Manual carries on from where the rack ended.
                Cfg.FocusDistance.Value = CurrentFocus;
                return;
            }

            if (Mode == FocusMode.Track && cam.AimTarget != null)
            {
                float dist = Vector3.Distance(cam.Position, cam.AimTarget.corePosition);
                // Keep the f-stop where Manual left it; only the plane of focus is the target's.
                // Unscaled time, or SmoothDamp slows with the game and touching Time.timeScale ruins the settling.
                float smooth = Cfg.FocusDamping.Value;
                // Damping at or below 0.001 snaps straight to the target distance.
                CurrentFocus = smooth > 0.001f
                    ? Mathf.SmoothDamp(CurrentFocus, dist, ref _focusVelocity, smooth, float.PositiveInfinity, Time.unscaledDeltaTime)
                    : dist;
                Cfg.FocusDistance.Value = CurrentFocus;
                return;
            }

            // Manual, and Track without a target, hold the configured distance.
            CurrentFocus = Cfg.FocusDistance.Value;
        }

        private void MarkDirtyIfChanged(bool dofOn, bool blurOn, bool force)
        {
            float focus = CurrentFocus;
            float aperture = Cfg.Aperture.Value;
            float focal = BlurFocalLength;
            float shutter = EffectiveShutter();
            // Approximately compares loosely so float noise doesn't dispatch every frame; the
            // first call always dispatches.
            bool changed = force || !_dirtyInit || dofOn != _lastDofOn || blurOn != _lastBlurOn
                         || !Mathf.Approximately(focus, _lastFocus) || !Mathf.Approximately(aperture, _lastAperture)
                         || !Mathf.Approximately(focal, _lastFocal) || !Mathf.Approximately(shutter, _lastShutter);
            if (!changed) return;
            _lastDofOn = dofOn; _lastBlurOn = blurOn;
            _lastFocus = focus; _lastAperture = aperture; _lastFocal = focal; _lastShutter = shutter;
            _dirtyInit = true;
            PostProcessVolume.DispatchVolumeSettingsChangedEvent();
        }

        /// <summary>Off → manual-focus → track-target → off.</summary>
        public string CycleMode()
        {
            switch (Mode)
            {
                case FocusMode.Off:
                    Mode = FocusMode.Manual;
                    return "Focus: manual";
                case FocusMode.Manual:
                    Mode = FocusMode.Track;
                    return "Focus: tracking target";
                // Track, and any other value, go back to Off.
                default:
                    Mode = FocusMode.Off;
                    return "Depth of field off";
            }
        }

        /// <summary>One-shot rack pull onto the current aim.</summary>
        public string Rack(FreeCamRig cam)
        {
            if (cam.AimTarget == null) return "Need a target to rack onto";
            if (Mode == FocusMode.Off) Mode = FocusMode.Manual; // a rack into the void isn't useful
            _rackFrom = CurrentFocus;
            _rackTo = Vector3.Distance(cam.Position, cam.AimTarget.corePosition);
            _rackStart = Time.unscaledTime;
            _racking = true;
            return $"Racking {_rackFrom:0.#}m to {_rackTo:0.#}m over {Cfg.RackDuration.Value:0.##}s";
        }

        /// <summary>Applies a stored focus distance and/or f-stop; zero or less leaves that one as it is.</summary>
        public void ApplyFromKey(float focus, float aperture)
        {
            if (focus > 0f)
            {
                // Cancels any rack in progress, which would otherwise overwrite this distance on
                // the next frame.
                _racking = false;
                CurrentFocus = focus;
                Cfg.FocusDistance.Value = focus;
                // A set distance takes over from autofocus.
                if (Mode == FocusMode.Track) Mode = FocusMode.Manual;
            }
            if (aperture > 0f) Cfg.Aperture.Value = aperture;
        }

        public void Release()
        {
            _racking = false;
            // The volume is kept, not destroyed; the next Tick sets the weight again from the
            // current modes.
            if (_volume != null) _volume.weight = 0f;
        }
    }
}
