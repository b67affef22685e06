/*
 * Draws the free-camera overlay in screen space on each OnGUI pass: an optional keyframe path with
 * key markers and facing stubs, placed-light markers, matte bars, composition guides, a status
 * readout and the Director's last message. Nothing is drawn unless the Director exists and is
 * active, and nothing is drawn while Capture reports it is hiding. Update cycles the guide and
 * matte modes from configured keys, but yields while the Menu is listening for a key. Every filled
 * shape goes through Fill, which tints one white pixel texture. Line rotates that fill with the
 * GUI matrix, and ToScreen turns world points into GUI coordinates for both marker passes.
 */
using System;
using RoR2;
using UnityEngine;

namespace MachinimaTools
{
    /// <summary>
    /// Screen-space only. The overlay is not a world object and is never in frame.
    /// </summary>
    internal class Overlay : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so the Overlay that woke most recently is the one reached through it.
        /// </summary>
        public static Overlay Instance { get; private set; }

        public enum Guide
        {
            Off,
            Thirds,
            Center,
            ThirdsAndCenter,
            /// <summary>
            /// Count is not a mode but the modulus Update cycles by, so the guide wraps from
            /// ThirdsAndCenter back to Off.
            /// </summary>
            Count,
        }

        /// <summary>
        /// Width-over-height targets, index-aligned with MatteNames; entry 0 holds 0, which
        /// DrawMatte treats as no matte.
        /// </summary>
        private static readonly float[] MatteRatios = { 0f, 2.39f, 2.00f, 1.85f, 16f / 9f, 9f / 16f };
        public static readonly string[] MatteNames = { "off", "2.39:1", "2.00:1", "1.85:1", "16:9", "9:16" };

        private Guide _guide = Guide.Off;
        private int _matte;

        public Guide GuideMode { get => _guide; set => _guide = value; }
        /// <summary>
        /// Clamped to a valid MatteRatios index because DrawMatte indexes the array directly, e.g.
        /// 9 becomes 5 and -1 becomes 0.
        /// </summary>
        public int Matte { get => _matte; set => _matte = Mathf.Clamp(value, 0, MatteRatios.Length - 1); }
        private Texture2D _px;
        private GUIStyle _label;
        private GUIStyle _box;

        private void Awake()
        {
            Instance = this;
            // A single white pixel stretched by GUI.DrawTexture; Fill tints it through GUI.color,
            // so every coloured rect comes from this one texture.
            _px = new Texture2D(1, 1, TextureFormat.ARGB32, false);
            _px.SetPixel(0, 0, Color.white);
            _px.Apply();
            // HideAndDontSave keeps the texture from being saved with a scene or unloaded as
            // unused, so it lasts as long as the overlay.
            _px.hideFlags = HideFlags.HideAndDontSave;
        }

        private void Update()
        {
            // The hotkeys act only while the Director is active, the same guard OnGUI uses.
            if (Director.Instance == null || !Director.Instance.Active) return;
            // While the menu is capturing a key, keystrokes belong to the menu.
            if (Menu.Instance != null && Menu.Instance.Listening) return;

            // Casting through int and wrapping at Count steps Off, Thirds, Center,
            // ThirdsAndCenter, then back to Off.
            if (Input.GetKeyDown(Cfg.KeyCycleGuide.Value)) _guide = (Guide)(((int)_guide + 1) % (int)Guide.Count);
            // Wraps over all six entries, so off comes round again after 9:16.
            if (Input.GetKeyDown(Cfg.KeyCycleMatte.Value)) _matte = (_matte + 1) % MatteRatios.Length;
        }

        private void OnGUI()
        {
            Director d = Director.Instance;
            if (d == null || !d.Active) return;

            // Hidden while recording: these boxes and matte bars are screen
            // space and would be burned in.
            if (Capture.Instance != null && Capture.Instance.Hiding) return;

            // Styles are built once, from inside OnGUI, because they copy GUI.skin, which is only
            // usable during a GUI pass.
            MakeStyles();

            // Draw order is paint order: the path and light markers come first so the matte covers
            // them, and the readout and toast come last so they sit on top of the bars.
            if (Cfg.ShowKeyframes.Value) DrawKeyframes(d);
            DrawLights(d);
            DrawMatte();
            DrawGuides();
            if (Cfg.ShowReadout.Value) DrawReadout(d);
            if (Cfg.ShowToasts.Value && d.HasMessage) DrawToast(d.LastMessage);
        }

        private void MakeStyles()
        {
            if (_label != null) return;
            _label = new GUIStyle(GUI.skin.label)
            {
                fontSize = 12,
                richText = true,
                normal = { textColor = new Color(0.92f, 0.94f, 1f) }
            };
            _box = new GUIStyle(GUI.skin.box)
            {
                padding = new RectOffset(10, 10, 8, 8)
            };
        }

        /// <summary>
        /// Matte is computed here rather than read off the camera rect: the
        /// camera renders full-frame and the bars are drawn over it.
        /// </summary>
        private void DrawMatte()
        {
            float ratio = MatteRatios[_matte];
            if (ratio <= 0f) return;

            float sw = Screen.width, sh = Screen.height;
            // At 1920x1080 (about 1.78) with 2.39:1 the screen is narrower, so bars go top and
            // bottom: h = 1920 / 2.39 ≈ 803 and m ≈ 138 px each. With 9:16 it is wider: w = 1080 ×
            // 0.5625 = 607.5 and m ≈ 656 px each side. An exact match draws no bars.
            float screen = sw / sh;
            Color bar = new Color(0f, 0f, 0f, 0.92f);

            if (screen > ratio)
            {
                // Wider than the target: pillarbox left and right.
                float w = sh * ratio;
                float m = (sw - w) * 0.5f;
                Fill(new Rect(0, 0, m, sh), bar);
                Fill(new Rect(sw - m, 0, m, sh), bar);
            }
            else if (screen < ratio)
            {
                // Narrower than the target: letterbox top and bottom.
                float h = sw / ratio;
                float m = (sh - h) * 0.5f;
                Fill(new Rect(0, 0, sw, m), bar);
                Fill(new Rect(0, sh - m, sw, m), bar);
            }
        }

        private void DrawGuides()
        {
            if (_guide == Guide.Off) return;

            float sw = Screen.width, sh = Screen.height;
            Color c = new Color(1f, 1f, 1f, 0.22f);

            if (_guide == Guide.Thirds || _guide == Guide.ThirdsAndCenter)
            {
                // i = 1 and 2 place one-pixel lines at one and two thirds across and down.
                for (int i = 1; i <= 2; i++)
                {
                    Fill(new Rect(sw * i / 3f, 0, 1, sh), c);
                    Fill(new Rect(0, sh * i / 3f, sw, 1), c);
                }
            }
            if (_guide == Guide.Center || _guide == Guide.ThirdsAndCenter)
            {
                // A 24 px cross at the screen centre, more opaque than the thirds lines.
                float cx = sw * 0.5f, cy = sh * 0.5f;
                Color g = new Color(1f, 1f, 1f, 0.35f);
                Fill(new Rect(cx - 12f, cy, 24f, 1f), g);
                Fill(new Rect(cx, cy - 12f, 1f, 24f), g);
            }
        }

        private void Fill(Rect r, Color c)
        {
            // GUI.color persists for the rest of the pass, so it is restored after the draw.
            Color prev = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, _px);
            GUI.color = prev;
        }

        private void DrawReadout(Director d)
        {
            FreeCamRig cam = d.FreeCam;
            Vector3 p = cam.Position;
            Vector3 e = cam.EulerAngles;

            // A time scale of zero or below reads as FROZEN rather than 0x.
            string tscale = Time.timeScale <= 0f ? "<color=#ffb3b3>FROZEN</color>" : $"{Time.timeScale:0.###}x";
            if (WorldFreeze.Instance != null && WorldFreeze.Instance.Active)
                tscale += $"  <color=#ffb3b3>WORLD HELD ({WorldFreeze.Instance.FrozenCount})</color>";

            var focus = cam.Focus == FreeCamRig.ControlFocus.Camera ? "<color=#8ad9ff>driving CAMERA</color>"
                                                                    : "<color=#ffd28a>driving CHARACTER</color> (camera held)";

            // The PLAYING figure is the 0..1 play head times 100, e.g. 0.42 shows 42%.
            string shot = d.Current.Count == 0
                ? "shot  empty"
                : $"shot  {d.Current.name}  {d.Current.Count} keys  {d.Current.duration:0.##}s" +
                  (d.Playing ? $"  <color=#9dffa8>PLAYING {d.PlayHead * 100f:0}%</color>" : "");

            string text =
                $"<b>MACHINIMA TOOLS</b>  {focus}\n" +
                $"pos   {p.x,8:0.00} {p.y,8:0.00} {p.z,8:0.00}\n" +
                $"rot   {e.y,8:0.0}° yaw  {e.x,6:0.0}° pitch  {e.z,5:0.0}° roll\n" +
                $"lens  {cam.FocalLength35mm:0}mm  f/{Cfg.Aperture.Value:0.0}  {cam.Fov:0.0}° fov" +
                (d.Optics.Mode == Lens.FocusMode.Off
                    ? "   dof off"
                    : $"   focus <color=#9dffa8>{d.Optics.CurrentFocus:0.#}m</color> blur@{d.Optics.BlurFocalLength:0}mm " +
                      (d.Optics.Racking ? "<color=#ffd28a>RACKING</color>" : d.Optics.Mode.ToString().ToLower())) + "\n" +
                $"speed {cam.Speed:0.##} m/s     time {tscale}\n" +
                $"rig   <color=#8ad9ff>{cam.Mode.ToString().ToUpper()}</color>" +
                    (cam.Mode == FreeCamRig.RigMode.Mount ? $"  {cam.BoneName} / {Cfg.MountFrame.Value.ToString().ToLower()} frame" : "") +
                    (cam.DollyZoom ? "  <color=#ffd28a>DOLLY ZOOM</color>" : "") +
                    (cam.Mode == FreeCamRig.RigMode.Orbit ? $"  {Cfg.OrbitRadius.Value:0.#}m  {Cfg.OrbitSpeed.Value:0.#}°/s" : "") +
                    (cam.Mode == FreeCamRig.RigMode.Follow ? $"  {Cfg.FollowDistance.Value:0.#}m back  {Cfg.FollowSide.Value:0.#}m side" : "") + "\n" +
                $"aim   {(cam.AimTarget != null ? $"<color=#9dffa8>{cam.AimTarget.GetDisplayName()}</color>" : "manual")}\n" +
                $"tune  <color=#ffd28a>{Tuner.Selected.Label}</color>  {Tuner.Selected.Display}\n" +
                $"hud   {(cam.ShowHud ? "on" : "off")}     matte {MatteNames[_matte]}   guide {_guide}\n" +
                shot + "\n" +
                $"[{Cfg.KeyToggleMenu.Value} panel]";

            // A fixed 500 by 196 box, 14 px in from the top-left corner.
            GUILayout.BeginArea(new Rect(14, 14, 500, 196), _box);
            GUILayout.Label(text, _label);
            GUILayout.EndArea();
        }

        /// <summary>
        /// A rotated 1px quad between two screen points. GUI.DrawTexture will
        /// not draw rotated, so this uses the matrix.
        /// </summary>
        private void Line(Vector2 a, Vector2 b, Color c, float width = 2f)
        {
            Vector2 d = b - a;
            float len = d.magnitude;
            // Segments shorter than half a pixel are skipped, so coincident points draw nothing.
            if (len < 0.5f) return;

            // GUI y grows downward, so the Atan2 angle of the GUI-space delta turns the flat +x
            // bar onto b directly.
            float angle = Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;
            // The matrix is saved and restored so the rotation does not leak into later draws.
            Matrix4x4 old = GUI.matrix;
            GUIUtility.RotateAroundPivot(angle, a);
            // Shifting y up by half the width centres the bar's thickness on the line from a to b.
            Fill(new Rect(a.x, a.y - width * 0.5f, len, width), c);
            GUI.matrix = old;
        }

        /// <summary>World to GUI (top-left origin). False when behind the lens.</summary>
        private static bool ToScreen(Camera cam, Vector3 world, out Vector2 gui)
        {
            // WorldToScreenPoint puts its origin at the bottom-left and GUI puts it at the
            // top-left, so y is flipped: at 1080 px high, s.y = 100 becomes 980. s.z is the depth
            // in front of the camera, and zero or less means the point is behind it.
            Vector3 s = cam.WorldToScreenPoint(world);
            gui = new Vector2(s.x, Screen.height - s.y);
            return s.z > 0f;
        }

        private void DrawKeyframes(Director d)
        {
            Shot shot = d.Current;
            if (shot.Count == 0) return;

            Camera cam = Camera.main;
            if (cam == null) return;

            Color path = new Color(0.55f, 0.85f, 1f, 0.55f);
            Color key = new Color(1f, 0.82f, 0.4f, 0.95f);
            Color cut = new Color(1f, 0.45f, 0.4f, 0.95f);
            Color head = new Color(0.6f, 1f, 0.65f, 0.95f);

            if (shot.Playable)
            {
                // Sample density is 12 per key, kept within 24..240: 2 keys give 24 samples, 5
                // give 60, and 30 give 240.
                int steps = Mathf.Clamp(shot.Count * 12, 24, 240);
                Vector2 prev = default;
                bool hadPrev = false;
                int lastSection = -1;

                // Using <= includes t = 1, so the path reaches the last key.
                for (int i = 0; i <= steps; i++)
                {
                    // section is the run index from Shot.Evaluate and changes at each cut.
                    Key s = shot.Evaluate(i / (float)steps, out int section);
                    bool ok = ToScreen(cam, s.pos, out Vector2 p);

                    // Never string a line across a cut.
                    if (ok && hadPrev && section == lastSection)
                        Line(prev, p, path);

                    // hadPrev takes this sample's visibility, so a point behind the camera breaks
                    // the line instead of joining across it.
                    prev = p; hadPrev = ok; lastSection = section;
                }
            }

            // The points themselves, and a stub showing where each one looks.
            for (int i = 0; i < shot.Count; i++)
            {
                if (!ToScreen(cam, shot.keys[i].pos, out Vector2 p)) continue;

                // Key 0 always uses the normal colour, since there is no key before it to cut
                // from.
                Fill(new Rect(p.x - 5, p.y - 5, 10, 10), i > 0 && shot.keys[i].cut ? cut : key);
                GUI.Label(new Rect(p.x + 7, p.y - 9, 60, 18), (i + 1).ToString(), _label);

                // A stub pointing where the key looks, so an aim-driven pose is
                // visible before you watch it.
                Quaternion facing = Quaternion.Euler(shot.keys[i].pitch, shot.keys[i].yaw, 0);
                // The tip is 1.5 world units ahead of the key; if it falls behind the lens, the
                // marker is drawn without a stub.
                if (ToScreen(cam, shot.keys[i].pos + facing * Vector3.forward * 1.5f, out Vector2 tip))
                    Line(p, tip, key, 1f);
            }

            // Where playback is, drawn on the spline.
            if (d.Playing || d.PlayHead > 0f)
            {
                Key here = shot.Evaluate(d.PlayHead);
                if (ToScreen(cam, here.pos, out Vector2 h))
                    Fill(new Rect(h.x - 3, h.y - 3, 6, 6), head);
            }
        }

        private void DrawLights(Director d)
        {
            Lighting lit = d.Lights;
            // Nothing is drawn when there is no Lighting or no placed lights.
            if (lit == null || lit.Lights.Count == 0) return;

            Camera cam = Camera.main;
            if (cam == null) return;

            for (int i = 0; i < lit.Lights.Count; i++)
            {
                PlacedLight pl = lit.Lights[i];
                // Unity's null check is also true for a destroyed GameObject, so lights whose
                // object is gone are skipped.
                if (pl.Go == null) continue;
                if (!ToScreen(cam, pl.Go.transform.position, out Vector2 p)) continue;

                // The selected light is opaque and the others sit at 0.55 alpha; a switched-off
                // light turns grey but keeps that alpha, so the selection still shows.
                Color c = lit.Selected == i
                    ? new Color(1f, 0.95f, 0.5f, 1f)
                    : new Color(1f, 0.9f, 0.5f, 0.55f);
                if (!pl.On) c = new Color(0.6f, 0.6f, 0.6f, c.a);

                Fill(new Rect(p.x - 4, p.y - 4, 8, 8), c);
                // Only spot lights get a direction stub, two units along their forward axis.
                if (pl.Light.type == LightType.Spot && ToScreen(cam, pl.Go.transform.position + pl.Go.transform.forward * 2f, out Vector2 tip))
                    Line(p, tip, c, 1f);
                // Labels are S or P plus a 1-based index, so a spot light at index 2 reads S3.
                GUI.Label(new Rect(p.x + 6, p.y - 9, 40, 18), (pl.Light.type == LightType.Spot ? "S" : "P") + (i + 1), _label);
            }
        }

        private void DrawToast(string msg)
        {
            // Built on every call from _label, so it inherits that style's colour and rich text.
            GUIStyle big = new GUIStyle(_label)
            {
                alignment = TextAnchor.MiddleCenter,
                fontSize = 14,
            };
            float w = 560f, h = 30f;
            // Centred horizontally, 560 px wide, 90 px above the bottom edge.
            GUI.Label(new Rect((Screen.width - w) * 0.5f, Screen.height - 90, w, h), msg, big);
        }
    }
}
