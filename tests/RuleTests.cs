/*
 * Checks the rules the camera jobs rely on. Spline, angle and tunable checks call Shot and Tunable
 * directly. The bone, mount, pad, shutter and refusal checks drive the plug-in through Run's Do
 * commands and read the rig or post-process state back. Each test gets a new Run, whose
 * constructor resets the plug-in's statics and starts a stage in its own folder.
 */
using System.IO;
using System.Linq;
using MachinimaTools;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>The rules the jobs rest on: the spline, angles, bone ranking, mount frames, clamping, the pad's shaping, the shutter, refusals.</summary>
    public class RuleTests : Run
    {
        /// <summary>
        /// Keys lie on the x axis with a fixed 60° fov, and ease is off, so each position check
        /// sees the spline alone.
        /// </summary>
        private static Shot Path(params (float x, bool cut)[] keys)
        {
            var shot = new Shot { easeEnds = false };
            foreach (var (x, cut) in keys) shot.Add(new Key { pos = new Vector3(x, 0f, 0f), fov = 60f, cut = cut });
            return shot;
        }

        [Fact]
        public void ShotEvaluatesOnTheKeyTimeParameterAcrossCutsLoopAndClosed()
        {
            Shot cut = Path((0f, false), (10f, false), (20f, false), (100f, true), (110f, false));
            // Each of the three spans that is not a cut gets a third of the time. The cut span
            // between keys 2 and 3 takes none, so both keys sit at 2/3.
            Assert.Equal(new[] { 0f, 1f / 3f, 2f / 3f, 2f / 3f, 1f }, Enumerable.Range(0, 5).Select(cut.KeyTime));
            // Key 3 is skipped because it shares time 2/3 with key 2, and evaluating there lands
            // on one run or the other.
            foreach (int i in new[] { 0, 1, 2, 4 }) Assert.Equal(cut.keys[i].pos.x, cut.Evaluate(cut.KeyTime(i)).pos.x, 3);
            // Nothing blends across the cut: just before it the pose is still on the first run, just after on the second.
            Assert.InRange(cut.Evaluate(0.66f, out int before).pos.x, 19f, 20f);
            Assert.InRange(cut.Evaluate(0.67f, out int after).pos.x, 100f, 101f);
            // The out value numbers the run: 0 on the first run before the cut, 1 on the second
            // after it.
            Assert.Equal((0, 1), (before, after));

            Shot loop = Path((0f, false), (10f, false), (20f, false));
            loop.loop = true;
            // Looping wraps time, so 1.25 evaluates like 0.25.
            Assert.Equal(loop.Evaluate(0.25f).pos.x, loop.Evaluate(1.25f).pos.x, 3);

            Shot closed = Path((0f, false), (10f, false), (20f, false));
            closed.closed = true;
            // Closing adds a span from key 2 back to key 0. With four spans over three keys, key 1
            // stays at 1/3 and t = 1 returns to x = 0.
            Assert.Equal(1f / 3f, closed.KeyTime(1), 4);
            Assert.Equal(10f, closed.Evaluate(1f / 3f).pos.x, 3);
            Assert.Equal(0f, closed.Evaluate(1f).pos.x, 3);
            // At 0.85 the closing span runs from 20 back to 0, so the pose must stay between them.
            Assert.InRange(closed.Evaluate(0.85f).pos.x, 0f, 20f);

            // Eased ends leave the first key slower than a plain spline does.
            Shot eased = Path((0f, false), (10f, false));
            eased.easeEnds = true;
            Assert.True(eased.Evaluate(0.1f).pos.x < Path((0f, false), (10f, false)).Evaluate(0.1f).pos.x);
            // ...and an inner key's time is still where the eased playback reaches it.
            eased = Path((0f, false), (10f, false), (20f, false), (30f, false));
            eased.easeEnds = true;
            Assert.Equal(10f, eased.Evaluate(eased.KeyTime(1)).pos.x, 3);
        }

        [Fact]
        public void AnglesUnwrapSoAShotTurnsTheShortWay()
        {
            var shot = new Shot { easeEnds = false };
            shot.Add(new Key { yaw = 350f, fov = 60f });
            shot.Add(new Key { yaw = 10f, fov = 60f });
            // From 350 the short way to 10 is +20, so the second key is stored as 370. Halfway,
            // the yaw reads 360.
            Assert.Equal(370f, shot.keys[1].yaw);
            Assert.Equal(360f, shot.Evaluate(0.5f).yaw, 2);
        }

        [Fact]
        public void BonesRankHeadFirstThenTheUsefulOnes()
        {
            Do("F2", "T", "F5", "click Mount", "click Helmet");
            // A cap of 20 returns only eight names, so the cap is an upper bound. A cap of 2 keeps
            // the two top-ranked names.
            Assert.Equal(new[] { "head", "chest", "muzzle", "hand.l", "pelvis", "base", "mdlCommando", "root" }, D.FreeCam.BoneNames(20));
            Assert.Equal(2, D.FreeCam.BoneNames(2).Length);
        }

        [Fact]
        public void MountFramesHangTheAnglesOnFacingBoneOrWorld()
        {
            // The Beetle faces yaw 150 and its head is turned 25 further.
            float Yaw() => Stage.Rig.currentCameraState.rotation.eulerAngles.y;
            Do("F2", "T", "T", "T", "F5", "click Mount", "click Helmet", "wait 60");
            Assert.Equal(150f, Yaw(), 1);
            Do("click Bone", "wait 60");
            // Bone frame adds the head's extra 25°: 150 + 25 = 175.
            Assert.Equal(175f, Yaw(), 1);
            Do("click World", "wait 60");
            // DeltaAngle makes 360 count the same as 0.
            Assert.Equal(0f, Mathf.DeltaAngle(0f, Yaw()), 1);
        }

        [Fact]
        public void TunablesClampAtTheirEnds()
        {
            Tunable deadzone = Tuner.All.First(t => t.Label == "Track deadzone");
            // Sixty coarse nudges up are enough to reach the ceiling of 20.
            for (int i = 0; i < 60; i++) deadzone.Nudge(1f, false);
            Assert.Equal(20f, MachinimaTools.Cfg.AimDeadzone.Value);
            // One nudge down with the flag set moves the value by 0.1.
            deadzone.Nudge(-1f, true);
            Assert.Equal(19.9f, MachinimaTools.Cfg.AimDeadzone.Value, 4);
            for (int i = 0; i < 60; i++) deadzone.Nudge(-1f, false);
            Assert.Equal(0f, MachinimaTools.Cfg.AimDeadzone.Value);
        }

        [Fact]
        public void PadSticksHaveADeadzoneAndACurve()
        {
            // Smoothing is off, so the yaw shows the stick shaping with no lag.
            MachinimaTools.Cfg.LookSmoothing.Value = 0f;
            Do("F2", "stick RightStick 0.1 0 60");
            // 0.1 is inside the 0.15 deadzone, so the camera does not turn.
            Assert.Equal(0f, Stage.Rig.currentCameraState.rotation.eulerAngles.y, 3);
            Do("stick RightStick 0.5 0 60");
            // With the deadzone removed and the result rescaled, 0.5 becomes 0.35 / 0.85 ≈ 0.412.
            // Squared that is ≈ 0.170, and times 140 it gives ≈ 23.7°.
            float shaped = Mathf.Pow((0.5f - 0.15f) / 0.85f, 2f) * 140f;
            Assert.Equal(shaped, Stage.Rig.currentCameraState.rotation.eulerAngles.y, 1);
        }

        [Fact]
        public void ShutterWidensAsTimeSlowsButNotWhenPaused()
        {
            float Shutter() => Object.FindObjectsOfType<UnityEngine.Rendering.PostProcessing.PostProcessVolume>()[0].sharedProfile.settings
                .OfType<UnityEngine.Rendering.PostProcessing.MotionBlur>().First().shutterAngle.value;
            Do("F2", "Comma");
            Assert.Equal(240f, Shutter(), 2);
            Do("Comma", "Comma");
            Assert.Equal(360f, Shutter(), 2);
            Do("P");
            // While paused, the shutter goes back to 180.
            Assert.Equal(180f, Shutter(), 2);
            Do("P");
            MachinimaTools.Cfg.CompensateShutter.Value = false;
            Do("wait 1");
            // With compensation off, the shutter stays at 180 after a frame.
            Assert.Equal(180f, Shutter(), 2);
        }

        [Fact]
        public void RefusalsWithoutATargetOrAReadableShot()
        {
            Assert.Contains("Lock a target first", Do("F2", "B"));
            Directory.CreateDirectory(System.IO.Path.Combine(Stage.ConfigDir, "MachinimaTools", "shots"));
            // An empty file in the shots folder cannot be read as a shot, so F9 must report the
            // failure.
            File.WriteAllText(System.IO.Path.Combine(Stage.ConfigDir, "MachinimaTools", "shots", "empty.json"), "");
            Assert.Contains("Failed to read that shot", Do("F9"));
        }
    }
}
