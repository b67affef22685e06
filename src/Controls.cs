/*
 * Reads mouse, keyboard and gamepad input and turns it into camera look, move, roll, scroll and
 * speed values. Each method adds a keyboard or mouse part to the matching Pad value.
 */
using UnityEngine;

namespace MachinimaTools
{
    /// <summary>
    /// Keyboard + gamepad input for the camera.
    /// Keyboard and gamepad are treated as two independent controllers whose output is
    /// merged additively.
    /// </summary>
    static class Controls
    {
        public static Vector2 GetLookDelta(float sensitivity)
        {
            var d = new Vector2(Input.GetAxisRaw("Mouse X"), Input.GetAxisRaw("Mouse Y"));
            float x = (Input.GetKey(KeyCode.RightArrow) ? 1f : 0f) - (Input.GetKey(KeyCode.LeftArrow) ? 1f : 0f);
            float y = (Input.GetKey(KeyCode.UpArrow) ? 1f : 0f) - (Input.GetKey(KeyCode.DownArrow) ? 1f : 0f);
            if (x != 0f || y != 0f)
            {
                // Arrow keys turn at 30 per second, or 6 while Fine holds. Unscaled delta keeps
                // them working when the timescale is slowed, so at 60 fps a held arrow adds 0.5
                // per frame.
                float rate = Fine ? 6f : 30f;
                d += new Vector2(x, y) * rate * Time.unscaledDeltaTime;
            }
            // Sensitivity scales mouse and arrow input but not the pad's look value.
            return d * sensitivity + Pad.Look();
        }

        public static bool Fine => Input.GetKey(Cfg.KeySlow.Value) || Pad.Slow;

        /// <summary>Keyboard movement keys merged with the gamepad, normalised so a diagonal isn't faster.</summary>
        public static Vector3 GetMoveIntent()
        {
            var kb = new Vector3(
                (Input.GetKey(Cfg.KeyRight.Value) ? 1f : 0f) - (Input.GetKey(Cfg.KeyLeft.Value) ? 1f : 0f),
                (Input.GetKey(Cfg.KeyUp.Value) ? 1f : 0f) - (Input.GetKey(Cfg.KeyDown.Value) ? 1f : 0f),
                (Input.GetKey(Cfg.KeyForward.Value) ? 1f : 0f) - (Input.GetKey(Cfg.KeyBack.Value) ? 1f : 0f));
            var m = kb + Pad.Move();
            // Clamped only above length 1: forward plus right gives (1,0,1), length about 1.414,
            // normalised to about 0.707 per axis.
            return m.sqrMagnitude > 1f ? m.normalized : m;
        }

        public static float GetRollIntent() =>
            (Input.GetKey(Cfg.KeyRollRight.Value) ? 1f : 0f) -
            (Input.GetKey(Cfg.KeyRollLeft.Value) ? 1f : 0f) + Pad.Roll();

        public static float GetScroll() => Input.GetAxisRaw("Mouse ScrollWheel");

        public static float SpeedMultiplier()
        {
            // The fast key wins when both keys are held. The pad multiplier applies only when
            // neither key is down.
            if (Input.GetKey(Cfg.KeyFast.Value)) return Cfg.FastMultiplier.Value;
            if (Input.GetKey(Cfg.KeySlow.Value)) return Cfg.SlowMultiplier.Value;
            return Pad.SpeedMultiplier();
        }
    }
}
