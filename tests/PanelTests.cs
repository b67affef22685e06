/*
 * Scripted commands drive the panel, overlay, capture and gamepad, and the tests check camera
 * pose, settings, placed lights, sun and ambient, post-processing, weather particles, files
 * written and the config file. Panel rows are found in GUI.Frame, and Nudge clicks a row's plus or
 * minus button by counting such buttons drawn before its label. C is the Cfg settings class, read
 * and set directly. Most tests open the panel with F5, click a page and its controls, then press
 * F5 again to close it.
 */
using System.IO;
using System.Linq;
using MachinimaTools;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
using Xunit;
using C = MachinimaTools.Cfg;

namespace Tests
{
    public class PanelTests : Run
    {
        private Vector3 Pos => Stage.Rig.currentCameraState.position;

        private static void Near(Vector3 want, Vector3 got, float tol = 1e-3f) =>
            Assert.True((want - got).magnitude < tol, $"want {want}, got {got}");

        /// <summary>
        /// Null when no drawn text holds the readout title; items without text are skipped.
        /// </summary>
        private static string Readout() => GUI.Frame.FirstOrDefault(d => d.Text?.Contains("MACHINIMA TOOLS") == true)?.Text;

        private static bool Drew(string text) => GUI.Frame.Any(d => d.Text == text);

        // Clicks - or + on the panel row labelled so, on the page drawn last.
        private void Nudge(string label, int times, string sign = "+")
        {
            // n becomes the index of the row's button: it starts at 1 and counts every matching
            // button drawn before the label, so two earlier "+" rows give "click + 3". If the
            // label is never drawn every button counts and the click goes past the last.
            int n = 1;
            foreach (GUI.Drawn d in GUI.Frame.TakeWhile(d => !(d.Kind == "label" && d.Text.StartsWith(label + "  "))))
                if (d.Kind == "button" && d.Text == sign) n++;
            for (int i = 0; i < times; i++) Do($"click {sign} {n}");
        }

        /// <summary>
        /// Every light but the stage sun, which is how the tests find lights the tool placed.
        /// </summary>
        private Light[] Placed() => Object.FindObjectsOfType<Light>().Where(l => l != Stage.Sun).ToArray();

        /// <summary>
        /// Shake set from the Tuning page moves the shown camera off the rig's own position, a
        /// quarter as much while idle and more while flying.
        /// </summary>
        [Fact]
        public void J14_TuningShakeWandersTheStillCamera_MoreWhileMoving()
        {
            Do("F2", "wait 30");
            // Before tuning, the shown position matches the rig's own within 1e-5.
            Near(D.FreeCam.Position, Pos, 1e-5f);
            Do("F5", "click Tuning");
            Nudge("Shake position", 10);
            Do("F5");
            // Ten steps reach 0.05, so each adds 0.005.
            Assert.Equal(0.05f, C.ShakePosition.Value, 4);
            // Each of 40 samples runs one command and measures the shown position's distance from
            // the rig's position.
            float[] Offsets(string cmd) => Enumerable.Range(0, 40).Select(_ => { Do(cmd); return (Pos - D.FreeCam.Position).magnitude; }).ToArray();
            float[] still = Offsets("wait 1"), moving = Offsets("hold W 1");
            // More than 30 distinct values out of 40 means the offset keeps changing while idle.
            Assert.True(still.Distinct().Count() > 30);  // wanders with no input
            // A quarter of 0.05 on each axis bounds the offset at 0.0125 times root 3, about
            // 0.0217.
            Assert.True(still.Max() <= 0.05f * 0.25f * Mathf.Sqrt(3f) + 1e-5f); // a quarter while still
            Assert.True(moving.Max() > 2f * still.Max());
        }

        /// <summary>
        /// F10 writes a still and F11 a numbered sequence while overlay and HUD are hidden, and a
        /// time cap ends a sequence on its own.
        /// </summary>
        [Fact]
        public void J15_StillAndSequenceWritePngs_OverlayHidden_TimeLimitStops()
        {
            // F3 turns the HUD on first, so the later check proves capture hides it.
            Do("F2", "F3", "F10", "wait 3");
            Assert.StartsWith("Shot still_", D.LastMessage);
            Do("F11", "wait 9");
            Assert.Empty(GUI.Frame);
            Assert.False(Stage.Rig.isHudAllowed);  // the game's HUD is hidden too, though F3 shows it
            Do("Escape", "world");
            // The frame count is the second word of the stop message.
            int frames = int.Parse(D.LastMessage.Split(' ')[1]);  // "Stopped. N frames..."
            string caps = Path.Combine(Stage.ConfigDir, "MachinimaTools", "captures");
            string[] seq = Directory.GetFiles(Directory.GetDirectories(caps, "seq_*").Single(), "*.png").OrderBy(f => f).ToArray();
            // Nine waited frames allow 8 to 10 captured frames.
            Assert.InRange(frames, 8, 10);  // one a frame
            // Names run from 00000.png with no gaps; zero padding makes name order equal frame
            // order.
            Assert.Equal(Enumerable.Range(0, frames).Select(i => $"{i:D5}.png"), seq.Select(Path.GetFileName));
            // Characters 1 to 3 of each file read "PNG", the PNG signature after its first byte.
            Assert.All(seq.Append(Directory.GetFiles(caps, "still_*.png").Single()), f => Assert.Equal("PNG", File.ReadAllText(f)[1..4]));
            C.CaptureMaxSeconds.Value = 1;
            Do("F11", "wait 70", "world");
            // With a 1 second cap, 70 frames end the recording by itself and the readout is drawn
            // again.
            Assert.True(D.LastMessage.EndsWith("(time limit)") && !D.Recorder.Recording && Readout() != null);
        }

        /// <summary>
        /// O selects a tuning value, PageUp and PageDown step it, Control makes the step finer, and
        /// the value stops at zero.
        /// </summary>
        [Fact]
        public void J16_LiveTuningCyclesAndNudges_FineAndClamped()
        {
            Do("F2", "O");
            Assert.Equal("Track lead  0.12s", D.LastMessage);
            Do("PageUp");
            // PageUp adds 0.05.
            Assert.Equal("Track lead  0.17s", D.LastMessage);
            Do("with LeftControl PageDown");
            // Control makes the step 0.01: 0.17 becomes 0.16.
            Assert.Equal(0.16f, C.AimLead.Value, 4);
            Do("PageDown", "PageDown", "PageDown", "PageDown");
            // Four coarse steps from 0.16 would reach -0.04; the value stops at 0.
            Assert.Equal("Track lead  0s", D.LastMessage);
            Do("with LeftControl O");
            Assert.Equal("Track damping  0.09s", D.LastMessage);
        }

        /// <summary>
        /// Bookmarks store pose and look; recall snaps by default or glides when a blend time is
        /// set, and an empty slot only reports.
        /// </summary>
        [Fact]
        public void J17_BookmarksStoreAndRecall_SnappedOrBlended()
        {
            // K records a keyframe so a shot exists to play; LeftAlt with 3 stores the pose.
            Do("F2", "K", "hold D 20", "mouse 15 0 5", "wait 30", "with LeftAlt Alpha3");
            Assert.Equal("Bookmark 3 stored", D.LastMessage);
            Vector3 mark = Pos, look = Stage.Rig.currentCameraState.rotation * Vector3.forward;
            Do("hold W 30", "mouse -30 0 5", "wait 30", "K", "G", "wait 20", "Alpha3", "wait 20");  // a snapped recall stops the shot
            Near(mark, Pos);
            Near(look, Stage.Rig.currentCameraState.rotation * Vector3.forward);
            // A nonzero blend makes recall glide instead of snap.
            C.BookmarkBlend.Value = 1f;
            Do("hold S 30", "wait 30");
            Vector3 away = Pos;
            Do("Alpha3", "wait 25");
            // 25 frames in, the camera is at least 0.1 from both ends of the glide.
            Assert.InRange(Vector3.Distance(Pos, mark), 0.1f, Vector3.Distance(away, mark) - 0.1f);
            Do("wait 40", "Alpha4");
            Near(mark, Pos);
            // The empty slot leaves the camera at the mark.
            Assert.Equal("No bookmark 4. LeftAlt+4 to store.", D.LastMessage);
            Do("Alpha3", "wait 25", "G", "G");  // a stopped glide leaves G to play the shot from its start
            // Evaluate(0f) gives the shot's first pose.
            Near(D.Current.Evaluate(0f).pos, Pos);
        }

        [Fact]
        public void J18_HideOwnModelAndAllButTheSubject_ShownAgain()
        {
            // invisibilityCount of Commando (own), Lemurian, Beetle, Wisp.
            string Hidden() => string.Concat(new[] { "Commando", "Lemurian", "Beetle", "Wisp" }.Select(n => CharacterBody.readOnlyInstancesList
                .Single(b => b.name == n).modelLocator.modelTransform.GetComponent<CharacterModel>().invisibilityCount));
            Do("F2", "T", "T", "L");  // aimed at the Lemurian
            // Each digit is one body's count in the listed order, so "0011" means Beetle and Wisp
            // hidden.
            Assert.Equal(("Hidden all but Lemurian", "0011"), (D.LastMessage, Hidden()));
            Do("I");
            Assert.Equal("1011", Hidden());
            Do("L");
            // L again shows the others while the own model stays hidden.
            Assert.Equal(("Own model hidden", "1000"), (D.LastMessage, Hidden()));
            Do("F2");
            Assert.Equal("0000", Hidden());
        }

        /// <summary>
        /// A spot light is placed, a point light rides the camera, kelvin warms the colour, V fades
        /// all off, and Remove deletes one.
        /// </summary>
        [Fact]
        public void J19_PlacedLights_PlaceAttachColourFadeRemove()
        {
            Do("F2", "Semicolon");
            Light spot = Placed().Single(l => l.type == LightType.Spot);
            Near(Pos, spot.transform.position);
            Do("F5", "click Light", "click Add point", "click On camera", "F5", "hold D 30", "wait 30");
            Light point = Placed().Single(l => l.type == LightType.Point);
            // The point light stays at the camera as it moves, while the spot is left over 3 units
            // behind.
            Near(D.FreeCam.Position, point.transform.position);
            Assert.True(Vector3.Distance(spot.transform.position, point.transform.position) > 3f);
            Color white = point.color;
            Do("F5", "click Tuning");
            Nudge("Light kelvin", 20, "-");
            // Lower kelvin gives a warmer colour, red above blue.
            Assert.True(point.color.r > point.color.b && !point.color.Equals(white)); // warmer
            Do("F5", "V", "wait 15");
            // Fifteen frames into the fade, intensity lies strictly inside its range.
            Assert.InRange(point.intensity, 0.01f, 5.99f);  // fading
            Do("wait 30");
            // Faded lights are disabled but still present.
            Assert.All(Placed(), l => Assert.False(l.enabled));
            Do("F5", "click Light", "click Remove");
            Assert.Same(spot, Placed().Single());
        }

        /// <summary>
        /// Sun and ambient overrides change the stage's values, and switching them off restores the
        /// sun and the stage's latest ambient.
        /// </summary>
        [Fact]
        public void J20_SunAndAmbientOverriddenFromThePanel_ThenRestored()
        {
            Light sun = Stage.Sun;
            var (i0, c0, r0, a0) = (sun.intensity, sun.color, sun.transform.eulerAngles, RenderSettings.ambientLight);
            Do("F2", "F5", "click Switches", "click SunOverride", "click AmbientOverride", "click Tuning");
            Nudge("Sun intensity", 3);
            Nudge("Sun pitch", 10);
            Do("wait 1");
            // Three steps add 0.3, so each is 0.1.
            Assert.Equal(i0 + 0.3f, sun.intensity, 3);
            // Ten pitch steps add 10 degrees.
            Assert.Equal(r0.x + 10f, sun.transform.eulerAngles.x, 2);
            Assert.NotEqual(c0, sun.color);
            Assert.True(RenderSettings.ambientMode == AmbientMode.Flat && !RenderSettings.ambientLight.Equals(a0));
            // A new stage loads its own ambient while the override is on: that is what comes back.
            (RenderSettings.ambientMode, RenderSettings.ambientLight) = (AmbientMode.Skybox, a0 = new Color(0.1f, 0.2f, 0.3f, 1f));
            Do("wait 1", "click Switches", "click SunOverride", "click AmbientOverride", "wait 1");
            // Ambient returns to the value set during the override, not the one from before it.
            Assert.True(sun.intensity == i0 && sun.color.Equals(c0) && RenderSettings.ambientLight.Equals(a0));
            Near(r0, sun.transform.eulerAngles, 1e-2f);
        }

        /// <summary>
        /// Grade, effects, fog and rain switches write onto the single volume, and rain waits for a
        /// stage texture until Retry finds one.
        /// </summary>
        [Fact]
        public void J21_LookSwitchesWriteGradeFxFogAndRainOnTheVolume()
        {
            // FindObjectsOfTypeAll also returns loaded assets outside the scene; exactly one must
            // have a texture.
            SobelRain stage = Resources.FindObjectsOfTypeAll<SobelRain>().Single(r => r.rainTexture.value != null);
            Texture tex = stage.rainTexture.value;
            stage.rainTexture.value = null;  // a stage without rain
            Do("F2", "F5", "click Switches", "click GradeOn", "click FxOn", "click FogOn", "click RainOn", "click Tuning");
            // Five minus steps give saturation -10.
            Nudge("Saturation", 5, "-");
            Nudge("Vignette", 10);
            Nudge("Fog amount", 5);
            Do("click Weather");
            Assert.True(Drew("Rain shimmer texture  no texture loaded yet"));
            var fx = Object.FindObjectsOfType<PostProcessVolume>().Single().sharedProfile.settings;
            Assert.Equal(-10f, fx.OfType<ColorGrading>().Single(g => g.active).saturation.value);
            Vignette vig = fx.OfType<Vignette>().Single();
            // The vignette needs both its active flag and its enabled value; ten steps pass 0.19.
            Assert.True(vig.active && vig.enabled.value && vig.intensity.value > 0.19f);
            Assert.Equal(0.6f, fx.OfType<RampFog>().Single(f => f.active).fogIntensity.value, 3);
            SobelRain rain = fx.OfType<SobelRain>().Single();
            // Rain stays off with no texture to use.
            Assert.False(rain.active);
            stage.rainTexture.value = tex;
            Do("click Retry", "wait 1");
            // After Retry the volume's rain uses the restored texture and the panel reports it
            // ready.
            Assert.True(rain.active && rain.rainTexture.value == tex && Drew("Rain shimmer texture  ready"));
        }

        /// <summary>
        /// Weather particles follow the camera, amount and wind scale their emission and velocity,
        /// and kinds replace each other.
        /// </summary>
        [Fact]
        public void J22_WeatherParticlesAboveTheCamera_AmountWindAndKinds()
        {
            // Weather systems are found by this exact name.
            ParticleSystem[] Weather() => Object.FindObjectsOfType<ParticleSystem>().Where(p => p.name == "MachinimaTools.Weather").ToArray();
            Do("F2", "F5", "click Weather", "click Rain", "wait 1");
            ParticleSystem rain = Weather().Single(p => p.isPlaying);
            Near(D.FreeCam.Position + Vector3.up * 12f, rain.transform.position);
            float rate = rain.emission.rateOverTime.constantMax, wind = rain.velocityOverLifetime.x.constantMax;
            Do("click Tuning");
            Nudge("Particle amount", 5);
            Nudge("Wind", 4);
            Do("wait 1");
            // Five amount steps raise emission to 1.5 times its starting rate.
            Assert.Equal(rate * 1.5f, rain.emission.rateOverTime.constantMax, 1);
            Assert.True(rain.velocityOverLifetime.x.constantMax > wind);
            Do("click Weather", "click Snow", "wait 1");
            // Snow replaces rain with a different particle system.
            Assert.True(Drew("Weather  Snow") && Weather().Single() != rain);
            Do("click None", "wait 1");
            Assert.Empty(Weather());
        }

        /// <summary>
        /// The overlay draws readout, thirds guide, matte bars and markers, and hides during a
        /// still.
        /// </summary>
        [Fact]
        public void J23_OverlayDrawsReadoutGuidesMatteKeysAndLights_HiddenForAStill()
        {
            Do("F2");
            Assert.True(Readout().Contains("driving CAMERA") && Drew("Free cam engaged"));
            Do("F6");
            Assert.Contains("guide Thirds", Readout());
            // The checks take the screen as 640 by 360: the thirds guide is two 1-pixel
            // full-height lines.
            Assert.Equal(2, GUI.Frame.Count(d => d.Kind == "fill" && d.Rect.width == 1f && d.Rect.height == 360f));
            Do("F7");
            var bars = GUI.Frame.Where(d => d.Kind == "fill" && d.Rect.width == 640f && d.Rect.height > 1f).ToArray();
            Assert.Equal(2, bars.Length);
            // 640 / 2.39 is about 268 rows of picture, so the two bars share about 92 rows.
            Assert.Equal(2.39f, 640f / (360f - bars[0].Rect.height - bars[1].Rect.height), 2);
            Do("Semicolon", "K", "hold S 30", "wait 30");
            Assert.True(Drew("1") && Drew("S1"));
            Do("F10");
            Assert.Empty(GUI.Frame);
            Do("wait 3");
            Assert.NotNull(Readout());
        }

        /// <summary>
        /// Sticks fly, turn, rise and zoom the camera, pad buttons act, and Back hands control to
        /// the character until pressed again.
        /// </summary>
        [Fact]
        public void J24_GamepadFliesTurnsAndActs_BackTogglesFocusWhileDriving()
        {
            Do("F2", "wait 5");
            var (p0, e0, fov0) = (D.FreeCam.Position, D.FreeCam.EulerAngles, D.FreeCam.Fov);
            Do("stick LeftStick 0 1 30", "stick RightStick 1 0 30", "stick Triggers 1 0 30", "stick DPad 0 1 10", "wait 30");
            // Travel along the starting forward exceeds 3 units.
            Assert.True(Vector3.Dot(D.FreeCam.Position - p0, Quaternion.Euler(e0) * Vector3.forward) > 3f);
            Assert.True(Mathf.DeltaAngle(e0.y, D.FreeCam.EulerAngles.y) > 30f);
            Assert.True(D.FreeCam.Position.y > p0.y + 3f && D.FreeCam.Fov < fov0);
            Do("pad A");
            Assert.Equal(("Keyframe 1 recorded", 1), (D.LastMessage, D.Current.Count));
            Do("pad Back");
            Assert.True(D.FreeCam.Focus == FreeCamRig.ControlFocus.Character && Stage.Rig.isControlAllowed);
            Vector3 held = Pos;
            Do("pad A", "stick LeftStick 0 1 20");  // A is ignored, the camera holds
            Assert.Equal(1, D.Current.Count);
            Near(held, Pos);
            Do("pad Back");
            Assert.Equal(FreeCamRig.ControlFocus.Camera, D.FreeCam.Focus);
            // Indexing the map by the button's int value maps Y to the panel.
            C.PadButtonMap[(int)PadButton.Y].Value = PadAction.Panel;
            Do("pad Y");
            bool opened = Menu.Instance.Open;
            Do("pad Y");
            Assert.Equal((true, false), (opened, Menu.Instance.Open));  // the pad alone closes the panel it opened
        }

        /// <summary>
        /// While open, the panel takes keys from flight, frees the cursor, and can rebind a key,
        /// with Escape cancelling.
        /// </summary>
        [Fact]
        public void J25_PanelOwnsTheKeyboard_RebindsAKey_EscapeCancels()
        {
            Do("F2", "F5");
            Vector3 at = Pos;
            Do("hold W 20");
            Near(at, Pos);  // no flying while it is open
            Assert.True(Cursor.visible && Cursor.lockState == CursorLockMode.None);
            Do("click Keys", "click KeyAddKeyframe");
            Assert.True(Menu.Instance.Listening && Drew("press a key, Esc cancels"));
            Do("J");
            // The config line is named without the Key prefix.
            Assert.Equal((KeyCode.J, "KeyAddKeyframe = J", "AddKeyframe = J"), (C.KeyAddKeyframe.Value, D.LastMessage, Cfg("AddKeyframe")));
            Do("click KeyAddKeyframe", "Escape");
            Assert.Equal(("Rebinding canceled", KeyCode.J), (D.LastMessage, C.KeyAddKeyframe.Value));
            Do("click KeyCycleGuide", "F2");  // the panel owns F2 while listening
            // While listening, F2 is bound rather than leaving free cam.
            Assert.True(C.KeyCycleGuide.Value == KeyCode.F2 && D.Active && Menu.Instance.Open);
            Do("F5", "K", "J");
            Assert.True(Cursor.lockState == CursorLockMode.Locked && !Cursor.visible);
            // K no longer records after the rebind; J records once.
            Assert.Equal(1, D.Current.Count);
        }

        /// <summary>
        /// Settings reach the config file when the panel closes, a shot is saved or free cam ends,
        /// and a new Start reads them back.
        /// </summary>
        [Fact]
        public void J26_SettingsWrittenOnPanelCloseShotSaveAndLeave_ReadBackNextLoad()
        {
            // Round-trip format in invariant culture, matching the file's text.
            string Text(float f) => f.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            Do("F2", "F5", "click Switches", "click InvertPitch", "F5");
            Assert.Equal("InvertPitch = true", Cfg("InvertPitch"));
            Do("wheel 0.1", "K", "F8");
            Assert.Equal("MoveSpeed = " + Text(C.MoveSpeed.Value), Cfg("MoveSpeed"));
            Do("wheel -0.2", "F2");
            float speed = C.MoveSpeed.Value;
            // Leaving free cam writes the latest speed.
            Assert.Equal("MoveSpeed = " + Text(speed), Cfg("MoveSpeed"));
            Start(false);
            Assert.True(C.InvertPitch.Value);
            Do("F2");
            // The reloaded speed reaches the rig.
            Assert.Equal(speed, D.FreeCam.Speed);
        }
    }
}
