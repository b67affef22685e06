/*
 * Saves the game screen as PNG files under a captures folder in the BepInEx config path, either as
 * one still or as a numbered frame sequence. A still sets a pending counter that Hiding exposes,
 * and a coroutine grabs the screenshot at end of frame and clears the counter one frame later.
 * StartSequence pins Time.captureFramerate and starts RecordLoop. Each frame, RecordLoop copies
 * the screen into a reused render texture and requests an async GPU readback. OnReadback hands
 * flipping, encoding and writing to the thread pool, while _pending counts writes in flight across
 * threads and throttles the loop.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;

namespace MachinimaTools
{
    // Status, paths. Stills grab once. Sequences capture every frame.
    internal class Capture : MonoBehaviour
    {
        /// <summary>
        /// Folder of the current sequence, set by StartSequence and used to build each frame path.
        /// </summary>
        private string _dir;
        /// <summary>
        /// Set to 2 by Still and reset to 0 by GrabStill; any value above zero makes Hiding true.
        /// </summary>
        private int _stillPending;
        /// <summary>
        /// Framerate in effect before recording, put back by StopSequence.
        /// </summary>
        private int _defaultCaptureFramerate;
        private float _startedAt;
        /// <summary>
        /// Reused across frames and recreated only when the screen size changes.
        /// </summary>
        private RenderTexture _rt;
        /// <summary>
        /// Raised on the main thread and lowered on readback error or on a pool thread, so it is
        /// only changed through Interlocked.
        /// </summary>
        private int _pending;
        private bool _flip;
        private Coroutine _loop;

        public static Capture Instance { get; private set; }

        public bool Recording { get; private set; }
        public int Frames { get; private set; }
        public int Pending => _pending;
        public bool Hiding => Recording || _stillPending > 0;
        public float Elapsed => Recording ? Time.unscaledTime - _startedAt : 0f;

        private void Awake()
        {
            Instance = this;
            _flip = SystemInfo.graphicsUVStartsAtTop;
        }

        private void OnDestroy()
        {
            // Stops first so the saved captureFramerate is restored before the object goes away.
            if (Recording) StopSequence();
            if (_rt != null) { _rt.Release(); Destroy(_rt); }
            if (Instance == this) Instance = null;
        }

        public static string Root
        {
            get
            {
                string d = Path.Combine(Paths.ConfigPath, "MachinimaTools", "captures");
                // The folder is created on demand, so each caller gets an existing path.
                if (!Directory.Exists(d)) Directory.CreateDirectory(d);
                return d;
            }
        }

        public string Still()
        {
            // Set before the coroutine starts, so Hiding is already true on this frame.
            _stillPending = 2;
            string name = "still_" + DateTime.Now.ToString("MMdd_HHmmss") + ".png";
            StartCoroutine(GrabStill(Path.Combine(Root, name)));
            return "Shot " + name;
        }

        // Wait for the frame to finish
        private IEnumerator GrabStill(string path)
        {
            // Waits until the current frame has rendered before requesting the screenshot.
            yield return new WaitForEndOfFrame();
            // Supersize is clamped, e.g. a setting of 20 becomes 8 and 0 becomes 1.
            ScreenCapture.CaptureScreenshot(path, Mathf.Clamp(Cfg.StillSupersize.Value, 1, 8));
            // Keeps _stillPending set for one more end of frame after the capture request.
            yield return new WaitForEndOfFrame();
            _stillPending = 0;
            Log.Info("Saved " + path);
        }

        public string StartSequence()
        {
            // The same call toggles, so a second press stops a running sequence.
            if (Recording) return StopSequence();

            _dir = Path.Combine(Root, "seq_" + DateTime.Now.ToString("MMdd_HHmmss"));
            Directory.CreateDirectory(_dir);

            // The previous rate is saved before being overridden.
            _defaultCaptureFramerate = Time.captureFramerate;
            // captureFramerate runs a fixed timestep. deltaTime is always exactly 1/rate.
            Time.captureFramerate = Mathf.Clamp(Cfg.CaptureFps.Value, 1, 240);

            Frames = 0;
            _pending = 0;
            _startedAt = Time.unscaledTime;
            Recording = true;
            _loop = StartCoroutine(RecordLoop());
            Log.Info($"Recording to {_dir} at {Time.captureFramerate}fps");
            return $"REC {Time.captureFramerate}fps. {Cfg.KeySequence.Value} or Esc to stop.";
        }

        public string StopSequence()
        {
            if (!Recording) return "Not recording";
            // Clearing Recording first makes the loop exit at its next check.
            Recording = false;
            if (_loop != null) StopCoroutine(_loop);
            Time.captureFramerate = _defaultCaptureFramerate;
            Log.Info($"Sequence done: {Frames} frames in {_dir}");
            // Writes still queued on the pool keep running after the stop.
            return $"Stopped. {Frames} frames" +
                   (_pending > 0 ? $", {_pending} still writing" : "");
        }

        private IEnumerator RecordLoop()
        {
            var wait = new WaitForEndOfFrame();
            while (Recording)
            {
                yield return wait;
                
                // StopSequence may have run during the wait.
                if (!Recording) yield break;
                // time limit if needed
                if (Cfg.CaptureMaxSeconds.Value > 0 && Elapsed > Cfg.CaptureMaxSeconds.Value)
                {
                    // With CaptureMaxSeconds set to 10, the first frame with Elapsed above 10
                    // stops the sequence; 0 disables the limit.
                    var d = Director.Instance;
                    if (d != null) d.Notify(StopSequence() + " (time limit)");
                    yield break;
                }
                // drop a frame if too many writes are pending
                if (_pending > 8) continue;

                // copy the window to a render texture so we can read it,
                // send the readback, save as png on the thread pool
                int w = Screen.width, h = Screen.height;
                if (_rt == null || _rt.width != w || _rt.height != h)
                {
                    if (_rt != null) _rt.Release();
                    _rt = new RenderTexture(w, h, 0, RenderTextureFormat.ARGB32);
                    _rt.Create();
                }
                ScreenCapture.CaptureScreenshotIntoRenderTexture(_rt);
                // Frames only advances for captured frames, so frames dropped by the pending limit
                // leave no gaps in the numbering.
                string path = Path.Combine(_dir, $"{Frames:D5}.png");
                Frames++;
                // Counted before the request so the throttle sees readbacks still on the GPU.
                Interlocked.Increment(ref _pending);
                AsyncGPUReadback.Request(_rt, 0, TextureFormat.RGBA32,
                    req => OnReadback(req, path, w, h));
            }
        }

        // RenderTexture -> gpu, then gpu -> here, then disk
        private void OnReadback(AsyncGPUReadbackRequest req, string path, int w, int h)
        {
            if (req.hasError)
            {
                // No pool work is queued on error, so the count is released here.
                Interlocked.Decrement(ref _pending);
                Log.Warn("Readback failed for " + path);
                return;
            }

            // Copied into a managed array that the pool thread owns.
            byte[] pixels = req.GetData<byte>().ToArray();
            bool flip = _flip;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    if (flip) FlipRows(pixels, w, h);
                    byte[] png = ImageConversion.EncodeArrayToPNG(
                        pixels, UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_UNorm,
                        (uint)w, (uint)h, 0);
                    File.WriteAllBytes(path, png);
                }
                catch (Exception e)
                {
                    Log.Warn("Frame write failed: " + e.Message);
                }
                finally
                {
                    // Runs on failure too, so a bad write cannot leave the throttle stuck above 8.
                    Interlocked.Decrement(ref _pending);
                }
            });
        }

        // RGBA32 is stored top row first, so a flipped readback needs the
        // rows reversed before EncodeArrayToPNG. Uses a single row temp.
        private static void FlipRows(byte[] px, int w, int h)
        {
            // Four bytes per pixel, e.g. w = 1920 gives 7680 bytes.
            int row = w * 4;
            byte[] tmp = new byte[row];
            // Swaps rows from both ends inward; with h = 5 it swaps 0↔4 and 1↔3 and leaves row 2
            // alone.
            for (int y = 0, bot = h - 1; y < bot; y++, bot--)
            {
                int a = y * row;
                int b = bot * row;
                Buffer.BlockCopy(px, a, tmp, 0, row);
                Buffer.BlockCopy(px, b, px, a, row);
                Buffer.BlockCopy(tmp, 0, px, b, row);
            }
        }
    }
}
