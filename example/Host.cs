/*
 * Drives the game from text commands read on standard input, one per line, stepping the engine a
 * fixed 1/60 s at a time through PlayerLoop.Frame. Each command becomes key presses, mouse moves,
 * clicks, gamepad input, waits or a text dump. For each command the host prints any dump, then the
 * command, the director's last message and the camera pose. Blank lines and lines starting with #
 * are skipped, and pending image writes are waited out before the process exits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using MachinimaTools;
using Rewired;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

namespace Example
{
    /// <summary>Runs typed commands on the stage frame by frame at 60 frames a second, and says what came of each.</summary>
    public sealed class Host
    {
        /// <summary>
        /// Every frame passes this unscaled step to PlayerLoop.Frame, so 60 frames make one second
        /// of unscaled time.
        /// </summary>
        private const float Frame = 1f / 60f;
        private readonly Stage _stage;

        public Host(Stage stage) { _stage = stage; }

        public static void Main(string[] args)
        {
            var host = new Host(Stage.Start(Directory.GetCurrentDirectory(), args.Contains("--client")));
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length > 0 && !line.StartsWith("#")) Console.WriteLine(host.Run(line));
            }
            Settle();
        }

        // Frames run faster than real time here: image writes still in flight finish first, as they would while the game runs on.
        private static void Settle()
        {
            while (Capture.Instance != null && Capture.Instance.Pending > 0) System.Threading.Thread.Sleep(5);
        }

        private static void Frames(int n)
        {
            for (int i = 0; i < n; i++) PlayerLoop.Frame(Frame);
        }

        /// <summary>
        /// The match ignores case, so "space" and "Space" both give KeyCode.Space. A word that
        /// names no KeyCode makes Enum.Parse throw, and nothing in Main catches it.
        /// </summary>
        private static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);

        private static void Hold(IEnumerable<KeyCode> keys, int frames)
        {
            foreach (KeyCode k in keys) Input.Press(k);
            Frames(frames);
            foreach (KeyCode k in keys) Input.Release(k);
        }

        /// <summary>One command; gives back what it prints, ending with the message and the camera's state.</summary>
        public string Run(string command)
        {
            string[] w = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // The last word doubles as a count when there is more than one word and it parses as
            // an integer; otherwise the count is 1. "hold W 30" gives 30, and "wait" alone gives
            // 1.
            int last = w.Length > 1 && int.TryParse(w[^1], out int n) ? n : 1;
            string shown = "";
            switch (w[0])
            {
                // Every word between the command and the last one is a key, and the last word is
                // always the frame count. "hold LeftShift W 30" holds both keys for 30 frames.
                case "hold": Hold(w[1..^1].Select(Key).ToArray(), last); break;
                case "with": Hold(new[] { Key(w[1]), Key(w[2]) }, 1); break;
                case "wait": Frames(last); break;
                case "mouse":
                    // The count applies only with four or more words. For "mouse 5 0" the trailing
                    // 0 parses as a count, but with three words the move still runs once.
                    for (int i = 0; i < (w.Length > 3 ? last : 1); i++)
                    {
                        Input.Mouse(float.Parse(w[1]), float.Parse(w[2]), 0f);
                        Frames(1);
                    }
                    break;
                case "wheel":
                    Input.Mouse(0f, 0f, float.Parse(w[1]));
                    Frames(1);
                    break;
                case "click":
                    // A trailing integer counts only when there are more than two words, so a
                    // label can contain spaces. "click Reset all settings" passes the whole label,
                    // while "click Go 3" passes Go and 3.
                    bool counted = w.Length > 2 && int.TryParse(w[^1], out _);
                    GUI.Click(string.Join(" ", counted ? w[1..^1] : w[1..]), last);
                    Frames(1);
                    break;
                case "pad":
                    // Reflection looks for a public Gamepad field named "button" plus the word,
                    // such as buttonA for "pad A". When there is none, a stick press is used
                    // instead: the left one for LeftStick and the right one for any other word.
                    var button = (Gamepad.Button)typeof(Gamepad).GetField("button" + w[1])?.GetValue(_stage.Pad)
                                 ?? (w[1] == "LeftStick" ? _stage.Pad.left.press : _stage.Pad.right.press);
                    button.Set(true);
                    Frames(1);
                    button.Set(false);
                    break;
                case "stick": Stick(w[1], float.Parse(w[2]), float.Parse(w[3]), w.Length > 4 ? last : 1); break;
                case "screen": shown = Screen(); break;
                case "world": shown = World(); break;
                default: Hold(new[] { Key(w[0]) }, 1); break;
            }
            // The pose is read after the command's frames have run, so it shows where the command
            // left the camera. With no Director the message slot is empty.
            CameraState s = _stage.Rig.currentCameraState;
            return shown + $"{command} | {Director.Instance?.LastMessage} | pos {s.position} rot {s.rotation.eulerAngles} fov {s.fov:0.0}";
        }

        private void Stick(string axis, float x, float y, int frames)
        {
            Gamepad p = _stage.Pad;
            void Set(float sx, float sy)
            {
                switch (axis)
                {
                    case "LeftStick": p.left.value = new Vector2(sx, sy); break;
                    case "RightStick": p.right.value = new Vector2(sx, sy); break;
                    case "DPad": p.pad.value = new Vector2(sx, sy); break;
                    default:
                        // Positive x drives the right trigger and negative x the left, each
                        // floored at zero, and y is ignored. For example, x = -0.6 gives right 0
                        // and left 0.6.
                        p.rightTriggerAxis.value = Mathf.Max(0f, sx);
                        p.leftTriggerAxis.value = Mathf.Max(0f, -sx);
                        break;
                }
            }
            Set(x, y);
            Frames(frames);
            // Zeroing after the last frame keeps the stick or trigger from staying deflected into
            // later commands.
            Set(0f, 0f);
        }

        private static string Screen()
        {
            var sb = new StringBuilder();
            int control = 0;
            foreach (GUI.Drawn d in GUI.Frame)
            {
                string what = d.Kind == "fill" ? d.Color.ToString() : d.Kind == "toggle" ? (d.On ? "[x] " : "[ ] ") + d.Text : d.Text;
                sb.AppendLine($"{(d.Control ? $"#{++control}" : "  ")} {d.Kind,-6} {d.Rect} {what}");
            }
            return sb.ToString();
        }

        private string World()
        {
            var sb = new StringBuilder();
            CameraRigController rig = _stage.Rig;
            sb.AppendLine($"time {Time.timeScale:0.###}x  fixed {Time.fixedDeltaTime:0.####}  cursor {Cursor.lockState}");
            sb.AppendLine($"rig hud {rig.isHudAllowed}  look {rig.isUserLookAllowed}  control {rig.isControlAllowed}  fading {rig.enableFading}  shake {rig.localUserViewer.userProfile.screenShakeScale}");
            // held names the WorldFreeze effects seen on the body: a kinematic rigidbody, a zero
            // animator speed or a disabled motor. A dash means none.
            foreach (CharacterBody b in CharacterBody.readOnlyInstancesList)
            {
                Transform model = b.modelLocator.modelTransform;
                var held = new List<string>();
                if (b.GetComponent<Rigidbody>().isKinematic) held.Add("rigidbody");
                if (model.GetComponent<Animator>().speed == 0f) held.Add("animator");
                if (!b.characterMotor.enabled) held.Add("motor");
                sb.AppendLine($"body {b.name} {(b.healthComponent.alive ? "alive" : "dead")} pos {b.transform.position} invisible {model.GetComponent<CharacterModel>().invisibilityCount} held {(held.Count == 0 ? "-" : string.Join(",", held))}");
            }
            sb.AppendLine($"sun intensity {_stage.Sun.intensity:0.##} colour {_stage.Sun.color} rot {_stage.Sun.transform.eulerAngles} shadows {_stage.Sun.shadows}  ambient {RenderSettings.ambientMode} {RenderSettings.ambientLight}");
            foreach (Light l in UnityEngine.Object.FindObjectsOfType<Light>())
            {
                if (l != _stage.Sun) sb.AppendLine($"light {l.type} intensity {l.intensity:0.##} colour {l.color} enabled {l.enabled} pos {l.transform.position}");
            }
            foreach (PostProcessVolume v in UnityEngine.Object.FindObjectsOfType<PostProcessVolume>())
            {
                sb.Append($"volume weight {v.weight} layer {v.gameObject.layer}");
                // Only active settings of each volume's shared profile are listed, and only fields
                // declared on that setting's own type. Each such field is a parameter object whose
                // "value" field gives the printed number.
                foreach (PostProcessEffectSettings e in v.sharedProfile.settings.Where(e => e.active))
                {
                    sb.Append($"  {e.GetType().Name}:");
                    foreach (FieldInfo f in e.GetType().GetFields().Where(f => f.DeclaringType == e.GetType()))
                        sb.Append($" {f.Name}={f.FieldType.GetField("value").GetValue(f.GetValue(e))}");
                }
                sb.AppendLine();
            }
            foreach (ParticleSystem p in UnityEngine.Object.FindObjectsOfType<ParticleSystem>())
                sb.AppendLine($"particles {p.name} rate {p.emission.rateOverTime.constantMax:0.#} playing {p.isPlaying} pos {p.transform.position}");
            sb.AppendLine($"move {_stage.Player.inputBank.moveVector}");
            // Pending captures finish first, so files still being written appear with their final
            // sizes.
            Settle();
            string dir = Path.Combine(_stage.ConfigDir, "MachinimaTools");
            if (Directory.Exists(dir))
                foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f))
                    sb.AppendLine($"file {Path.GetRelativePath(_stage.ConfigDir, f)} {new FileInfo(f).Length} bytes");
            return sb.ToString();
        }
    }
}
