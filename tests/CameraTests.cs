/*
 * Scripted key, mouse and wait commands drive the free camera, and each test checks the rig's
 * camera state, the messages shown, and game state such as time scale, bodies and post-processing.
 * Say runs its commands through Do and returns only the message left at the end, so most steps are
 * judged by that text. S, Fwd and LooksAt read the rig again on every use, while locals such as
 * game or parked keep a pose taken earlier. Tests that call Start(true) restart the run and expect
 * time and hold controls to answer with the refusal text.
 */
using System.IO;
using System.Linq;
using MachinimaTools;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;
using Xunit;

namespace Tests
{
    public class CameraTests : Run
    {
        /// <summary>
        /// Expected reply after Start(true) when P, Period or H is pressed; J6 and J7 both compare
        /// against it.
        /// </summary>
        private const string Refusal = "Host only. Time controls desync on a client.";
        private CameraState S => Stage.Rig.currentCameraState;
        private Vector3 Fwd => S.rotation * Vector3.forward;
        /// <summary>
        /// Only the message left after the last command comes back; messages from earlier commands
        /// in the same call are not checked.
        /// </summary>
        private string Say(params string[] c) { Do(c); return D.LastMessage; }
        /// <summary>
        /// First throws if no live body has exactly that name, which fails the test at the calling
        /// line.
        /// </summary>
        private static CharacterBody Body(string n) => CharacterBody.readOnlyInstancesList.First(b => b.name == n);
        /// <summary>
        /// Signed heading from -180 to 180: a euler y of 350 gives -10, so a check such as Yaw &gt;
        /// 30 asks for a turn in the positive direction.
        /// </summary>
        private static float Yaw(CameraState s) => Mathf.DeltaAngle(0f, s.rotation.eulerAngles.y);
        /// <summary>
        /// The distance test is strict, so a tolerance of zero can never pass; the failure text
        /// shows both vectors.
        /// </summary>
        private static void Near(Vector3 want, Vector3 got, float tol) => Assert.True(Vector3.Distance(want, got) < tol, $"{got} not near {want}");
        // 1 when the camera looks straight at p.
        private float LooksAt(Vector3 p) => Vector3.Dot(Fwd, (p - S.position).normalized);

        /// <summary>
        /// The rig is taken at the game's exact pose and HUD, fading and screen shake come back on
        /// release; with the rig destroyed, F2 refuses and the tool stays off.
        /// </summary>
        [Fact]
        public void J2_F2TakesTheRigFromTheGamePoseAndGivesItBack()
        {
            // Captured before F2 so the taken-over pose can be compared with what the game had.
            CameraState game = S;
            // Held so screen shake is read from the same profile while engaged and after release.
            UserProfile user = Stage.Rig.localUserViewer.userProfile;
            Assert.Equal("Free cam engaged", Say("F2", "wait 2"));
            Assert.True(Stage.Rig.IsOverrideCam(D.FreeCam));
            Near(game.position, S.position, 1e-3f);
            // A dot product above 0.9999 allows about 0.8 degrees off the origin; the field of
            // view must match exactly.
            Assert.True(LooksAt(Vector3.zero) > 0.9999f && S.fov == game.fov);
            // HUD, fading or shake left on, any one of them, fails this line.
            Assert.False(Stage.Rig.isHudAllowed || Stage.Rig.enableFading || user.screenShakeScale != 0f);
            Assert.Equal("Free cam released", Say("F2", "wait 1"));
            Assert.True(!Stage.Rig.hasOverride && Stage.Rig.isHudAllowed && Stage.Rig.enableFading && user.screenShakeScale == 1f);
            // With the rig's object gone, F2 has no camera to take.
            Object.Destroy(Stage.Rig.gameObject);
            Assert.Equal("No camera found. In a run?", Say("F2"));
            Assert.False(D.Active);
        }

        /// <summary>
        /// Flying, boost, rising, mouse turn, pitch, roll and its reset, and zoom are checked, and
        /// the wheel's speed change must reach the config file.
        /// </summary>
        [Fact]
        public void J3_KeysMouseAndWheelFlyTurnRollAndZoom()
        {
            Do("F2");
            Vector3 a = S.position;
            Do("hold W 20", "wait 40");
            Vector3 b = S.position;
            // Travel is projected on the current forward, so only forward movement of more than 3
            // units counts.
            Assert.True(Vector3.Dot(b - a, Fwd) > 3f, "W");
            Do("hold LeftShift W 20", "wait 40");
            // The same 20-frame hold with LeftShift must cover over 3.5 times the plain distance b
            // minus a.
            Assert.True((S.position - b).magnitude > 3.5f * (b - a).magnitude, "Shift");
            float y = S.position.y;
            Do("hold E 20", "wait 40", "mouse 5 0 10", "wait 20");
            Assert.True(S.position.y > y + 3f && Yaw(S) > 30f, "E, mouse");
            Do("hold UpArrow 30", "wait 20", "hold C 30");
            Assert.True(Fwd.y > 0f, "UpArrow");
            // Roll is the euler z angle; rounded to one decimal it must differ from 0 after C.
            Assert.NotEqual(0f, Mathf.DeltaAngle(0f, S.rotation.eulerAngles.z), 1);
            Do("X");
            // X brings roll back to 0 within two decimals.
            Assert.Equal(0f, Mathf.DeltaAngle(0f, S.rotation.eulerAngles.z), 2);
            Do("hold RightBracket 10");
            Assert.True(S.fov > 60f);
            Do("wheel 1", "F2");
            // Speed is parsed from the text after " = ", so a line "MoveSpeed = 14" gives 14,
            // which passes the bound of 12.
            Assert.True(float.Parse(Cfg("MoveSpeed").Split(" = ")[1]) > 12f, Cfg("MoveSpeed"));
        }

        /// <summary>
        /// Free cam starts with the HUD flag off (see J2), so the first F3 turns it on and the
        /// second turns it off.
        /// </summary>
        [Fact]
        public void J4_F3FlipsTheHud()
        {
            Assert.Equal("HUD on", Say("F2", "F3", "wait 1"));
            Assert.True(Stage.Rig.isHudAllowed);
            Assert.Equal("HUD off", Say("F3", "wait 1"));
            Assert.False(Stage.Rig.isHudAllowed);
        }

        [Fact]
        public void J5_F4HandsInputToTheCharacterWhoMovesAlongItsAim()
        {
            // Turning first gives the parked pose a yaw over 30 degrees, so a camera that followed
            // the later mouse input would show.
            Do("F2", "mouse 5 0 10", "wait 30");
            CameraState parked = S;
            Assert.True(Yaw(parked) > 30f);
            Assert.Equal("Character. Camera holds.", Say("F4", "mouse 5 0 5", "hold W 10"));
            Assert.True(Stage.Rig.isControlAllowed);
            // Position and euler angles must be exactly equal, not just near, while mouse and W
            // drive the character.
            Assert.Equal((parked.position, parked.rotation.eulerAngles), (S.position, S.rotation.eulerAngles));
            // The character moves along its aim: move vector within 1e-3 of aim direction.
            Near(Stage.Player.inputBank.aimDirection, Stage.Player.inputBank.moveVector, 1e-3f);
            Assert.Equal("Camera. Character locked.", Say("F4", "hold W 5"));
            Assert.False(Stage.Rig.isControlAllowed);
            // Back on the camera, W held for 5 frames leaves the character's move vector at zero.
            Assert.Equal(Vector3.zero, Stage.Player.inputBank.moveVector);
        }

        /// <summary>
        /// Freezing keeps the camera flying, time scale and fixed step change together, and a
        /// restarted run refuses until the panel switch allows it.
        /// </summary>
        [Fact]
        public void J6_TimeFreezesStepsAndTakesThePanelsValues()
        {
            // Taken first so every scaled step compares with the original; with 0.02, the 0.75x
            // step is 0.015.
            float fixedDt = Time.fixedDeltaTime;
            Assert.Equal("Frozen. Camera still flies.", Say("F2", "P"));
            Vector3 a = S.position;
            Do("hold W 10");
            Assert.True(Time.timeScale == 0f && a != S.position, "camera still flies");
            Assert.Equal("Time 0.75x", Say("P", "Comma"));
            Assert.Equal(0.75f, Time.timeScale);
            Assert.Equal(fixedDt * 0.75f, Time.fixedDeltaTime, 5);
            Do("F5", "click 0.5x");
            // Scale and fixed step are compared exactly here, not to five decimals as above.
            Assert.Equal((0.5f, fixedDt * 0.5f), (Time.timeScale, Time.fixedDeltaTime));
            Start(true);
            Assert.Equal(Refusal, Say("F2", "P", "Period"));
            // The restarted run stands at scale 1 and Period left it there.
            Assert.Equal(1f, Time.timeScale);
            // F5 opens the panel for the switch and closes it again before P freezes time.
            Do("F5", "click Switches", "click AllowClientTimeControls", "F5", "P");
            Assert.Equal(0f, Time.timeScale);
        }

        /// <summary>
        /// Every body but the player's is held: the Lemurian is pinned, its physics kinematic and
        /// its animation stopped until H thaws it.
        /// </summary>
        [Fact]
        public void J7_HHoldsAllButTheKeptBodyAndThaws()
        {
            CharacterBody lem = Body("Lemurian");
            // The number in brackets is the held count; two spaces precede the kept body's name.
            Assert.Matches(@"^World held \(\d+\)  Commando still moves$", Say("F2", "H"));
            Vector3 at = lem.transform.position;
            Assert.Contains("WORLD HELD (", Do("wait 30", "screen"));
            // Exact equality: a held body must not drift at all over 30 frames.
            Assert.Equal(at, lem.transform.position);
            Assert.True(lem.GetComponent<Rigidbody>().isKinematic && lem.modelLocator.modelTransform.GetComponent<Animator>().speed == 0f);
            Assert.True(Stage.Player.characterMotor.enabled, "the kept body moves");
            Assert.Equal("World thawed", Say("H", "wait 30"));
            // Thawed, the Lemurian moves on in positive x within 30 frames and its rigidbody is
            // dynamic again.
            Assert.True(lem.transform.position.x > at.x && !lem.GetComponent<Rigidbody>().isKinematic);
            Start(true);
            Assert.Equal(Refusal, Say("F2", "H"));
            Assert.False(D.Freeze.Active);
        }

        /// <summary>
        /// Two keys are recorded and a third trimmed, the shot is shortened, and playback is
        /// checked for an eased start, exact landing, cancel and the two-key minimum.
        /// </summary>
        [Fact]
        public void J8_KeysRecordAShotThatPlaysEasedToItsEnd()
        {
            Do("F2", "K");
            Vector3 k1 = S.position;
            // Strafing with D between the two K presses makes k1 and k2 differ.
            Do("hold D 20", "wait 40", "K");
            Vector3 k2 = S.position;
            Assert.Equal("Keyframe removed, 2 left", Say("K", "Backspace"));
            Assert.Equal("Duration 2s", Say("Minus", "Minus", "Minus", "Minus"));
            Assert.Equal("Playing 2s", Say("G", "wait 30"));
            // Midpoint after 60 frames and completion after 121 mean about 120 frames for 2s, so
            // linear travel at frame 30 would be a quarter; the 0.15 cap demands a slower start.
            Assert.InRange(Vector3.Distance(k1, S.position) / Vector3.Distance(k1, k2), 0.01f, 0.15f); // eased start
            Do("wait 30");
            // At half time the camera must be within 0.05 of the midpoint between the keys.
            Near((k1 + k2) / 2f, S.position, 0.05f);
            Assert.Equal("Shot complete", Say("wait 61"));
            Near(k2, S.position, 1e-4f);
            // A movement key during playback cancels it.
            Assert.Equal("Playback canceled", Say("G", "hold W 3"));
            // After Delete, G finds fewer than two keys.
            Assert.Equal("Need at least 2 keyframes", Say("Delete", "G"));
        }

        /// <summary>
        /// Empty states answer first; then F8 must write a file under the shots folder and F9 must
        /// restore the same key positions.
        /// </summary>
        [Fact]
        public void J9_F8SavesTheShotAsJsonAndF9LoadsItBack()
        {
            Assert.Equal("Nothing to save", Say("F2", "F8"));
            Assert.Equal("No saved shots yet", Say("F9"));
            // The reply is "Saved " plus the file name, so cutting that prefix leaves the name.
            string file = Say("K", "hold D 20", "wait 30", "K", "F8").Substring("Saved ".Length);
            Assert.True(File.Exists(Path.Combine(Stage.ConfigDir, "MachinimaTools", "shots", file)), file);
            Vector3[] saved = D.Current.keys.Select(k => k.pos).ToArray();
            // The name comes without its extension; 6s is a duration this test never changed.
            Assert.Equal($"Loaded {Path.GetFileNameWithoutExtension(file)} (2 keys, 6s)", Say("Delete", "F9"));
            Assert.Equal(saved, D.Current.keys.Select(k => k.pos));
        }

        /// <summary>
        /// T locks the aim on each living body in turn with damping and lead, the mouse is ignored
        /// while locked, and Y gives it back.
        /// </summary>
        [Fact]
        public void J10_TLocksAimOnLivingBodiesAndYReleases()
        {
            Do("F2");
            // T steps through three living bodies in this order and wraps after the third, so five
            // presses end on the Lemurian.
            Assert.Equal(new[] { "Commando  (1/3)", "Lemurian  (2/3)", "Beetle  (3/3)", "Commando  (1/3)", "Lemurian  (2/3)" },
                Enumerable.Range(0, 5).Select(_ => Say("T").Replace("Tracking ", "")));
            CharacterBody lem = Body("Lemurian");
            // As a local function, each call uses the Lemurian's current core; the aim point is
            // 1.2 units above it.
            Vector3 head() => lem.corePosition + Vector3.up * 1.2f;
            // Just after locking the aim is still off target, which shows damping rather than a
            // snap.
            Assert.True(LooksAt(head()) < 0.999f, "damped, not snapped");
            Do("wait 60", "mouse 5 0 10");
            // After 60 frames the aim is within about 0.6 degrees of the point even though the
            // mouse moved.
            Assert.True(LooksAt(head()) > 0.99995f, "on the headroom, mouse locked out");
            Assert.True(Yaw(S) > Quaternion.LookRotation(head() - S.position).eulerAngles.y, "leads the motion");
            Assert.Equal("Aim released", Say("Y", "mouse 5 0 10"));
            // Released, the mouse turns the view more than about 26 degrees off the point.
            Assert.True(LooksAt(head()) < 0.9f, "mouse free again");
        }

        /// <summary>
        /// U cycles follow, orbit and mount on the chosen target, and B and the panel grid pick the
        /// mount point.
        /// </summary>
        [Fact]
        public void J11_RigsFollowOrbitAndMountTheTarget()
        {
            Assert.Equal("Need a target (T)", Say("F2", "U"));
            Transform bt = Body("Beetle").transform, head = bt.GetComponentsInChildren<Transform>().First(t => t.name == "head");
            Vector3 back = S.position - bt.position; // no CharacterDirection: the bearing it was seen from
            back.y = 0f;
            // Three T presses pick the Beetle, third in the order from J10; 180 frames let follow
            // settle.
            Assert.StartsWith("FOLLOW", Say("T", "T", "T", "U", "wait 180"));
            // Follow sits 8 units back along the flat bearing and 2.5 units up.
            Near(bt.position + back.normalized * 8f + Vector3.up * 2.5f, S.position, 0.05f);
            float bearing = Quaternion.LookRotation(S.position - bt.position).eulerAngles.y;
            Assert.StartsWith("ORBIT", Say("U", "wait 60"));
            // In 60 frames of orbit the bearing must move by more than 5 degrees.
            Assert.True(Mathf.DeltaAngle(bearing, Quaternion.LookRotation(S.position - bt.position).eulerAngles.y) > 5f);
            Assert.InRange(Vector3.Distance(S.position, bt.position + Vector3.up * 2.5f), 7.5f, 8.5f);
            Assert.StartsWith("Mount: head  (1/", Say("U", "wait 10"));
            // A third U mounts within half a unit of the head bone.
            Assert.True(Vector3.Distance(S.position, head.position) < 0.5f);
            Assert.StartsWith("Mount: chest  (2/", Say("B"));
            Assert.StartsWith("Mounted on head", Say("F5", "click Mount", "click Helmet", "click pelvis", "wait 10"));
            // The grid pick is checked against the head's grandparent, which the test labels
            // pelvis.
            Assert.True(Vector3.Distance(S.position, head.parent.parent.position) < 0.5f, "grid: pelvis");
        }

        /// <summary>
        /// Focus, rack and tracking write depth of field, and motion blur, on a single volume.
        /// </summary>
        [Fact]
        public void J12_LensDrivesOneGlobalVolumeOnTheGamesLayer()
        {
            Assert.Equal("Need a target to rack onto", Say("F2", "R"));
            // Single fails if the scene has no volume or more than one.
            PostProcessVolume v = Assert.Single(Object.FindObjectsOfType<PostProcessVolume>());
            Assert.True(v.isGlobal && v.weight == 1f && v.gameObject.layer == 20);
            var dof = v.sharedProfile.settings.OfType<DepthOfField>().Single();
            var blur = v.sharedProfile.settings.OfType<MotionBlur>().Single();
            // Defaults: motion blur on at a 180 degree shutter, depth of field off.
            Assert.True(blur.active && blur.shutterAngle.value == 180f && !dof.active);
            Assert.Equal(("Focus: manual", true, 12f), (Say("F"), dof.active, dof.focusDistance.value));
            CharacterBody lem = Body("Lemurian");
            Do("T", "T", "R");
            // Two T presses pick the Lemurian; the rack target is the camera's distance to its
            // core.
            float rackTo = Vector3.Distance(S.position, lem.corePosition);
            // The format keeps at most one decimal and drops a trailing zero: 7.46 shows as "7.5",
            // 7.0 as "7".
            Assert.StartsWith($"Racking 12m to {rackTo:0.#}m", D.LastMessage);
            Do("wait 80");
            Assert.Equal(rackTo, dof.focusDistance.value, 1);
            Assert.Equal("Focus: tracking target", Say("F", "wait 60"));
            Assert.Equal(Vector3.Distance(S.position, lem.corePosition), dof.focusDistance.value, 1);
            Assert.Equal("Depth of field off", Say("F"));
            // Comma sets 0.75x as in J6; the shutter check that follows is 180 / 0.75 = 240.
            Do("Comma");
            Assert.False(dof.active);
            Assert.Equal(240f, blur.shutterAngle.value, 2); // 180 degrees at 0.75x
        }

        /// <summary>
        /// Dolly zoom keeps tan(fov/2) times subject distance fixed while the camera moves or the
        /// lens zooms, and in orbit the zoom stays where it is put.
        /// </summary>
        [Fact]
        public void J13_DollyZoomHoldsSubjectSize()
        {
            Assert.Equal("Need a target for dolly zoom", Say("F2", "N"));
            Vector3 core = Body("Beetle").corePosition;
            // Half the frame height at the subject's distance, e.g. fov 60 at 10 units gives about
            // 5.77.
            float Size() => Mathf.Tan(S.fov * 0.5f * Mathf.Deg2Rad) * Vector3.Distance(S.position, core);
            // Three T presses pick the Beetle; 60 frames settle before N.
            Assert.Equal("Dolly zoom on. Subject size locked.", Say("T", "T", "T", "wait 60", "N"));
            float size = Size(), fov = S.fov, dist = Vector3.Distance(S.position, core);
            Do("hold S 30", "wait 30");
            // Backing off more than 2 units must narrow the view by over 5 degrees.
            Assert.True(Vector3.Distance(S.position, core) > dist + 2f && S.fov < fov - 5f);
            Assert.Equal(size, Size(), 3);
            Do("hold RightBracket 30");
            // Widening by key is allowed and size still holds, so the camera must have moved in.
            Assert.True(S.fov > fov);
            Assert.Equal(size, Size(), 3);
            // In orbit the zoom stands once the rig settles: the flat radius is set under the orbit's height.
            Do("U", "wait 60", "U", "wait 120", "hold RightBracket 30");
            fov = S.fov;
            Do("wait 120");
            // After 120 more frames the field of view stays within half a degree of its value
            // after the key.
            Assert.InRange(S.fov, fov - 0.5f, fov + 0.5f);
            Assert.Equal("Dolly zoom off", Say("N"));
        }
    }
}
