// Stand-in for Unity's engine services (Time, Input, KeyCode, Cursor, Screen, Camera, Light, RenderSettings,
// LayerMask, Rigidbody, Animator, SystemInfo): plain state that the host sets and the player loop advances.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        public static float timeScale { get; set; } = 1f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int captureFramerate { get; set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static int frameCount { get; private set; }

        /// <summary>
        /// Time moves by whatever step the host passes, with no cap and with captureFramerate
        /// ignored; Unity limits deltaTime to maximumDeltaTime, and with captureFramerate set it
        /// advances 1/captureFramerate per frame.
        /// </summary>
        internal static void Advance(float unscaled)
        {
            unscaledDeltaTime = unscaled;
            deltaTime = unscaled * timeScale;
            unscaledTime += unscaled;
            frameCount++;
        }

        internal static void Reset()
        {
            timeScale = 1f;
            fixedDeltaTime = 0.02f;
            captureFramerate = 0;
        }
    }

    // Unity's numeric values.
    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Quote = 39, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Semicolon = 59, Equals = 61, LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        CapsLock = 301, RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    }

    /// <summary>Keys held and pressed this frame, and the mouse's movement this frame, as the host sets them.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        private static float _mouseX, _mouseY, _wheel;

        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);

        public static float GetAxisRaw(string axis)
        {
            switch (axis)
            {
                case "Mouse X": return _mouseX;
                case "Mouse Y": return _mouseY;
                case "Mouse ScrollWheel": return _wheel;
                // An axis name not listed here reads 0 in this stub, whereas Unity throws an
                // ArgumentException for an axis that is not set up.
                default: return 0f;
            }
        }

        // The host's side.
        public static void Press(KeyCode key)
        {
            if (Held.Add(key)) Down.Add(key);
        }

        public static void Release(KeyCode key) { Held.Remove(key); }

        public static void Mouse(float dx, float dy, float wheel)
        {
            _mouseX = dx;
            _mouseY = dy;
            _wheel = wheel;
        }

        internal static void EndFrame()
        {
            Down.Clear();
            Mouse(0f, 0f, 0f);
        }

        internal static void Reset()
        {
            Held.Clear();
            EndFrame();
        }
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 640 by 360 here, whereas Unity reports the current window or display size in
        /// pixels.
        /// </summary>
        public static int width => 640;
        public static int height => 360;
    }

    public static class SystemInfo
    {
        // As on Direct3D, which the game runs on.
        public static bool graphicsUVStartsAtTop => true;
    }

    public struct LayerMask
    {
        public int value;
        public static implicit operator LayerMask(int mask) => new LayerMask { value = mask };
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;

        /// <summary>
        /// Here the first enabled camera in FindObjectsOfType order is main, whatever its tag;
        /// Unity returns the first enabled camera tagged MainCamera, or null if none has that tag.
        /// </summary>
        public static Camera main => allCameras.Length > 0 ? allCameras[0] : null;
        public static Camera[] allCameras => System.Array.FindAll(FindObjectsOfType<Camera>(), c => c.enabled);

        // A perspective projection through the vertical field of view; z is the depth in front of the lens.
        public Vector3 WorldToScreenPoint(Vector3 world)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (world - transform.position);
            float focal = Screen.height * 0.5f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float z = Mathf.Abs(local.z) < 1e-6f ? 1e-6f : local.z;
            return new Vector3(Screen.width * 0.5f + local.x * focal / z, Screen.height * 0.5f + local.y * focal / z, local.z);
        }
    }

    public enum LightType { Spot, Directional, Point }

    public enum LightShadows { None, Hard, Soft }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public LightShadows shadows { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public static class RenderSettings
    {
        public static Rendering.AmbientMode ambientMode { get; set; }
        public static Color ambientSkyColor { get; set; }
        public static Color ambientEquatorColor { get; set; }
        public static Color ambientGroundColor { get; set; }
        public static float ambientIntensity { get; set; }

        // One colour in Unity, under two names.
        public static Color ambientLight { get => ambientSkyColor; set => ambientSkyColor = value; }

        internal static void Reset()
        {
            ambientMode = Rendering.AmbientMode.Skybox;
            ambientSkyColor = ambientEquatorColor = ambientGroundColor = Color.black;
            ambientIntensity = 1f;
        }
    }

    public sealed class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
    }

    public sealed class Animator : Behaviour
    {
        public float speed { get; set; } = 1f;
    }
}

namespace UnityEngine.Rendering
{
    public enum AmbientMode { Skybox = 0, Flat = 3 }
}

namespace UnityEngine.Networking
{
    public static class NetworkServer
    {
        // Set by the host: true on the host of a run or in single player.
        public static bool active { get; set; }
    }
}
