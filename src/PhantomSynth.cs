/*
 * Synthesizes each named phantom sound as mono float samples and returns it as a Unity AudioClip,
 * building each clip once and then serving it from a cache. Get checks the cache and otherwise
 * calls Build. Build's switch sends voiced calls through VoiceClip, sometimes followed by Echo,
 * and sends every other name to a small generator of its own. Each generator fills a buffer at the
 * fixed 24 kHz rate, mostly from a seeded AvengerVoiceSynth generator and resonators. Every sound
 * Build returns passes through Finish last, so all clips are leveled by the same rule. Each sound
 * seeds its own generator with a fixed number instead of sharing one across sounds.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ParanoiaMod
{
    /// <summary>
    /// Procedural phantom sounds (no files): voiced calls through the shared
    /// body model (<see cref="AvengerVoiceSynth"/>), resonator-excited noise,
    /// ringing partials, harmonic-stack drones and physical clatter models.
    /// </summary>
    internal static class PhantomSynth
    {
        /// <summary>
        /// Sample rate for every clip. All the literal sample counts below assume it: 288 samples
        /// is 12 ms, and 40800 is 1.7 s. Changing it alters their durations unless they are
        /// rewritten too.
        /// </summary>
        private const int Rate = 24000;
        private const double TwoPi = 2.0 * System.Math.PI;
        /// <summary>
        /// Keyed by sound name and holding only clips that built successfully, so a name that fails
        /// is attempted again on every Get.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> Cache = new Dictionary<string, AudioClip>();

        public static AudioClip Get(string name)
        {
            // The extra null test matters in Unity, because a clip destroyed elsewhere compares
            // equal to null. Such a clip falls through, is rebuilt, and replaces the stale entry.
            if (Cache.TryGetValue(name, out AudioClip cached) && cached != null)
            {
                return cached;
            }
            float[] s = null;
            // Any exception from synthesis is logged and becomes a null result instead of reaching
            // the caller.
            try { s = Build(name); }
            catch (System.Exception ex) { Plugin.Log.LogWarning($"Synth sound {name} failed: {ex.Message}"); }
            // Null covers both unknown names (Build's fallthrough) and failures. Neither is
            // cached, and unknown names are not logged.
            if (s == null || s.Length == 0)
            {
                return null;
            }
            // One channel at 24 kHz, not streamed. The clip's sample count is the buffer length,
            // so any tail added by Echo is included.
            cached = AudioClip.Create("Paranoia" + name, s.Length, 1, Rate, false);
            cached.SetData(s, 0);
            // HideAndDontSave keeps the generated clip out of the hierarchy, scene saving and
            // unused-asset unloading, so the reference held in Cache is not released by those
            // routines.
            cached.hideFlags = HideFlags.HideAndDontSave;
            Cache[name] = cached;
            return cached;
        }

        /// <summary>
        /// Every voiced case lays out its breakpoint arrays so that the even-indexed entries run
        /// from 0 up to the clip length given as the first argument. The last seven arguments are
        /// the vibrato array, then lp, bright, the level target, and the attack, hold and decay
        /// values handed to Envelope.
        /// </summary>
        private static float[] Build(string name)
        {
            switch (name)
            {
                // ---- distress calls: one voice model, many personas ----
                case "FarHowl":
                {
                    // long howl: pitch rising then falling, breathy, echoed.
                    float[] c = VoiceClip(3.4f, 41u,
                        new[] { 0f,150f, .6f,230f, 1.6f,330f, 2.6f,300f, 3.4f,190f },
                        new float[][]
                        {
                            new[] { 0f,450f, 1.6f,520f, 3.4f,400f },
                            new[] { 0f,900f, 1.6f,1100f, 3.4f,850f },
                            new[] { 0f,2300f, 3.4f,2300f },
                            new[] { 0f,3300f, 3.4f,3300f },
                        },
                        new[] { 0f,0.1f, 3.4f,0.25f },              // noise
                        new[] { 0f,0f, 3.4f,0.00f },                // sub
                        new[] { 0f,0f, 3.4f,0.0f },                 // am
                        0.0,
                        new[] { 0f,0.9f, 3.4f,0.9f },               // drive
                        new[] { 0f,0.6f, 3.4f,0.6f },               // open quotient
                        0.01, 0.10,                                 // jitter, shimmer
                        new[] { 0f,0.02f, 3.4f,0.03f }, 0.35, 0.10, 0.22, 0.7, 2.2, 0.5);
                    // Three echo taps 7440 samples (0.31 s) apart, at gains 0.5, 0.225 and about
                    // 0.101. The buffer grows by 22320 samples, from 3.4 s to 4.33 s.
                    c = Echo(c, 0.31, 0.45, 3, 0.50);
                    // Finish runs after Echo, so the level it measures includes the echo tail.
                    return Finish(c, 0.12);
                }
                // The two throat-modulated voices pass a nonzero rate (24 here, 38 in WetGrowl)
                // together with a nonzero am array. The other voices pass an all-zero am array and
                // a rate of 0.
                case "LowBellow":
                {
                    // a low bellow: sub octave under the fundamental, throat
                    // modulated at 24 Hz.
                    float[] c = VoiceClip(2.6f, 53u,
                        new[] { 0f,42f, .6f,52f, 1.4f,64f, 2.6f,40f },
                        new float[][]
                        {
                            new[] { 0f,300f, 1.4f,380f, 2.6f,300f },
                            new[] { 0f,600f, 1.4f,720f, 2.6f,560f },
                            new[] { 0f,2200f, 2.6f,2200f },
                            new[] { 0f,3000f, 2.6f,3000f },
                        },
                        new[] { 0f,0.2f, 2.6f,0.35f },
                        new[] { 0f,0.6f, 2.6f,0.6f },               // clear sub
                        new[] { 0f,0.5f, 2.6f,0.5f },
                        24,
                        new[] { 0f,1.8f, 2.6f,1.8f },
                        new[] { 0f,0.5f, 2.6f,0.5f },
                        0.03, 0.20,
                        new[] { 0f,0.02f, 2.6f,0.02f }, 0.3, 0.2, 0.25, 0.25, 1.5, 0.5);
                    return Finish(c, 0.14);
                }
                case "ShrillCall":
                {
                    // bright high-pitched call: formants up toward 4 kHz,
                    // pitch jumping up and down.
                    float[] c = VoiceClip(1.6f, 61u,
                        new[] { 0f,500f, .3f,900f, .55f,640f, .8f,720f, 1.2f,1050f, 1.6f,600f },
                        new float[][]
                        {
                            new[] { 0f,700f, 1.2f,1100f, 1.6f,800f },
                            new[] { 0f,1700f, 1.2f,2300f, 1.6f,1900f },
                            new[] { 0f,3000f, 1.6f,3200f },
                            new[] { 0f,4000f, 1.6f,4000f },
                        },
                        new[] { 0f,0.12f, 1.6f,0.2f },
                        new[] { 0f,0f, 1.6f,0f },
                        new[] { 0f,0f, 1.6f,0f },
                        0.0,
                        new[] { 0f,0.8f, 1.6f,0.8f },
                        new[] { 0f,0.65f, 1.6f,0.65f },
                        0.012, 0.10,
                        new[] { 0f,0.02f, 1.6f,0.025f }, 0.6, 0.4, 0.2, 0.05, 1.0, 0.4);
                    // Two taps 5280 samples (0.22 s) apart, at gains 0.4 and 0.16, adding 0.44 s
                    // to the 1.6 s call.
                    c = Echo(c, 0.22, 0.4, 2, 0.4);
                    return Finish(c, 0.12);
                }
                case "WetGrowl":
                {
                    // a chest growl: dark voiced source at 60-90 Hz, throat
                    // modulated at 38 Hz.
                    float[] c = VoiceClip(1.8f, 71u,
                        new[] { 0f,70f, .6f,92f, 1.2f,80f, 1.8f,60f },
                        new float[][]
                        {
                            new[] { 0f,500f, 1.8f,420f },
                            new[] { 0f,1100f, 1.8f,900f },
                            new[] { 0f,2400f, 1.8f,2400f },
                            new[] { 0f,3300f, 1.8f,3300f },
                        },
                        new[] { 0f,0.25f, 1.8f,0.3f },
                        new[] { 0f,0.4f, 1.8f,0.4f },
                        new[] { 0f,0.6f, 1.8f,0.5f },
                        38,
                        new[] { 0f,1.6f, 1.8f,1.6f },
                        new[] { 0f,0.5f, 1.8f,0.5f },
                        0.03, 0.25,
                        new[] { 0f,0.02f, 1.8f,0.03f }, 0.3, 0.2, 0.25, 0.3, 1.2, 0.35);
                    // LowBellow and WetGrowl finish at an RMS target of 0.14, against 0.11 to 0.13
                    // for the other voices. The 0.9 peak cap in Finish can still hold them lower.
                    return Finish(c, 0.14);
                }
                case "LowMoan":
                {
                    // a low moan rising then falling at 85-130 Hz.
                    float[] c = VoiceClip(2.8f, 83u,
                        new[] { 0f,110f, .8f,130f, 1.8f,120f, 2.8f,85f },
                        new float[][]
                        {
                            new[] { 0f,360f, 1.2f,420f, 2.8f,340f },
                            new[] { 0f,700f, 1.2f,820f, 2.8f,600f },
                            new[] { 0f,2500f, 2.8f,2500f },
                            new[] { 0f,3300f, 2.8f,3300f },
                        },
                        new[] { 0f,0.2f, 2.8f,0.3f },
                        new[] { 0f,0.0f, 2.8f,0.3f },
                        new[] { 0f,0.0f, 2.8f,0.0f },
                        0,
                        new[] { 0f,1.0f, 2.8f,1.0f },
                        new[] { 0f,0.6f, 2.8f,0.6f },
                        0.02, 0.15,
                        new[] { 0f,0.02f, 1.2f,0.035f, 2.8f,0.03f }, 0.35, 0.15, 0.22, 0.5, 1.6, 0.5);
                    return Finish(c, 0.13);
                }
                case "FarScream":
                {
                    // a distant scream: pitch climbing then dropping,
                    // breath and sub growing toward the end.
                    float[] c = VoiceClip(1.5f, 91u,
                        new[] { 0f,380f, .1f,560f, .4f,820f, .9f,760f, 1.5f,480f },
                        new float[][]
                        {
                            new[] { 0f,700f, .6f,850f, 1.5f,700f },
                            new[] { 0f,1200f, .6f,1300f, 1.5f,1100f },
                            new[] { 0f,2800f, 1.5f,2800f },
                            new[] { 0f,3600f, 1.5f,3600f },
                        },
                        new[] { 0f,0.25f, 1.5f,0.5f },
                        new[] { 0f,0.00f, .6f,0.0f, 1.5f,0.5f },
                        new[] { 0f,0.0f, 1.5f,0.0f },
                        0,
                        new[] { 0f,1.3f, 1.5f,1.3f },
                        new[] { 0f,0.65f, 1.5f,0.65f },
                        0.03, 0.20,
                        new[] { 0f,0f, .3f,0.03f, 1.5f,0.03f }, 0.6, 0.4, 0.22, 0.05, 0.9, 0.4);
                    return Finish(c, 0.12);
                }
                case "ShortCry":
                {
                    // a one-syllable distress cry, swift bloom straight to the
                    // screaming register.
                    float[] c = VoiceClip(0.75f, 97u,
                        new[] { 0f,300f, .15f,700f, .75f,350f },
                        new float[][]
                        {
                            new[] { 0f,320f, .2f,380f, .75f,330f },
                            new[] { 0f,2300f, .2f,2200f, .75f,2100f },
                            new[] { 0f,3000f, .75f,3000f },
                            new[] { 0f,3900f, .75f,3900f },
                        },
                        new[] { 0f,0.2f, .75f,0.4f },
                        new[] { 0f,0.0f, .75f,0.3f },
                        new[] { 0f,0f, .75f,0.0f },
                        0,
                        new[] { 0f,1.1f, .75f,1.1f },
                        new[] { 0f,0.65f, .75f,0.65f },
                        0.025, 0.20,
                        new[] { 0f,0.0f, .2f,0.03f, .75f,0.04f }, 0.6, 0.4, 0.22, 0.03, 0.35, 0.25);
                    return Finish(c, 0.12);
                }
                case "LongWail":
                {
                    // three-second wail: swell, hold, fade, with breath
                    // carrying through the held note.
                    float[] c = VoiceClip(3.0f, 103u,
                        new[] { 0f,260f, 1f,420f, 2f,390f, 3f,250f },
                        new float[][]
                        {
                            new[] { 0f,350f, 1f,650f, 2f,600f, 3f,400f },
                            new[] { 0f,800f, 1f,1100f, 2f,1000f, 3f,800f },
                            new[] { 0f,2600f, 3f,2600f },
                            new[] { 0f,3500f, 3f,3500f },
                        },
                        new[] { 0f,0.3f, 3f,0.4f },
                        new[] { 0f,0.0f, 3f,0.2f },
                        new[] { 0f,0f, 3f,0.0f },
                        0,
                        new[] { 0f,0.9f, 3f,0.9f },
                        new[] { 0f,0.7f, 3f,0.7f },
                        0.02, 0.15,
                        new[] { 0f,0.02f, 1f,0.045f, 3f,0.04f }, 0.45, 0.2, 0.2, 0.6, 1.9, 0.6);
                    return Finish(c, 0.11);
                }
                case "EchoScream":
                {
                    // a scream folded through a multi-tap echo.
                    float[] c = VoiceClip(1.8f, 111u,
                        new[] { 0f,340f, .1f,520f, .5f,740f, 1.1f,690f, 1.8f,420f },
                        new float[][]
                        {
                            new[] { 0f,650f, .7f,800f, 1.8f,650f },
                            new[] { 0f,1150f, .7f,1250f, 1.8f,1050f },
                            new[] { 0f,2700f, 1.8f,2700f },
                            new[] { 0f,3500f, 1.8f,3500f },
                        },
                        new[] { 0f,0.25f, 1.8f,0.5f },
                        new[] { 0f,0.0f, .7f,0.0f, 1.8f,0.6f },
                        new[] { 0f,0.0f, 1.8f,0.0f },
                        0,
                        new[] { 0f,1.2f, 1.8f,1.2f },
                        new[] { 0f,0.65f, 1.8f,0.65f },
                        0.03, 0.20,
                        new[] { 0f,0.0f, .3f,0.03f, 1.8f,0.03f }, 0.55, 0.4, 0.22, 0.06, 1.1, 0.45);
                    // Three taps 8160 samples (0.34 s) apart, at 0.55, 0.275 and 0.1375. They add
                    // 1.02 s, so the clip ends near 2.82 s.
                    c = Echo(c, 0.34, 0.5, 3, 0.55);
                    return Finish(c, 0.12);
                }
                case "AnimalShriek":
                {
                    // shorter and higher: fast bloom and slow decay.
                    float[] c = VoiceClip(1.2f, 117u,
                        new[] { 0f,900f, .1f,1500f, .5f,1300f, 1.2f,800f },
                        new float[][]
                        {
                            new[] { 0f,900f, 1.2f,850f },
                            new[] { 0f,2200f, 1.2f,2000f },
                            new[] { 0f,3300f, 1.2f,3300f },
                            new[] { 0f,4300f, 1.2f,4300f },
                        },
                        new[] { 0f,0.3f, 1.2f,0.45f },
                        new[] { 0f,0.0f, 1.2f,0.4f },
                        new[] { 0f,0.0f, 1.2f,0.0f },
                        0,
                        new[] { 0f,1.6f, 1.2f,1.6f },
                        new[] { 0f,0.7f, 1.2f,0.7f },
                        0.03, 0.20,
                        new[] { 0f,0.0f, .3f,0.03f, 1.2f,0.04f }, 0.8, 0.7, 0.22, 0.03, 0.7, 0.3);
                    // Two taps 6240 samples (0.26 s) apart, at 0.4 and 0.18, stretching 1.2 s to
                    // 1.72 s.
                    c = Echo(c, 0.26, 0.45, 2, 0.4);
                    return Finish(c, 0.12);
                }

                // ---- prop clatter and ambience: physical models ----
                case "ClickChatter": return ClickChatter();
                case "VentScrabble": return VentScrabble();
                case "PipeTicks": return PipeTicks();
                case "VentWhoosh": return VentWhoosh();
                case "FarThump": return FarThump();
                case "LightBuzz": return LightBuzz();
                case "WindGust": return WindGust();
                case "LowDrone": return LowDrone();
                case "TwigSnap": return TwigSnap();
                // The three bare-step variants differ only in seed, starting thud pitch, slap
                // lowpass coefficient and click level.
                case "BareStepA": return BareStep(191u, 110.0, 0.12, 0.25);
                case "BareStepB": return BareStep(193u, 122.0, 0.14, 0.20);
                case "BareStepC": return BareStep(197u, 96.0, 0.10, 0.30);
                case "HeavyStepA": return HeavyStep(199u, 58.0);
                case "HeavyStepB": return HeavyStep(211u, 66.0);
                case "Shuffle": return Shuffle();
            }
            // Unknown names end here; Get turns this into a null return without caching or
            // logging.
            return null;
        }

        /// <summary>A voice through the shared body model, leveled to the
        /// target, then shaped by an attack/hold/decay envelope and
        /// soft-clipped.</summary>
        private static float[] VoiceClip(float seconds, uint seed,
            float[] f0, float[][] forms, float[] noise, float[] sub, float[] am,
            double amRate, float[] drive, float[] oq,
            double jitter, double shimmer, float[] vib, double lp, double bright,
            double target, double attack, double hold, double decay)
        {
            // Truncating cast: 3.4 s at 24 kHz gives 81600 samples.
            int len = (int)(seconds * Rate);
            // A fresh generator per voice, seeded with the case's number, so one voice's draws do
            // not shift another's.
            var rng = new AvengerVoiceSynth.Rng(seed);
            float[] b = AvengerVoiceSynth.Voice(
                len, rng, f0, forms, noise, sub, am, amRate, drive, oq,
                jitter, shimmer, vib,
                lp, bright);
            // The body output is leveled first (target, with 0.9 as Level's third argument) and
            // DC-blocked second. Only after that is it enveloped and soft-clipped.
            b = AvengerVoiceSynth.DcBlock(AvengerVoiceSynth.Level(b, target, 0.9));
            for (int i = 0; i < len; i++)
            {
                // Tanh keeps every sample strictly inside -1..1 and rounds peaks instead of
                // cutting them flat. The envelope scales the signal before the curve, so sections
                // with a higher envelope saturate more.
                b[i] = (float)System.Math.Tanh(b[i] * AvengerVoiceSynth.Envelope(i, attack, hold, decay));
            }
            return b;
        }

        /// <summary>
        /// Shifts and halves Noise, mapping a value in -1..1 onto 0..1. The generators use it to
        /// pick values inside ranges, e.g. 2400 + 800·U01 gives a pitch from 2400 to 3200 Hz.
        /// </summary>
        private static double U01(AvengerVoiceSynth.Rng rng) { return (rng.Noise() + 1.0) * 0.5; }

        /// <summary>
        /// Not a recursive delay: every tap is a scaled copy of the dry input only. fb therefore
        /// just sets the ratio between successive tap gains, starting at mix. The output is longer
        /// by taps × delay. A delay shorter than one sample (d = 0) stacks all taps on the dry
        /// signal.
        /// </summary>
        private static float[] Echo(float[] x, double delay, double fb, int taps, double mix)
        {
            int d = (int)(delay * Rate);
            float[] o = new float[x.Length + taps * d];
            // The dry signal is copied at full level. The extra tail past x.Length starts at zero
            // and receives only the taps.
            for (int i = 0; i < x.Length; i++) o[i] += x[i];
            double g = mix;
            for (int t = 1; t <= taps; t++)
            {
                int o2 = t * d;
                for (int i = 0; i < x.Length; i++) o[i + o2] += (float)(x[i] * g);
                // After this step, tap t has gain mix × fb^(t−1).
                g *= fb;
            }
            return o;
        }

        // ---------------------------------------------------------------- utilities

        /// <summary>
        /// Normalization: DC block, a 12 ms fade-out at the end, then the same
        /// level on every clip — RMS gain toward the target, capped so the
        /// peak stays under 0.9 — and a 4 ms fade-in that removes the onset click.
        /// </summary>
        private static float[] Finish(float[] x, double rmsTarget)
        {
            // DC is removed first so an offset does not inflate the RMS and peak measured below.
            x = AvengerVoiceSynth.DcBlock(x);
            int n = x.Length;
            // 288 samples is 12 ms. The last sample is multiplied by 0, and x[n−288] by 287/288. A
            // buffer shorter than 288 only gets the low end of the ramp.
            int w = 288;
            for (int i = 0; i < w && i < n; i++)
            {
                x[n - 1 - i] *= (float)i / w;
            }
            double acc = 0.0;
            // Starting peak at 1e-9, and adding 1e-9 to rms, keeps both divisions finite. An
            // all-zero buffer then gets a huge scale, but it multiplies zeros, so the output stays
            // silent.
            double peak = 1e-9;
            for (int i = 0; i < n; i++)
            {
                double v = x[i];
                acc += v * v;
                double a = System.Math.Abs(v);
                if (a > peak) peak = a;
            }
            double rms = System.Math.Sqrt(acc / n) + 1e-9;
            // Example: rms 0.05, peak 0.5, target 0.12 gives 2.4 against 1.8. The 1.8 wins, so the
            // peak lands at 0.9 and the RMS only reaches 0.09. Spiky clips are held by the peak
            // cap; steady ones reach the target.
            float scale = (float)System.Math.Min(rmsTarget / rms, 0.9 / peak);
            for (int i = 0; i < n; i++)
            {
                x[i] *= scale;
            }
            // 96 samples is 4 ms. It is applied after scaling, so it does not affect the measured
            // level, and the first sample becomes exactly zero.
            int fin = System.Math.Min(n, 96);
            for (int i = 0; i < fin; i++)
            {
                x[i] *= (float)i / fin;
            }
            return x;
        }

        /// <summary>
        /// Clicks are short decaying sine pings at random high pitches. They come in clusters,
        /// because every sixth ping adds a 250 ms pause.
        /// </summary>
        private static float[] ClickChatter()
        {
            int n = 40800; // 1.7 s
            float[] o = new float[n];
            var rng = new AvengerVoiceSynth.Rng(131);
            double t = 0.05;
            int k = 0;
            while (t < 1.55)
            {
                double f = 2400.0 + 800.0 * U01(rng);   // each tick has its own pitch
                double g = 0.6 + 0.4 * U01(rng);
                int s0 = (int)(t * Rate);
                // Each ping gets a 960-sample (40 ms) window. With a 6 ms decay constant it has
                // fallen to about e^−6.7, roughly 0.1 % of its start, when the window ends.
                int len = 960;
                // Pings start before 1.55 s (sample 37200), so even the last window ends before
                // sample 38160, inside the 40800-sample buffer.
                for (int i = 0; i < len && s0 + i < n; i++)
                {
                    o[s0 + i] += (float)(g * System.Math.Sin(TwoPi * f * i / Rate) * System.Math.Exp(-i / (double)Rate / 0.006));
                }
                k++;
                // Pings are spaced 40 to 90 ms apart.
                t += 0.04 + 0.05 * U01(rng);
                if (k % 6 == 0) t += 0.25;               // irregular gaps
            }
            return Finish(o, 0.1);
        }

        /// <summary>
        /// Lays a bed of short decaying noise bursts, then passes the whole bed through one
        /// resonator under a swell that spans the entire clip.
        /// </summary>
        private static float[] VentScrabble()
        {
            int n = 52800; // 2.2 s
            float[] o = new float[n];
            var rng = new AvengerVoiceSynth.Rng(137);
            double t = 0.05;
            while (t < 2.1)
            {
                // Each burst is 480 to 1440 samples (20 to 60 ms) long. Its decay constant is 0.35
                // of that length, so every burst falls to about e^−2.9, near 5 %, by its end.
                int len = (int)((0.020 + 0.040 * U01(rng)) * Rate);
                double g = 0.4 + 0.6 * U01(rng);
                int s0 = (int)(t * Rate);
                for (int i = 0; i < len && s0 + i < n; i++)
                {
                    o[s0 + i] += (float)(rng.Noise() * g * System.Math.Exp(-i / (0.35 * len)));
                }
                t += 0.04 + 0.14 * U01(rng);              // 40-180 ms between scrapes
            }
            // Created once and fed every sample of the bed in order, with the same 3200 and 2500
            // arguments as BareStep's click.
            var r = new AvengerVoiceSynth.Resonator();    // sheet-metal body
            var y = new float[n];
            for (int i = 0; i < n; i++)
            {
                double tt = (double)i / n;
                // sqrt(sin(π·tt)) is 0 at both ends but rises faster than a plain sine. A quarter
                // of the way in it is already about 0.84.
                double env = System.Math.Sqrt(System.Math.Sin(System.Math.PI * tt));
                y[i] = (float)(r.Run(o[i], 3200.0, 2500.0) * env);
            }
            return Finish(y, 0.10);
        }

        /// <summary>
        /// Up to five metallic ticks, each made of three inharmonic decaying partials, with each
        /// tick quieter than the one before.
        /// </summary>
        private static float[] PipeTicks()
        {
            int n = 57600; // 2.4 s
            float[] o = new float[n];
            var rng = new AvengerVoiceSynth.Rng(5);
            // Partials sit at 1, 2.76 and 5.4 times the base pitch. With the base at most 1600 Hz,
            // the top partial reaches 8640 Hz, below the 12 kHz Nyquist limit of the 24 kHz rate.
            double[] ratio = { 1.0, 2.76, 5.4 };
            double[] wgt = { 1.0, 0.5, 0.25 };
            double[] decay = { 0.18, 0.09, 0.04 };
            double t = 0.1;
            // The loop stops after five ticks or once the next start reaches 2.0 s. Gaps run 250
            // to 600 ms, so fewer than five ticks can occur.
            for (int k = 0; k < 5 && t < 2.0; k++)
            {
                double f = 900.0 + 700.0 * U01(rng);
                // Tick gains are 1, 0.78, 0.61, 0.47 and 0.37.
                double atten = System.Math.Pow(0.78, k);
                int s0 = (int)(t * Rate);
                // 14400 samples (0.6 s) per tick. By then the slowest partial (180 ms constant) is
                // near e^−3.3. A tick starting after 1.8 s is cut at the buffer end by the bound
                // test.
                int len = 14400;
                for (int i = 0; i < len && s0 + i < n; i++)
                {
                    double tt = (double)i / Rate;
                    double v = 0;
                    for (int p = 0; p < 3; p++)
                    {
                        v += wgt[p] * System.Math.Sin(TwoPi * f * ratio[p] * tt) * System.Math.Exp(-tt / decay[p]);
                    }
                    o[s0 + i] += (float)(v * atten);
                }
                t += 0.25 + 0.35 * U01(rng);
            }
            return Finish(o, 0.08);
        }

        /// <summary>
        /// The swell e = sin² over the 2.8 s clip peaks at 1.4 s. It drives both the resonator
        /// pitch (380 Hz up to 900 Hz) and the level.
        /// </summary>
        private static float[] VentWhoosh()
        {
            int n = 67200; // 2.8 s
            var rng = new AvengerVoiceSynth.Rng(149);
            var r1 = new AvengerVoiceSynth.Resonator();
            var r2 = new AvengerVoiceSynth.Resonator();
            var o = new float[n];
            for (int i = 0; i < n; i++)
            {
                double t = (double)i / Rate;
                double e = System.Math.Sin(System.Math.PI * t / 2.8);
                e = e * e;
                double fc = 380.0 + 520.0 * e;
                // The second resonator follows at 2.2 × the first one's pitch (836 to 1980 Hz) at
                // half level, and each resonator gets its own Noise draw.
                double v = r1.Run(rng.Noise(), fc, 260.0) + 0.5 * r2.Run(rng.Noise(), fc * 2.2, 500.0);
                // Multiplying by e here, as well as using it for pitch, makes loudness and
                // brightness rise and fall together.
                o[i] = (float)(v * e);
            }
            return Finish(o, 0.10);
        }

        /// <summary>
        /// Mixes one thud into o, in place, starting at t0. It is a sine whose pitch falls from f0
        /// toward 0.6·f0 with a 50 ms constant and decays with dec, plus lowpassed noise that dies
        /// out in 50 ms. It draws from the caller's rng, so the order of calls changes the noise in
        /// later thuds.
        /// </summary>
        private static void Thud(float[] o, double t0, double f0, double dec, double amp,
            double lpA, AvengerVoiceSynth.Rng rng)
        {
            int s0 = (int)(t0 * Rate);
            int len = 12000; // 0.5 s
            double phase = 0, nz = 0;
            for (int i = 0; i < len && s0 + i < o.Length; i++)
            {
                double tt = (double)i / Rate;
                double f = f0 * (0.6 + 0.4 * System.Math.Exp(-tt / 0.05));
                // Phase is accumulated sample by sample because sin(2π·f·t) with a gliding f would
                // jump in phase as f changes.
                phase += TwoPi * f / Rate;
                // One-pole lowpass: each step moves nz the fraction lpA toward the new noise
                // value, so a smaller lpA gives darker, quieter noise.
                nz += (rng.Noise() - nz) * lpA;
                o[s0 + i] += (float)(amp * (System.Math.Sin(phase) * System.Math.Exp(-tt / dec)
                    + nz * System.Math.Exp(-tt / 0.05) * 1.6));
            }
        }

        /// <summary>
        /// Two thuds 0.4 s apart, the second lower in pitch and at 0.55 level. Their 0.5 s windows
        /// end by 0.95 s, inside the 1.3 s buffer.
        /// </summary>
        private static float[] FarThump()
        {
            int n = 31200; // 1.3 s
            float[] o = new float[n];
            var rng = new AvengerVoiceSynth.Rng(151);
            Thud(o, 0.05, 70.0, 0.12, 1.0, 0.06, rng);
            Thud(o, 0.45, 62.0, 0.10, 0.55, 0.06, rng);
            return Finish(o, 0.10);
        }

        /// <summary>
        /// A 100 Hz harmonic tone switched on and off by a random gate, faded in and out at the
        /// clip's ends.
        /// </summary>
        private static float[] LightBuzz()
        {
            int n = 48000; // 2.0 s
            var rng = new AvengerVoiceSynth.Rng(157);
            float[] pulse = new float[n];
            double t = 0;
            bool on = true;
            // The gate alternates on spans of 80 to 380 ms with off spans of 30 to 180 ms,
            // starting on. The final span is clamped at the buffer end.
            while (t < 2.0)
            {
                double d = on ? (0.080 + 0.300 * U01(rng)) : (0.030 + 0.150 * U01(rng));
                int s0 = (int)(t * Rate);
                int end = System.Math.Min(n, (int)((t + d) * Rate));
                // Consecutive spans meet exactly, because each span's end index comes from the
                // same t + d that becomes the next span's start.
                for (int i = s0; i < end; i++) pulse[i] = on ? 1f : 0f;
                t += d;
                on = !on;
            }
            double[] hw = { 1.0, 0.7, 0.5, 0.3, 0.2 };
            int[] hm = { 1, 2, 3, 5, 7 };
            double seg = 0;
            var o = new float[n];
            for (int i = 0; i < n; i++)
            {
                double tt = (double)i / Rate;
                // A one-pole step of 0.02 per sample (about 50 samples, 2 ms) smooths the gate,
                // softening each switch.
                seg += (pulse[i] - seg) * 0.02;
                double v = 0;
                for (int h = 0; h < 5; h++)
                {
                    // Harmonics 1, 2, 3, 5 and 7 of 100 Hz (100 to 700 Hz), weighted from 1.0 down
                    // to 0.2.
                    v += hw[h] * System.Math.Sin(TwoPi * 100.0 * hm[h] * tt);
                }
                // rng is shared with the gate loop, so any change to the gate's draws shifts this
                // noise as well.
                v += rng.Noise() * 0.08;
                // A 100 ms linear fade at each end of the 2 s clip; at 0.05 s, ed is 0.5.
                double ed = System.Math.Min(1.0, System.Math.Min(tt / 0.1, (2.0 - tt) / 0.1));
                o[i] = (float)(v * seg * ed);
            }
            return Finish(o, 0.09);
        }

        /// <summary>
        /// Same layout as the vent swell, stretched to 4 s with its peak at 2 s. The main resonator
        /// moves from 320 to 700 Hz, and a second one from 900 to 1600 Hz at 0.6 level.
        /// </summary>
        private static float[] WindGust()
        {
            int n = 96000; // 4.0 s
            var rng = new AvengerVoiceSynth.Rng(163);
            var r1 = new AvengerVoiceSynth.Resonator();
            var r2 = new AvengerVoiceSynth.Resonator();
            var o = new float[n];
            for (int i = 0; i < n; i++)
            {
                double t = (double)i / Rate;
                double e = System.Math.Sin(System.Math.PI * t / 4.0);
                e = e * e;
                double fc = 320.0 + 380.0 * e;
                double v = r1.Run(rng.Noise(), fc, 220.0) + 0.6 * r2.Run(rng.Noise(), 900.0 + 700.0 * e, 400.0);
                // A slow 0.7 Hz wobble between 0.6 and 1.0 of the level rides on top of the swell.
                o[i] = (float)(v * e * (0.8 + 0.2 * System.Math.Sin(TwoPi * 0.7 * t)));
            }
            return Finish(o, 0.10);
        }

        private static float[] LowDrone()
        {
            int n = 110399; // 4.6 s
            var rng = new AvengerVoiceSynth.Rng(167);
            double nz = 0, swell = 0;
            var o = new float[n];
            for (int i = 0; i < n; i++)
            {
                double t = (double)i / Rate;
                double e = System.Math.Sin(System.Math.PI * t / 4.6);
                e = e * e;
                nz += (rng.Noise() - nz) * 0.01;          // ~35 Hz hum under the tone
                swell += (nz - swell) * 0.02;
                // The 55 and 55.9 Hz tones beat at 0.9 Hz. 82.5 Hz is 1.5 × 55, and 110.4 Hz sits
                // just above 2 × 55, so it also drifts against the base. Noise after two cascaded
                // lowpasses (0.01, then 0.02) comes out small, hence the ×14.
                double v = 0.5 * (System.Math.Sin(TwoPi * 55.0 * t)
                    + 0.8 * System.Math.Sin(TwoPi * 55.9 * t)
                    + 0.35 * System.Math.Sin(TwoPi * 82.5 * t + 1.0))
                    + 0.4 * System.Math.Sin(TwoPi * 110.4 * t)
                    + swell * 14.0;
                o[i] = (float)(v * e);
            }
            return Finish(o, 0.09);
        }

        /// <summary>
        /// Adds a 288-sample (12 ms) noise burst at t0, decaying with a 72-sample (3 ms) constant,
        /// so about e^−4 remains at its end.
        /// </summary>
        private static void Snap(float[] raw, double t0, double amp, AvengerVoiceSynth.Rng rng)
        {
            int s0 = (int)(t0 * Rate);
            int len = 288;
            for (int i = 0; i < len && s0 + i < raw.Length; i++)
            {
                raw[s0 + i] += (float)(rng.Noise() * amp * System.Math.Exp(-i / 72.0));
            }
        }

        private static float[] TwigSnap()
        {
            // 16800 samples is 0.7 s. Two bursts go in, at 20 ms and 300 ms, the second at half
            // level. Both are run through one resonator at 2400 and 1800.
            int n = 16800;
            float[] raw = new float[n];
            var rng = new AvengerVoiceSynth.Rng(173);
            Snap(raw, 0.02, 1.0, rng);
            Snap(raw, 0.30, 0.5, rng);
            var r = new AvengerVoiceSynth.Resonator();
            var o = new float[n];
            for (int i = 0; i < n; i++)
            {
                o[i] = (float)r.Run(raw[i], 2400.0, 1800.0);
            }
            return Finish(o, 0.08);
        }

        /// <summary>A barefoot step: low foot thud + lowpassed burst of skin slap + high click.</summary>
        private static float[] BareStep(uint seed, double f0, double lpA, double slap)
        {
            // 7680 samples is 0.32 s.
            int n = 7680; // 0.32 s
            var rng = new AvengerVoiceSynth.Rng(seed);
            var click = new AvengerVoiceSynth.Resonator();
            double phase = 0, nz = 0;
            var o = new float[n];
            for (int i = 0; i < n; i++)
            {
                double t = (double)i / Rate;
                // Pitch drops from f0 toward 0.7·f0 with a 40 ms constant. BareStepA, for example,
                // starts at 110 Hz and settles toward 77 Hz.
                double f = f0 * (0.7 + 0.3 * System.Math.Exp(-t / 0.04));
                phase += TwoPi * f / Rate;
                double thud = System.Math.Sin(phase) * System.Math.Exp(-t / 0.05) * 0.9;
                // rng feeds both the slap noise and the click on every sample, so their draws
                // interleave. A larger lpA (0.10 to 0.14 in Build) passes brighter slap.
                nz += (rng.Noise() - nz) * lpA;
                double slapEnv = nz * System.Math.Exp(-t / 0.045) * 2.2;
                // The click decays with a 6 ms constant and is scaled by slap, which Build sets
                // between 0.20 and 0.30.
                double c = click.Run(rng.Noise(), 3200.0, 2500.0) * System.Math.Exp(-t / 0.006) * slap;
                o[i] = (float)(thud + slapEnv + c);
            }
            return Finish(o, 0.08);
        }

        /// <summary>Boot / sneaker thump: longer thud decay, duller slap.</summary>
        private static float[] HeavyStep(uint seed, double f0)
        {
            int n = 13200; // 0.55 s
            var rng = new AvengerVoiceSynth.Rng(seed);
            double phase = 0, nz = 0;
            var o = new float[n];
            for (int i = 0; i < n; i++)
            {
                double t = (double)i / Rate;
                double f = f0 * (0.7 + 0.3 * System.Math.Exp(-t / 0.06));
                phase += TwoPi * f / Rate;
                // The thud decays over 160 ms instead of BareStep's 50 ms. The slap lowpass is
                // fixed at 0.05, darker than BareStep's 0.10 to 0.14, and lasts 100 ms. There is
                // no click resonator.
                double thud = System.Math.Sin(phase) * System.Math.Exp(-t / 0.16);
                nz += (rng.Noise() - nz) * 0.05;
                double slapEnv = nz * System.Math.Exp(-t / 0.10) * 2.6;
                o[i] = (float)(thud + slapEnv);
            }
            return Finish(o, 0.10);
        }

        private static float[] Shuffle()
        {
            int n = 21600; // 0.9 s
            var rng = new AvengerVoiceSynth.Rng(181);
            var r = new AvengerVoiceSynth.Resonator();
            var o = new float[n];
            for (int i = 0; i < n; i++)
            {
                double t = (double)i / Rate;
                // A 20 ms rise and a 300 ms decay, with a 9 Hz flutter between 0.3 and 1.0 of the
                // level (0.65 ± 0.35).
                double env = (1.0 - System.Math.Exp(-t / 0.02)) * System.Math.Exp(-t / 0.30)
                    * (0.65 + 0.35 * System.Math.Sin(TwoPi * 9.0 * t));
                // The resonator's pitch argument swings between 900 and 1900 Hz three times a
                // second, while its second argument stays at 1200.
                o[i] = (float)(r.Run(rng.Noise(), 1400.0 + 500.0 * System.Math.Sin(TwoPi * 3.0 * t), 1200.0) * env);
            }
            return Finish(o, 0.09);
        }
    }
}
