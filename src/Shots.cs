using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;

namespace MachinimaTools
{
    /// <summary>
    /// One keyframe. Poses only, no clips: position, rotation, FOV and lens.
    /// </summary>
    [Serializable]
    public class Key
    {
        public Vector3 pos;
        public float yaw;
        public float pitch;
        public float roll;
        public float fov;
        public float focus;       // 0 = unset
        public float aperture;    // 0 = unset
        /// <summary>
        /// A cut on keys[0] has no effect: HasCuts and SectionEnd only look at keys after the
        /// first.
        /// </summary>
        public bool cut;          // a hard cut INTO this key from the one before it
    }

    /// <summary>
    /// A sequence of poses plus the timing between them.
    /// </summary>
    [Serializable]
    public class Shot
    {
        public string name = "untitled";
        public float duration = 6f;       // seconds end to end
        public bool loop;
        /// <summary>
        /// closed only takes effect when the shot has no cuts. A shot with cuts always uses open
        /// run timing.
        /// </summary>
        public bool closed = false;   // join the last key back to the first
        public bool easeEnds = true;      // zero velocity at both ends of each run
        public List<Key> keys = new List<Key>();

        public int Count => keys?.Count ?? 0;
        public bool Playable => Count >= 2;

        public void Add(Key k)
        {
            keys.Add(k);
            // Every key after the first is rewritten to within 180° of the key before it, so
            // interpolation turns the short way.
            UnwrapAngles();
        }

        public void RemoveLast()
        {
            if (Count > 0) keys.RemoveAt(keys.Count - 1);
        }

        public void UnwrapAngles()
        {
            for (int i = 1; i < keys.Count; i++)
            {
                keys[i].yaw = Unwrap(keys[i - 1].yaw, keys[i].yaw);
                keys[i].pitch = Unwrap(keys[i - 1].pitch, keys[i].pitch);
                keys[i].roll = Unwrap(keys[i - 1].roll, keys[i].roll);
            }
        }

        private static float Unwrap(float prev, float next)
        {
            while (next - prev > 180f) next -= 360f;
            while (next - prev < -180f) next += 360f;
            // Example: prev 170, next -170 → 190, a 20° step rather than -340°.
            return next;
        }

        public bool HasCuts
        {
            get
            {
                for (int i = 1; i < keys.Count; i++) if (keys[i].cut) return true;
                return false;
            }
        }

        /// <summary>
        /// The last key of the continuous run starting at `key`: the keys after it
        /// until the next cut. A shot with no cuts has one run covering all of it.
        /// </summary>
        private int SectionEnd(int key)
        {
            // Example: five keys with a cut on key 3 gives SectionEnd(0) = 2 and SectionEnd(3) =
            // 4.
            int end = key;
            while (end + 1 < keys.Count && !keys[end + 1].cut) end++;
            return end;
        }

        /// <summary>
        /// Segments in a run: gaps between keys, at least one.
        /// </summary>
        private static int Segments(int start, int end) => Mathf.Max(1, end - start);

        /// <summary>
        /// A closed shot of N keys has N segments, the last one returning to the first. Otherwise
        /// each run adds max(1, keys - 1), so a single-key run still takes one segment of time.
        /// Five keys with a cut at 3 → 2 + 1 = 3.
        /// </summary>
        private int TotalSegments()
        {
            if (closed && !HasCuts) return Count;
            int total = 0;
            for (int start = 0; start < Count; start = SectionEnd(start) + 1)
                total += Segments(start, SectionEnd(start));
            return total;
        }

        /// <summary>
        /// Where key i sits on the 0..1 timeline, under the same parameter the
        /// playback spline uses.
        /// </summary>
        public float KeyTime(int i)
        {
            if (Count < 2) return 0f;
            float total = TotalSegments();
            if (closed && !HasCuts) return i / total;

            int before = 0;
            int start = 0;
            while (start < Count)
            {
                int end = SectionEnd(start);
                if (i <= end)
                {
                    float segment = end > start ? i - start : 0;
                    // Playback eases each run with a smoothstep; the key sits where that reaches it.
                    if (easeEnds && end > start)
                        segment = (0.5f - Mathf.Sin(Mathf.Asin(1f - 2f * segment / Segments(start, end)) / 3f)) * Segments(start, end);
                    // The linear fraction y is put through the inverse of smoothstep, n = 0.5 -
                    // sin(asin(1 - 2y) / 3). Key 1 of a 3-segment run gives y = 1/3 → n ≈ 0.387,
                    // so it sits at about 1.16 segments.
                    return (before + segment) / total;
                }
                before += Segments(start, end);
                start = end + 1;
            }
            // An index past the last key gives 1.
            return 1f;
        }

        /// <summary>Pose at normalised time 0..1.</summary>
        public Key Evaluate(float t) => Evaluate(t, out int section);

        /// <summary>
        /// Pose at normalised time 0..1, Catmull-Rom through the keys.
        ///
        /// `section` comes back as the index of the continuous run the pose is on, so
        /// callers can tell a cut where they are drawing a path.
        /// </summary>
        public Key Evaluate(float t, out int section)
        {
            section = 0;
            // An empty shot returns a default Key. One key returns the stored key itself, not a
            // copy.
            if (Count == 0) return new Key();
            if (Count == 1) return keys[0];

            // A looping shot wraps, so 1.25 → 0.25. Otherwise t is clamped to 0..1.
            t = loop ? Mathf.Repeat(t, 1f) : Mathf.Clamp01(t);

            if (closed && !HasCuts)
            {
                float f = t * Count;
                // The Min keeps t = 1 on the last segment. With 4 keys, f = 4 → i = 3 and u = 1,
                // which lands on keys[0].
                int i = Mathf.Min(Mathf.FloorToInt(f), Count - 1);

                Key p0 = keys[(i - 1 + Count) % Count];
                Key p1 = keys[i];
                Key p2 = keys[(i + 1) % Count];
                Key p3 = keys[(i + 2) % Count];
                return Blend(p0, p1, p2, p3, f - i);
            }

            float point = t * TotalSegments();
            int consumed = 0;
            int s = 0;

            while (s < Count)
            {
                int end = SectionEnd(s);
                int segments = Segments(s, end);
                bool last = end == Count - 1;

                // A point exactly on a run boundary stays in the earlier run. The last run takes
                // any remainder.
                if (point > consumed + segments && !last)
                {
                    consumed += segments;
                    s = end + 1;
                    section++;
                    continue;
                }

                // A section of one key has no other key to ease towards.
                if (end == s) return keys[s];

                // A single-key run holds its key for its whole segment of time.
                float local = Mathf.Clamp(point - consumed, 0f, segments);
                if (easeEnds)
                {
                    float n = local / segments;
                    // Smoothstep across the whole run gives zero velocity at each end of the run:
                    // n = 0.25 → 0.156.
                    local = n * n * (3f - 2f * n) * segments;
                }

                int seg = Mathf.Min(Mathf.FloorToInt(local), segments - 1);
                // The Min on seg makes local == segments evaluate as u = 1 on the final segment
                // rather than past the end key.
                float u = local - seg;

                // Neighbours are clamped to this section, so nothing blends across a cut.
                return Blend(
                    keys[Mathf.Max(s, s + seg - 1)],
                    keys[s + seg],
                    keys[s + seg + 1],
                    keys[Mathf.Min(end, s + seg + 2)],
                    u);
            }

            return keys[Count - 1];
        }

        /// <summary>
        /// Angles are pulled to within 180° of p1 so a closed loop's wrap from the last key to the
        /// first turns the short way. Focus and aperture blend only when both keys set them;
        /// otherwise they stay 0, meaning unset.
        /// </summary>
        private static Key Blend(Key p0, Key p1, Key p2, Key p3, float u) => new Key
        {
            pos = CatmullRom(p0.pos, p1.pos, p2.pos, p3.pos, u),
            yaw = CatmullRom(
                Near(p1.yaw, p0.yaw), p1.yaw, Near(p1.yaw, p2.yaw), Near(p1.yaw, p3.yaw),
                u),
            pitch = CatmullRom(
                Near(p1.pitch, p0.pitch), p1.pitch, Near(p1.pitch, p2.pitch), Near(p1.pitch, p3.pitch),
                u),
            roll = CatmullRom(
                Near(p1.roll, p0.roll), p1.roll, Near(p1.roll, p2.roll), Near(p1.roll, p3.roll),
                u),
            fov = CatmullRom(p0.fov, p1.fov, p2.fov, p3.fov, u),
            focus = p1.focus > 0f && p2.focus > 0f
                ? Mathf.Lerp(p1.focus, p2.focus, u * u * (3f - 2f * u)) : 0f,
            aperture = p1.aperture > 0f && p2.aperture > 0f
                ? Mathf.Lerp(p1.aperture, p2.aperture, u) : 0f,
        };

        private static float Near(float reference, float a)
        {
            while (a - reference > 180f) a -= 360f;
            while (a - reference < -180f) a += 360f;
            return a;
        }

        private static float CatmullRom(float a, float b, float c, float d, float u)
        {
            float u2 = u * u, u3 = u2 * u;
            return 0.5f * (2f * b + (-a + c) * u +
                           (2f * a - 5f * b + 4f * c - d) * u2 +
                           (-a + 3f * b - 3f * c + d) * u3);
        }

        private static Vector3 CatmullRom(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float u)
            => new Vector3(CatmullRom(a.x, b.x, c.x, d.x, u),
                           CatmullRom(a.y, b.y, c.y, d.y, u),
                           CatmullRom(a.z, b.z, c.z, d.z, u));

        public static string ShotsDirectory
        {
            get
            {
                string dir = Path.Combine(Paths.ConfigPath, "MachinimaTools", "shots");
                // The folder is created on first access.
                if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
                return dir;
            }
        }

        public string Save()
        {
            // Shot names become file names: only invalid characters are refused,
            // spaces and punctuation are ordinary.
            string safe = string.Join("_", name.Split(Path.GetInvalidFileNameChars()));
            // A name made only of nothing falls back to "untitled".
            if (string.IsNullOrEmpty(safe)) safe = "untitled";
            string path = Path.Combine(ShotsDirectory, safe + ".json");
            File.WriteAllText(path, JsonUtility.ToJson(this, true));
            return path;
        }

        public static List<string> List()
        {
            var names = new List<string>();
            // These are full paths, not shot names, and they are sorted.
            foreach (string f in Directory.GetFiles(ShotsDirectory, "*.json")) names.Add(f);
            names.Sort();
            return names;
        }

        public static Shot Load(string path)
        {
            Shot shot = JsonUtility.FromJson<Shot>(File.ReadAllText(path));
            // A file without a keys array gives null.
            if (shot?.keys == null) return null;
            // Loaded angles are unwrapped again, so hand-edited files interpolate the short way
            // too.
            shot.UnwrapAngles();
            return shot;
        }
    }
}
