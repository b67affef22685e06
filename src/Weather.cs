/*
 * Runs one world-space particle system for a chosen weather kind. Set tears down any previous
 * system, builds and caches a shared material on first use, creates a fresh GameObject and
 * configures it for the kind. Tick, given the camera, keeps the emitter 12 m above the camera and
 * reapplies emission rate and wind from config each call. If the particle object is destroyed
 * elsewhere while a kind is active, the next Tick rebuilds it.
 */
using UnityEngine;

namespace MachinimaTools
{
    internal class Weather : MonoBehaviour
    {
        /// <summary>
        /// None means no particle object; the other kinds each get their own branch in Configure
        /// and rate in BaseRate.
        /// </summary>
        public enum Kind { None, Rain, Snow, Dust, Embers, Ash }

        /// <summary>
        /// Owned particle object and its system. Both are null whenever no weather is running.
        /// </summary>
        private GameObject _go;
        private ParticleSystem _ps;
        /// <summary>
        /// Built once by MakeMaterial and reused by every later Set. Stop does not release it.
        /// </summary>
        private Material _mat;

        /// <summary>
        /// Records the requested kind even after its object is lost, which lets Tick rebuild it.
        /// </summary>
        public Kind Current { get; private set; }

        private void OnDestroy()
        {
            Stop();
        }

        /// <summary>
        /// Shader names tried in order by MakeMaterial, first by scanning loaded shaders and then
        /// through Shader.Find.
        /// </summary>
        private static readonly string[] ShaderNames = { "Particles/Standard Unlit",
            "Legacy Shaders/Particles/Alpha Blended", "Sprites/Default", "UI/Default" };

        /// <summary>
        /// Returns a short status string for display. Asking for the kind already running returns
        /// its name without rebuilding, and Set(None) while nothing runs returns "None", not
        /// "Weather off".
        /// </summary>
        public string Set(Kind k)
        {
            if (k == Current) return Current.ToString();
            // Always clears the old object first, so at most one weather object exists.
            Stop();
            if (k == Kind.None) return "Weather off";

            if (_mat == null) _mat = MakeMaterial();
            // Current stays None on this path, so Tick will not try again every frame.
            if (_mat == null) return "No particle shader available";

            _go = new GameObject("MachinimaTools.Weather");
            _ps = _go.AddComponent<ParticleSystem>();
            _go.GetComponent<ParticleSystemRenderer>().material = _mat;
            // Configure must run after _ps and the renderer material are set, because it reads
            // both.
            Configure(k);
            Current = k;
            return k.ToString();
        }

        public void Stop()
        {
            // Destroy is deferred to the end of the frame. The fields are cleared at once so Tick
            // stops using the object immediately.
            if (_go != null) Destroy(_go);
            _go = null;
            _ps = null;
            Current = Kind.None;
        }

        public void Tick(FreeCamRig cam)
        {
            // Unity's overloaded null check also treats a destroyed system as null. Current is
            // cleared before calling Set, because Set returns early when asked for the kind
            // already current.
            if (_ps == null)
            {
                if (Current != Kind.None) { var k = Current; Current = Kind.None; Set(k); }
                return;
            }

            // Re-centred every call, so particles spawn around the camera while those already
            // alive stay in place in world space.
            _go.transform.position = cam.Position + Vector3.up * 12f;

            var em = _ps.emission;
            // With rain at 1600 and an amount of 0.5, 800 particles are emitted per second. The
            // 6000 cap set in Configure limits the total: rain at amount 5 would need 8000 × 2.5 s
            // = 20000 alive.
            em.rateOverTime = BaseRate(Current) * Cfg.WeatherAmount.Value;

            var vel = _ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.World;
            float wind = Cfg.WeatherWind.Value;
            // Each particle gets a random wind drift: for wind 10, x lies between 7 and 13 m/s and
            // z between 2 and 5 m/s. Negative wind reverses both.
            vel.x = new ParticleSystem.MinMaxCurve(wind * 0.7f, wind * 1.3f);
            vel.z = new ParticleSystem.MinMaxCurve(wind * 0.2f, wind * 0.5f);
        }

        /// <summary>
        /// Particles per second at an amount of 1.
        /// </summary>
        private static float BaseRate(Kind k)
        {
            switch (k)
            {
                case Kind.Rain:
                    return 1600f;
                case Kind.Snow:
                    return 900f;
                case Kind.Dust:
                    return 250f;
                case Kind.Embers:
                    return 120f;
                case Kind.Ash:
                    return 300f;
                default:
                    return 0f;
            }
        }

        private void Configure(Kind k)
        {
            // Module structs write straight through to the system, so setting their fields changes
            // the live particles without reassignment.
            var main = _ps.main;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 6000;
            main.playOnAwake = true;
            main.loop = true;

            var shape = _ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            // Emission box used unless a kind overrides it below.
            shape.scale = new Vector3(50f, 2f, 50f);

            var col = _ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();

            var size = _ps.sizeOverLifetime;
            size.enabled = false;

            var noise = _ps.noise;
            noise.enabled = true;
            noise.frequency = 0.25f;
            noise.strength = new ParticleSystem.MinMaxCurve(0.6f);
            noise.scrollSpeed = new ParticleSystem.MinMaxCurve(0.3f);

            var r = _go.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Billboard;

            // Every kind has startSpeed 0, so motion comes only from gravity, the wind set in Tick
            // and noise. Alpha keys fade each particle in and out over its life.
            switch (k)
            {
                case Kind.Rain:
                    main.startLifetime = 2.5f;
                    main.startSpeed = 0f;
                    main.startSize = new ParticleSystem.MinMaxCurve(0.015f, 0.03f);
                    // A strong pull makes rain fall fast enough to stretch into streaks.
                    main.gravityModifier = 3f;
                    main.startColor = new Color(0.75f, 0.85f, 1f);
                    shape.scale = new Vector3(40f, 1f, 40f);
                    grad.SetKeys(
                        new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                        new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.45f, 0.1f),
                            new GradientAlphaKey(0.45f, 0.9f), new GradientAlphaKey(0f, 1f) });
                    noise.enabled = false;
                    // Stretch mode with zero length scale sizes streaks by speed alone.
                    r.renderMode = ParticleSystemRenderMode.Stretch;
                    r.lengthScale = 0f;
                    r.velocityScale = 0.04f;
                    break;

                case Kind.Snow:
                    main.startLifetime = 9f;
                    main.startSpeed = 0f;
                    main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.12f);
                    main.gravityModifier = 0.06f;
                    main.startColor = Color.white;
                    grad.SetKeys(
                        new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                        new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.9f, 0.1f),
                            new GradientAlphaKey(0.9f, 0.85f), new GradientAlphaKey(0f, 1f) });
                    noise.strength = 1.2f;
                    break;

                case Kind.Dust:
                    main.startLifetime = 14f;
                    main.startSpeed = 0f;
                    main.startSize = new ParticleSystem.MinMaxCurve(0.02f, 0.05f);
                    main.gravityModifier = 0f;
                    main.startColor = new Color(1f, 0.95f, 0.8f);
                    shape.scale = new Vector3(30f, 14f, 30f);
                    grad.SetKeys(
                        new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                        new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.5f, 0.2f),
                            new GradientAlphaKey(0.5f, 0.8f), new GradientAlphaKey(0f, 1f) });
                    noise.strength = 0.4f;
                    break;

                case Kind.Embers:
                    main.startLifetime = 6f;
                    main.startSpeed = 0f;
                    main.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.08f);
                    // Negative gravity makes embers drift upward.
                    main.gravityModifier = -0.05f;
                    main.startColor = new Color(1f, 0.55f, 0.15f);
                    shape.scale = new Vector3(40f, 8f, 40f);
                    grad.SetKeys(
                        new[] { new GradientColorKey(new Color(1f, 0.8f, 0.3f), 0f),
                            new GradientColorKey(new Color(1f, 0.3f, 0.05f), 1f) },
                        new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.1f),
                            new GradientAlphaKey(0f, 1f) });
                    noise.strength = 1.5f;
                    noise.frequency = 0.5f;
                    break;

                case Kind.Ash:
                    main.startLifetime = 12f;
                    main.startSpeed = 0f;
                    main.startSize = new ParticleSystem.MinMaxCurve(0.04f, 0.1f);
                    main.gravityModifier = 0.02f;
                    main.startColor = new Color(0.35f, 0.33f, 0.3f);
                    grad.SetKeys(
                        new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                        new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.8f, 0.15f),
                            new GradientAlphaKey(0f, 1f) });
                    noise.strength = 1f;
                    break;
            }

            // Applied after the switch because each branch fills grad with its own keys.
            col.color = grad;
            // Tick moves the object to the camera on its next call.
            _go.transform.position = Vector3.zero;
            _ps.Play();
        }

        private static Material MakeMaterial()
        {
            // Takes the first ShaderNames entry that matches any loaded shader, so list order sets
            // the preference.
            Shader shader = null;
            var all = Resources.FindObjectsOfTypeAll<Shader>();
            foreach (string name in ShaderNames)
            {
                foreach (var s in all)
                {
                    if (s.name == name) { shader = s; break; }
                }
                if (shader != null) break;
            }

            if (shader == null)
            {
                foreach (string name in ShaderNames)
                {
                    // Shader.Find is wrapped so a throwing lookup moves on to the next name
                    // instead of aborting.
                    try { shader = Shader.Find(name); } catch { shader = null; }
                    if (shader != null) break;
                }
            }

            // Ask the renderers how they are made, use one that has no texture
            if (shader == null)
            {
                foreach (var r in Resources.FindObjectsOfTypeAll<ParticleSystemRenderer>())
                {
                    var m = r.sharedMaterial;
                    if (m != null && m.shader != null && m.mainTexture == null)
                        return new Material(m);
                }
                // The caller turns this null into the "No particle shader available" message.
                Log.Warn("No particle shader found, weather is off");
                return null;
            }

            // Only a shader found by name gets the generated dot texture; a copied renderer
            // material is used as is.
            return new Material(shader) { mainTexture = Dot() };
        }

        // A soft round puff
        private static Texture2D Dot()
        {
            var t = new Texture2D(16, 16, TextureFormat.RGBA32, false);
            for (int y = 0; y < 16; y++)
            {
                for (int x = 0; x < 16; x++)
                {
                    float dx = (x + 0.5f) / 16f - 0.5f;
                    float dy = (y + 0.5f) / 16f - 0.5f;
                    // Alpha falls from the centre and reaches zero at a UV distance of 1/2.2 ≈
                    // 0.45. Pixel (7,7) gives distance 0.044 and alpha about 0.82, while corner
                    // (0,0) gives 0.66 and clamps to 0. Squaring softens the edge.
                    float d = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy) * 2.2f);
                    t.SetPixel(x, y, new Color(1f, 1f, 1f, d * d));
                }
            }
            // Uploads the SetPixel changes to the GPU; without it the texture keeps its initial
            // contents.
            t.Apply();
            return t;
        }
    }
}
