/*
 * Runs a free-flying camera over the game's local camera rig and coordinates the camera, lens,
 * capture, world freeze, lighting and weather components, which Awake adds to this same
 * GameObject. Enter installs the free camera as the rig's override and records the fading and
 * screen-shake settings it changes; Exit undoes those changes and releases every helper. Each
 * active frame, Update reads keyboard and gamepad input, then either advances shot playback or
 * lets the free camera move itself, then ticks aim, shake, optics, lights and weather in that
 * order. Shots are lists of keyframes captured from the free camera. Bookmarks store single poses
 * and are recalled through a short throwaway shot, and Notify keeps the latest status line visible
 * for 2.5 seconds.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace MachinimaTools
{
    /// <summary>
    /// Single controller that owns every tool component and turns input into calls on them; the
    /// other components are reached through its fields.
    /// </summary>
    internal class Director : MonoBehaviour
    {
        /// <summary>
        /// Set by each Awake, so the most recently created Director wins; OnDestroy clears it only
        /// if it still points here.
        /// </summary>
        public static Director Instance { get; private set; }

        /// <summary>
        /// These six are created by Awake with AddComponent and stay null until it has run, which
        /// is why Exit checks most of them before use.
        /// </summary>
        internal FreeCamRig FreeCam;
        internal Lens Optics;
        internal Capture Recorder;
        internal WorldFreeze Freeze;
        internal Lighting Lights;
        internal Weather Sky;

        /// <summary>
        /// Paired with HasMessage: the text persists after it expires, only HasMessage turns false.
        /// </summary>
        public string LastMessage { get; private set; } = "";

        /// <summary>
        /// The rig whose override slot this controller holds; set by Enter, cleared by Exit, and
        /// null whenever the free cam is off.
        /// </summary>
        private CameraRigController _rig;
        /// <summary>
        /// Starts at -1 so the first CycleTarget lands on index 0. It indexes a list that is
        /// rebuilt on each call, so it names a position, not a particular body.
        /// </summary>
        private int _targetIndex = -1;
        /// <summary>
        /// Time scale in force before the last pause, restored by TogglePause; a non-positive value
        /// falls back to 1.
        /// </summary>
        private float _preTimeScale = 1f;
        /// <summary>
        /// Shake scale read from _shakeProfile on Enter, written back to that same profile by
        /// RestoreShake.
        /// </summary>
        private float _shakeOriginal = 1f;
        /// <summary>
        /// Captured in Awake before anything has scaled it, and used by SetTimeScale as the base
        /// step.
        /// </summary>
        private float _defaultFixedDelta;
        /// <summary>
        /// Frame stamp that limits RelinkMovementToAim to one rotation per frame.
        /// </summary>
        private int _lastRelinkFrame = -1;
        /// <summary>
        /// The rig's enableFading value as it was on Enter, so Exit can restore it whether or not
        /// fading was turned off.
        /// </summary>
        private bool _fadeWas = true;

        // Models we hid, so they can be shown again.
        private readonly List<CharacterModel> _hidden = new List<CharacterModel>();
        /// <summary>
        /// Ten slots, but the number-row keys reach only 1 to 9. StoreBookmark and RecallBookmark
        /// index the array without a range check, so callers must pass 0 to 9.
        /// </summary>
        private readonly Key[] _bookmarks = new Key[10];
        /// <summary>
        /// The shot being edited and played; ClearShot and CycleLibrary replace the whole object
        /// rather than editing it.
        /// </summary>
        public Shot Current = new Shot();
        /// <summary>
        /// Cached file list from Shot.List, refilled lazily when empty; SaveShot clears it so the
        /// next cycle sees the new file.
        /// </summary>
        private List<string> _library = new List<string>();
        private int _libraryIndex = -1;
        private UserProfile _shakeProfile;
        /// <summary>
        /// Unscaled time at which the current message stops counting as shown.
        /// </summary>
        private float _messageUntil;
        /// <summary>
        /// Uses unscaled time, so playback keeps real-world speed even while time is slowed or
        /// frozen.
        /// </summary>
        private float _playStart;
        /// <summary>
        /// Non-null only during a bookmark blend; while set it replaces Current in PlayingShot.
        /// </summary>
        private Shot _transient;
        /// <summary>
        /// Index into TimeSteps; 8 is the 1x entry.
        /// </summary>
        private int _timeIndex = 8; // 1.0x

        /// <summary>
        /// StepTime moves one entry at a time and clamps at the ends. From 1x, three steps down
        /// give 0.75, 0.5, then 0.35. SetTime and TogglePause do not move the index, so a later
        /// step resumes from the stored position.
        /// </summary>
        private static readonly float[] TimeSteps =
        {
            0.01f, 0.025f, 0.05f, 0.1f, 0.2f, 0.35f, 0.5f, 0.75f, 1f, 1.5f, 2f
        };

        public bool SelfHidden { get; private set; }

        public bool OthersHidden { get; private set; }

        /// <summary>
        /// Range-checked, unlike StoreBookmark and RecallBookmark, so out-of-range indices just
        /// return false.
        /// </summary>
        public bool HasBookmark(int i) => i >= 0 && i < _bookmarks.Length && _bookmarks[i] != null;

        public bool Active { get; private set; }

        public bool Playing { get; private set; }

        /// <summary>
        /// Normalized 0 to 1 position in Current; it is not updated while a bookmark blend plays.
        /// </summary>
        public float PlayHead { get; private set; }

        private void Awake()
        {
            Instance = this;
            // Read before any time scaling happens, so the base physics step is the game's own.
            _defaultFixedDelta = Time.fixedDeltaTime;
            FreeCam = gameObject.AddComponent<FreeCamRig>();
            Optics = gameObject.AddComponent<Lens>();
            Recorder = gameObject.AddComponent<Capture>();
            Freeze = gameObject.AddComponent<WorldFreeze>();
            Lights = gameObject.AddComponent<Lighting>();
            Sky = gameObject.AddComponent<Weather>();
        }

        /// At the end of the frame, writes the free camera's state back onto the rig once
        /// more. Only while time is paused; anything else would be a spurious write on
        /// every frame.
        private void LateUpdate()
        {
            // Time.deltaTime is zero while the time scale is zero, so this runs only when the game
            // is paused.
            if (!Active || _rig == null || Time.deltaTime != 0f)
            {
                return;
            }
            CameraState state = new CameraState();
            FreeCam.GetCameraState(_rig, ref state);
            _rig.SetCameraState(state);
        }

        /// While the character has focus, the body's movement command is rotated by the
        /// difference between the camera's heading and the character's aim heading, so
        /// movement stays relative to where the character aims. Runs at most once a frame.
        public void RelinkMovementToAim()
        {
            if (!Active || _rig == null || !Cfg.RelinkMovement.Value || FreeCam.Focus != FreeCamRig.ControlFocus.Character)
            {
                return;
            }
            // A second call in the same frame would rotate the already rotated command by delta
            // once more.
            if (_lastRelinkFrame == Time.frameCount)
            {
                return;
            }
            _lastRelinkFrame = Time.frameCount;
            CharacterBody body = _rig.targetBody;
            if (body == null)
            {
                return;
            }
            InputBankTest bank = body.inputBank;
            if (bank == null)
            {
                return;
            }
            Vector3 world = bank.moveVector;
            // A near-zero move command has no direction to rotate.
            if (world.sqrMagnitude < 0.000001f)
            {
                return;
            }
            Vector3 heading = bank.aimDirection;
            // Dropping the vertical part keeps pitch out of the yaw. Aiming straight up or down
            // leaves no horizontal heading, which the next check rejects.
            heading.y = 0f;
            if (heading.sqrMagnitude < 0.000001f)
            {
                return;
            }
            // Example: rig yaw 350 and aim heading 10 give a delta of 20, not -340, because
            // DeltaAngle returns the shortest signed difference in -180 to 180.
            float target = Quaternion.LookRotation(heading.normalized).eulerAngles.y;
            float current = _rig.transform.eulerAngles.y;
            float delta = Mathf.DeltaAngle(current, target);
            // Differences below 0.01 degrees are left alone, so the command is not rewritten for a
            // negligible change.
            if (Mathf.Abs(delta) < 0.01f)
            {
                return;
            }
            // moveVector X is strafe and Z is forward, so this is a pure yaw
            // rotation of the command into the camera's heading.
            bank.moveVector = Quaternion.Euler(0f, delta, 0f) * world;
        }

        /// <summary>
        /// The menu and free-cam toggles are read even while inactive; everything after the Active
        /// check runs only while the free cam holds the rig.
        /// </summary>
        private void Update()
        {
            Menu menu = Menu.Instance;
            // While the panel is capturing a binding, Listen owns every key.
            // Letting hotkeys through here would open the panel the moment it assigns F1.
            bool rebinding = menu != null && menu.Listening;
            if (!rebinding)
            {
                // Global, because it has to work when the panel is closed.
                if (Input.GetKeyDown(Cfg.KeyToggleMenu.Value) && menu != null)
                {
                    menu.Toggle();
                }
                if (Input.GetKeyDown(Cfg.KeyToggleFreeCam.Value))
                {
                    // The same key both engages and releases the camera.
                    if (Active) { Exit(null); } else { Enter(); }
                }
            }

            if (!Active)
            {
                return;
            }

            // A destroyed rig compares equal to null in Unity, so this catches the rig
            // disappearing mid-session.
            if (_rig == null)
            {
                Exit("Camera rig gone, dropping out");
                return;
            }

            // Reclaim the override if it was simply dropped. Bail only if something
            // else already holds the slot and we are not it.
            if (!_rig.IsOverrideCam(FreeCam))
            {
                if (!_rig.hasOverride)
                {
                    // Re-installed with zero transition so the view snaps back instead of
                    // blending.
                    _rig.SetOverrideCam(FreeCam, 0f);
                }
                else
                {
                    Exit("Something else took the camera");
                    return;
                }
            }

            // Read after the menu toggle above, so a panel opened this frame already blocks the
            // keyboard hotkeys below.
            bool menuOpen = Menu.Instance != null && Menu.Instance.Open;

            // While a sequence rolls, its key or Escape stops it, above every panel gate.
            if (Recorder.Recording &&
                (Input.GetKeyDown(Cfg.KeySequence.Value) || Input.GetKeyDown(KeyCode.Escape)))
            {
                // Returning here also skips the camera move and the helper ticks for this one
                // frame.
                Notify(Recorder.StopSequence());
                return;
            }

            // While the panel is open the keyboard belongs to it.
            if (!menuOpen)
            {
                ReadHotkeys();
                ReadShotKeys();
            }
            // The gamepad is read even with the panel open; ReadPad applies its own focus filter
            // instead.
            ReadPad();

            // A running shot owns the transform.
            if (Playing)
            {
                // Playback sets the pose itself, so the free camera's own movement tick is
                // skipped.
                TickPlayback();
            }
            else
            {
                // The argument is false while the panel is open, telling the camera not to take
                // movement input.
                FreeCam.Tick(!menuOpen);
            }

            // Point aim is applied after the whole move.
            FreeCam.ApplyAimTarget();
            FreeCam.TickShake();
            Optics.Tick(_rig, FreeCam);
            Lights.Tick(FreeCam);
            Sky.Tick(FreeCam);
        }

        // With the camera in charge every hotkey works; while the character has the
        // keyboard, only the function keys get through.
        private bool Hot(KeyCode k)
        {
            // Each call polls GetKeyDown, so asking twice about the same key in one frame gives
            // the same answer.
            if (!Input.GetKeyDown(k))
            {
                return false;
            }
            if (FreeCam.Focus == FreeCamRig.ControlFocus.Camera)
            {
                return true;
            }
            // F1 to F15 are consecutive values in Unity's KeyCode enum, so one range test covers
            // them. With character focus, F5 passes and a letter key does not.
            return k >= KeyCode.F1 && k <= KeyCode.F15;
        }

        /// <summary>
        /// HUD and focus toggles always work; pause and time stepping also require time controls to
        /// be enabled.
        /// </summary>
        private void ReadHotkeys()
        {
            if (Hot(Cfg.KeyToggleHud.Value)) { ToggleHud(); }
            if (Hot(Cfg.KeyToggleFocus.Value)) { ToggleFocus(); }

            if (!Cfg.EnableTimeControls.Value)
            {
                return;
            }
            if (Hot(Cfg.KeyTogglePause.Value)) { TogglePause(); }
            if (Hot(Cfg.KeyTimeDown.Value)) { StepTime(-1); }
            if (Hot(Cfg.KeyTimeUp.Value)) { StepTime(1); }
        }

        public void ToggleHud()
        {
            FreeCam.ShowHud = !FreeCam.ShowHud;
            Notify(FreeCam.ShowHud ? "HUD on" : "HUD off");
        }

        // Also reachable from the gamepad.
        public void ToggleFocus()
        {
            // Two-way switch: Character goes to Camera, anything else goes to Character.
            bool toCamera = FreeCam.Focus == FreeCamRig.ControlFocus.Character;
            FreeCam.Focus = toCamera
                ? FreeCamRig.ControlFocus.Camera
                : FreeCamRig.ControlFocus.Character;
            // An unlocked, visible cursor reports window coordinates and gets clamped to
            // the screen edge, which reads as the scene spinning the wrong way.
            if (toCamera)
            {
                // The cursor is locked only on the way to camera focus; returning to the character
                // leaves cursor state to other code.
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }
            // The message tells whether the camera stays put, in Free mode, or keeps tracking in
            // the other rig modes.
            Notify(toCamera
                ? "Camera. Character locked."
                : (FreeCam.Mode == FreeCamRig.RigMode.Free
                    ? "Character. Camera holds."
                    : $"Character. {FreeCam.Mode} rig keeps tracking."));
        }

        // While the character has focus, only the focus toggle gets through.
        // Held actions are read elsewhere.
        private void ReadPad()
        {
            if (!Pad.Connected)
            {
                return;
            }
            bool characterFocus = FreeCam.Focus == FreeCamRig.ControlFocus.Character;
            // Entry i of PadButtonMap is read as button (PadButton)i, so the map's order must
            // match the PadButton enum.
            for (int i = 0; i < Cfg.PadButtonMap.Length; i++)
            {
                if (!Pad.Pressed((PadButton)i))
                {
                    continue;
                }
                PadAction action = Cfg.PadButtonMap[i].Value;
                // Held actions act over several frames and are handled elsewhere; only one-shot
                // presses are dispatched here.
                if (Pad.IsHeldAction(action))
                {
                    continue;
                }
                // With character focus, every mapped button except the focus toggle is ignored, so
                // the pad can always hand control back to the camera.
                if (characterFocus && action != PadAction.ToggleFocus)
                {
                    continue;
                }
                RunPadAction(action);
            }
        }

        private void RunPadAction(PadAction action)
        {
            switch (action)
            {
                case PadAction.ToggleFocus: ToggleFocus(); break;
                case PadAction.AddKeyframe: AddKeyframe(); break;
                case PadAction.PlayShot: TogglePlay(); break;
                case PadAction.NextTarget: CycleTarget(); break;
                case PadAction.ReleaseTarget: ClearTarget(); break;
                case PadAction.RigMode: CycleRigMode(); break;
                case PadAction.LevelRoll: FreeCam.LevelRoll(); Notify("Level"); break;
                case PadAction.FocusMode: Notify(Optics.CycleMode()); break;
                case PadAction.RackFocus: Notify(Optics.Rack(FreeCam)); break;
                case PadAction.Screenshot: Notify(Recorder.Still()); break;
                case PadAction.Record: ToggleSequence(); break;
                // Gated like the keyboard pause, so this button does nothing when time controls
                // are off.
                case PadAction.FreezeAll: if (Cfg.EnableTimeControls.Value) { TogglePause(); } break;
                case PadAction.FreezeWorld: ToggleWorldFreeze(); break;
                case PadAction.Hud: ToggleHud(); break;
                case PadAction.DollyZoom: Notify(FreeCam.ToggleDollyZoom()); break;
                case PadAction.Panel: if (Menu.Instance != null) { Menu.Instance.Toggle(); } break;
                case PadAction.LightsToggle: Notify(Lights.ToggleAll()); break;
                default: break;
            }
        }

        private void ReadShotKeys()
        {
            if (Hot(Cfg.KeyAddKeyframe.Value)) { AddKeyframe(); }
            if (Hot(Cfg.KeyDeleteKeyframe.Value)) { RemoveKeyframe(); }
            if (Hot(Cfg.KeyClearShot.Value)) { ClearShot(); }
            if (Hot(Cfg.KeyPlayShot.Value)) { TogglePlay(); }

            if (Hot(Cfg.KeyDurationDown.Value))
            {
                // The duration stays within 0.25 s to 600 s. Example: 1 s minus a coarse step of 1
                // gives 0, which clamps to 0.25.
                Current.duration = Mathf.Max(0.25f, Current.duration - DurationStep());
                Notify($"Duration {Current.duration:0.##}s");
            }
            if (Hot(Cfg.KeyDurationUp.Value))
            {
                Current.duration = Mathf.Min(600f, Current.duration + DurationStep());
                Notify($"Duration {Current.duration:0.##}s");
            }

            if (Hot(Cfg.KeySaveShot.Value)) { SaveShot(); }
            if (Hot(Cfg.KeyCycleShot.Value)) { CycleLibrary(); }

            if (Hot(Cfg.KeyCycleParam.Value))
            {
                // The fine modifier reverses the cycling direction.
                Tuner.Cycle(Controls.Fine ? -1 : 1);
                Notify($"{Tuner.Selected.Label}  {Tuner.Selected.Display}");
            }
            if (Hot(Cfg.KeyParamUp.Value) || Hot(Cfg.KeyParamDown.Value))
            {
                // If both keys are down in the same frame, the Up key wins because it is tested
                // first.
                float dir = Hot(Cfg.KeyParamUp.Value) ? 1f : -1f;
                Tuner.Selected.Nudge(dir, Controls.Fine);
                Notify($"{Tuner.Selected.Label}  {Tuner.Selected.Display}");
            }

            if (Hot(Cfg.KeyCycleFocusMode.Value))
            {
                Notify(Optics.CycleMode());
            }

            if (Hot(Cfg.KeyRackFocus.Value))
            {
                Notify(Optics.Rack(FreeCam));
            }

            if (Hot(Cfg.KeyCycleRigMode.Value))
            {
                CycleRigMode();
            }
            if (Hot(Cfg.KeyCycleMountBone.Value))
            {
                Notify(FreeCam.CycleMountBone());
            }

            if (Hot(Cfg.KeyDollyZoom.Value))
            {
                Notify(FreeCam.ToggleDollyZoom());
            }

            if (Hot(Cfg.KeyFreezeWorld.Value))
            {
                ToggleWorldFreeze();
            }

            if (Hot(Cfg.KeyHideSelf.Value))
            {
                ToggleHideSelf();
            }

            if (Hot(Cfg.KeyAddLight.Value))
            {
                Notify(Lights.Add(true, FreeCam));
            }
            if (Hot(Cfg.KeyToggleLights.Value))
            {
                // With the fine modifier held, only the selected light toggles; otherwise all
                // lights do.
                Notify(Controls.Fine ? Lights.ToggleSelected() : Lights.ToggleAll());
            }

            if (Hot(Cfg.KeyHideOthers.Value))
            {
                ToggleHideOthers();
            }

            // Modifier+number stores, number alone recalls, only while the camera has focus.
            bool bookmarkModifier = Input.GetKey(Cfg.KeyBookmarkModifier.Value);
            // The focus test sits in the loop condition, so with character focus no number key is
            // read. KeyCode.Alpha0 + i maps i = 1..9 to the number-row keys Alpha1..Alpha9.
            for (int i = 1; i <= 9 && FreeCam.Focus == FreeCamRig.ControlFocus.Camera; i++)
            {
                if (!Input.GetKeyDown(KeyCode.Alpha0 + i))
                {
                    continue;
                }
                if (bookmarkModifier)
                {
                    StoreBookmark(i);
                }
                else
                {
                    RecallBookmark(i);
                }
            }

            if (Hot(Cfg.KeyStill.Value))
            {
                Notify(Recorder.Still());
            }
            if (Hot(Cfg.KeySequence.Value))
            {
                ToggleSequence();
            }
            if (Hot(Cfg.KeyCycleTarget.Value))
            {
                CycleTarget();
            }
            if (Hot(Cfg.KeyClearTarget.Value))
            {
                ClearTarget();
            }
        }

        private void CycleRigMode()
        {
            // Every mode other than Free needs a subject, so cycling is refused until a target
            // exists.
            if (FreeCam.AimTarget == null)
            {
                Notify($"Need a target ({Cfg.KeyCycleTarget.Value})");
                return;
            }
            // The cycle runs Free to Follow to Orbit to Mount, and any other mode returns to Free.
            switch (FreeCam.Mode)
            {
                case FreeCamRig.RigMode.Free:
                    FreeCam.Mode = FreeCamRig.RigMode.Follow;
                    Notify("FOLLOW. WASD moves the offset, Q/E booms");
                    break;
                case FreeCamRig.RigMode.Follow:
                    // Called just before switching to Orbit, while the mode is still Follow.
                    FreeCam.SyncOrbitAngle();
                    FreeCam.Mode = FreeCamRig.RigMode.Orbit;
                    Notify("ORBIT. A/D arc, W/S radius, Q/E height");
                    break;
                case FreeCamRig.RigMode.Orbit:
                    FreeCam.Mode = FreeCamRig.RigMode.Mount;
                    // Entering Mount also selects a bone through CycleMountBone, and its message
                    // is shown.
                    Notify($"{FreeCam.CycleMountBone()}   ({Cfg.KeyCycleMountBone.Value} for next bone)");
                    break;
                default:
                    FreeCam.Mode = FreeCamRig.RigMode.Free;
                    Notify("FREE flight");
                    break;
            }
        }

        /// Walk the live bodies so the shot can track anyone still alive. Dead ones are
        /// skipped.
        public void CycleTarget()
        {
            var all = CharacterBody.readOnlyInstancesList;
            if (all.Count == 0)
            {
                Notify("Nothing to target");
                return;
            }
            var live = new List<CharacterBody>();
            for (int i = 0; i < all.Count; i++)
            {
                CharacterBody b = all[i];
                if (b == null)
                {
                    continue;
                }
                HealthComponent h = b.healthComponent;
                // A body with no health component counts as live.
                if (h == null || h.alive)
                {
                    live.Add(b);
                }
            }
            if (live.Count == 0)
            {
                Notify("Nothing alive to target");
                return;
            }
            // Wraps around the live list. If the list shrank, for example index 4 with 3 live
            // bodies, the next index is (4 + 1) % 3 = 2.
            _targetIndex = (_targetIndex + 1) % live.Count;
            FreeCam.AimTarget = live[_targetIndex];
            string name = FreeCam.AimTarget.GetDisplayName();
            if (string.IsNullOrEmpty(name))
            {
                // Falls back to the GameObject name when the body has no display name.
                name = FreeCam.AimTarget.name;
            }
            Notify($"Tracking {name}  ({_targetIndex + 1}/{live.Count})");
        }

        public void ClearTarget()
        {
            FreeCam.AimTarget = null;
            // The mode goes back to Free because the other modes need the target just removed.
            FreeCam.Mode = FreeCamRig.RigMode.Free;
            _targetIndex = -1;
            Notify("Aim released");
        }

        public void SetTime(float s)
        {
            // Setting an exact scale does not touch _timeIndex, so time stepping still starts from
            // its last index.
            if (!NetAuth.CanControlTime) { Notify(NetAuth.Refusal); return; }
            SetTimeScale(s);
            Notify($"Time {s:0.###}x");
        }

        public void TogglePause()
        {
            if (!NetAuth.CanControlTime) { Notify(NetAuth.Refusal); return; }
            // A positive scale means time is running, so this press pauses.
            if (Time.timeScale > 0f)
            {
                _preTimeScale = Time.timeScale;
                SetTimeScale(0f);
                Notify("Frozen. Camera still flies.");
            }
            else
            {
                // Resumes at the remembered scale, or at 1x if none was recorded.
                SetTimeScale(_preTimeScale <= 0f ? 1f : _preTimeScale);
                Notify($"Time {Time.timeScale:0.###}x");
            }
        }

        public void RemoveKeyframe()
        {
            Current.RemoveLast();
            Notify(Current.Count == 0 ? "Shot empty" : $"Keyframe removed, {Current.Count} left");
        }

        public void ClearShot()
        {
            // A fresh Shot replaces the old one, and any running playback is stopped.
            Current = new Shot();
            Playing = false;
            Notify("Shot cleared");
        }

        public void TogglePlay()
        {
            if (Playing)
            {
                Playing = false;
                Notify("Playback stopped");
                return;
            }
            if (Current.Playable)
            {
                // Clearing the transient makes PlayingShot resolve to Current, ending any bookmark
                // blend.
                _transient = null;
                Playing = true;
                _playStart = Time.unscaledTime;
                Notify($"Playing {Current.duration:0.#}s");
                return;
            }
            Notify("Need at least 2 keyframes");
        }

        public void MountPreset(string preset)
        {
            // With no target chosen, the mount falls back to the body the rig follows.
            if (FreeCam.AimTarget == null && _rig != null)
            {
                FreeCam.AimTarget = _rig.targetBody;
            }
            string result;
            switch (preset)
            {
                case "helmet":
                    // Each preset passes a bone name, a mount frame and an offset, plus three
                    // further values and a flag that are handed to MountOn as given.
                    result = FreeCam.MountOn("head", MountFrame.Actor, new Vector3(0f, 0.1f, 0.25f), 0f, 0.04f, true);
                    break;
                case "bob":
                    result = FreeCam.MountOn("head", MountFrame.Bone, new Vector3(0f, 0.1f, 0.25f), 0f, 0f, true);
                    break;
                case "shoulder":
                    result = FreeCam.MountOn("chest", MountFrame.Actor, new Vector3(0.7f, 0.5f, -1.4f), 0.08f, 0.15f, true);
                    break;
                case "chest":
                    result = FreeCam.MountOn("chest", MountFrame.Actor, new Vector3(0f, 0f, 0.35f), 0f, 0.06f, true);
                    break;
                case "weapon":
                    result = FreeCam.MountOn("muzzle", MountFrame.Bone, new Vector3(0f, 0.08f, -0.4f), 0f, 0.02f, false);
                    break;
                case "low":
                    result = FreeCam.MountOn("pelvis", MountFrame.Actor, new Vector3(0f, -0.6f, 2.2f), 0.12f, 0.2f, true);
                    // This preset also writes yaw 180 and pitch -8 into the config, where they
                    // stay until changed.
                    Cfg.MountYaw.Value = 180f;
                    Cfg.MountPitch.Value = -8f;
                    break;
                default:
                    // Unknown preset names get the same mount as helmet.
                    result = FreeCam.MountOn("head", MountFrame.Actor, new Vector3(0f, 0.1f, 0.25f), 0f, 0.04f, true);
                    break;
            }
            Notify($"{result}   ({Cfg.KeyCycleMountBone.Value} next bone)");
        }

        public void ToggleWorldFreeze()
        {
            // Thawing is always allowed; only freezing needs time-control permission.
            if (!Freeze.Active && !NetAuth.CanControlTime) { Notify(NetAuth.Refusal); return; }
            // The body kept moving during the freeze is the aim target, or the rig's own body when
            // there is none.
            CharacterBody keep = FreeCam.AimTarget;
            if (keep == null && _rig != null)
            {
                keep = _rig.targetBody;
            }
            string who = keep == null ? "nobody" : keep.GetDisplayName();
            string result = Freeze.Toggle(keep);
            // Freeze.Active is read after the toggle, so the exemption is mentioned only when the
            // world has just been frozen.
            Notify(Freeze.Active ? $"{result}  {who} still moves" : result);
        }

        public void ToggleSequence()
        {
            if (Recorder.Recording)
            {
                Notify(Recorder.StopSequence());
                return;
            }
            if (Menu.Instance != null)
            {
                // The panel is closed before a sequence starts.
                Menu.Instance.SetOpen(false);
            }
            Notify(Recorder.StartSequence());
        }

        public void StoreBookmark(int i)
        {
            // Overwrites the slot; an index outside 0 to 9 throws.
            _bookmarks[i] = FreeCam.Snapshot();
            Notify($"Bookmark {i} stored");
        }

        // A recall blends over a short two-key shot when a blend time is set.
        public void RecallBookmark(int i)
        {
            Key mark = _bookmarks[i];
            if (mark == null)
            {
                Notify($"No bookmark {i}. {Cfg.KeyBookmarkModifier.Value}+{i} to store.");
                return;
            }
            float blend = Cfg.BookmarkBlend.Value;
            // Blends of 0.01 s or less jump straight to the pose.
            if (blend > 0.01f)
            {
                Shot hop = new Shot { name = "bookmark", duration = blend, easeEnds = true };
                // The blend starts at the camera's current pose and ends at the bookmark. Being
                // transient, it never touches Current or PlayHead.
                hop.Add(FreeCam.Snapshot());
                hop.Add(mark);
                _transient = hop;
                _playStart = Time.unscaledTime;
                Playing = true;
            }
            else
            {
                Playing = false;
                // A direct jump sets only the pose; the lens is not changed.
                FreeCam.SetPose(mark.pos, mark.yaw, mark.pitch, mark.roll, mark.fov);
            }
            Notify($"Bookmark {i}");
        }

        // The live shot, or the momentary two-key blend behind a bookmark recall.
        private Shot PlayingShot => _transient ?? Current;

        public void ScrubTo(float t)
        {
            // Needs a playable shot; otherwise scrubbing is ignored and playback continues.
            if (!Current.Playable)
            {
                return;
            }
            Playing = false;
            // Scrubbing stops playback and puts the pose and lens at the clamped position, so 1.3
            // is treated as 1.
            PlayHead = Mathf.Clamp01(t);
            Key key = Current.Evaluate(PlayHead);
            FreeCam.SetPose(key.pos, key.yaw, key.pitch, key.roll, key.fov);
            Optics.ApplyFromKey(key.focus, key.aperture);
        }

        public void GoToKey(int i)
        {
            if (i < 0 || i >= Current.Count)
            {
                return;
            }
            // Jumping to a key stops playback and applies both the pose and the lens values stored
            // in that key.
            Key key = Current.keys[i];
            Playing = false;
            FreeCam.SetPose(key.pos, key.yaw, key.pitch, key.roll, key.fov);
            Optics.ApplyFromKey(key.focus, key.aperture);
            // Keys are shown numbered from 1, so index 0 reads as Key 1.
            Notify($"Key {i + 1}");
        }

        public void OverwriteKey(int i)
        {
            if (i < 0 || i >= Current.Count)
            {
                return;
            }
            Key key = FreeCam.Snapshot();
            // Same capture rule as AddKeyframe: focus and aperture are stored only while a focus
            // mode is active.
            if (Optics.Mode != Lens.FocusMode.Off)
            {
                key.focus = Optics.CurrentFocus;
                key.aperture = Cfg.Aperture.Value;
            }
            Current.keys[i] = key;
            // Called after any in-place change to the key list, as DeleteKey also does.
            Current.UnwrapAngles();
            Notify($"Key {i + 1} overwritten");
        }

        public void DeleteKey(int i)
        {
            if (i < 0 || i >= Current.Count)
            {
                return;
            }
            Current.keys.RemoveAt(i);
            Current.UnwrapAngles();
            Notify($"Key {i + 1} deleted");
        }

        private static CharacterModel ModelOf(CharacterBody body)
        {
            // Each step of the chain may be null; any missing link yields null, which Hide
            // ignores.
            ModelLocator locator = body == null ? null : body.modelLocator;
            Transform model = locator == null ? null : locator.modelTransform;
            if (model == null)
            {
                return null;
            }
            return model.GetComponent<CharacterModel>();
        }

        private void Hide(CharacterModel model)
        {
            // The list guard makes sure each model's count is raised only once, so UnhideAll
            // lowers it exactly once.
            if (model == null || _hidden.Contains(model))
            {
                return;
            }
            // invisibilityCount is a counter, so a model hidden for some other reason stays hidden
            // after this is undone.
            model.invisibilityCount++;
            _hidden.Add(model);
        }

        private void UnhideAll()
        {
            foreach (CharacterModel model in _hidden)
            {
                // Models destroyed since hiding are skipped; the list is cleared anyway.
                if (model != null)
                {
                    model.invisibilityCount--;
                }
            }
            _hidden.Clear();
            SelfHidden = false;
            OthersHidden = false;
        }

        public void ToggleHideSelf()
        {
            SetHiding(!SelfHidden, OthersHidden);
        }

        public void ToggleHideOthers()
        {
            SetHiding(SelfHidden, !OthersHidden);
        }

        private void SetHiding(bool self, bool others)
        {
            // Hiding is rebuilt from scratch on every change, so both flags always match the
            // models actually hidden.
            UnhideAll();
            CharacterBody own = _rig == null ? null : _rig.targetBody;
            // The subject stays visible when others are hidden: the aim target if there is one,
            // else the player's own body.
            CharacterBody subject = FreeCam.AimTarget != null ? FreeCam.AimTarget : own;
            if (self)
            {
                Hide(ModelOf(own));
            }
            if (others)
            {
                var all = CharacterBody.readOnlyInstancesList;
                for (int i = 0; i < all.Count; i++)
                {
                    CharacterBody b = all[i];
                    // The player's own body is never hidden by the others flag; only the self flag
                    // hides it.
                    if (b == null || b == subject || b == own)
                    {
                        continue;
                    }
                    Hide(ModelOf(b));
                }
            }
            SelfHidden = self;
            OthersHidden = others;
            if (!self && !others)
            {
                Notify("Everyone visible");
                return;
            }
            if (others)
            {
                // Example: both flags on and no aim target makes subject equal to own, so the
                // message is "Everyone hidden".
                Notify(subject == own && self ? "Everyone hidden" : "Hidden all but " + subject?.GetDisplayName());
                return;
            }
            Notify("Own model hidden");
        }

        public void AddKeyframe()
        {
            Key key = FreeCam.Snapshot();
            // Focus and aperture are captured only with a focus mode active; otherwise the key
            // keeps the Snapshot's values.
            if (Optics.Mode != Lens.FocusMode.Off)
            {
                key.focus = Optics.CurrentFocus;
                key.aperture = Cfg.Aperture.Value;
            }
            Current.Add(key);
            // The focus note appears only when the stored focus distance is positive.
            Notify($"Keyframe {Current.Count} recorded" + (key.focus > 0f ? $" (focus {key.focus:0.#}m)" : ""));
        }

        public void SaveShot()
        {
            if (Current.Count == 0)
            {
                Notify("Nothing to save");
                return;
            }
            // An untitled shot gets a name built from the current month, day and time to the
            // second.
            if (Current.name == "untitled")
            {
                Current.name = "shot_" + DateTime.Now.ToString("MMdd_HHmmss");
            }
            string path = Current.Save();
            // Clearing the cache makes the next CycleLibrary call reread the folder and pick up
            // this file.
            _library.Clear();
            Cfg.Save();
            Notify("Saved " + Current.name + ".json");
            Log.Info("Saved shot to " + path);
        }

        private float DurationStep() => Controls.Fine ? 0.25f : 1f;

        public void CycleLibrary()
        {
            // The file list is loaded lazily on the first press and after each save.
            if (_library.Count == 0)
            {
                _library = Shot.List();
                _libraryIndex = -1;
            }
            if (_library.Count == 0)
            {
                Notify("No saved shots yet");
                return;
            }
            // Wraps, so pressing past the last file returns to the first.
            _libraryIndex = (_libraryIndex + 1) % _library.Count;
            Shot loaded = Shot.Load(_library[_libraryIndex]);
            // A failed load keeps the advanced index, so the next press tries the following file.
            if (loaded == null)
            {
                Notify("Failed to read that shot");
                return;
            }
            Current = loaded;
            Playing = false;
            Notify($"Loaded {Current.name} ({Current.Count} keys, {Current.duration:0.#}s)");
        }

        // Flying by hand while the camera has focus cancels playback.
        private void TickPlayback()
        {
            // Any manual move intent with camera focus stops playback, including a bookmark blend.
            if (FreeCam.Focus == FreeCamRig.ControlFocus.Camera && Controls.GetMoveIntent() != Vector3.zero)
            {
                Playing = false;
                _transient = null;
                Notify("Playback canceled");
                return;
            }
            Shot shot = PlayingShot;
            // Elapsed real time over duration: 2 s into a 4 s shot gives t = 0.5. The 0.05 s floor
            // prevents division by zero.
            float t = (Time.unscaledTime - _playStart) / Mathf.Max(0.05f, shot.duration);
            // Looping shots let t grow past 1 and never end here; the raw t is passed to Evaluate.
            if (t >= 1f && !shot.loop)
            {
                t = 1f;
                Playing = false;
                // Bookmark blends finish silently; only a full shot reports completion.
                if (_transient == null)
                {
                    Notify("Shot complete");
                }
                _transient = null;
            }
            if (_transient == null)
            {
                // For looping shots PlayHead wraps, so t = 2.3 shows as 0.3.
                PlayHead = shot.loop ? Mathf.Repeat(t, 1f) : Mathf.Clamp01(t);
            }
            // On the last frame of a non-looping shot t is clamped to 1, so the camera lands on
            // the final key.
            Key key = shot.Evaluate(t);
            FreeCam.SetPose(key.pos, key.yaw, key.pitch, key.roll, key.fov);
            Optics.ApplyFromKey(key.focus, key.aperture);
        }

        private void StepTime(int dir)
        {
            if (!NetAuth.CanControlTime) { Notify(NetAuth.Refusal); return; }
            // Clamped to the table, so stepping past either end keeps the same scale.
            _timeIndex = Mathf.Clamp(_timeIndex + dir, 0, TimeSteps.Length - 1);
            SetTimeScale(TimeSteps[_timeIndex]);
            Notify($"Time {Time.timeScale:0.###}x");
        }

        private void SetTimeScale(float s)
        {
            Time.timeScale = s;
            // The physics step scales with time, keeping the number of fixed steps per real second
            // constant. Example: a 0.02 base at 0.25x gives 0.005. At zero the base step is kept.
            Time.fixedDeltaTime = _defaultFixedDelta * (s <= 0f ? 1f : s);
        }

        private void SuppressShake(CameraRigController rig)
        {
            // The profile comes through the rig's local viewer; without one, shake is left as it
            // is.
            UserProfile profile = rig.localUserViewer?.userProfile;
            if (profile == null)
            {
                return;
            }
            // The profile is remembered so RestoreShake writes back to the same one.
            _shakeProfile = profile;
            _shakeOriginal = profile.screenShakeScale;
            profile.screenShakeScale = 0f;
        }

        private void RestoreShake()
        {
            if (_shakeProfile != null)
            {
                _shakeProfile.screenShakeScale = _shakeOriginal;
            }
            // Cleared after restoring, so a second call does nothing.
            _shakeProfile = null;
        }

        public void Enter()
        {
            CameraRigController rig = ResolveLocalRig();
            if (rig == null)
            {
                Notify("No camera found. In a run?");
                Log.Warn("Enter() failed: no CameraRigController with a local viewer.");
                return;
            }
            _rig = rig;
            // Seeding from the rig's current state starts the free camera at the game camera's own
            // pose.
            FreeCam.Seed(rig.currentCameraState);
            FreeCam.ShowHud = !Cfg.HideHudOnEnter.Value;
            FreeCam.Focus = FreeCamRig.ControlFocus.Camera;
            if (Cfg.SuppressScreenShake.Value)
            {
                SuppressShake(rig);
            }
            // Recorded before any change, so Exit restores the value the rig had.
            _fadeWas = rig.enableFading;
            if (Cfg.DisableModelFade.Value)
            {
                rig.enableFading = false;
            }
            // The game view blends to the free camera over the configured transition time.
            rig.SetOverrideCam(FreeCam, Cfg.TransitionDuration.Value);
            // Set only after the override is in place, so Update never runs with Active true and
            // no rig.
            Active = true;
            Log.Info($"Free cam engaged at {FreeCam.Position}, fov {FreeCam.Fov:0.#}.");
            Notify("Free cam engaged");
        }

        public void Exit(string reason = null)
        {
            // Exit restores everything Enter and the session changed, then hands the rig back.
            // Most steps are null-guarded, so it copes with partly built state.
            Playing = false;
            if (_rig != null)
            {
                _rig.enableFading = _fadeWas;
            }
            if (Lights != null)
            {
                Lights.Release();
            }
            if (Sky != null)
            {
                Sky.Stop();
            }
            UnhideAll();
            if (Recorder != null && Recorder.Recording)
            {
                Recorder.StopSequence();
            }
            if (Freeze != null && Freeze.Active)
            {
                Freeze.Thaw();
            }
            if (Menu.Instance != null)
            {
                Menu.Instance.SetOpen(false);
            }
            RestoreShake();
            if (Optics != null)
            {
                Optics.Release();
            }
            if (_rig != null)
            {
                // The rig's override is cleared with the same transition time used on entry.
                _rig.SetOverrideCam(null, Cfg.TransitionDuration.Value);
            }
            _rig = null;
            Active = false;
            Pad.Drop();
            // Time is reset to 1x only when time controls are enabled, and the step index returns
            // to the 1x entry.
            if (Cfg.EnableTimeControls.Value && Time.timeScale != 1f)
            {
                _timeIndex = 8;
                SetTimeScale(1f);
            }
            Cfg.Save();
            // With a reason, it is shown as the status message and added to the log line.
            Log.Info("Free cam released." + (reason == null ? "" : " " + reason));
            Notify(reason ?? "Free cam released");
        }

        // Prefers the rig with a local viewer, else the first live one.
        private static CameraRigController ResolveLocalRig()
        {
            // The first loop prefers a rig with a local viewer. The second takes the first
            // non-null rig, and null means there is no rig at all.
            var rigs = CameraRigController.readOnlyInstancesList;
            for (int i = 0; i < rigs.Count; i++)
            {
                CameraRigController rig = rigs[i];
                if (rig != null && rig.localUserViewer != null)
                {
                    return rig;
                }
            }
            for (int i = 0; i < rigs.Count; i++)
            {
                if (rigs[i] != null)
                {
                    return rigs[i];
                }
            }
            return null;
        }

        public void Notify(string msg)
        {
            LastMessage = msg;
            // Each new message replaces the last and restarts its 2.5 second window.
            _messageUntil = Time.unscaledTime + 2.5f;
        }

        public bool HasMessage => Time.unscaledTime < _messageUntil;

        private void OnDestroy()
        {
            // Destroying the component while engaged releases the rig and restores what Enter
            // changed.
            if (Active)
            {
                Exit(null);
            }
            // Another Director may have replaced Instance since; it is cleared only if it still
            // points here.
            if (Instance == this)
            {
                Instance = null;
            }
        }
    }
}
