using System;
using System.Linq;
using Rewired;
using RoR2;
using UnityEngine;

namespace MachinimaTools
{
    /// <summary>
    /// Gamepad camera control. Every axis and every button is rebindable, and
    /// every axis can be aimed at a different camera value.
    ///
    /// Look is a raw rate times the unscaled delta, so pan speed is a property
    /// of the rig (LookSpeed), not of Time.timeScale.
    /// </summary>
    internal static class Pad
    {
        private static IGamepadTemplate _pad;
        private static float _nextLookup;

        public static bool Connected => Cfg.PadEnabled.Value && Get() != null;

        private static IGamepadTemplate Get()
        {
            // Once found, the template is cached until Drop() clears it. Until then, Get returns
            // null between retries.
            if (_pad != null) return _pad;
            if (Time.unscaledTime < _nextLookup) return null;
            // The next lookup time is set before the try, so a lookup that throws is also limited
            // to one attempt per second of unscaled time.
            _nextLookup = Time.unscaledTime + 1f;
            try
            {
                // Rewired is not usable until it has initialised, so no lookup is done before
                // then.
                if (!ReInput.isReady) return null;

                // Per-player input belongs to the local user; the global joysticks
                // are the fallback when none is assigned.
                Player player = LocalUserManager.GetFirstLocalUser()?.inputPlayer;
                var joysticks = player != null
                    ? (System.Collections.Generic.IList<Joystick>)player.controllers.Joysticks
                    : ReInput.controllers.Joysticks;
                if (joysticks == null) return null;

                // The template is the abstraction: it gives back the gamepad
                // template whatever the hardware is called.
                foreach (Joystick j in joysticks)
                {
                    // The first joystick that exposes a gamepad template is used, and the loop
                    // stops there.
                    if (j?.GetTemplate<IGamepadTemplate>() is IGamepadTemplate pad)
                    {
                        _pad = pad;
                        Log.Info("Gamepad: " + j.name);
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                // On failure _pad stays null and the next attempt comes after the one-second
                // delay.
                Log.Warn("Gamepad lookup failed: " + e.Message);
            }
            return _pad;
        }

        public static void Drop() => _pad = null;

        private static Vector2 Shape(Vector2 v)
        {
            float dz = Cfg.PadDeadzone.Value;
            float m = v.magnitude;
            if (m <= dz) return Vector2.zero;
            // The part past the deadzone is rescaled to 0..1, then curved. Example: deadzone 0.2,
            // magnitude 0.6 → 0.4 / 0.8 = 0.5, and curve 2 → 0.25. The stick direction is kept.
            m = Mathf.Min(1f, (m - dz) / (1f - dz));
            m = Mathf.Pow(m, Cfg.PadCurve.Value);
            return v.normalized * m;
        }

        private static int _frame = -1;

        private static void Sample()
        {
            // Called from several places; read the hardware once a frame.
            if (_frame == Time.frameCount) return;
            // All cached values are reset at the start of each new frame, so a disconnected pad
            // reads as zero.
            _frame = Time.frameCount;

            _move = Vector3.zero;
            _look = Vector2.zero;
            _fov = 0f;
            _roll = 0f;

            // Connected calls Get(), which may set _pad on this same call.
            IGamepadTemplate p = Connected ? _pad : null;
            if (p == null) return;

            Vector2 left = Shape(p.leftStick.value);
            Vector2 right = Shape(p.rightStick.value);
            var d = p.dPad;
            float triggers = p.rightTrigger.value - p.leftTrigger.value;

            // The index i is the PadAxis ordinal, so PadAxisMap and PadAxisInvert must be in
            // PadAxis order. The default arm reads DPadY.
            for (int i = 0; i < Cfg.PadAxisMap.Length; i++)
            {
                float v = (PadAxis)i switch
                {
                    PadAxis.LeftStickX => left.x,
                    PadAxis.LeftStickY => left.y,
                    PadAxis.RightStickX => right.x,
                    PadAxis.RightStickY => right.y,
                    PadAxis.Triggers => triggers,
                    PadAxis.DPadX => d.value.x,
                    _ => d.value.y,
                };
                // Axes bound to the same action add together, so a result can go past ±1.
                if (v == 0f) continue;
                if (Cfg.PadAxisInvert[i].Value) v = -v;

                switch (Cfg.PadAxisMap[i].Value)
                {
                    case PadAxisAction.MoveX: _move.x += v; break;
                    case PadAxisAction.MoveY: _move.y += v; break;
                    case PadAxisAction.MoveZ: _move.z += v; break;
                    case PadAxisAction.LookX: _look.x += v; break;
                    case PadAxisAction.LookY: _look.y += v; break;
                    case PadAxisAction.Fov: _fov += v; break;
                    case PadAxisAction.Roll: _roll += v; break;
                }
            }

            // Up/Down can also be held buttons.
            if (Held(PadAction.Up)) _move.y += 1f;
            // Up and Down buttons add on top of any axis bound to MoveY.
            if (Held(PadAction.Down)) _move.y -= 1f;
        }

        /// <summary>Translation.</summary>
        public static Vector3 Move() { Sample(); return _move; }

        /// <summary>
        /// Rotation as DEGREES FOR THIS FRAME: rate × unscaled delta. Raw rate in,
        /// never a pre-scaled delta.
        /// </summary>
        public static Vector2 Look()
        {
            Sample();
            // Example: LookSpeed 120, stick 0.5 and a 1/60 s unscaled frame → 1° this frame, at
            // any time scale.
            return _look * (Cfg.PadLookSpeed.Value * Time.unscaledDeltaTime);
        }

        /// <summary>Absolute, rebindable. 0 when no axis is bound to FOV.</summary>
        public static float Fov() { Sample(); return _fov; }

        public static float Roll() { Sample(); return _roll; }

        private static Vector3 _move;
        private static Vector2 _look;
        private static float _fov;
        private static float _roll;

        /// <summary>Held-button speed multiplier shared by every rig.</summary>
        public static float SpeedMultiplier()
        {
            // If both are held, Fast wins over Slow.
            if (Held(PadAction.Fast)) return Cfg.FastMultiplier.Value;
            if (Held(PadAction.Slow)) return Cfg.SlowMultiplier.Value;
            return 1f;
        }

        /// <summary>Held-button slow mode.</summary>
        public static bool Slow => Held(PadAction.Slow);

        private static IControllerTemplateButton Button(IGamepadTemplate p, PadButton b)
        {
            switch (b)
            {
                case PadButton.A: return p.a;
                case PadButton.B: return p.b;
                case PadButton.X: return p.x;
                case PadButton.Y: return p.y;
                case PadButton.LeftBumper: return p.leftBumper;
                case PadButton.RightBumper: return p.rightBumper;
                case PadButton.LeftStick: return p.leftStick.press;
                case PadButton.RightStick: return p.rightStick.press;
                // Back, and any value outside the named buttons, maps to the back button.
                default: return p.back;
            }
        }

        public static bool Held(PadAction a)
        {
            IGamepadTemplate p = Connected ? _pad : null;
            if (p == null) return false;
            // The index i is the PadButton ordinal. Several buttons can map to one action, and any
            // one held counts.
            for (int i = 0; i < Cfg.PadButtonMap.Length; i++)
            {
                if (Cfg.PadButtonMap[i].Value != a) continue;
                if (Button(p, (PadButton)i).value) return true;
            }
            return false;
        }

        public static bool Pressed(PadButton b)
        {
            IGamepadTemplate p = Connected ? _pad : null;
            // justPressed is true only on the frame the button goes down.
            return p != null && Button(p, b).justPressed;
        }

        public static bool IsHeldAction(PadAction a)
            => a == PadAction.Fast || a == PadAction.Slow || a == PadAction.Up || a == PadAction.Down;
    }

    // The pad's axes, in the order Pad.Sample reads them.
    public enum PadAxis { LeftStickX, LeftStickY, RightStickX, RightStickY, Triggers, DPadX, DPadY }

    // The pad's buttons, in the order Pad.Button reads them.
    public enum PadButton { A, B, X, Y, LeftBumper, RightBumper, LeftStick, RightStick, Back }

    // What an axis drives.
    public enum PadAxisAction { MoveX, MoveY, MoveZ, LookX, LookY, Fov, Roll }

    // What a button does. Fast, Slow, Up and Down act while held.
    public enum PadAction
    {
        AddKeyframe, PlayShot, NextTarget, ReleaseTarget, RigMode, LevelRoll, FocusMode, RackFocus,
        Screenshot, Record, FreezeAll, FreezeWorld, Hud, DollyZoom, Panel, LightsToggle, ToggleFocus,
        Slow, Fast, Up, Down
    }
}
