using System;
using RoR2;
using UnityEngine;

namespace MachinimaTools
{
    // Which way a body mount's angles hang: the character's facing, the bone itself, or fixed axes.
    public enum MountFrame { Actor, Bone, World }

    /// <summary>
    /// Plugs into RoR2's camera system as a custom ICameraStateProvider.
    /// </summary>
    internal class FreeCamRig : MonoBehaviour, ICameraStateProvider
    {
        // ---- internal state ----
        private Vector3 _pos, _targetPos;
        private float _yaw, _targetYaw;
        private float _pitch, _targetPitch;
        private float _roll;
        private float _fov = 60f;
        // Movement is framerate independent. Speed is in metres per second.
        private float _speed = 12f;
        private Vector3 _posVelocity;
        private float _yawVelocity, _pitchVelocity;

        /// <summary>
        /// Separate from the look-smoothing velocities, so aim lock and mouse look do not disturb
        /// each other's easing.
        /// </summary>
        private float _aimYawVelocity, _aimPitchVelocity;

        public enum RigMode { Free, Follow, Orbit, Mount }
        public RigMode Mode = RigMode.Free;
        // With Character focus, none of our input runs.
        public enum ControlFocus { Camera, Character }
        public ControlFocus Focus = ControlFocus.Camera;

        public bool ShowHud = false;
        public string BoneName
        {
            get { return _bone != null ? _bone.name : "none"; }
        }

        private float _orbitAngle;   // degrees, rotated around the target

        // Bone we're strapped to, and whether we override the rotation outright.
        private Transform[] _bones;
        private int _boneIndex = -1;
        private Transform _bone;
        private bool _useDirectRot;
        private Quaternion _directRot = Quaternion.identity;
        private bool _input = true;
        private Vector3 _shakePos, _shakeRot;
        private float _shakeSeed;

        // Dolly zoom state.
        private bool _dollyZoom;
        /// <summary>
        /// tan(fov/2) × distance captured when dolly zoom was turned on.
        /// </summary>
        private float _dollyK;

        // Mount rotation state.
        private Quaternion _mountFrame = Quaternion.identity;
        private bool _mountFrameInit;
        private float _mountYawSm, _mountPitchSm;
        private float _mountYawVel, _mountPitchVel;

        public CharacterBody AimTarget;

        public bool DollyZoom { get { return _dollyZoom; } }
        public Vector3 Position { get { return _pos; } }
        public float Fov { get { return _fov; } }
        public float Speed { get { return _speed; } }
        public Vector3 EulerAngles { get { return new Vector3(_pitch, _yaw, _roll); } }

        // Pick up whatever RoR2 was already showing, so we start where the game's camera is
        public void Seed(CameraState state)
        {
            _pos = _targetPos = state.position;
            Vector3 euler = state.rotation.eulerAngles;
            _pitch = _targetPitch = NormalizeAngle(euler.x);
            _yaw = _targetYaw = euler.y;
            _roll = 0f;
            // A zero or near-zero FOV from the game is treated as unset and replaced with 60.
            _fov = state.fov > 1f ? state.fov : 60f;
            _speed = Cfg.MoveSpeed.Value;
            _posVelocity = Vector3.zero;
            _yawVelocity = _pitchVelocity = 0f;
        }

        // Land on exact values. Replay playback uses this so the camera matches the
        // recording rather than only getting close.
        public void SetPose(Vector3 pos, float yaw, float pitch, float roll, float fov)
        {
            // Zeroing the velocities stops SmoothDamp carrying old motion past the exact pose.
            _pos = _targetPos = pos;
            _yaw = _targetYaw = yaw;
            _pitch = _targetPitch = pitch;
            _roll = roll;
            _fov = fov;
            _posVelocity = Vector3.zero;
            _yawVelocity = _pitchVelocity = 0f;
        }

        // Pick up a speed change from the menu without waiting for a scroll step
        public void ReloadSpeed()
        {
            _speed = Cfg.MoveSpeed.Value;
        }

        public Key Snapshot()
        {
            // In Mount mode yaw and pitch hold the fed-back mount view, so snapshots still match
            // what is shown.
            return new Key { pos = _pos, yaw = _yaw, pitch = _pitch, roll = _roll, fov = _fov };
        }

        // allowInput is false while the pause menu is up so keystrokes drive the
        // menu instead of leaking into flight moves.
        public void Tick(bool allowInput = true)
        {
            // With Character focus the game drives the player. Free mode then has nothing to do,
            // but tracking modes keep following the target with input cut off.
            if (Focus == ControlFocus.Character)
            {
                if (Mode == RigMode.Free) return;
                allowInput = false;
            }

            float dt = Time.unscaledDeltaTime; // independent of game time scale / pause
            // When no time has passed, nothing eases or moves this frame.
            if (dt <= 0f) return;

            _input = allowInput;

            // ---- scroll wheel: speed (exponential, so it behaves the same at every scale) ----
            // Held off while the pause menu is up, which routed the wheel here and flew us upward.
            float scroll = _input ? Controls.GetScroll() : 0f;
            if (Mathf.Abs(scroll) > 0.0001f)
            {
                // Scroll scales speed exponentially, so each notch changes it by the same ratio at
                // any speed. For example, a scroll of 0.1 multiplies by e^0.3 ≈ 1.35, taking 12 to
                // about 16.2. The result stays within 0.05 to 400 and is written back to config so
                // it persists.
                _speed = Mathf.Clamp(_speed * Mathf.Exp(scroll * 3f), 0.05f, 400f);
                Cfg.MoveSpeed.Value = _speed;
            }

            // ---- mouse look (skipped while aiming at a target so the rig's aim-lock owns rotation) ----
            if (AimTarget == null && _input)
            {
                Vector2 look = Controls.GetLookDelta(Cfg.LookSensitivity.Value);
                _targetYaw += look.x;
                _targetPitch += (Cfg.InvertPitch.Value ? look.y : -look.y);
                // Stops just short of vertical, where yaw would become undefined and the view
                // would flip.
                _targetPitch = Mathf.Clamp(_targetPitch, -89.9f, 89.9f);
                float lookSmooth = Cfg.LookSmoothing.Value;
                if (lookSmooth > 0.001f)
                {
                    // Real angle smoothing. The target is already settled from raw input.
                    // This just glides the view to it instead of snapping.
                    _yaw = Mathf.SmoothDampAngle(_yaw, _targetYaw, ref _yawVelocity, lookSmooth, float.PositiveInfinity, dt);
                    _pitch = Mathf.SmoothDampAngle(_pitch, _targetPitch, ref _pitchVelocity, lookSmooth, float.PositiveInfinity, dt);
                }
                else
                {
                    _yaw = _targetYaw;
                    _pitch = _targetPitch;
                }
            }

            // Roll
            float rollIn = _input ? Controls.GetRollIntent() : 0f;
            if (Mathf.Abs(rollIn) > 0.001f)
                _roll += rollIn * Cfg.RollSpeed.Value * dt;
            if (_input && UnityEngine.Input.GetKeyDown(Cfg.KeyResetRoll.Value))
                LevelRoll();

            Vector3 intent = _input ? Controls.GetMoveIntent() : Vector3.zero;
            float mul = _input ? Controls.SpeedMultiplier() : 1f;

            // Follow, Orbit and Mount all read AimTarget. Losing the target drops back to Free
            // before the switch, so those ticks never see null.
            if (Mode != RigMode.Free && AimTarget == null)
                Mode = RigMode.Free;

            // Only TickMount sets this back to true. Every other mode renders from pitch, yaw and
            // roll.
            _useDirectRot = false;
            switch (Mode)
            {
                case RigMode.Follow: TickFollow(intent, mul, dt); break;
                case RigMode.Orbit:  TickOrbit(intent, mul, dt);  break;
                case RigMode.Mount:  TickMount(intent, mul, dt);  break;
                default:             TickFree(intent, mul, dt);   break;
            }

            // ---- zoom (held) ----
            float fovDelta = 0f;
            // Suppressed when the pause menu is up.
            if (_input && UnityEngine.Input.GetKey(Cfg.KeyFovUp.Value))   fovDelta += Cfg.FovStep.Value * dt * 20f;
            if (_input && UnityEngine.Input.GetKey(Cfg.KeyFovDown.Value)) fovDelta -= Cfg.FovStep.Value * dt * 20f;
            // ...or on the controller.
            if (_input) fovDelta += Pad.Fov() * Cfg.FovStep.Value * dt * 20f;

            // Dolly zoom owns the camera distance while it's on, so FOV input
            // goes through that path. Otherwise normal zoom carries on for framing.
            if (_dollyZoom && fovDelta != 0f)
                DollyZoomByFov(fovDelta);
            else
            {
                // Runs every frame the zoom keys are idle. When dolly zoom is off it returns at
                // once and plain zoom applies.
                TickDollyZoom();
                if (fovDelta != 0f) AdjustFov(fovDelta);
            }
        }

        // ----- movement modes -----

        private void TickFree(Vector3 intent, float mul, float dt)
        {
            // translate along the full 3D view direction, so looking/pitching up lifts you upward.
            Vector3 dir = Quaternion.Euler(_pitch, _yaw, 0f) * new Vector3(intent.x, 0f, intent.z) + Vector3.up * intent.y;
            // _targetPos moves at a constant speed. _pos eases toward it. Stops at a fixed rate and
            // glides through look direction changes, so neither start, stop, nor steering keeps sliding.
            _targetPos += dir * (_speed * mul * dt);
            float moveSmooth = Cfg.MoveSmoothing.Value;
            _pos = moveSmooth > 0.001f
                ? Vector3.SmoothDamp(_pos, _targetPos, ref _posVelocity, moveSmooth, float.PositiveInfinity, dt)
                : _targetPos;
        }

        private void TickFollow(Vector3 intent, float mul, float dt)
        {
            float step = 6f * mul * dt;
            // Moving forward shortens the follow distance.
            if (intent.z != 0f) Cfg.FollowDistance.Value = Mathf.Clamp(Cfg.FollowDistance.Value - intent.z * step, 0.5f, 200f);
            if (intent.x != 0f) Cfg.FollowSide.Value = Mathf.Clamp(Cfg.FollowSide.Value + intent.x * step, -100f, 100f);
            if (intent.y != 0f) Cfg.FollowHeight.Value = Mathf.Clamp(Cfg.FollowHeight.Value + intent.y * step, -50f, 100f);

            Vector3 fwd = FollowForward();
            Vector3 right = Vector3.Cross(Vector3.up, fwd).normalized;
            Vector3 desired = AimTarget.corePosition
                              - fwd * Cfg.FollowDistance.Value
                              + Vector3.up * Cfg.FollowHeight.Value
                              + right * Cfg.FollowSide.Value;
            Settle(desired, dt);
        }

        private void TickOrbit(Vector3 intent, float mul, float dt)
        {
            // OrbitSpeed is in degrees per second. Strafing adds or removes up to 45°/s on top of
            // it.
            _orbitAngle += (Cfg.OrbitSpeed.Value + intent.x * 45f * mul) * dt;

            // Forward/back dollies in and out
            float step = 8f * mul * dt;
            if (intent.z != 0f) Cfg.OrbitRadius.Value = Mathf.Clamp(Cfg.OrbitRadius.Value - intent.z * step, 0.5f, 300f);
            if (intent.y != 0f) Cfg.OrbitHeight.Value = Mathf.Clamp(Cfg.OrbitHeight.Value + intent.y * step, -50f, 100f);

            Quaternion q = Quaternion.Euler(0f, _orbitAngle, 0f);
            // SyncOrbitAngle inverts this by reading the yaw of the flat vector to the camera.
            Vector3 offset = q * (Vector3.forward * Cfg.OrbitRadius.Value);
            Vector3 desired = AimTarget.corePosition + offset + Vector3.up * Cfg.OrbitHeight.Value;
            Settle(desired, dt);
        }

        private void TickMount(Vector3 intent, float mul, float dt)
        {
            if (_bone == null)
            {
                CycleMountBone();                       // picks the body's best bone
                // A model without a usable bone drops back to Free.
                if (_bone == null) { Mode = RigMode.Free; return; }
            }

            // ---- live bone-anchored mount adjustment ----
            // Free-cam move inputs nudge the offset from the bone in 3D.
            float step = 0.6f * mul * dt;
            if (intent.z != 0f) Cfg.MountOffsetZ.Value = Mathf.Clamp(Cfg.MountOffsetZ.Value + intent.z * step, -10f, 10f);
            if (intent.x != 0f) Cfg.MountOffsetX.Value = Mathf.Clamp(Cfg.MountOffsetX.Value + intent.x * step, -10f, 10f);
            if (intent.y != 0f) Cfg.MountOffsetY.Value = Mathf.Clamp(Cfg.MountOffsetY.Value + intent.y * step, -10f, 10f);

            // mouse look adds to the mount's own yaw/pitch while strapped on, so you can look around from the body
            Vector2 look = _input ? Controls.GetLookDelta(Cfg.LookSensitivity.Value) : Vector2.zero;
            if (look != Vector2.zero)
            {
                // Wraps yaw into [-180, 180). For example, 170 + 20 becomes Repeat(370, 360) − 180
                // = −170.
                Cfg.MountYaw.Value = Mathf.Repeat(Cfg.MountYaw.Value + look.x + 180f, 360f) - 180f;
                Cfg.MountPitch.Value = Mathf.Clamp(Cfg.MountPitch.Value + (Cfg.InvertPitch.Value ? look.y : -look.y), -89f, 89f);
            }

            // which frame the snapped angles are cut against, and how slowly that frame adopts a change
            Quaternion frame = MountFrameNow();
            float rotDamp = Cfg.MountRotDamping.Value;
            // The first tick after mounting or picking a bone snaps to the frame, so the view does
            // not swing in from an unrelated orientation.
            if (!_mountFrameInit || rotDamp <= 0.001f)
            {
                _mountFrame = frame;
                _mountFrameInit = true;
            }
            else
            {
                // 1 − e^(−dt/rotDamp) makes the catch-up independent of frame rate. At 60 fps with
                // rotDamp 0.1, each frame covers about 15% of the remaining turn.
                _mountFrame = Quaternion.Slerp(_mountFrame, frame, 1f - Mathf.Exp(-dt / rotDamp));
            }

            Vector3 local = new Vector3(Cfg.MountOffsetX.Value, Cfg.MountOffsetY.Value, Cfg.MountOffsetZ.Value);
            Vector3 desired = _bone.position + _mountFrame * local;
            float damping = Cfg.MountDamping.Value;
            // _targetPos is kept equal so leaving the mount does not ease back to a stale goal.
            _pos = _targetPos = damping > 0.001f
                ? Vector3.SmoothDamp(_pos, desired, ref _posVelocity, damping, float.PositiveInfinity, dt)
                : desired;

            // look comes from the mount angles, eased by the look smoothing.
            float lookSmooth = Cfg.LookSmoothing.Value;
            if (lookSmooth > 0.001f)
            {
                _mountYawSm = Mathf.SmoothDampAngle(_mountYawSm, Cfg.MountYaw.Value, ref _mountYawVel, lookSmooth, float.PositiveInfinity, dt);
                _mountPitchSm = Mathf.SmoothDampAngle(_mountPitchSm, Cfg.MountPitch.Value, ref _mountPitchVel, lookSmooth, float.PositiveInfinity, dt);
            }
            else
            {
                _mountYawSm = Cfg.MountYaw.Value;
                _mountPitchSm = Cfg.MountPitch.Value;
            }

            // feed it back too so leaving mount mode does not visibly snap
            _useDirectRot = true;
            // Order matters: the frame is applied first, then the user's pitch, yaw and roll in
            // that frame's axes.
            _directRot = _mountFrame * Quaternion.Euler(_mountPitchSm, _mountYawSm, _roll);
            Vector3 e = _directRot.eulerAngles;
            // eulerAngles returns 0–360. Normalising turns 350 into −10 so the ±89.9 pitch clamp
            // in mouse look still holds after leaving the mount.
            _pitch = _targetPitch = NormalizeAngle(e.x);
            _yaw = _targetYaw = e.y;
        }

        // Where the cut angles hang. World ignores the body. Actor takes the character's
        // facing flattened to the ground: characterDirection, then the transform, then the raw forward vector.
        private Quaternion MountFrameNow()
        {
            switch (Cfg.MountFrame.Value)
            {
                case MountFrame.World:
                    return Quaternion.identity;
                case MountFrame.Actor:
                    Vector3 fwd = Vector3.forward;
                    CharacterDirection cd = AimTarget.characterDirection;
                    if (cd != null) fwd = cd.forward;
                    else fwd = AimTarget.transform.forward;
                    fwd.y = 0f;
                    // A facing that is straight up or down flattens to nothing. World forward
                    // stands in so LookRotation gets a usable direction.
                    if (fwd.sqrMagnitude < 0.0001f) fwd = Vector3.forward;
                    return Quaternion.LookRotation(fwd.normalized, Vector3.up);
                default:
                    Quaternion boneRot = _bone.rotation;
                    if (!Cfg.MountLevelHorizon.Value) return boneRot;

                    Vector3 boneForward = boneRot * Vector3.forward;
                    // Pointing near vertical. Keep the bone rotation instead of flipping.
                    if (Mathf.Abs(boneForward.y) > 0.98f) return boneRot;
                    return Quaternion.LookRotation(boneForward, Vector3.up);
            }
        }

        public string MountOn(string boneKey, MountFrame frame, Vector3 offset,
            float posDamp, float rotDamp, bool level)
        {
            if (AimTarget == null) return "Need a target";
            ModelLocator ml = AimTarget.modelLocator;
            Transform model = ml != null ? ml.modelTransform : null;
            if (model == null) return "No model on that target";

            _bones = BuildBoneList(model);
            _boneIndex = -1;
            for (int i = 0; i < _bones.Length; i++)
                if (_bones[i].name.ToLowerInvariant().Contains(boneKey)) { _boneIndex = i; break; }
            // With no match the top-ranked bone is used. The list always has at least the model
            // root, because GetComponentsInChildren includes the object itself.
            if (_boneIndex < 0) _boneIndex = 0;
            _bone = _bones[_boneIndex];

            // Store the mount settings and start looking straight along the frame.
            Cfg.MountFrame.Value = frame;
            Cfg.MountOffsetX.Value = offset.x;
            Cfg.MountOffsetY.Value = offset.y;
            Cfg.MountOffsetZ.Value = offset.z;
            Cfg.MountDamping.Value = posDamp;
            Cfg.MountRotDamping.Value = rotDamp;
            Cfg.MountLevelHorizon.Value = level;
            Cfg.MountPitch.Value = 0f;
            Cfg.MountYaw.Value = 0f;
            _mountYawSm = _mountPitchSm = _mountYawVel = _mountPitchVel = 0f;
            // Forces TickMount to snap the frame on its next run.
            _mountFrameInit = false;
            Mode = RigMode.Mount;
            return "Mounted on " + _bone.name;
        }

        // List the bone names, cleanest first.
        public string[] BoneNames(int max)
        {
            if (_bones == null) return new string[0];
            int n = Mathf.Min(max, _bones.Length);
            string[] result = new string[n];
            // Entries that have been destroyed since the list was built read as "?".
            for (int i = 0; i < n; i++) result[i] = _bones[i] != null ? _bones[i].name : "?";
            return result;
        }

        // Jump straight to a bone by its list position, so the grid can pick one rather than cycling.
        public int BoneIndex { get { return _boneIndex; } }

        public void SelectBone(int i)
        {
            if (_bones == null || i < 0 || i >= _bones.Length) return;
            _boneIndex = i;
            _bone = _bones[i];
            _mountFrameInit = false;     // re-snap against the new bone
        }
        public string CycleMountBone()
        {
            if (AimTarget == null) return "Lock a target first";
            ModelLocator ml = AimTarget.modelLocator;
            Transform model = ml != null ? ml.modelTransform : null;
            if (model == null) return "No model on that target";

            // Rebuild the candidate list if the target's body changed or we haven't got one yet
            if (_bones == null || _bones.Length == 0 || _bone == null || !_bone.IsChildOf(model))
            {
                _bones = BuildBoneList(model);
                _boneIndex = -1;
            }
            if (_bones.Length == 0) return "No bones found";

            // Advance to the next, wrapping around
            _boneIndex = (_boneIndex + 1) % _bones.Length;
            _bone = _bones[_boneIndex];
            return "Mount: " + _bone.name + "  (" + (_boneIndex + 1) + "/" + _bones.Length + ")";
        }

        // Bone names that make good mount points, in priority order. Anything else on a body
        // (cape bones, weapon attachments, twist/helper bones, IK markers) reads as noise when you
        // cycle, so we surface these names up front and shove the rest to the back.
        private static readonly string[] BonePriority = { "head", "neck", "chest", "spine",
            "muzzle", "hand", "weapon", "pelvis", "base" };

        // All transforms under the model, ranked by how useful they are for body mounting
        private static Transform[] BuildBoneList(Transform model)
        {
            // The model root is included, so the list is never empty.
            Transform[] all = model.GetComponentsInChildren<Transform>();
            var ranked = new System.Collections.Generic.List<Transform>();
            // Pass 1, anything matching a priority name, in priority order
            foreach (string pri in BonePriority)
                foreach (Transform t in all)
                    if (t.name.ToLowerInvariant().Contains(pri) && !ranked.Contains(t))
                        ranked.Add(t);
            // Pass 2, the rest, in original order
            foreach (Transform t in all)
                if (!ranked.Contains(t)) ranked.Add(t);
            return ranked.ToArray();
        }

        // ----- dolly zoom -----

        // Toggle dolly zoom. Zooming pulls or pushes the rig so the subject stays the same
        // size on screen.
        public string ToggleDollyZoom()
        {
            if (AimTarget == null) return "Need a target for dolly zoom";
            _dollyZoom = !_dollyZoom;
            if (!_dollyZoom) return "Dolly zoom off";

            // The 0.1 floor stops a camera sitting on the target from locking a zero size, which
            // would pin the FOV at its minimum.
            float dist = Mathf.Max(0.1f, Vector3.Distance(_pos, AimTarget.corePosition));
            // _dollyK is the half-height of the view at the subject's distance: tan(fov/2) ×
            // distance. At 60° and 10 m that is tan 30° × 10 ≈ 5.77. Holding it constant keeps the
            // subject the same size on screen.
            _dollyK = Mathf.Tan(_fov * 0.5f * Mathf.Deg2Rad) * dist;
            return "Dolly zoom on. Subject size locked.";
        }

        // Apply a zoom step under dolly zoom. The camera distance to the target
        // is recomputed so the subject keeps its size on screen.
        private void DollyZoomByFov(float delta)
        {
            if (AimTarget == null) return;
            _fov = Mathf.Clamp(_fov + delta, 2f, 170f);

            // Inverse of the lock. With K ≈ 5.77, zooming to 30° gives 5.77 / tan 15° ≈ 21.5 m, so
            // the camera backs off to compensate.
            float dist = _dollyK / Mathf.Tan(_fov * 0.5f * Mathf.Deg2Rad);

            switch (Mode)
            {
                // Orbit and follow keep their own rig distance.
                case RigMode.Orbit:
                    // The radius is flat; the height takes its share of the distance.
                    Cfg.OrbitRadius.Value = Mathf.Clamp(Mathf.Sqrt(Mathf.Max(0f, dist * dist - Cfg.OrbitHeight.Value * Cfg.OrbitHeight.Value)), 0.5f, 300f);
                    break;
                case RigMode.Follow:
                    // Same idea as orbit, with the side offset also taking its share of the
                    // distance.
                    Cfg.FollowDistance.Value = Mathf.Clamp(Mathf.Sqrt(Mathf.Max(0f, dist * dist
                        - Cfg.FollowHeight.Value * Cfg.FollowHeight.Value - Cfg.FollowSide.Value * Cfg.FollowSide.Value)), 0.5f, 200f);
                    break;
                case RigMode.Mount:
                    // Mount locks the rig to a body bone. Pulling it in or out
                    // would fight the attachment, so dolly zoom is ignored there: the zoom
                    // stands, and the size lock starts again from it.
                    _dollyK = Mathf.Tan(_fov * 0.5f * Mathf.Deg2Rad) * Mathf.Max(0.1f, Vector3.Distance(_pos, AimTarget.corePosition));
                    break;
                default:
                    // Free walks the rig back or forward along the line to the target.
                    Vector3 toCam = _pos - AimTarget.corePosition;
                    // With the camera on the target point there is no line to move along, so the
                    // step is dropped. The FOV has already changed by this point.
                    if (toCam.sqrMagnitude < 0.0001f) return;
                    _pos = _targetPos = AimTarget.corePosition + toCam.normalized * dist;
                    break;
            }
        }

        // Called every frame. With dolly zoom on, FOV is recomputed from the current distance
        // so the subject stays the same size on screen while you move toward or away from it.
        private void TickDollyZoom()
        {
            if (!_dollyZoom) return;
            if (AimTarget == null) { _dollyZoom = false; return; }

            float dist = Mathf.Max(0.1f, Vector3.Distance(_pos, AimTarget.corePosition));
            // Solves the same lock for FOV: 2·atan(K / dist). K 5.77 at 10 m gives back 60°. The
            // result is held within 2° to 170°, so very close or very far distances stop tracking
            // exactly.
            _fov = Mathf.Clamp(2f * Mathf.Atan(_dollyK / dist) * Mathf.Rad2Deg, 2f, 170f);
        }

        // ---- camera shake ----
        // Camera-space shake applied in GetCameraState. It rides on top of follow/orbit
        // positions and the aim-locked rotation.
        public void TickShake()
        {
            float posMag = Cfg.ShakePosition.Value;
            float rotMag = Cfg.ShakeRotation.Value;
            if (posMag <= 0.0001f && rotMag <= 0.0001f)
            {
                _shakePos = Vector3.zero;
                _shakeRot = Vector3.zero;
                return;
            }

            if (_shakeSeed == 0f) _shakeSeed = 13.7f;

            float t = Time.unscaledTime * Cfg.ShakeFrequency.Value;
            float speedScale = 1f;
            if (Cfg.ShakeScalesWithSpeed.Value)
            {
                // Movement relative to the set speed, held within 0.25 to 3. Max(1) avoids huge
                // ratios at tiny speeds. For example, speed 12 and velocity 6 gives 0.5.
                speedScale = Mathf.Clamp(_posVelocity.magnitude / Mathf.Max(1f, _speed), 0.25f, 3f);
            }

            // Subtracting 0.5 centres each noise channel on zero. The ×2 brings it to roughly
            // ±magnitude. Distinct seed offsets keep the axes from moving together.
            _shakePos = new Vector3(
                Mathf.PerlinNoise(t, _shakeSeed) - 0.5f,
                Mathf.PerlinNoise(t, _shakeSeed + 11f) - 0.5f,
                Mathf.PerlinNoise(t, _shakeSeed + 23f) - 0.5f) * (posMag * 2f * speedScale);
            _shakeRot = new Vector3(
                Mathf.PerlinNoise(t * 0.8f, _shakeSeed + 31f) - 0.5f,
                Mathf.PerlinNoise(t * 0.8f, _shakeSeed + 47f) - 0.5f,
                Mathf.PerlinNoise(t * 0.6f, _shakeSeed + 59f) - 0.5f) * (rotMag * 2f * speedScale);
        }

        // Same easing the free cam uses, so the damping knob means one thing,
        // not jittery.
        private void Settle(Vector3 desired, float dt)
        {
            // Damping is the time constant. The free cam feeds the moving goal point, not the
            // settled position, or it would glide and never arrive for as long as you hold a key.
            _targetPos = desired;
            float damp = Cfg.RigDamping.Value;
            _pos = damp > 0.001f ? Vector3.SmoothDamp(_pos, desired, ref _posVelocity, damp, float.PositiveInfinity, dt) : desired;
        }

        private Vector3 FollowForward()
        {
            // Walk behind the way the character faces, else everything keys off the aim point
            if (Cfg.FollowUsesFacing.Value)
            {
                CharacterDirection cd = AimTarget.characterDirection;
                if (cd != null)
                {
                    Vector3 f = cd.forward;
                    f.y = 0f;
                    if (f.sqrMagnitude > 0.0001f) return f.normalized;
                }
            }
            Vector3 toTarget = AimTarget.corePosition - _pos;
            toTarget.y = 0f;
            return toTarget.sqrMagnitude > 0.0001f ? toTarget.normalized : Vector3.forward;
        }

        // Park the orbit wherever we already are, so switching modes doesn't jump
        public void SyncOrbitAngle()
        {
            if (AimTarget == null) return;
            Vector3 toCam = _pos - AimTarget.corePosition;
            toCam.y = 0f;
            if (toCam.sqrMagnitude < 0.0001f) return;
            _orbitAngle = Quaternion.LookRotation(toCam.normalized).eulerAngles.y;
            Cfg.OrbitRadius.Value = Mathf.Clamp(toCam.magnitude, 0.5f, 300f);
            Cfg.OrbitHeight.Value = Mathf.Clamp(_pos.y - AimTarget.corePosition.y, -50f, 100f);
        }

        // ---- aim lock ----

        public void ApplyAimTarget()
        {
            if (AimTarget == null) return;
            // TickMount already sets every angle, so aiming here would fight it.
            if (Mode == RigMode.Mount) return;   // TickMount owns every angle once mounted
            float dt = Time.unscaledDeltaTime;
            if (dt <= 0f) return;

            Vector3 want = AimTarget.corePosition + Vector3.up * Cfg.AimHeadroom.Value;
            CharacterMotor motor = AimTarget.characterMotor;
            if (motor != null && Cfg.AimLead.Value > 0f)
                want += motor.velocity * Cfg.AimLead.Value;

            Vector3 toTarget = want - _pos;
            if (toTarget.sqrMagnitude < 0.0001f) return;

            Vector3 euler = Quaternion.LookRotation(toTarget).eulerAngles;
            float newPitch = NormalizeAngle(euler.x);
            float newYaw = euler.y;

            // Deadzone. Hold steady while the target is small and slow.
            float deadzone = Cfg.AimDeadzone.Value;
            if (deadzone > 0.01f)
            {
                // Each axis is held separately while its turn is smaller than the deadzone.
                if (Mathf.Abs(Mathf.DeltaAngle(_yaw, newYaw)) < deadzone) newYaw = _yaw;
                if (Mathf.Abs(Mathf.DeltaAngle(_pitch, newPitch)) < deadzone) newPitch = _pitch;
            }

            float damp = Cfg.AimDamping.Value;
            if (damp <= 0.001f)
            {
                _yaw = newYaw;
                _pitch = newPitch;
            }
            else
            {
                _yaw = Mathf.SmoothDampAngle(_yaw, newYaw, ref _aimYawVelocity, damp, float.PositiveInfinity, dt);
                _pitch = Mathf.SmoothDampAngle(_pitch, newPitch, ref _aimPitchVelocity, damp, float.PositiveInfinity, dt);
            }

            // Keep the look-input target in step so releasing the target doesn't snap back
            _targetYaw = _yaw;
            _targetPitch = _pitch;
        }

        public void LevelRoll()
        {
            _roll = 0f;
            // Also zero the mount's own angles, so the level button does something while mounted.
            if (Mode == RigMode.Mount)
            {
                Cfg.MountYaw.Value = 0f;
                Cfg.MountPitch.Value = 0f;
            }
        }

        // Focal length in mm maps to FOV on a 35mm full frame.
        public void AdjustFov(float delta) { _fov = Mathf.Clamp(_fov + delta, 2f, 170f); }
        public void SetFocalLength(float mm) { _fov = Mathf.Clamp(Lens.FocalToFov(Mathf.Clamp(mm, 8f, 400f)), 2f, 170f); }
        /// <summary>
        /// 12 mm is half the 24 mm height of a full frame, so this inverts the vertical FOV. For
        /// example, 60° gives 12 / 0.577 ≈ 20.8 mm.
        /// </summary>
        public float FocalLength35mm { get { return 12f / Mathf.Tan(_fov * 0.5f * Mathf.Deg2Rad); } }

        /// <summary>
        /// Assumes input in [0, 360), as eulerAngles gives. Only the upper half is shifted.
        /// </summary>
        private static float NormalizeAngle(float a) { return a > 180f ? a - 360f : a; }

        public void GetCameraState(CameraRigController rig, ref CameraState cameraState)
        {
            Quaternion rot = _useDirectRot ? _directRot : Quaternion.Euler(_pitch, _yaw, _roll);
            // The shake offset is rotated into camera space, so "sideways" always means the
            // camera's own sideways.
            cameraState.position = _pos + rot * _shakePos;
            cameraState.rotation = rot * Quaternion.Euler(_shakeRot);
            cameraState.fov = _fov;
        }

        /// <summary>
        /// RoR2 takes look and movement only when the character has focus. Otherwise input belongs
        /// to the rig.
        /// </summary>
        public bool IsUserLookAllowed(CameraRigController rig) { return Focus == ControlFocus.Character; }
        public bool IsUserControlAllowed(CameraRigController rig) { return Focus == ControlFocus.Character; }
        /// <summary>
        /// The HUD shows only when enabled and the capture is not hiding it.
        /// </summary>
        public bool IsHudAllowed(CameraRigController rig) { return ShowHud && !(Capture.Instance != null && Capture.Instance.Hiding); }
    }
}
