/*
 * Draws the settings panel with Unity's immediate-mode GUI on every frame it is open, one of eight
 * sections at a time, picked from a row of tabs. Most controls call straight into the Director,
 * its free camera, lighting, weather and Tuner, or write Cfg entries. The Switches and Keys
 * sections are built by reflection over Cfg's public static fields. Update performs key rebinding
 * outside the GUI pass. Closing the panel ends any rebind, may relock the cursor and saves the
 * config.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace MachinimaTools
{
    /// <summary>
    /// The clickable settings panel. One section open at a time; every control is a label, a button or a
    /// toggle. A click on a key setting listens for the next key, and while it listens every key is the panel's.
    /// </summary>
    internal class Menu : MonoBehaviour
    {
        /// <summary>
        /// Set by the Awake of the last Menu to wake. OnDestroy clears it only while it still
        /// points at the Menu being destroyed.
        /// </summary>
        public static Menu Instance { get; private set; }

        /// <summary>
        /// These names are also the cases of the switch in OnGUI. Any value not matched there, Keys
        /// included, draws the key bindings.
        /// </summary>
        private static readonly string[] Sections = { "Camera", "Shot", "Mount", "Light", "Weather", "Tuning", "Switches", "Keys" };
        private static readonly string[] Presets = { "helmet", "bob", "shoulder", "chest", "weapon", "low" };
        private static readonly float[] TimeValues = { 0f, 0.1f, 0.25f, 0.5f, 1f };

        private string _section = "Camera";
        /// <summary>
        /// One scroll offset is shared by every section, so switching sections keeps the previous
        /// scroll position.
        /// </summary>
        private Vector2 _scroll;
        private GUIStyle _box;
        /// <summary>
        /// This is the Cfg entry waiting for a key, and its field name is used in the notice; it is
        /// null when not rebinding.
        /// </summary>
        private ConfigEntry<KeyCode> _listening;
        private string _listeningName;

        public bool Open { get; private set; }

        public bool Listening => _listening != null;

        private void Awake() { Instance = this; }

        private void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        public void Toggle() { SetOpen(!Open); }

        public void SetOpen(bool open)
        {
            Open = open;
            if (open)
            {
                // Opening frees and shows the cursor so the panel can be clicked; nothing is saved
                // on open.
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
                return;
            }
            // Closing always drops a pending rebind, so keys pressed later are not bound.
            _listening = null;
            Director d = Director.Instance;
            // The cursor is relocked only when the director is active with the camera as control
            // focus; otherwise it stays free.
            if (d != null && d.Active && d.FreeCam.Focus == FreeCamRig.ControlFocus.Camera)
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }
            Cfg.Save();
        }

        // The next key pressed becomes the binding; Escape cancels.
        private void Update()
        {
            if (_listening == null) return;
            // Every KeyCode is checked each frame, and the first one in enum order that went down
            // this frame is taken. Only that key is consumed.
            foreach (KeyCode k in Enum.GetValues(typeof(KeyCode)))
            {
                if (k == KeyCode.None || !Input.GetKeyDown(k)) continue;
                if (k == KeyCode.Escape)
                {
                    Notify("Rebinding canceled");
                }
                else
                {
                    _listening.Value = k;
                    Cfg.Save();
                    Notify($"{_listeningName} = {k}");
                }
                // Either outcome ends listening, so one press binds or cancels exactly once.
                _listening = null;
                return;
            }
        }

        private static void Notify(string msg) => Director.Instance?.Notify(msg);

        private void OnGUI()
        {
            Director d = Director.Instance;
            if (!Open || d == null) return;
            // Built here because Unity lets GUI.skin be read only during OnGUI. Padding is 10 left
            // and right, 8 top and bottom.
            if (_box == null) _box = new GUIStyle(GUI.skin.box) { padding = new RectOffset(10, 10, 8, 8) };

            // The panel is a 400-pixel column with 20 pixels spare on the right and 14 above and
            // below. On a 1920×1080 screen it spans x 1500 to 1900 and y 14 to 1066.
            GUILayout.BeginArea(new Rect(Screen.width - 420, 14, 400, Screen.height - 28), _box);
            GUILayout.BeginHorizontal();
            foreach (string s in Sections)
            {
                // A new tab takes effect in this same pass, because the switch below reads
                // _section after the tabs are drawn.
                if (GUILayout.Button(s == _section ? $"[{s}]" : s)) _section = s;
            }
            GUILayout.EndHorizontal();
            _scroll = GUILayout.BeginScrollView(_scroll);
            switch (_section)
            {
                case "Camera": DrawCamera(d); break;
                case "Shot": DrawShot(d); break;
                case "Mount": DrawMount(d); break;
                case "Light": DrawLight(d); break;
                case "Weather": DrawWeather(d); break;
                case "Tuning": DrawTuning(); break;
                case "Switches": DrawSwitches(); break;
                default: DrawKeys(); break;
            }
            GUILayout.EndScrollView();
            GUILayout.EndArea();
        }

        // A label with - and + beside it; gives back -1, 0 or 1.
        private static int Stepper(string label)
        {
            int dir = 0;
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, GUILayout.Width(240));
            // IMGUI buttons return true only on the frame they are clicked, so the result is
            // nonzero for one frame per click.
            if (GUILayout.Button("-")) dir = -1;
            if (GUILayout.Button("+")) dir = 1;
            GUILayout.EndHorizontal();
            return dir;
        }

        private static void DrawCamera(Director d)
        {
            int speed = Stepper($"Move speed  {Cfg.MoveSpeed.Value:0.##} m/s");
            if (speed != 0)
            {
                // The factors 1.25 and 0.8 cancel, so + then - returns to the start: 4 m/s becomes
                // 5, then 4 again. ReloadSpeed lets the free camera take the new value.
                Cfg.MoveSpeed.Value *= speed > 0 ? 1.25f : 0.8f;
                d.FreeCam.ReloadSpeed();
            }

            Overlay overlay = Overlay.Instance;
            if (overlay != null)
            {
                GUILayout.Label($"Guide  {overlay.GuideMode}     matte  {Overlay.MatteNames[overlay.Matte]}");
                GUILayout.BeginHorizontal();
                for (var g = Overlay.Guide.Off; g < Overlay.Guide.Count; g++)
                {
                    if (GUILayout.Button(g.ToString())) overlay.GuideMode = g;
                }
                GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal();
                for (int i = 0; i < Overlay.MatteNames.Length; i++)
                {
                    if (GUILayout.Button(Overlay.MatteNames[i])) overlay.Matte = i;
                }
                GUILayout.EndHorizontal();
            }

            GUILayout.Label($"Time  {Time.timeScale:0.###}x");
            GUILayout.BeginHorizontal();
            foreach (float s in TimeValues)
            {
                if (GUILayout.Button($"{s:0.##}x")) d.SetTime(s);
            }
            GUILayout.EndHorizontal();

            // Toggle returns the state the user left it in. A difference from the current state
            // means it was clicked this frame, and the director's own toggle then flips it.
            if (GUILayout.Toggle(d.SelfHidden, "Hide own model") != d.SelfHidden) d.ToggleHideSelf();
            if (GUILayout.Toggle(d.OthersHidden, "Hide others") != d.OthersHidden) d.ToggleHideOthers();

            if (GUILayout.Button("Reset all settings"))
            {
                Cfg.ResetAll();
                d.FreeCam.ReloadSpeed();
                d.Notify("Settings reset");
            }
        }

        private static void DrawShot(Director d)
        {
            Shot shot = d.Current;
            GUILayout.Label($"{shot.name}  {shot.Count} keys");
            int dur = Stepper($"Duration  {shot.duration:0.##}s");
            // Steps are 1 s, or 0.25 s while Controls.Fine holds, clamped to 0.25–600 s. For
            // example, 0.5 s minus 1 gives -0.5, which is clamped to 0.25.
            if (dur != 0) shot.duration = Mathf.Clamp(shot.duration + dur * (Controls.Fine ? 0.25f : 1f), 0.25f, 600f);
            GUILayout.BeginHorizontal();
            shot.loop = GUILayout.Toggle(shot.loop, "loop");
            shot.closed = GUILayout.Toggle(shot.closed, "closed");
            shot.easeEnds = GUILayout.Toggle(shot.easeEnds, "easeEnds");
            if (GUILayout.Button(d.Playing ? "Stop" : "Play")) d.TogglePlay();
            GUILayout.EndHorizontal();

            int scrub = Stepper($"Play head  {d.PlayHead * 100f:0}%");
            // PlayHead is shown times 100 as a percentage; each step adds 0.05, or 0.01 when fine.
            if (scrub != 0) d.ScrubTo(d.PlayHead + scrub * (Controls.Fine ? 0.01f : 0.05f));

            for (int i = 0; i < shot.Count; i++)
            {
                GUILayout.BeginHorizontal();
                // Rows show one-based numbers, but Go, Set, Cut and Delete receive the zero-based
                // index. The cut mark is shown only from the second key on.
                GUILayout.Label($"Key {i + 1}  {shot.KeyTime(i):0.00}" + (i > 0 && shot.keys[i].cut ? "  cut" : ""), GUILayout.Width(160));
                if (GUILayout.Button("Go")) d.GoToKey(i);
                if (GUILayout.Button("Set")) d.OverwriteKey(i);
                if (GUILayout.Button("Cut")) shot.keys[i].cut = !shot.keys[i].cut;
                if (GUILayout.Button("Delete")) d.DeleteKey(i);
                GUILayout.EndHorizontal();
            }

            for (int i = 1; i <= 9; i++)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label($"Bookmark {i}  " + (d.HasBookmark(i) ? "set" : "empty"), GUILayout.Width(160));
                if (GUILayout.Button("Recall")) d.RecallBookmark(i);
                if (GUILayout.Button("Store")) d.StoreBookmark(i);
                GUILayout.EndHorizontal();
            }

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Save shot")) d.SaveShot();
            if (GUILayout.Button("Load next shot")) d.CycleLibrary();
            GUILayout.EndHorizontal();
        }

        private static void DrawMount(Director d)
        {
            FreeCamRig cam = d.FreeCam;
            GUILayout.BeginHorizontal();
            foreach (string p in Presets)
            {
                // Capitalised so "Chest" the preset is not "chest" the bone.
                if (GUILayout.Button(char.ToUpperInvariant(p[0]) + p.Substring(1))) d.MountPreset(p);
            }
            GUILayout.EndHorizontal();

            // Bone names are laid out four to a row, with the selected index in brackets.
            string[] bones = cam.BoneNames(24);
            for (int row = 0; row < bones.Length; row += 4)
            {
                GUILayout.BeginHorizontal();
                // Mathf.Min ends the last row early when the count is not a multiple of four: 10
                // bones give rows of 4, 4 and 2.
                for (int i = row; i < Mathf.Min(row + 4, bones.Length); i++)
                {
                    if (GUILayout.Button(i == cam.BoneIndex ? $"[{bones[i]}]" : bones[i])) cam.SelectBone(i);
                }
                GUILayout.EndHorizontal();
            }

            GUILayout.Label($"Frame  {Cfg.MountFrame.Value}");
            GUILayout.BeginHorizontal();
            foreach (MountFrame f in Enum.GetValues(typeof(MountFrame)))
            {
                if (GUILayout.Button(f.ToString())) Cfg.MountFrame.Value = f;
            }
            GUILayout.EndHorizontal();
        }

        private static void DrawLight(Director d)
        {
            Lighting lit = d.Lights;
            FreeCamRig cam = d.FreeCam;
            GUILayout.BeginHorizontal();
            for (int i = 0; i < lit.Lights.Count; i++)
            {
                // Each light is named by its type and one-based position; every type other than
                // Spot is labelled Point.
                string name = (lit.Lights[i].Light.type == LightType.Spot ? "Spot " : "Point ") + (i + 1);
                if (GUILayout.Button(i == lit.Selected ? $"[{name}]" : name)) lit.Selected = i;
            }
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Add point")) d.Notify(lit.Add(false, cam));
            if (GUILayout.Button("Add spot")) d.Notify(lit.Add(true, cam));
            if (GUILayout.Button("Move here")) d.Notify(lit.MoveHere(cam));
            if (GUILayout.Button("Remove")) d.Notify(lit.Remove());
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Fixed")) d.Notify(lit.Attach(PlacedLight.Follow.None, cam));
            if (GUILayout.Button("On camera")) d.Notify(lit.Attach(PlacedLight.Follow.Camera, cam));
            if (GUILayout.Button("On target")) d.Notify(lit.Attach(PlacedLight.Follow.Target, cam));
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Selected on / off")) d.Notify(lit.ToggleSelected());
            if (GUILayout.Button("All on / off")) d.Notify(lit.ToggleAll());
            GUILayout.EndHorizontal();

            // The warning appears only when the sun override is on and the lighting found no sun.
            if (Cfg.SunOverride.Value && !lit.SunFound) GUILayout.Label("No sun found on this stage.");
        }

        private static void DrawWeather(Director d)
        {
            GUILayout.Label($"Weather  {d.Sky.Current}");
            GUILayout.BeginHorizontal();
            foreach (Weather.Kind k in Enum.GetValues(typeof(Weather.Kind)))
            {
                if (GUILayout.Button(k.ToString())) d.Notify(d.Sky.Set(k));
            }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label($"Rain shimmer texture  {Look.RainStatus}", GUILayout.Width(240));
            if (GUILayout.Button("Retry")) Look.RetryRain();
            GUILayout.EndHorizontal();
        }

        // Every parameter, grouped by category in the order the categories first appear.
        private static void DrawTuning()
        {
            // The first pass collects categories in first-appearance order. The second pass
            // rescans the whole list for each category, so entries keep their list order even when
            // scattered.
            var categories = new List<string>();
            foreach (Tunable t in Tuner.All)
            {
                if (!categories.Contains(t.Category)) categories.Add(t.Category);
            }
            foreach (string c in categories)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(c, GUILayout.Width(240));
                // The && short-circuits, so no Reset button is drawn for a category without
                // defaults.
                if (Tuner.HasDefaults(c) && GUILayout.Button("Reset")) Tuner.ResetCategory(c);
                GUILayout.EndHorizontal();
                foreach (Tunable t in Tuner.All)
                {
                    if (t.Category != c) continue;
                    int dir = Stepper($"{t.Label}  {t.Display}");
                    if (dir != 0) t.Nudge(dir, Controls.Fine);
                }
            }
        }

        private static IEnumerable<(string, ConfigEntry<T>)> Entries<T>()
        {
            // Every public static field of Cfg whose current value is a ConfigEntry<T> is yielded
            // with its field name. A field holding null or an entry of another type is skipped.
            foreach (FieldInfo f in typeof(Cfg).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                if (f.GetValue(null) is ConfigEntry<T> e) yield return (f.Name, e);
            }
        }

        private static void DrawSwitches()
        {
            foreach (var (name, e) in Entries<bool>())
            {
                e.Value = GUILayout.Toggle(e.Value, name);
            }
        }

        private void DrawKeys()
        {
            foreach (var (name, e) in Entries<KeyCode>())
            {
                GUILayout.BeginHorizontal();
                // Clicking a name starts listening for that entry, replacing any entry already
                // waiting; Update does the binding.
                if (GUILayout.Button(name))
                {
                    _listening = e;
                    _listeningName = name;
                }
                GUILayout.Label(e == _listening ? "press a key, Esc cancels" : e.Value.ToString());
                GUILayout.EndHorizontal();
            }
        }
    }
}
