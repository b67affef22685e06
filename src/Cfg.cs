/*
 * Holds every user setting of the machinima camera as a static BepInEx config entry, so the rest
 * of the mod reads and changes settings through these fields. Bind has to run once with the
 * plugin's ConfigFile before any field is read; until then every field is null, and Save and
 * ResetAll do nothing. Bind turns off save-on-set, so changed values stay in memory until Save
 * writes them out. ResetAll returns everything but keybinds to defaults without writing. Each
 * entry is identified by its section and key strings, which are also the names users see in the
 * config file.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace MachinimaTools
{
    /// <summary>
    /// The fields have no initialisers and are only filled by Bind, so any code that reads them
    /// before Bind runs gets null.
    /// </summary>
    internal static class Cfg
    {
        /// <summary>
        /// Bind sets each field to the entry BepInEx returns. That entry carries the user's saved
        /// value when the file already had one, and the default otherwise. Reading .Value gives the
        /// current setting, so a change made at runtime is seen on the next read.
        /// </summary>
        public static ConfigEntry<KeyCode> KeyToggleFreeCam;
        public static ConfigEntry<KeyCode> KeyToggleHud;
        public static ConfigEntry<KeyCode> KeyToggleFocus;
        public static ConfigEntry<KeyCode> KeyAddKeyframe;
        public static ConfigEntry<KeyCode> KeyDeleteKeyframe;
        public static ConfigEntry<KeyCode> KeyClearShot;
        public static ConfigEntry<KeyCode> KeyPlayShot;
        public static ConfigEntry<KeyCode> KeySaveShot;
        public static ConfigEntry<KeyCode> KeyCycleShot;
        public static ConfigEntry<KeyCode> KeyDurationDown;
        public static ConfigEntry<KeyCode> KeyDurationUp;
        public static ConfigEntry<KeyCode> KeyCycleTarget;
        public static ConfigEntry<KeyCode> KeyClearTarget;
		/// <summary>
		/// The aim tuning values are declared here but bound under "3. Feel". Field order in this
		/// class has no effect on sections; only the Bind calls decide them.
		/// </summary>
		public static ConfigEntry<float> AimDamping;
        public static ConfigEntry<float> AimHeadroom;
        public static ConfigEntry<float> AimLead;
        public static ConfigEntry<float> AimDeadzone;
        /// <summary>
        /// Bound under "12. Live tuning". RelinkMovement below belongs to "4. Behavior", despite
        /// where it is declared.
        /// </summary>
        public static ConfigEntry<KeyCode> KeyCycleParam;
        public static ConfigEntry<KeyCode> KeyParamDown;
        public static ConfigEntry<KeyCode> KeyParamUp;
        public static ConfigEntry<bool> RelinkMovement;
        public static ConfigEntry<KeyCode> KeyCycleRigMode;
        public static ConfigEntry<float> FollowDistance;
        public static ConfigEntry<float> FollowHeight;
        public static ConfigEntry<float> FollowSide;
        public static ConfigEntry<float> RigDamping;
        public static ConfigEntry<float> OrbitRadius;
        public static ConfigEntry<float> OrbitHeight;
        public static ConfigEntry<float> OrbitSpeed;
        public static ConfigEntry<bool> FollowUsesFacing;
        public static ConfigEntry<KeyCode> KeyCycleFocusMode;
        public static ConfigEntry<KeyCode> KeyRackFocus;
        public static ConfigEntry<float> Aperture;
        public static ConfigEntry<float> FocusDistance;
        public static ConfigEntry<float> FocusDamping;
        public static ConfigEntry<float> RackDuration;
        public static ConfigEntry<float> DofFocalLength;
        public static ConfigEntry<bool> LinkDofToLens;
        public static ConfigEntry<bool> MotionBlurEnabled;
        public static ConfigEntry<float> ShutterAngle;
        public static ConfigEntry<bool> CompensateShutter;
        public static ConfigEntry<KeyCode> KeyCycleMountBone;
        public static ConfigEntry<KeyCode> KeyDollyZoom;
        public static ConfigEntry<KeyCode> KeyStill;
        public static ConfigEntry<KeyCode> KeySequence;
        public static ConfigEntry<float> MountOffsetX;
        public static ConfigEntry<float> MountOffsetY;
        public static ConfigEntry<float> MountOffsetZ;
        public static ConfigEntry<float> MountPitch;
        public static ConfigEntry<float> MountYaw;
        public static ConfigEntry<float> MountDamping;
        /// <summary>
        /// The field has the same name as the MountFrame enum it holds. Inside this class, the bare
        /// name MountFrame therefore means this field, which is why the Bind call has to write the
        /// enum as MachinimaTools.MountFrame.
        /// </summary>
        public static ConfigEntry<MountFrame> MountFrame;
        public static ConfigEntry<bool> MountLevelHorizon;
        public static ConfigEntry<float> MountRotDamping;
        public static ConfigEntry<float> ShakePosition;
        public static ConfigEntry<float> ShakeRotation;
        public static ConfigEntry<float> ShakeFrequency;
        public static ConfigEntry<bool> ShakeScalesWithSpeed;
        public static ConfigEntry<int> StillSupersize;
        public static ConfigEntry<int> CaptureFps;
        public static ConfigEntry<KeyCode> KeyFreezeWorld;
        public static ConfigEntry<bool> FreezeParticles;
        public static ConfigEntry<bool> AllowClientTimeControls;
        public static ConfigEntry<bool> DisableModelFade;
        public static ConfigEntry<int> CaptureMaxSeconds;
        public static ConfigEntry<bool> ShowKeyframes;
        public static ConfigEntry<float> BookmarkBlend;
        public static ConfigEntry<KeyCode> KeyHideSelf;
        public static ConfigEntry<KeyCode> KeyHideOthers;
        public static ConfigEntry<KeyCode> KeyBookmarkModifier;
        public static ConfigEntry<bool> SunOverride;
        public static ConfigEntry<bool> SunShadows;
        public static ConfigEntry<bool> AmbientOverride;
        public static ConfigEntry<float> SunIntensity;
        public static ConfigEntry<float> SunKelvin;
        public static ConfigEntry<float> SunHue;
        public static ConfigEntry<float> SunSat;
        public static ConfigEntry<float> SunPitch;
        public static ConfigEntry<float> SunYaw;
        public static ConfigEntry<float> AmbientIntensity;
        public static ConfigEntry<float> AmbientKelvin;
        public static ConfigEntry<float> AmbientHue;
        public static ConfigEntry<float> AmbientSat;
        public static ConfigEntry<bool> GradeOn;
        public static ConfigEntry<bool> FxOn;
        public static ConfigEntry<bool> FogOn;
        public static ConfigEntry<bool> RainOn;
        public static ConfigEntry<float> GradeTemp;
        public static ConfigEntry<float> GradeTint;
        public static ConfigEntry<float> GradeSat;
        public static ConfigEntry<float> GradeContrast;
        public static ConfigEntry<float> GradeExposure;
        public static ConfigEntry<float> GradeHue;
        public static ConfigEntry<float> FxVignette;
        public static ConfigEntry<float> FxGrain;
        public static ConfigEntry<float> FxAberration;
        public static ConfigEntry<float> FogIntensity;
        public static ConfigEntry<float> FogPower;
        public static ConfigEntry<float> FogNear;
        public static ConfigEntry<float> FogFar;
        public static ConfigEntry<float> FogHeight;
        public static ConfigEntry<float> FogHue;
        public static ConfigEntry<float> FogSat;
        public static ConfigEntry<float> FogValue;
        public static ConfigEntry<float> RainIntensity;
        public static ConfigEntry<float> RainDensity;
        public static ConfigEntry<float> WeatherAmount;
        public static ConfigEntry<float> WeatherWind;
        public static ConfigEntry<KeyCode> KeyAddLight;
        public static ConfigEntry<KeyCode> KeyToggleLights;
        public static ConfigEntry<float> LightFade;
        public static ConfigEntry<bool> PadEnabled;
        public static ConfigEntry<float> PadLookSpeed;
        public static ConfigEntry<float> PadDeadzone;
        public static ConfigEntry<float> PadCurve;
        /// <summary>
        /// Holds one entry per gamepad axis and one per button. Bind sizes these arrays from the
        /// number of names in PadAxis and PadButton, and fills index i with the setting for the
        /// enum member whose position is i.
        /// </summary>
        public static ConfigEntry<PadAxisAction>[] PadAxisMap;
        public static ConfigEntry<bool>[] PadAxisInvert;
        public static ConfigEntry<PadAction>[] PadButtonMap;
        /// <summary>
        /// The ConfigFile given to Bind, kept so Save and ResetAll can reach every entry. It stays
        /// null until Bind runs, which is why both methods check it first.
        /// </summary>
        private static ConfigFile _file;

        /// <summary>
        /// Core camera keys, movement keys, feel values and behaviour flags. They are bound into
        /// sections 1 to 4, mixed in among the other groups.
        /// </summary>
        public static ConfigEntry<KeyCode> KeyToggleMenu;
        public static ConfigEntry<KeyCode> KeyTogglePause;
        public static ConfigEntry<KeyCode> KeyTimeDown;
        public static ConfigEntry<KeyCode> KeyTimeUp;
        public static ConfigEntry<KeyCode> KeyFovDown;
        public static ConfigEntry<KeyCode> KeyFovUp;
        public static ConfigEntry<KeyCode> KeyRollLeft;
        public static ConfigEntry<KeyCode> KeyRollRight;
        public static ConfigEntry<KeyCode> KeyResetRoll;
        public static ConfigEntry<KeyCode> KeyCycleGuide;
        public static ConfigEntry<KeyCode> KeyCycleMatte;
        public static ConfigEntry<KeyCode> KeyForward, KeyBack, KeyLeft, KeyRight, KeyUp, KeyDown;
        public static ConfigEntry<KeyCode> KeyFast, KeySlow;
        public static ConfigEntry<float> MoveSpeed;
        public static ConfigEntry<float> FastMultiplier;
        public static ConfigEntry<float> SlowMultiplier;
        public static ConfigEntry<float> LookSensitivity;
        public static ConfigEntry<float> LookSmoothing;
        public static ConfigEntry<float> MoveSmoothing;
        public static ConfigEntry<float> RollSpeed;
        public static ConfigEntry<float> FovStep;
        public static ConfigEntry<float> TransitionDuration;
        public static ConfigEntry<bool> InvertPitch;
        public static ConfigEntry<bool> HideHudOnEnter;
        public static ConfigEntry<bool> SuppressScreenShake;
        public static ConfigEntry<bool> EnableTimeControls;
        public static ConfigEntry<bool> ShowReadout;
        public static ConfigEntry<bool> ShowToasts;

        /// <summary>
        /// Writes every bound entry to disk in one go. This is needed because Bind disables
        /// save-on-set, so no Value change persists until this runs. Before Bind it does nothing.
        /// </summary>
        public static void Save()
        {
            _file?.Save();
        }

        /// <summary>
        /// Puts every bound setting back to its default, except entries whose type is KeyCode, so
        /// rebound keys survive a reset. Only KeyCode is skipped, so enum settings such as the
        /// gamepad maps and the mount frame are reset too. Nothing is written to disk here; call
        /// Save afterwards to keep the result.
        /// </summary>
        public static void ResetAll()
        {
            if (_file == null) return;
            // Enumerating the ConfigFile yields each bound definition paired with its entry. Any
            // entry added through Bind is therefore covered without being listed here, including
            // the gamepad array entries.
            foreach (var kv in _file)
            {
                var e = kv.Value;
                // The check is on the entry's declared type, so a KeyCode entry is skipped
                // whatever its current value. For example, KeyToggleFreeCam rebound from F2 to F1
                // stays F1.
                if (e.SettingType == typeof(KeyCode)) continue;
                // Assigning BoxedValue goes through the entry's typed Value setter, so
                // SettingChanged listeners fire just as for any other change. Because save-on-set
                // is off, no file write follows each assignment. Example: MoveSpeed set to 40 goes
                // back to its default of 12.
                e.BoxedValue = e.DefaultValue;
            }
        }

        /// <summary>
        /// Registers each setting with the config file and stores the returned entry in its field.
        /// For each section and key pair, BepInEx returns the saved value if the file already holds
        /// one, and otherwise the default given here. Renaming a section or key string therefore
        /// stops an existing user value from being found. Entries given an AcceptableValueRange are
        /// clamped into that range when their value is set. Statement order does not affect
        /// grouping; the section string alone decides where an entry appears.
        /// </summary>
        public static void Bind(ConfigFile c)
        {
            // Stored first, so Save and ResetAll work as soon as Bind has run.
            _file = c;
            // With this off, setting an entry's Value no longer rewrites the whole file each time.
            // That matters for live tweaking and for ResetAll, which touches many entries in a
            // row; whether changes persist then depends on Save.
            c.SaveOnConfigSet = false;
            // The overload that takes a plain description string sets no value range, so these
            // keys accept any KeyCode.
            KeyToggleFreeCam = c.Bind("1. Keybinds", "ToggleFreeCam", KeyCode.F2, "Enter / exit the machinima camera.");
            KeyToggleHud = c.Bind("1. Keybinds", "ToggleHud", KeyCode.F3, "Show / hide the game HUD while in free cam.");
            KeyToggleFocus = c.Bind("1. Keybinds", "ToggleControlFocus", KeyCode.F4, "Swap between flying the camera and driving your character. Follow, orbit and mount rigs keep tracking while you drive.");
            KeyAddKeyframe = c.Bind("1b. Shot keybinds", "AddKeyframe", KeyCode.K, "Record the current camera pose as a keyframe.");
            KeyDeleteKeyframe = c.Bind("1b. Shot keybinds", "DeleteLastKeyframe", KeyCode.Backspace, "Remove the most recent keyframe.");
            KeyClearShot = c.Bind("1b. Shot keybinds", "ClearShot", KeyCode.Delete, "Throw away the whole shot and start again.");
            KeyPlayShot = c.Bind("1b. Shot keybinds", "PlayShot", KeyCode.G, "Play or stop the current shot.");
            KeySaveShot = c.Bind("1b. Shot keybinds", "SaveShot", KeyCode.F8, "Write the shot to BepInEx/config/MachinimaTools/shots.");
            KeyCycleShot = c.Bind("1b. Shot keybinds", "CycleSavedShots", KeyCode.F9, "Load the next saved shot from disk.");
            KeyDurationDown = c.Bind("1b. Shot keybinds", "DurationDown", KeyCode.Minus, "Shorten the shot. Hold slow key for fine steps.");
            KeyDurationUp = c.Bind("1b. Shot keybinds", "DurationUp", KeyCode.Equals, "Lengthen the shot. Hold slow key for fine steps.");
            KeyCycleRigMode = c.Bind("1b. Shot keybinds", "CycleRigMode", KeyCode.U, "Cycle Free / Follow / Orbit / Mount. Everything but Free needs an aim target.");
            KeyCycleTarget = c.Bind("1b. Shot keybinds", "CycleAimTarget", KeyCode.T, "Lock the camera's aim onto the next living character.");
            KeyClearTarget = c.Bind("1b. Shot keybinds", "ClearAimTarget", KeyCode.Y, "Release the aim lock and go back to manual look.");
            ShowKeyframes = c.Bind("1b. Shot keybinds", "ShowKeyframes", true, "Draw keyframe markers and the path in the world.");
            // Per its description, this modifier is held together with a number key 1 to 9 to
            // store the camera, and a bare number recalls it.
            KeyBookmarkModifier = c.Bind("1b. Shot keybinds", "BookmarkStoreModifier", KeyCode.LeftAlt, "Hold with 1-9 to store the camera there. 1-9 alone recalls.");
            // A value of 0 means snap. The range caps a blend at 10 seconds, so a larger number
            // written into the file is clamped to 10.
            BookmarkBlend = c.Bind("1b. Shot keybinds", "BookmarkBlend", 0f, new ConfigDescription("Seconds to blend when recalling a bookmark. 0 = snap.", new AcceptableValueRange<float>(0f, 10f)));
            KeyHideSelf = c.Bind("1b. Shot keybinds", "HideOwnModel", KeyCode.I, "Hide your own character.");
            KeyHideOthers = c.Bind("1b. Shot keybinds", "HideEveryoneElse", KeyCode.L, "Hide every character except the aim target (or you).");
            // ToggleMenu and the keys after it go into the same "1. Keybinds" section as the first
            // three keys, even though they are bound after the shot keys.
            KeyToggleMenu = c.Bind("1. Keybinds", "ToggleMenu", KeyCode.F5, "Open the clickable settings panel.");
            KeyTogglePause = c.Bind("1. Keybinds", "TogglePause", KeyCode.P, "Freeze / unfreeze everything. The camera keeps flying either way.");
            KeyFreezeWorld = c.Bind("1. Keybinds", "FreezeWorldOnly", KeyCode.H, "Freeze everything except your character.");
            KeyTimeDown = c.Bind("1. Keybinds", "TimeScaleDown", KeyCode.Comma, "Slow time down one step.");
            KeyTimeUp = c.Bind("1. Keybinds", "TimeScaleUp", KeyCode.Period, "Speed time up one step.");
            KeyFovDown = c.Bind("1. Keybinds", "FovDown", KeyCode.LeftBracket, "Narrow the field of view (longer lens).");
            KeyFovUp = c.Bind("1. Keybinds", "FovUp", KeyCode.RightBracket, "Widen the field of view (shorter lens).");
            KeyRollLeft = c.Bind("1. Keybinds", "RollLeft", KeyCode.Z, "Dutch the camera counterclockwise.");
            KeyRollRight = c.Bind("1. Keybinds", "RollRight", KeyCode.C, "Dutch the camera clockwise.");
            KeyResetRoll = c.Bind("1. Keybinds", "ResetRoll", KeyCode.X, "Level the horizon.");
            KeyCycleGuide = c.Bind("1. Keybinds", "CycleFramingGuide", KeyCode.F6, "Cycle composition guides: off, thirds, center, both.");
            KeyCycleMatte = c.Bind("1. Keybinds", "CycleAspectMatte", KeyCode.F7, "Cycle aspect mattes: off, 2.39:1, 2.00:1, 1.85:1, 16:9, 9:16.");
            // The six direction keys. Fast and Slow below work with FastMultiplier and
            // SlowMultiplier in "3. Feel", according to their descriptions.
            KeyForward = c.Bind("2. Movement keys", "Forward", KeyCode.W, "");
            KeyBack = c.Bind("2. Movement keys", "Back", KeyCode.S, "");
            KeyLeft = c.Bind("2. Movement keys", "Left", KeyCode.A, "");
            KeyRight = c.Bind("2. Movement keys", "Right", KeyCode.D, "");
            KeyUp = c.Bind("2. Movement keys", "Up", KeyCode.E, "");
            KeyDown = c.Bind("2. Movement keys", "Down", KeyCode.Q, "");
            KeyFast = c.Bind("2. Movement keys", "Fast", KeyCode.LeftShift, "Hold to move faster.");
            KeySlow = c.Bind("2. Movement keys", "Slow", KeyCode.LeftControl, "Hold to move slower. Use this for the actual takes.");
            // MoveSpeed is clamped to 0.1 to 200 meters per second, so it cannot reach zero or go
            // negative. FastMultiplier and SlowMultiplier have no range, so any float is accepted.
            // Example: with the defaults, 12 times the slow multiplier 0.15 gives 1.8.
            MoveSpeed = c.Bind("3. Feel", "MoveSpeed", 12f, new ConfigDescription("Meters per second. Mouse wheel changes it live.", new AcceptableValueRange<float>(0.1f, 200f)));
            FastMultiplier = c.Bind("3. Feel", "FastMultiplier", 4f, "");
            SlowMultiplier = c.Bind("3. Feel", "SlowMultiplier", 0.15f, "Multiplier while the slow key is held.");
            LookSensitivity = c.Bind("3. Feel", "LookSensitivity", 2.2f, "");
            // Both smoothing values are damping times in seconds, with 0 meaning no smoothing.
            // Look smoothing allows up to 2 seconds; movement smoothing allows up to 1.
            LookSmoothing = c.Bind("3. Feel", "LookSmoothing", 0.06f, new ConfigDescription("Mouse look damping in seconds. 0 = off, 0.5+ = heavy camera head that pulls toward where you dragged.", new AcceptableValueRange<float>(0f, 2f)));
            MoveSmoothing = c.Bind("3. Feel", "MoveSmoothing", 0.12f, new ConfigDescription("Movement damping in seconds. 0 = off.", new AcceptableValueRange<float>(0f, 1f)));
            RollSpeed = c.Bind("3. Feel", "RollSpeed", 40f, "Degrees per second.");
            FovStep = c.Bind("3. Feel", "FovStep", 2f, "Degrees per keypress.");
            // Blend time in seconds between the game camera and free cam. The upper limit is 5,
            // and 0 gives a hard cut.
            TransitionDuration = c.Bind("3. Feel", "TransitionDuration", 0.35f, new ConfigDescription("Blend time entering/leaving free cam. 0 = hard cut.", new AcceptableValueRange<float>(0f, 5f)));
            InvertPitch = c.Bind("3. Feel", "InvertPitch", false, "");
            // Aim tracking values live in "3. Feel" with the other feel settings. AimHeadroom is
            // the only one whose range goes negative (down to -5), so the aim point can sit below
            // the target's core.
            AimDamping = c.Bind("3. Feel", "AimDamping", 0.09f, new ConfigDescription("Tracking lag in seconds. 0 = hard lock.", new AcceptableValueRange<float>(0f, 2f)));
            AimHeadroom = c.Bind("3. Feel", "AimHeadroom", 1.2f, new ConfigDescription("Meters above the target's core to aim at.", new AcceptableValueRange<float>(-5f, 10f)));
            AimLead = c.Bind("3. Feel", "AimLead", 0.12f, new ConfigDescription("Seconds of velocity prediction. Stops fast targets lagging in frame.", new AcceptableValueRange<float>(0f, 2f)));
            // The default of 0 degrees leaves no slack, so any offset from the target is
            // corrected.
            AimDeadzone = c.Bind("3. Feel", "AimDeadzone", 0f, new ConfigDescription("Degrees of slack before the camera corrects.", new AcceptableValueRange<float>(0f, 20f)));
            // FollowDistance, FollowHeight, FollowSide, OrbitRadius and OrbitHeight use the plain
            // string description, so none of them is range limited. RigDamping is the only follow
            // setting with a clamp, from 0 to 3 seconds.
            FollowDistance = c.Bind("5. Follow and orbit", "FollowDistance", 8f, "Meters behind the subject.");
            FollowHeight = c.Bind("5. Follow and orbit", "FollowHeight", 2.5f, "Meters above the subject's core.");
            FollowSide = c.Bind("5. Follow and orbit", "FollowSide", 0f, "Lateral offset from the subject.");
            RigDamping = c.Bind("5. Follow and orbit", "RigDamping", 0.35f, new ConfigDescription("Follow/orbit position lag in seconds.", new AcceptableValueRange<float>(0f, 3f)));
            OrbitRadius = c.Bind("5. Follow and orbit", "OrbitRadius", 9f, "Orbit distance.");
            OrbitHeight = c.Bind("5. Follow and orbit", "OrbitHeight", 2.5f, "Orbit height above the subject's core.");
            // The range limits the orbit to half a turn per second in either direction. At the
            // default of 18 degrees per second, a full orbit takes 360 / 18 = 20 seconds.
            OrbitSpeed = c.Bind("5. Follow and orbit", "OrbitSpeed", 18f, new ConfigDescription("Degrees per second. Negative reverses.", new AcceptableValueRange<float>(-180f, 180f)));
            // When true, the follow offset turns with the subject's facing. When false, it keeps a
            // fixed world bearing.
            FollowUsesFacing = c.Bind("5. Follow and orbit", "FollowUsesFacing", true, "Anchor the follow offset to the subject's facing. Off = world-locked bearing.");
            KeyCycleFocusMode = c.Bind("6. Lens", "CycleFocusMode", KeyCode.F, "Cycle depth of field: off, manual, tracking the aim target.");
            KeyRackFocus = c.Bind("6. Lens", "RackFocus", KeyCode.R, "Pull focus from wherever it is onto the aim target, then hold.");
            // Lens settings. Aperture is an f-stop clamped to 0.5 to 32, and FocusDistance is
            // clamped to 0.1 to 500 meters.
            Aperture = c.Bind("6. Lens", "Aperture", 2f, new ConfigDescription("f-stop. Lower = shallower.", new AcceptableValueRange<float>(0.5f, 32f)));
            FocusDistance = c.Bind("6. Lens", "FocusDistance", 12f, new ConfigDescription("Meters to the focal plane.", new AcceptableValueRange<float>(0.1f, 500f)));
            FocusDamping = c.Bind("6. Lens", "FocusDamping", 0.18f, new ConfigDescription("Auto focus lag in seconds.", new AcceptableValueRange<float>(0f, 3f)));
            // RackDuration has a floor of 0.05 seconds, so a focus pull always has some length.
            // FocusDamping may be 0, which means no lag.
            RackDuration = c.Bind("6. Lens", "RackDuration", 1.2f, new ConfigDescription("Seconds for a focus pull.", new AcceptableValueRange<float>(0.05f, 10f)));
            // DofFocalLength defaults to 90 mm while LinkDofToLens is false. The descriptions say
            // the game's own lens sits near 16 mm, below the roughly 40 mm where blur becomes
            // visible.
            DofFocalLength = c.Bind("6. Lens", "DofFocalLength", 90f, new ConfigDescription("Blur focal length in mm. Main strength control. Under ~40mm there is nothing to see.", new AcceptableValueRange<float>(1f, 300f)));
            LinkDofToLens = c.Bind("6. Lens", "LinkDofToLens", false, "Blur uses the real focal length. The game sits around 16mm, so this mostly means no blur.");
            MotionBlurEnabled = c.Bind("6. Lens", "MotionBlur", true, "");
            // The shutter angle is clamped to 0 to 360 degrees. In film terms, 180 degrees exposes
            // for half of each frame; at 60 fps that is 1/120 of a second.
            ShutterAngle = c.Bind("6. Lens", "ShutterAngle", 180f, new ConfigDescription("Degrees. 180 = film standard.", new AcceptableValueRange<float>(0f, 360f)));
            CompensateShutter = c.Bind("6. Lens", "CompensateShutterForTimescale", true, "Widen the shutter as time slows so slow-mo keeps its blur.");
            // Body mount settings. The three offsets are not range limited; the pitch and yaw look
            // angles are clamped to -180 to 180.
            KeyCycleMountBone = c.Bind("7. Body mount", "CycleMountBone", KeyCode.B, "Step through bones on the target's model.");
            MountOffsetX = c.Bind("7. Body mount", "OffsetX", 0f, "Offset from the bone, in the chosen frame.");
            MountOffsetY = c.Bind("7. Body mount", "OffsetY", 0.12f, "Offset from the bone, in the chosen frame.");
            MountOffsetZ = c.Bind("7. Body mount", "OffsetZ", 0.2f, "Offset from the bone, in the chosen frame.");
            MountPitch = c.Bind("7. Body mount", "Pitch", 0f, new ConfigDescription("Look pitch. Mouse drives this while mounted.", new AcceptableValueRange<float>(-180f, 180f)));
            MountYaw = c.Bind("7. Body mount", "Yaw", 0f, new ConfigDescription("Look yaw. Mouse drives this while mounted.", new AcceptableValueRange<float>(-180f, 180f)));
            MountDamping = c.Bind("7. Body mount", "Damping", 0f, new ConfigDescription("Position lag. 0 = rigidly bolted on, which is usually what you want.", new AcceptableValueRange<float>(0f, 1f)));
            // The enum has to be written out in full here, because inside Cfg the bare name
            // MountFrame means the field.
            MountFrame = c.Bind(
                "7. Body mount",
                "Frame",
                MachinimaTools.MountFrame.Actor,
                "Actor = character facing. Bone = the bone itself. World = fixed axes.");
            // According to its description, this applies only in the Bone frame, where it drops
            // the bone's roll.
            MountLevelHorizon = c.Bind(
                "7. Body mount",
                "LevelHorizon",
                true,
                "In Bone frame, drop the bone's roll so the horizon stays level.");
            // Rotation smoothing on the inherited rotation, clamped to 0 to 1 second. It is
            // separate from the position lag set by Damping above.
            MountRotDamping = c.Bind("7. Body mount", "RotationDamping", 0.05f, new ConfigDescription("Smoothing on the inherited rotation. 0 = every jolt, 0.2 = steadicam.", new AcceptableValueRange<float>(0f, 1f)));
            // Both shake amounts default to 0, so handheld shake stays off until one is raised.
            // Frequency has a floor of 0.05, so the noise never stops advancing.
            ShakePosition = c.Bind("8. Handheld", "PositionAmount", 0f, new ConfigDescription("Meters of positional shake. Start around 0.02.", new AcceptableValueRange<float>(0f, 1f)));
            ShakeRotation = c.Bind("8. Handheld", "RotationAmount", 0f, new ConfigDescription("Degrees of rotational shake. Start around 0.4.", new AcceptableValueRange<float>(0f, 20f)));
            ShakeFrequency = c.Bind("8. Handheld", "Frequency", 1.6f, new ConfigDescription("Noise speed.", new AcceptableValueRange<float>(0.05f, 12f)));
            ShakeScalesWithSpeed = c.Bind("8. Handheld", "ScaleWithSpeed", true, "More shake while the camera is moving.");
            // Capture settings. StillSupersize multiplies the still's resolution from 1 to 8; at
            // 2, a 1920x1080 view gives a 3840x2160 still.
            KeyDollyZoom = c.Bind("9. Capture", "ToggleDollyZoom", KeyCode.N, "Hold subject size while the distance changes.");
            KeyStill = c.Bind("9. Capture", "Screenshot", KeyCode.F10, "Save a still, HUD and overlay hidden.");
            KeySequence = c.Bind("9. Capture", "ToggleSequence", KeyCode.F11, "Start/stop a locked-framerate image sequence.");
            StillSupersize = c.Bind("9. Capture", "StillSupersize", 2, new ConfigDescription("Resolution multiplier for stills.", new AcceptableValueRange<int>(1, 8)));
            // A value of 0 disables the automatic stop. The highest allowed limit is 3600 seconds,
            // one hour of real time.
            CaptureMaxSeconds = c.Bind("9. Capture", "SequenceMaxSeconds", 120, new ConfigDescription("Auto stop after this many real seconds. 0 = no limit.", new AcceptableValueRange<int>(0, 3600)));
            // The range 1 to 240 excludes 0. Per its description, the game runs slower while
            // recording so that the files still come out at this rate.
            CaptureFps = c.Bind("9. Capture", "SequenceFps", 60, new ConfigDescription("Output frame rate. The game runs slower while recording, the files still come out at this rate.", new AcceptableValueRange<int>(1, 240)));
            // These three flags go into "4. Behavior". The rest of that section is bound further
            // down, next to the live tuning keys and after the gamepad block.
            AllowClientTimeControls = c.Bind("4. Behavior", "AllowClientTimeControls", false, "Run time controls as a client. Local view only, networked things will stutter.");
            DisableModelFade = c.Bind("4. Behavior", "DisableModelFade", true, "Stop characters dithering out when the camera gets close.");
            FreezeParticles = c.Bind("4. Behavior", "FreezeParticles", true, "Pause particles on frozen objects. Off if freezing stutters.");
            // Scene lighting. The Sun and Ambient values only take effect in the mod's overrides
            // when SunOverride or AmbientOverride is true, as their descriptions state.
            KeyAddLight = c.Bind("10. Scene", "AddSpotLight", KeyCode.Semicolon, "Drop a spot light where the camera is.");
            KeyToggleLights = c.Bind("10. Scene", "ToggleLights", KeyCode.V, "Switch every placed light off, or back on. Hold the slow key for just the selected one.");
            LightFade = c.Bind("10. Scene", "LightFade", 0.5f, new ConfigDescription("Seconds for a light to fade in or out. 0 = hard switch.", new AcceptableValueRange<float>(0f, 10f)));
            SunOverride = c.Bind("10. Scene", "SunOverride", false, "Take control of the stage's sun.");
            SunIntensity = c.Bind("10. Scene", "SunIntensity", 1f, new ConfigDescription("", new AcceptableValueRange<float>(0f, 8f)));
            // The color temperature is clamped to 1500 to 12000 kelvin; the default is 5500.
            // AmbientKelvin below shares the same range but defaults to 7000.
            SunKelvin = c.Bind("10. Scene", "SunKelvin", 5500f, new ConfigDescription("Color temperature. 2500 sunset, 6500 noon, 9000 blue hour.", new AcceptableValueRange<float>(1500f, 12000f)));
            SunHue = c.Bind("10. Scene", "SunHue", 0f, new ConfigDescription("", new AcceptableValueRange<float>(0f, 1f)));
            SunSat = c.Bind("10. Scene", "SunTint", 0f, new ConfigDescription("How much of the hue to mix in.", new AcceptableValueRange<float>(0f, 1f)));
            // Pitch may go down to -10 degrees, slightly below the horizon, while yaw covers a
            // full turn from 0 to 360.
            SunPitch = c.Bind("10. Scene", "SunPitch", 50f, new ConfigDescription("Elevation. Low values are long shadows.", new AcceptableValueRange<float>(-10f, 90f)));
            SunYaw = c.Bind("10. Scene", "SunYaw", 0f, new ConfigDescription("", new AcceptableValueRange<float>(0f, 360f)));
            SunShadows = c.Bind("10. Scene", "SunShadows", true, "");
            AmbientOverride = c.Bind("10. Scene", "AmbientOverride", false, "Take control of ambient light.");
            AmbientIntensity = c.Bind("10. Scene", "AmbientIntensity", 0.5f, new ConfigDescription("", new AcceptableValueRange<float>(0f, 4f)));
            AmbientKelvin = c.Bind("10. Scene", "AmbientKelvin", 7000f, new ConfigDescription("", new AcceptableValueRange<float>(1500f, 12000f)));
            AmbientHue = c.Bind("10. Scene", "AmbientHue", 0.6f, new ConfigDescription("", new AcceptableValueRange<float>(0f, 1f)));
            AmbientSat = c.Bind("10. Scene", "AmbientTint", 0f, new ConfigDescription("", new AcceptableValueRange<float>(0f, 1f)));
            // Look overrides. Each group has a bool switch (GradeOn, FxOn, FogOn, RainOn) with its
            // parameters bound after it. The grade sliders run from -100 to 100, with 0 as
            // neutral, except Exposure in stops and HueShift in degrees.
            GradeOn = c.Bind("11. Look", "GradeOn", false, "Color grade override.");
            GradeTemp = c.Bind("11. Look", "Temperature", 0f, new ConfigDescription("", new AcceptableValueRange<float>(-100f, 100f)));
            GradeTint = c.Bind("11. Look", "Tint", 0f, new ConfigDescription("", new AcceptableValueRange<float>(-100f, 100f)));
            GradeSat = c.Bind("11. Look", "Saturation", 0f, new ConfigDescription("", new AcceptableValueRange<float>(-100f, 100f)));
            GradeContrast = c.Bind("11. Look", "Contrast", 0f, new ConfigDescription("", new AcceptableValueRange<float>(-100f, 100f)));
            GradeExposure = c.Bind("11. Look", "Exposure", 0f, new ConfigDescription("Stops.", new AcceptableValueRange<float>(-4f, 4f)));
            GradeHue = c.Bind("11. Look", "HueShift", 0f, new ConfigDescription("", new AcceptableValueRange<float>(-180f, 180f)));
            FxOn = c.Bind("11. Look", "EffectsOn", false, "Vignette, grain, aberration override.");
            FxVignette = c.Bind("11. Look", "Vignette", 0f, new ConfigDescription("", new AcceptableValueRange<float>(0f, 1f)));
            FxGrain = c.Bind("11. Look", "Grain", 0f, new ConfigDescription("", new AcceptableValueRange<float>(0f, 1f)));
            FxAberration = c.Bind("11. Look", "Aberration", 0f, new ConfigDescription("", new AcceptableValueRange<float>(0f, 1f)));
            FogOn = c.Bind("11. Look", "FogOn", false, "Override the stage fog.");
            FogIntensity = c.Bind("11. Look", "FogIntensity", 0.5f, new ConfigDescription("", new AcceptableValueRange<float>(0f, 1f)));
            FogPower = c.Bind("11. Look", "FogPower", 1f, new ConfigDescription("Falloff curve.", new AcceptableValueRange<float>(0.1f, 4f)));
            // FogNear and FogFar are both fractions of depth from 0 to 1, with defaults of 0.05
            // and 0.9.
            FogNear = c.Bind("11. Look", "FogNear", 0.05f, new ConfigDescription("Depth where fog starts, 0 to 1.", new AcceptableValueRange<float>(0f, 1f)));
            FogFar = c.Bind("11. Look", "FogFar", 0.9f, new ConfigDescription("Depth where fog is full, 0 to 1.", new AcceptableValueRange<float>(0f, 1f)));
            FogHeight = c.Bind("11. Look", "FogHeight", 0f, new ConfigDescription("Ground fog amount.", new AcceptableValueRange<float>(0f, 1f)));
            FogHue = c.Bind("11. Look", "FogHue", 0.6f, new ConfigDescription("", new AcceptableValueRange<float>(0f, 1f)));
            FogSat = c.Bind("11. Look", "FogSat", 0.15f, new ConfigDescription("", new AcceptableValueRange<float>(0f, 1f)));
            FogValue = c.Bind("11. Look", "FogBrightness", 0.6f, new ConfigDescription("", new AcceptableValueRange<float>(0f, 1f)));
            RainOn = c.Bind("11. Look", "RainOn", false, "The game's wet surface shimmer, on any stage. Drops come from the Rain weather.");
            RainIntensity = c.Bind("11. Look", "RainIntensity", 0.5f, new ConfigDescription("", new AcceptableValueRange<float>(0f, 1f)));
            RainDensity = c.Bind("11. Look", "RainDensity", 0.5f, new ConfigDescription("", new AcceptableValueRange<float>(0f, 1f)));
            // WeatherAmount multiplies particle density from 0.05 to 5. WeatherWind may be
            // negative, and per its description the sign sets the sideways drift direction.
            WeatherAmount = c.Bind("11. Look", "WeatherAmount", 1f, new ConfigDescription("Particle density multiplier.", new AcceptableValueRange<float>(0.05f, 5f)));
            WeatherWind = c.Bind("11. Look", "WeatherWind", 1f, new ConfigDescription("Sideways drift in m/s.", new AcceptableValueRange<float>(-15f, 15f)));
            // Live tuning keys that pick a parameter and step it down or up.
            KeyCycleParam = c.Bind("12. Live tuning", "CycleParameter", KeyCode.O, "Select the next live-tunable parameter.");
            KeyParamDown = c.Bind("12. Live tuning", "ParameterDown", KeyCode.PageDown, "Decrease the selected parameter.");
            KeyParamUp = c.Bind("12. Live tuning", "ParameterUp", KeyCode.PageUp, "Increase the selected parameter.");
            // Goes into "4. Behavior", even though it is bound among the live tuning keys.
            RelinkMovement = c.Bind("4. Behavior", "RelinkMovementToAim", true, "Move relative to aim instead of the parked camera.");
			// Gamepad section. PadDeadzone is clamped to 0 to 0.6 of stick travel. PadCurve runs
			// from 0.5 to 4, with 1 described as linear.
			PadEnabled = c.Bind("13. Gamepad", "Enabled", true, "Camera on a controller. Mapping is below.");
            PadLookSpeed = c.Bind("13. Gamepad", "LookSpeed", 140f, new ConfigDescription("Degrees per second at full stick.", new AcceptableValueRange<float>(10f, 720f)));
            PadDeadzone = c.Bind("13. Gamepad", "Deadzone", 0.15f, new ConfigDescription("", new AcceptableValueRange<float>(0f, 0.6f)));
            PadCurve = c.Bind("13. Gamepad", "Curve", 2f, new ConfigDescription("Stick response. 1 = linear, 2 = fine control near center.", new AcceptableValueRange<float>(0.5f, 4f)));
            // Default action per axis, indexed by axis position in PadAxis. It must have at least
            // as many elements as PadAxis has names, or the loop below throws
            // IndexOutOfRangeException.
            var axDef = new[]{
                PadAxisAction.MoveX, PadAxisAction.MoveZ, PadAxisAction.LookX,
                PadAxisAction.LookY, PadAxisAction.MoveY, PadAxisAction.Roll,
                PadAxisAction.Fov};
            // Parallel to axDef. Only the seventh axis, the one that defaults to Fov, starts
            // inverted.
            var axInv = new[]{false, false, false, false, false, false, true};
            // Enum.GetNames returns names ordered by their underlying value, so index i lines up
            // with the axis whose value is i as long as the values run 0, 1, 2 and so on. The
            // names also become the config keys.
            var axNames = System.Enum.GetNames(typeof(PadAxis));
            PadAxisMap = new ConfigEntry<PadAxisAction>[axNames.Length];
            PadAxisInvert = new ConfigEntry<bool>[axNames.Length];
            for (int i = 0; i < axNames.Length; i++)
            {
                // Each axis gets two entries: "Axis" plus the name for its action, and the same
                // key with "Invert" appended for its direction flag.
                PadAxisMap[i] = c.Bind("13. Gamepad", "Axis" + axNames[i],
                    axDef[i], "");
                PadAxisInvert[i] = c.Bind("13. Gamepad", "Axis" + axNames[i] + "Invert",
                    axInv[i], "");
            }
            // Default action per button, with nine entries indexed by position in PadButton. As
            // with the axes, PadButton must not have more names than this array has elements.
            var btnDef = new[]{
                PadAction.AddKeyframe, PadAction.PlayShot, PadAction.NextTarget,
                PadAction.RigMode, PadAction.Slow, PadAction.Fast,
                PadAction.LevelRoll, PadAction.FocusMode, PadAction.ToggleFocus};
            var btnNames = System.Enum.GetNames(typeof(PadButton));
            PadButtonMap = new ConfigEntry<PadAction>[btnNames.Length];
            // Keys are "Button" plus the enum name. Only the Back button gets a description.
            // Comparing k with (int)PadButton.Back relies on the same match between position and
            // enum value.
            for (int k = 0; k < btnNames.Length; k++)
                PadButtonMap[k] = c.Bind("13. Gamepad", "Button" + btnNames[k],
                    btnDef[k],
                    k == (int)PadButton.Back ? "Back/View/Select. ToggleFocus on this one also works while driving the character." : "");
			// The remaining "4. Behavior" flags. EnableTimeControls is described as host or
			// singleplayer only; AllowClientTimeControls, bound earlier in the same section,
			// extends time controls to clients.
			HideHudOnEnter = c.Bind("4. Behavior", "HideHudOnEnter", true, "Hide the HUD on entering free cam.");
            SuppressScreenShake = c.Bind("4. Behavior", "SuppressScreenShake", true, "Zero the game's screen shake while filming.");
            EnableTimeControls = c.Bind("4. Behavior", "EnableTimeControls", true, "Pause and slow motion. Host or singleplayer only.");
            ShowReadout = c.Bind("4. Behavior", "ShowReadout", true, "Show the camera readout.");
            ShowToasts = c.Bind("4. Behavior", "ShowMessages", true, "Show the message line at the bottom of the screen.");
        }
    }
}
