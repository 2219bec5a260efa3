/*
 * Synthesizes single-channel float sample buffers for monster vocalizations using source-filter
 * voice models. A glottal pulse train with jitter, shimmer, vibrato and alternating-period
 * sub-harmonics is blended with noise, shaped by four gliding formant resonators, then leveled and
 * saturated. Each generator describes its sound as flat (time, value) keyframe arrays read by
 * Track. Most voiced generators render a main voice plus an octave-lower copy, layer band noise,
 * crackle or bubbles, and finish with Level, DcBlock, Speaker, Tape and tanh soft clipping. All
 * randomness comes from the seeded xorshift Rng, so the same seed and arguments give the same
 * buffer; because calls share one Rng in a fixed order, reordering them changes the sound. Corrupt
 * post-processes a rendered voice with FFT-based spectral thinning and per-block glitches.
 */
using System;
using System.Collections.Generic;

namespace ParanoiaMod
{
    /// <summary>
    /// Holds only static generators and helpers; apart from Normalize, which scales its argument in
    /// place, the helpers return new arrays rather than altering their input.
    /// </summary>
    internal static class AvengerVoiceSynth
    {
        /// <summary>
        /// Sample rate in hertz for every buffer. Durations convert with seconds * Rate, so 1.9 s
        /// becomes about 45600 samples; all oscillators, filters, Track and Envelope assume this
        /// rate.
        /// </summary>
        public const int Rate = 24000;
        private const double TwoPi = Math.PI * 2.0;

        /// <summary>
        /// Per-kind base pitch in hertz for RaspLong, indexed by its kind argument. LongNoise holds
        /// the matching noise-blend offsets, so kind must stay within these four entries.
        /// </summary>
        private static readonly float[] LongBase = { 62f, 50f, 58f, 42f };
        private static readonly float[] LongNoise = { 0.5f, 0.7f, 0.35f, 0.6f };
        /// <summary>
        /// Each row holds three formant frequencies in hertz. Mutter reads them as F1, F2 and F3 of
        /// a randomly picked vowel-like sound and scales them slightly per syllable.
        /// </summary>
        private static readonly float[][] Vowels = new float[][]
        {
            new float[] { 700f, 1080f, 2400f },
            new float[] { 560f, 840f, 2400f },
            new float[] { 430f, 980f, 2250f },
            new float[] { 520f, 1750f, 2450f },
            new float[] { 390f, 1900f, 2500f },
            new float[] { 500f, 1400f, 2450f },
        };

        #region Public entry points

        /// <summary>
        /// Renders a rising growl: f0 climbs from 46 to 104 Hz by 1.4 s and settles at 66 Hz, with
        /// a second voice at half pitch adding an octave-lower layer. The inner keys sit at fixed
        /// times up to 1.4 s, and only the last key moves with seconds.
        /// </summary>
        public static float[] Growl(float seconds = 1.9f, uint seed = 11)
        {
            int n = (int)(seconds * Rate);
            Rng rng = new Rng(seed);

            // Keyframe arrays are flat (time, value) pairs that Track eases between with
            // smoothstep; this one is the fundamental in hertz.
            float[] f0 = { 0f, 46f, 0.5f, 60f, 1.0f, 76f, 1.4f, 104f, seconds, 66f };
            // Four formant tracks feed Voice's four series resonators in order. The first two jump
            // upward around 1.3 s, opening the vowel as the growl peaks.
            float[][] forms = {
                new[] { 0f, 430f, 1f, 520f, 1.3f, 760f, seconds, 560f },
                new[] { 0f, 760f, 1f, 900f, 1.3f, 1250f, seconds, 900f },
                new[] { 0f, 2400f, seconds, 2600f },
                new[] { 0f, 3300f, seconds, 3400f },
            };
            float[] amps = { 0f, 0.1f, 1f, 0.18f, 1.35f, 0.4f, seconds, 0.25f };
            float[] noise = { 0f, 0.5f, seconds, 0.9f };
            float[] sub = { 0f, 0.55f, 1.2f, 0.45f, seconds, 0.25f };
            float[] vib = { 0f, 1.4f, 1.3f, 2.6f, seconds, 1.8f };
            float[] oq = { 0f, 0.55f, seconds, 0.5f };
            float[] vibAmp = { 0f, 0.02f, seconds, 0.03f };

            // Voice takes its envelopes by position. Here amps fills the noise-blend slot (0.1 to
            // 0.4 noise), noise the sub-harmonic depth, sub the amplitude-modulation depth at 31
            // Hz, vib the tanh drive, oq the open quotient and vibAmp the vibrato depth.
            float[] gut = Voice(n, rng, f0, forms, amps, noise, sub, 31.0,
                                vib, oq, 0.025, 0.25, vibAmp, 0.3, 0.25);

            // Copy with every odd (value) entry halved and times untouched, so this layer runs an
            // octave below. The shared rng continues from where the first Voice call left it, so
            // this layer's noise differs from gut's.
            float[] f0High = (float[])f0.Clone();
            for (int i = 1; i < f0High.Length; i += 2)
                f0High[i] *= 0.5f;

            float[] grain = Voice(n, rng, f0High, forms, amps, noise, sub, 27.0,
                                  vib, oq, 0.04, 0.3, vibAmp, 0.25, 0.2);

            float[] mix = new float[n];
            for (int i = 0; i < n; i++)
                mix[i] = gut[i] + 0.55f * grain[i];

            // Level rides the running RMS toward 0.22 with 0.9-power gain, then DcBlock strips any
            // constant offset before the final shaping.
            mix = Level(mix, 0.22, 0.9);
            mix = DcBlock(mix);

            for (int i = 0; i < n; i++)
            {
                // The envelope has a 0.3 s raised-cosine attack, holds to 1.35 s, then falls to
                // about 5% 0.3 s later. It multiplies inside tanh, so it sets both loudness and
                // how hard each sample is saturated.
                float soft = (float)Math.Tanh(mix[i] * Envelope(i, 0.3, 1.35, 0.3));
                mix[i] = soft;
            }
            return mix;
        }

        /// <summary>
        /// Renders a high scream whose f0 leaps from 250 to 430 Hz in 80 ms, peaks at 650 Hz at
        /// 0.35 s and sinks to 330 Hz, all scaled by pitch. The formant keys at 0.4 and 0.8 s swing
        /// F1 down and F2 up to 2200 Hz and back.
        /// </summary>
        public static float[] Shriek(float seconds = 1.15f, uint seed = 23, float pitch = 1.0f)
        {
            int n = (int)(seconds * Rate);
            Rng rng = new Rng(seed);

            float[] f0 = { 0f, 250f * pitch, 0.08f, 430f * pitch, 0.35f, 650f * pitch,
                           0.7f, 560f * pitch, seconds, 330f * pitch };
            float[][] forms = {
                new[] { 0f, 800f, 0.4f, 420f, 0.8f, 760f, seconds, 650f },
                new[] { 0f, 1250f, 0.4f, 2200f, 0.8f, 1300f, seconds, 1100f },
                new[] { 0f, 2700f, 0.4f, 3000f, seconds, 2700f },
                new[] { 0f, 3500f, 0.4f, 3700f, seconds, 3500f },
            };
            float[] noise = { 0f, 0.22f, 0.5f, 0.3f, seconds, 0.5f };
            // Sub-harmonic depth stays 0 until 0.3 s and reaches 0.9 at 0.6 s, so the scream turns
            // rough in its second half.
            float[] sub = { 0f, 0f, 0.3f, 0f, 0.6f, 0.9f, seconds, 0.7f };
            float[] vib = { 0f, 0f, seconds, 0f };
            float[] oq = { 0f, 2f, seconds, 2.6f };
            float[] vibAmp = { 0f, 0.7f, seconds, 0.55f };

            // Positional slots: vib (all zero) lands in the modulation-depth slot, so there is no
            // amplitude modulation. oq (2 to 2.6) becomes the tanh drive, vibAmp (0.7 to 0.55) the
            // open quotient, and the inline array ramps vibrato depth from 0 to 3%.
            float[] gut = Voice(n, rng, f0, forms, noise, sub, vib, 0.0,
                                oq, vibAmp, 0.015, 0.2, new float[] { 0f, 0f, 0.2f, 0.012f, 0.8f, 0.03f, seconds, 0.03f },
                                0.8, 0.9);
            float[] f0High = (float[])f0.Clone();
            // Multiplying by 0.5035 instead of 0.5 puts this layer's second harmonic 0.7% above
            // gut's fundamental, giving a slow beat: at 650 Hz that is about 4.6 Hz.
            for (int i = 1; i < f0High.Length; i += 2)
                f0High[i] *= 0.5035f;

            float[] grain = Voice(n, rng, f0High, forms, noise, sub, vib, 0.0,
                                  oq, vibAmp, 0.03, 0.25, new float[] { 0f, 0f, 0.2f, 0.012f, 0.8f, 0.03f, seconds, 0.03f },
                                  0.6, 0.6);

            float[] mix = new float[n];
            for (int i = 0; i < n; i++)
                mix[i] = gut[i] + 0.5f * grain[i];

            mix = Level(mix, 0.22, 0.9);
            mix = DcBlock(mix);

            // Hold ends at 54% of the duration (about 0.62 s at the default 1.15 s), and the 30 ms
            // attack makes the onset abrupt.
            double peakT = seconds * 0.54;
            for (int i = 0; i < n; i++)
                mix[i] = (float)Math.Tanh(mix[i] * Envelope(i, 0.03, peakT, 0.3));
            return mix;
        }

        /// <summary>
        /// Joins a 1.45 s growl and a 1.15 s shriek. The shriek starts at sample 22080 (0.92 s),
        /// and the growl's overlapping tail fades out linearly underneath it.
        /// </summary>
        public static float[] Full()
        {
            float[] g = Growl(1.45f, 11);
            float[] s = Shriek(1.15f, 23, 1.0f);
            int gap = 22080;
            // Buffer length is gap plus the shriek's length, about 49680 samples, which is longer
            // than the roughly 34800-sample growl, so both fit.
            int n = gap + s.Length;
            float[] out1 = new float[n];
            for (int i = 0; i < g.Length; i++)
            {
                // The fade factor is 1 up to gap, then falls linearly to 0 at the growl's last
                // sample. With a 1.45 s growl that gives about 12720 samples (0.53 s) of overlap.
                double fade = i < gap ? 1.0 : Math.Max(0.0, 1.0 - (i - gap) / (double)(g.Length - gap));
                out1[i] += g[i] * 0.75f * (float)fade;
            }
            for (int i = 0; i < s.Length; i++)
                out1[gap + i] += s[i] * 0.9f;
            for (int i = 0; i < n; i++)
                out1[i] = (float)Math.Tanh(out1[i] * 1.1);
            return out1;
        }

        /// <summary>
        /// Renders one bark: f0 jumps from 130 to 285 Hz (times pitch) within 30 ms, drops to 230
        /// Hz by 0.1 s and sags to 105 Hz, with a noise burst for bite. The result is enveloped and
        /// peak-normalized to 1, so Bark sets its level through Place.
        /// </summary>
        private static float[] BarkOnce(uint seed, float pitch, float seconds)
        {
            int n = (int)(seconds * Rate);
            Rng rng = new Rng(seed);

            float[] f0 = { 0f, 130f * pitch, 0.03f, 285f * pitch, 0.1f, 230f * pitch, seconds, 105f * pitch };
            float[][] forms = {
                new[] { 0f, 650f, 0.05f, 900f, seconds, 600f },
                new[] { 0f, 1150f, 0.05f, 1450f, seconds, 1050f },
                new[] { 0f, 2500f, seconds, 2400f },
                new[] { 0f, 3400f, seconds, 3300f },
            };
            // The noise blend dips from 0.45 to 0.22 just after the onset, making the start
            // breathy, the middle more voiced and the end noisy again.
            float[] noise = { 0f, 0.45f, 0.03f, 0.22f, 0.12f, 0.28f, seconds, 0.45f };
            float[] sub = { 0f, 0.7f, seconds, 1f };
            float[] am = { 0f, 0f, seconds, 0f };
            float[] drive = { 0f, 3.4f, seconds, 2.4f };
            float[] oq = { 0f, 0.5f, seconds, 0.6f };
            float[] vibAmp = { 0f, 0f, seconds, 0f };

            float[] body = Voice(n, rng, f0, forms, noise, sub, am, 0.0,
                                 drive, oq, 0.035, 0.3, vibAmp, 0.75, 0.6);
            float[] grain = Voice(n, rng, Half(f0), forms, noise, sub, am, 0.0,
                                  drive, oq, 0.05, 0.35, vibAmp, 0.5, 0.4);
            // A high noise band (2600 falling to 1800 Hz) leveled by Agc to 0.3 RMS. In the mix it
            // is multiplied by exp(-i/600), a 25 ms time constant, so it only colours the first
            // few tens of milliseconds.
            float[] burst = Agc(BandNoise(n, rng, new[] { 0f, 2600f, seconds, 1800f },
                                          new[] { 0f, 2200f, seconds, 1500f }, new[] { 0f, 1f, seconds, 1f }), 0.3);

            float[] mix = new float[n];
            for (int i = 0; i < n; i++)
                mix[i] = body[i] + 0.8f * grain[i] + 0.9f * burst[i] * (float)Math.Exp(-i / 600.0);
            // Envelope: 4 ms attack, hold to 30% of the bark, then about 5% level 0.11 s later.
            return Normalize(Shape(mix, 0.004, seconds * 0.3, 0.11), 1f);
        }

        /// <summary>
        /// Renders an unnormalized snarl that Bark uses as wind-up and tail and Hiss uses as
        /// undertone. f0 moves from f0a to f0bEnd at 60% of the length and then to 85% of f0a.
        /// rough sets the starting noise blend, which rises by 0.1, and 34 Hz and 29 Hz amplitude
        /// modulation on the two layers adds a rattle.
        /// </summary>
        private static float[] Snarl(float seconds, uint seed, float f0a, float f0bEnd, float rough)
        {
            int n = (int)(seconds * Rate);
            Rng rng = new Rng(seed);

            float[] f0 = { 0f, f0a, seconds * 0.6f, f0bEnd, seconds, f0a * 0.85f };
            float[][] forms = {
                new[] { 0f, 520f, seconds, 640f },
                new[] { 0f, 1050f, seconds, 1250f },
                new[] { 0f, 2500f, seconds, 2600f },
                new[] { 0f, 3400f, seconds, 3400f },
            };
            float[] noise = { 0f, rough, seconds, rough + 0.1f };
            float[] sub = { 0f, 0.9f, seconds, 1f };
            float[] am = { 0f, 0.6f, seconds, 0.5f };
            float[] drive = { 0f, 2.6f, seconds, 2f };
            float[] oq = { 0f, 0.5f, seconds, 0.5f };
            float[] vibAmp = { 0f, 0f, seconds, 0f };

            float[] gut = Voice(n, rng, f0, forms, noise, sub, am, 34.0,
                                drive, oq, 0.06, 0.45, vibAmp, 0.5, 0.35);
            float[] grain = Voice(n, rng, Half(f0), forms, noise, sub, am, 29.0,
                                  drive, oq, 0.07, 0.5, vibAmp, 0.35, 0.25);

            float[] mix = new float[n];
            for (int i = 0; i < n; i++)
                mix[i] = gut[i] + 0.6f * grain[i];
            return mix;
        }

        /// <summary>
        /// Lays out a wind-up snarl at 0 s, barks starting at 0.15 s and every 0.32 s after, and a
        /// 0.8 s snarl tail that begins 0.21 s after the last bark starts.
        /// </summary>
        public static float[] Bark(uint seed = 101, int barks = 2, float pitch = 1.0f)
        {
            // total is when the tail begins, and the buffer adds 0.82 s for the 0.8 s tail. With
            // two barks: 0.15 + 0.32 + 0.21 = 0.68 s, giving a 1.5 s buffer of 36000 samples.
            double total = 0.15 + 0.32 * (barks - 1) + 0.21;
            float[] y = new float[(int)((total + 0.82) * Rate)];

            // Seeds seed+1, seed+2+k and seed+2+barks give each piece its own Rng, so changing the
            // bark count leaves the wind-up and the earlier barks sounding the same.
            var wind = Snarl(0.2f, seed + 1, 70 * pitch, 105 * pitch, 0.5f);
            // Wind-up gets a 60 ms attack, holds to 0.12 s, decays over 50 ms, and goes in at 0.32
            // gain.
            wind = Normalize(Shape(wind, 0.06, 0.12, 0.05), 1);
            Place(y, wind, 0.0, 0.32f);
            for (int k = 0; k < barks; k++)
            {
                // Each later bark is 10% lower in pitch, 30 ms shorter and 10% quieter: bark 1
                // uses pitch * 0.9, lasts 0.27 s and has gain 0.9.
                float[] b = BarkOnce(seed + 2 + (uint)k, pitch * (1f - 0.1f * k), 0.3f - 0.03f * k);
                Place(y, b, 0.15 + 0.32 * k, 1 - 0.1f * k);
            }
            var tail = Snarl(0.8f, seed + 2 + (uint)barks, 64 * pitch, 50 * pitch, 0.5f);
            // Tail: 0.1 s attack, hold to 0.25 s, 0.35 s decay, placed at 0.45 gain starting at
            // total.
            tail = Normalize(Shape(tail, 0.1, 0.25, 0.35), 1);
            Place(y, tail, total, 0.45f);
            // Place adds rather than replaces, so overlapping parts sum. DcBlock and tanh at 1.5
            // then glue them and keep the peaks bounded.
            y = DcBlock(y);
            for (int i = 0; i < y.Length; i++)
                y[i] = (float)Math.Tanh(y[i] * 1.5);
            return y;
        }

        /// <summary>
        /// Renders one raspy breath. An inhale raises f0 from 48 to 92 Hz with a rising air band;
        /// an exhale lowers it from 72 to 44 Hz while F2 climbs to 1650 Hz. Voice layers, band air
        /// and crackle are mixed, coloured, enveloped and leveled.
        /// </summary>
        public static float[] Rasp(uint seed, float seconds, bool inhale, float pitch = 1.0f)
        {
            int n = (int)(seconds * Rate);
            Rng rng = new Rng(seed);
            float[] f0;
            float[][] forms;
            float[] noise;
            if (inhale)
            {
                f0 = new[] { 0f, 48f * pitch, seconds * 0.7f, 78f * pitch, seconds, 92f * pitch };
                forms = new[] {
                    new[] { 0f, 420f, seconds, 380f },
                    new[] { 0f, 1500f, seconds, 1900f },
                    new[] { 0f, 2700f, seconds, 2900f },
                    new[] { 0f, 3500f, seconds, 3600f },
                };
                noise = new[] { 0f, 0.75f, seconds * 0.6f, 0.6f, seconds, 0.7f };
            }
            else
            {
                f0 = new[] { 0f, 72f * pitch, seconds * 0.3f, 60f * pitch, seconds * 0.8f, 50f * pitch, seconds, 44f * pitch };
                forms = new[] {
                    new[] { 0f, 480f, seconds * 0.4f, 700f, seconds, 450f },
                    new[] { 0f, 900f, seconds * 0.4f, 1200f, seconds, 1650f },
                    new[] { 0f, 2450f, seconds, 2550f },
                    new[] { 0f, 3300f, seconds, 3400f },
                };
                noise = new[] { 0f, 0.55f, seconds * 0.5f, 0.62f, seconds, 0.75f };
            }
            float[] amps = { 0f, 1f, seconds, 1f };
            float[] sub = { 0f, 0.35f, seconds, 0.6f };
            float[] vib = { 0f, 2.2f, seconds, 1.6f };
            float[] oq = { 0f, 0.45f, seconds, 0.4f };

            // By position: noise is the noise blend, amps (constant 1) the sub-harmonic depth, sub
            // the 21 Hz modulation depth (0.35 to 0.6), vib the tanh drive and oq the open
            // quotient. High jitter of 0.1 and shimmer of 0.55 make the pulses ragged.
            float[] gut = Voice(n, rng, f0, forms, noise, amps, sub, 21.0,
                                vib, oq, 0.1, 0.55, new[] { 0f, 0f, seconds, 0f }, 0.45, 0.35);
            float[] f0High = Half(f0);
            float[] grain = Voice(n, rng, f0High, forms, noise, amps, sub, 17.0,
                                  vib, oq, 0.12, 0.6, new[] { 0f, 0f, seconds, 0f }, 0.3, 0.2);

            float[] air;
            if (inhale)
            {
                air = new[] { 0f, 1500f, seconds, 3100f };
            }
            else
            {
                air = new[] { 0f, 2900f, seconds * 0.5f, 3300f, seconds, 2700f };
            }
            // Air noise rises from 1500 to 3100 Hz on an inhale and sits around 2700 to 3300 Hz on
            // an exhale, with 650 to 800 Hz bandwidth; Agc then levels it to 0.2 RMS.
            float[] sissy = BandNoise(n, rng, air,
                                      new[] { 0f, 650f, seconds, 800f }, new[] { 0f, 1f, seconds, 1f });
            sissy = Agc(sissy, 0.2);
            // About 14 pops per second at up to 0.1 amplitude.
            float[] crack = Crackle(n, rng, 14.0, 0.1);

            // Air weight is larger on an inhale (0.45 against 0.25), and so is the envelope attack
            // below (0.25 s against 0.12 s).
            double fg = inhale ? 0.45 : 0.25;
            float[] mix = new float[n];
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)Rate;
                // phr wobbles the air noise at 7 Hz between 0.1 and 1.0.
                double phr = 0.55 + 0.45 * Math.Sin(2.0 * Math.PI * 7.0 * t + 1.0);
                double v = gut[i] + 0.55 * grain[i] + fg * sissy[i] * phr + crack[i];
                mix[i] = (float)v;
            }
            // Speaker runs before Shape, so the envelope is applied to the already saturated
            // signal rather than changing how hard it clips.
            mix = Speaker(mix, 0.05, 0.5, 1.4);
            double gf = inhale ? 0.25 : 0.12;
            mix = Shape(mix, gf, seconds * 0.62, 0.35);
            mix = DcBlock(Level(mix, 0.21, 0.85));
            for (int i = 0; i < n; i++)
                mix[i] = (float)Math.Tanh(mix[i] * 1.15);
            return mix;
        }

        /// <summary>
        /// Builds a descending series of laugh pulses. Pulse k starts at offs[k] and lasts lens[k];
        /// pitch falls to 72% and gain to 68% by the last pulse, which is 0.18 s longer and decays
        /// more slowly. pulses must be at least 1, because offs[pulses - 1] is read.
        /// </summary>
        public static float[] Chuckle(uint seed = 301, int pulses = 5, float pitch = 1.0f, float tempo = 1.0f)
        {
            double[] offs = new double[pulses];
            float[] lens = new float[pulses];
            double t = 0.02;
            for (int k = 0; k < pulses; k++)
            {
                lens[k] = 0.11f + 0.02f * k + (k == pulses - 1 ? 0.18f : 0f);
                offs[k] = t;
                // Worked case pulses=5, tempo=1: offsets 0.02, 0.18, 0.365, 0.575 and 0.81 s;
                // lengths 0.11, 0.13, 0.15, 0.17 and 0.37 s. tempo stretches only the spacing, not
                // the pulse lengths.
                t += (0.16 + 0.025 * k) * tempo;
            }
            // The buffer ends 70 ms after the last pulse: (0.81 + 0.37 + 0.07) * 24000 = 30000
            // samples in the case above.
            int total = (int)((offs[pulses - 1] + lens[pulses - 1] + 0.07) * Rate);
            float[] song = new float[total];

            // rng2 feeds only the crackle layer. Each pulse gets its own Rng seeded from seed and
            // k, so a pulse's noise does not depend on the pulses drawn before it.
            Rng rng2 = new Rng(seed);
            // denom stops a division by zero for a single pulse; k/denom is then 0, and that pulse
            // keeps full pitch and gain.
            float denom = Math.Max(1, pulses - 1);
            for (int k = 0; k < pulses; k++)
            {
                float l = lens[k];
                int n = (int)(l * Rate);
                float peak = l;
                float freq = pitch * (1f - 0.28f * k / denom);
                float[] f0 = { 0f, 135f * freq, peak * 0.4f, 120f * freq, peak, 95f * freq };
                var forms = new[] {
                    new[] { 0f, 620f, peak, 720f },
                    new[] { 0f, 1150f, peak, 1250f },
                    new[] { 0f, 2500f, peak, 2500f },
                    new[] { 0f, 3400f, peak, 3400f },
                };
                // Positional slots: noise blend 0.7 dipping to 0.45, sub-harmonic depth 0.8 to 1,
                // no amplitude modulation, drive 2.8 to 2, open quotient 0.55 to 0.5.
                float[] voice = Voice(n, new Rng(seed + 7 * (uint)k), f0, forms,
                    new[] { 0f, 0.7f, 0.03f, 0.45f, peak, 0.6f },
                    new[] { 0f, 0.8f, peak, 1f }, new[] { 0f, 0f, peak, 0f },
                    0.0, new[] { 0f, 2.8f, peak, 2f }, new[] { 0f, 0.55f, peak, 0.5f },
                    0.07, 0.45, new[] { 0f, 0f, peak, 0f }, 0.6, 0.45);
                float[] grain = Voice(n, new Rng(seed + 7 * (uint)k + 3), Half(f0), forms,
                    new[] { 0f, 0.7f, 0.03f, 0.45f, peak, 0.6f },
                    new[] { 0f, 0.8f, peak, 1f }, new[] { 0f, 0f, peak, 0f },
                    0.0, new[] { 0f, 2.8f, peak, 2f }, new[] { 0f, 0.55f, peak, 0.5f },
                    0.08, 0.5, new[] { 0f, 0f, peak, 0f }, 0.4, 0.3);
                float[] mix = new float[n];
                for (int i = 0; i < n; i++)
                    mix[i] = voice[i] + 0.6f * grain[i];
                // 12 ms attack and hold to 35% of the pulse. Decay is 0.07 s, except 0.16 s on the
                // last pulse, so the final pulse trails off.
                mix = Shape(mix, 0.012, peak * 0.35, (k < pulses - 1) ? 0.07 : 0.16);
                Place(song, mix, offs[k], 1 - 0.32f * k / denom);
            }

            float[] crackles = Crackle(song.Length, rng2, 10.0, 0.08);
            for (int i = 0; i < song.Length; i++)
                song[i] += crackles[i];
            song = Speaker(song, 0.05, 0.55, 1.3);
            song = DcBlock(Level(song, 0.22, 0.8));
            for (int i = 0; i < song.Length; i++)
                song[i] = (float)Math.Tanh(song[i] * 1.1);
            // Tape with 2 ms wow, 0.25 ms flutter, hiss 0.012, and dropouts spaced about 0.8 to
            // 2.5 s apart (drops 0.6).
            return Tape(song, seed + 13, 0.002, 0.00025, 0.012, 0.6);
        }

        /// <summary>
        /// Renders one inhale then one exhale over fixed windows over a constant 41 Hz and 61.5 Hz
        /// hum. The inhale is band noise (1100 rising to 2100 Hz) weighted by a sin^1.5 bump from
        /// 0.15 to 1.55 s. The exhale is the low voice weighted by a sin^1.2 bump from 1.9 to 3.8
        /// s. The windows use absolute seconds, so a longer buffer only adds hum after 3.8 s, and a
        /// shorter one cuts the exhale.
        /// </summary>
        public static float[] BreathLoop(uint seed = 401, float seconds = 4.0f, float pitch = 1.0f)
        {
            int n = (int)(seconds * Rate);
            Rng rng = new Rng(seed);
            float[] airBed = BandNoise(n, rng, new[] { 0f, 1100f, 1.5f, 2100f, seconds, 2100f },
                                       new[] { 0f, 900f, seconds, 800f }, new[] { 0f, 1f, seconds, 1f });
            airBed = Agc(airBed, 0.22);
            float[] f0 = { 0f, 52f * pitch, 2.6f, 48f * pitch, seconds, 42f * pitch };
            var forms = new[] {
                new[] { 0f, 520f, seconds, 560f },
                new[] { 0f, 1050f, seconds, 1150f },
                new[] { 0f, 2450f, seconds, 2500f },
                new[] { 0f, 3300f, seconds, 3300f },
            };
            // Positional slots: 0.62 noise blend, sub-harmonic depth 1, 0.5 modulation depth at 19
            // Hz, drive 1.8, open quotient 0.45.
            float[] gut = Voice(n, rng, f0, forms,
                new[] { 0f, 0.62f, seconds, 0.62f },
                new[] { 0f, 1f, seconds, 1f }, new[] { 0f, 0.5f, seconds, 0.5f },
                19.0, new[] { 0f, 1.8f, seconds, 1.8f }, new[] { 0f, 0.45f, seconds, 0.45f },
                0.1, 0.55, new[] { 0f, 0f, seconds, 0f }, 0.4, 0.3);

            float[] mix = new float[n];
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)Rate;
                // The clamped argument is 0 or π outside the window, so the bump is near 0 there.
                // Max keeps any value below zero out of Pow, which returns NaN for a negative base
                // with a fractional exponent.
                double inh = Math.Pow(Math.Max(0.0, Math.Sin(Math.PI * Math.Min(1.0, Math.Max(0.0, (t - 0.15) / 1.4)))), 1.5);
                double exh = Math.Pow(Math.Max(0.0, Math.Sin(Math.PI * Math.Min(1.0, Math.Max(0.0, (t - 1.9) / 1.9)))), 1.2);
                double floor = Math.Sin(2.0 * Math.PI * 41.0 * t) * 0.08 + Math.Sin(2.0 * Math.PI * 61.5 * t) * 0.04;
                double v = airBed[i] * inh * 0.55 + gut[i] * exh * 0.9 + floor;
                // tanh at 1.1 scaled by 0.85 keeps every sample within ±0.85.
                mix[i] = (float)(Math.Tanh(v * 1.1) * 0.85);
            }
            return mix;
        }

        /// <summary>
        /// Maps Noise's -1..1 range onto 0 up to just below 1. Every random choice below uses this
        /// form as a probability or an interpolation fraction.
        /// </summary>
        private static double R01(Rng rng) => rng.Noise() * 0.5 + 0.5;

        #endregion
        #region Long vocalizations

        /// <summary>
        /// Renders a long breathy vocalization whose pitch, noise, level and first two formants hop
        /// to new random keyframes every 0.25 to 0.75 s. kind sets the character: 0 falls in pitch,
        /// 1 rises with more air, 2 has shallower sub-harmonics and less air, and 3 has deeper,
        /// slower modulation plus bubbles.
        /// </summary>
        public static float[] RaspLong(uint seed, float seconds, float pitch, int kind)
        {
            int n = (int)(seconds * Rate);
            Rng rng = new Rng(seed);

            var tk = new List<float>();
            var ak = new List<float>();
            var nk = new List<float>();
            var fk = new List<float>();
            var wk = new List<float>();

            double t = 0.0;
            double baseF = LongBase[kind] * pitch;
            // Each pass adds one key to every list at time t, then advances t by 0.25 to 0.75 s,
            // clamped to seconds. The key written once t reaches seconds ends the loop, so every
            // track ends exactly at seconds with strictly ascending times.
            while (true)
            {
                // Worked case kind 0, pitch 1: base 62 Hz times a random 0.8 to 1.25, times the
                // falling trend factor 1.15 at t=0, gives 57 to 89 Hz.
                double freq = baseF * (0.8 + 0.45 * R01(rng));
                // kind 1 scales pitch from 0.8 at the start to 1.4 at the end; kind 0 scales it
                // from 1.15 down to 0.8. 12% of keys then jump by 1.9 as voice cracks.
                if (kind == 1) freq *= 0.8 + 0.6 * t / seconds;
                else if (kind == 0) freq *= 1.15 - 0.35 * t / seconds;
                if (R01(rng) < 0.12) freq *= 1.9;
                tk.Add((float)t); tk.Add((float)freq);
                ak.Add((float)t); ak.Add((float)(LongNoise[kind] + 0.2 * R01(rng)));
                // Level keys run 0.3 to 1, but 22% of keys drop to 0.04, cutting gaps into the
                // sound. These keys (subK) multiply the final mix further down.
                double amp = 0.3 + 0.7 * R01(rng);
                if (R01(rng) < 0.22) amp = 0.04;
                nk.Add((float)t); nk.Add((float)amp);
                // F1 keys at 420 to 800 Hz and F2 keys at 850 to 1750 Hz make the vowel colour
                // drift between keys.
                fk.Add((float)t); fk.Add((float)(420.0 + 380.0 * R01(rng)));
                wk.Add((float)t); wk.Add((float)(850.0 + 900.0 * R01(rng)));
                if (t >= seconds) break;
                t = Math.Min((double)seconds, t + 0.25 + 0.5 * R01(rng));
            }

            float[] f0 = tk.ToArray(), noiseK = ak.ToArray(), subK = nk.ToArray();
            float[][] formsV = { fk.ToArray(), wk.ToArray(),
                                 new[] { 0f, 2450f, seconds, 2600f },
                                 new[] { 0f, 3300f, seconds, 3450f } };
            float[] noiseBase = { 0f, kind == 2 ? 0.6f : 1.0f, seconds, 1.0f };
            float[] subBase = { 0f, kind == 3 ? 0.8f : 0.4f, seconds, kind == 3 ? 0.85f : 0.5f };
            double formRate = kind == 2 ? 15.0 : (kind == 1 ? 19.0 : (kind == 0 ? 21.0 : 12.0));
            float[] vib = { 0f, 2.2f, seconds, 1.8f };
            float[] oq = { 0f, 0.45f, seconds, 0.42f };
            float[] vAmp = { 0f, 0f, seconds, 0f };
            double jit = kind == 3 ? 0.14 : 0.1;
            // Positional slots: noiseK is the noise blend, noiseBase the sub-harmonic depth,
            // subBase the amplitude-modulation depth, and formRate its rate in hertz (15, 19, 21
            // and 12 for kinds 2, 1, 0 and 3).
            float[] mix1 = Voice(n, rng, f0, formsV, noiseK, noiseBase, subBase, formRate,
                                 vib, oq, jit, 0.55, vAmp, 0.45, 0.35);
            float[] mix2 = Voice(n, rng, Half(f0), formsV, noiseK, noiseBase, subBase,
                                 formRate * 0.8, vib, oq, jit + 0.02, 0.6, vAmp, 0.3, 0.2);

            // The air band rises from 1500 to 3200 Hz for kind 1 and stays around 2700 to 3200 Hz
            // otherwise. airGain is 0.4 for kind 1, 0.12 for kind 2 and 0.22 for the rest.
            float[] air = BandNoise(n, rng, kind == 1
                    ? new[] { 0f, 1500f, seconds, 3200f }
                    : new[] { 0f, 2700f, seconds * 0.5f, 3200f, seconds, 2900f },
                new[] { 0f, 650f, seconds, 850f }, new[] { 0f, 1f, seconds, 1f });
            air = Agc(air, 0.2);
            float airGain = kind == 2 ? 0.12f : (kind == 1 ? 0.4f : 0.22f);

            float[] mix = new float[n];
            for (int i = 0; i < n; i++)
            {
                double ht = i / (double)Rate;
                // A 6 Hz wobble scales the air between 0.1 and 1.0.
                double v = mix1[i] + 0.5 * mix2[i] + airGain * air[i]
                         * (0.55 + 0.45 * Math.Sin(2.0 * Math.PI * 6.0 * ht + 2.0));
                mix[i] = (float)v;
            }
            // Leveling happens before the bubbles and the gain track, so Level does not flatten
            // those bubbles or the random gaps.
            mix = DcBlock(Level(mix, 0.21, 0.85));

            if (kind == 3)
            {
                float[] bub = Bubbles(n, rng, 7.0);
                for (int i = 0; i < n; i++)
                    mix[i] += 0.6f * bub[i];
            }
            for (int i = 0; i < n; i++)
            {
                // Per-sample gain is the random level keys times an envelope with 0.2 s attack,
                // hold to 75% of the length and 0.4 s decay.
                mix[i] *= (float)(Track(subK, i / (double)Rate) * Envelope(i, 0.2, seconds * 0.75, 0.4));
            }
            // Crackle is added after the gain, so pops stay audible through the quiet gaps.
            float[] crack = Crackle(n, rng, 12.0, 0.08);
            for (int i = 0; i < n; i++)
                mix[i] += crack[i];
            // Speaker runs first, then Tape, which ends in another Speaker pass of its own.
            return Tape(Speaker(mix, 0.05, 0.5, 1.5), seed + 17, 0.0025, 0.0003, 0.012, 0.5);
        }

        /// <summary>
        /// Scatters about rate bubble events per second; the per-sample probability rate/Rate is
        /// 7/24000 for rate 7. Each event is a sine starting at 250 to 900 Hz that decays with
        /// constant dur (10 to 28 ms); its f0*(1+0.6*tr/L)*tr phase term makes the pitch glide
        /// upward. Events can overlap and add.
        /// </summary>
        internal static float[] Bubbles(int n, Rng rng, double rate)
        {
            float[] y = new float[n];
            double prob = rate / Rate;
            for (int i = 0; i < n; i++)
            {
                if (R01(rng) < prob)
                {
                    double f0 = 250 + 650 * R01(rng);
                    double dur = 0.01 + 0.018 * R01(rng);
                    double a0 = 0.3 + 0.7 * R01(rng);
                    // m is five decay constants (50 to 140 ms), by which point exp(-5) leaves
                    // under 1% amplitude; len clips the event at the buffer end.
                    int m = (int)(dur * 5 * Rate);
                    int len = Math.Min(n - i, m);
                    for (int k = 0; k < len; k++)
                    {
                        double tr = k / (double)Rate;
                        y[i + k] += (float)(a0 * Math.Sin(TwoPi * f0 * (1.0 + 0.6 * tr / (dur * 5)) * tr)
                                     * Math.Exp(-tr / dur));
                    }
                }
            }
            return y;
        }

        /// <summary>
        /// Renders a wet gurgle: a very low voice (38 to 46 Hz) with deep 11 Hz amplitude
        /// modulation is leveled, then gets bubbles at about 9 per second, an envelope, crackle and
        /// a speaker stage.
        /// </summary>
        public static float[] Gurgle(uint seed, float seconds)
        {
            int n = (int)(seconds * Rate);
            Rng rng = new Rng(seed);
            float[] f0 = { 0f, 44f, seconds * 0.5f, 38f, seconds, 46f };
            var forms = new[] {
                new[] { 0f, 380f, seconds, 420f },
                new[] { 0f, 880f, seconds, 950f },
                new[] { 0f, 2300f, seconds, 2400f },
                new[] { 0f, 3200f, seconds, 3300f },
            };
            // Positional slots: noise blend 0.5 to 0.6, sub-harmonic depth 1, modulation depth
            // 0.85 at 11 Hz, drive 2.4 to 2, open quotient 0.45.
            float[] w = DcBlock(Level(Voice(n, rng, f0, forms,
                new[] { 0f, 0.5f, seconds, 0.6f },
                new[] { 0f, 1f, seconds, 1f }, new[] { 0f, 0.85f, seconds, 0.85f },
                11.0, new[] { 0f, 2.4f, seconds, 2f }, new[] { 0f, 0.45f, seconds, 0.45f },
                0.12, 0.6, new[] { 0f, 0f, seconds, 0f }, 0.35, 0.25),
                0.2, 0.8));
            float[] bub = Bubbles(n, rng, 9.0);
            for (int i = 0; i < n; i++)
                w[i] = (float)((w[i] + 0.8 * bub[i]) * Envelope(i, 0.15, seconds * 0.7, 0.35));
            float[] cr = Crackle(n, rng, 10.0, 0.08);
            for (int i = 0; i < n; i++)
                w[i] += cr[i];
            return Speaker(w, 0.05, 0.5, 1.5);
        }

        /// <summary>
        /// Renders a hiss from two noise bands, each leveled to 0.25 RMS by Agc. One is bright and
        /// wide (3600 to 4600 Hz, 1800 to 2200 Hz bandwidth); the other is lower and narrower (2200
        /// to 2600 Hz, 900 Hz bandwidth). A 5 Hz tremolo and a quiet snarl underneath complete it.
        /// </summary>
        public static float[] Hiss(uint seed, float seconds)
        {
            int n = (int)(seconds * Rate);
            Rng rng = new Rng(seed);
            float[] a = Agc(BandNoise(n, rng, new[] { 0f, 3800f, seconds * 0.5f, 4600f, seconds, 3600f },
                                      new[] { 0f, 1800f, seconds, 2200f }, new[] { 0f, 1f, seconds, 1f }), 0.25);
            float[] b = Agc(BandNoise(n, rng, new[] { 0f, 2200f, seconds, 2600f },
                                      new[] { 0f, 900f, seconds, 900f }, new[] { 0f, 1f, seconds, 1f }), 0.25);
            // gutner draws from its own Rng (seed+5), is normalized to peak 1 and mixed in at 0.3.
            float[] gutner = Normalize(Snarl(seconds, seed + 5, 58f, 66f, 0.55f), 1);
            float[] mix = new float[n];
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)Rate;
                // The 0.8 ± 0.2 tremolo scales only the noise bands, not the snarl.
                double v = (a[i] + 0.45 * b[i])
                           * (0.8 + 0.2 * Math.Sin(2.0 * Math.PI * 5.0 * t)) + 0.3 * gutner[i];
                // 80 ms attack, hold to 65% of the length, 0.3 s decay.
                mix[i] = (float)(v * Envelope(i, 0.08, seconds * 0.65, 0.3));
            }
            mix = DcBlock(mix);
            for (int i = 0; i < n; i++)
                mix[i] = (float)Math.Tanh(mix[i] * 1.4);
            return mix;
        }

        /// <summary>
        /// Renders clicking chatter in groups of 4 to 9 clicks at 12 to 18 clicks per second. Each
        /// group is followed by a 0.1 to 0.25 s pause, and clicks stop starting 50 ms before the
        /// end.
        /// </summary>
        public static float[] JawChatter(uint seed, float seconds)
        {
            int n = (int)(seconds * Rate);
            Rng rng = new Rng(seed);
            float[] mix = new float[n];
            double t = 0.03;
            while (t < seconds - 0.05)
            {
                int bursts = 4 + (int)(R01(rng) * 6);
                double gap = 12.0 + 6.0 * R01(rng);
                for (int j = 0; j < bursts; j++)
                {
                    if (t >= seconds - 0.05) break;
                    int start = (int)(t * Rate);
                    double f1 = 1400 + 900 * R01(rng);
                    double f2 = 3500 + 1200 * R01(rng);
                    double amp = 0.5 + 0.5 * R01(rng);
                    // Each click writes up to 60 ms (1440 samples), clipped at the buffer end.
                    // Clicks can overlap and sum, which the final tanh softens.
                    int m = Math.Min(n - start, (int)(0.06 * Rate));
                    for (int i = 0; i < m; i++)
                    {
                        double tr = i / (double)Rate;
                        // A click is a 1400 to 2300 Hz tone decaying with a 7 ms constant, a 3500
                        // to 4700 Hz tone with 3 ms, and a 2 ms noise tick.
                        mix[start + i] += (float)(amp *
                            (Math.Sin(TwoPi * f1 * tr) * Math.Exp(-tr / 0.007) * 0.7
                           + Math.Sin(TwoPi * f2 * tr) * Math.Exp(-tr / 0.003) * 0.45
                           + rng.Noise() * Math.Exp(-tr / 0.002) * 0.9));
                    }
                    // Average spacing is 1/gap, jittered by ±30%: gap 12 gives 58 to 108 ms.
                    t += (1.0 / gap) * (0.7 + 0.6 * R01(rng));
                }
                t += 0.1 + 0.15 * R01(rng);
            }
            for (int i = 0; i < n; i++)
                mix[i] = (float)Math.Tanh(mix[i] * 1.2);
            return mix;
        }

        /// <summary>
        /// Simulates tape playback. x is read at a slowly wandering delay with linear
        /// interpolation: wow up to wow seconds at 0.55 Hz from a random phase, and flutter up to
        /// flutter seconds at 8.7 Hz. Random level dropouts and lightly smoothed hiss are added
        /// before a final Speaker pass, and the output has the input's length.
        /// </summary>
        internal static float[] Tape(float[] x, uint seed, double wow, double flutter, double hiss, double drops)
        {
            int n = x.Length;
            Rng rng = new Rng(seed);
            float[] y = new float[n];
            double phase = R01(rng) * TwoPi;
            double total = n / (double)Rate;
            var gs = new List<double>();
            var gd = new List<double>();
            var gag = new List<double>();
            {
                // The dropout schedule is drawn up front. The first starts at 0.3 to 1.3 s; each
                // lasts 40 to 120 ms with depth 0.35 to 0.75, and they are spaced (0.5 to
                // 1.5)/drops seconds apart. drops is floored at 0.05 so the spacing stays finite;
                // drops 0.5 gives 1 to 3 s.
                double t = 0.3 + R01(rng);
                while (t < total)
                {
                    gs.Add(t);
                    gd.Add(0.04 + 0.08 * R01(rng));
                    gag.Add(0.35 + 0.4 * R01(rng));
                    t += 1.0 / Math.Max(0.05, drops) * (0.5 + R01(rng));
                }
            }
            double hissLag = 0.0;
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)Rate;
                // The read position lags i by the combined delay in samples: with wow 0.002 that
                // is up to 48 samples. The changing lag bends pitch slightly.
                double pos = i - (wow * 0.5 * (1.0 + Math.Sin(2.0 * Math.PI * 0.55 * t + phase))
                                  + flutter * 0.5 * (1.0 + Math.Sin(2.0 * Math.PI * 8.7 * t))) * Rate;
                double source;
                int r = (int)Math.Floor(pos);
                // Positions before the start read silence, and the last sample interpolates toward
                // 0 because there is no x[r+1].
                if (r < 0) source = 0.0;
                else
                {
                    double fr = pos - r;
                    source = x[r] * (1.0 - fr) + (r + 1 < n ? x[r + 1] * fr : 0.0);
                }
                double gain = 1.0;
                // A linear scan over all dropouts per sample. The first one covering t applies a
                // half-sine dip that reaches 1 - depth at its middle.
                for (int k = 0; k < gs.Count; k++)
                {
                    if (gs[k] <= t && t < gs[k] + (double)gd[k])
                    {
                        gain = 1.0 - gag[k] * Math.Sin(Math.PI * (t - gs[k]) / (double)gd[k]);
                        break;
                    }
                }
                // One-pole smoothing with coefficient 0.5 softens the white noise before hiss
                // scales it.
                hissLag += (rng.Noise() - hissLag) * 0.5;
                y[i] = (float)(source * gain + hissLag * hiss);
            }
            return Speaker(y, 0.04, 0.55, 1.25);
        }

        #endregion
        #region Exertion and corruption family

        /// <summary>
        /// Renders muttered pseudo-speech. Each syllable picks a random vowel from Vowels and adds
        /// pitch, formant, noise and gain keyframes, and short breathy gaps separate the syllables.
        /// The lists grow in time order and close with a 0.25 s fade to silence.
        /// </summary>
        public static float[] Mutter(uint seed, int syllables, float pitch)
        {
            Rng rng = new Rng(seed);
            // Every list starts with a key at 0. tk is pitch, av, fv and ww are F1, F2 and F3,
            // srcv is the noise blend, and gk is the gain applied after Voice.
            var tk = new List<float> { 0f, 100f * pitch };
            var av = new List<float> { 0f, 500f };
            var fv = new List<float> { 0f, 1400f };
            var ww = new List<float> { 0f, 2450f };
            var srcv = new List<float> { 0f, 0.6f };
            var gk = new List<float> { 0f, 0f };
            double t = 0.06;
            for (int k = 0; k < syllables; k++)
            {
                // Syllable length is 0.22 to 0.47 s. The vowel index (int)(R01*6) is 0 to 5
                // because R01 stays below 1.
                double d = 0.22 + 0.25 * R01(rng);
                float[] vw = Vowels[(int)(R01(rng) * 6) % 6];
                // tail lowers pitch from 1.0 on the first syllable to 0.7 on the last. With a
                // single syllable, Max gives 1, so there is no division by zero.
                double tail = 1.0 - 0.3 * k / Math.Max(1, syllables - 1);
                double f = 105.0 * tail * pitch * (0.9 + 0.2 * R01(rng));
                // A 25% chance of a 1.18 pitch lift acts as a stressed syllable.
                if (R01(rng) < 0.25) f *= 1.18;
                // Pitch keys sit 20 ms inside each syllable and fall 7% across it.
                tk.Add((float)(t + 0.02)); tk.Add((float)f);
                tk.Add((float)(t + d - 0.02)); tk.Add((float)(f * 0.93));
                av.Add((float)(t + 0.03)); av.Add(vw[0] * 0.9f);
                av.Add((float)(t + d - 0.03)); av.Add(vw[0] * 0.85f);
                fv.Add((float)(t + 0.03)); fv.Add(vw[1] * 0.9f);
                fv.Add((float)(t + d - 0.03)); fv.Add(vw[1] * 0.9f);
                ww.Add((float)(t + 0.03)); ww.Add(vw[2] * 0.95f);
                ww.Add((float)(t + d - 0.03)); ww.Add(vw[2] * 0.95f);
                // The noise blend stays low (0.18 to 0.22) on voiced syllables.
                srcv.Add((float)(t + 0.03)); srcv.Add(0.18f);
                srcv.Add((float)(t + d - 0.03)); srcv.Add(0.22f);
                // Gain shape per syllable: 0.1 at onset, full 50 ms later, 0.85 at 60 ms before
                // the end, and 0.08 at the end. d is at least 0.22 s, so these keys stay in time
                // order.
                gk.Add((float)t); gk.Add(0.1f);
                gk.Add((float)(t + 0.05)); gk.Add(1f);
                gk.Add((float)(t + d - 0.06)); gk.Add(0.85f);
                gk.Add((float)(t + d)); gk.Add(0.08f);
                t += d;
                double gap = 0.05 + 0.09 * R01(rng);
                // Only between syllables: a breathy 0.9 noise key and a gain key of 0.25 to 0.45
                // at mid-gap.
                if (k < syllables - 1)
                {
                    srcv.Add((float)(t + gap * 0.5)); srcv.Add(0.9f);
                    gk.Add((float)(t + gap * 0.5)); gk.Add((float)(0.25 + 0.2 * R01(rng)));
                }
                t += gap;
            }
            // Closing keys come 0.25 s after the last gap: pitch 10% below the last pitch key,
            // neutral formants and gain 0, so the buffer ends silent.
            float t1f = (float)(t + 0.25);
            float lastP = tk[tk.Count - 1];
            tk.Add(t1f); tk.Add(lastP * 0.9f);
            av.Add(t1f); av.Add(480f);
            fv.Add(t1f); fv.Add(1300f);
            ww.Add(t1f); ww.Add(2400f);
            srcv.Add(t1f); srcv.Add(0.5f);
            gk.Add(t1f); gk.Add(0f);
            // Buffer length is the last key time. For one syllable that is 0.06 + d + gap + 0.25,
            // between about 0.58 and 0.92 s.
            int nt = (int)(t1f * Rate);
            float[] f0 = tk.ToArray(), f0V = srcv.ToArray(), g = gk.ToArray();
            float[][] first = { av.ToArray(), fv.ToArray(), ww.ToArray(),
                                new[] { 0f, 3300f, t1f, 3300f } };
            // Positional slots: srcv is the noise blend, 0.25 to 0.35 the sub-harmonic depth, no
            // amplitude modulation, drive 1.5, open quotient 0.6 and 1% vibrato.
            float[] a1 = Voice(nt, rng, f0, first, f0V,
                new[] { 0f, 0.25f, t1f, 0.35f }, new[] { 0f, 0f, t1f, 0f }, 0.0,
                new[] { 0f, 1.5f, t1f, 1.5f }, new[] { 0f, 0.6f, t1f, 0.6f },
                0.03, 0.2, new[] { 0f, 0.01f, t1f, 0.01f },
                0.55, 0.3);
            float[] a2 = Voice(nt, rng, Half(f0), first, f0V,
                new[] { 0f, 0.4f, t1f, 0.5f }, new[] { 0f, 0f, t1f, 0f }, 0.0,
                new[] { 0f, 1.5f, t1f, 1.5f }, new[] { 0f, 0.6f, t1f, 0.6f },
                0.04, 0.25, new[] { 0f, 0.01f, t1f, 0.01f },
                0.4, 0.2);
            float[] mix = new float[nt];
            for (int i = 0; i < nt; i++)
                mix[i] = a1[i] + 0.4f * a2[i];
            mix = DcBlock(Level(mix, 0.21, 0.8));
            // The gain track is applied after Level, so leveling does not fill in the syllable
            // gaps.
            for (int i = 0; i < nt; i++)
                mix[i] = (float)(mix[i] * Track(g, i / (double)Rate));
            return Tape(mix, seed + 11, 0.003, 0.0003, 0.02, 0.7);
        }

        /// <summary>
        /// In-place iterative radix-2 FFT on separate real and imaginary arrays: a bit-reversal
        /// reorder, then butterfly stages of length 2, 4 and up to n, with twiddles advanced by
        /// complex multiplication. re.Length must be a power of two, and im must match it. The
        /// inverse uses the positive exponent and divides by n, so a forward then inverse pass
        /// returns the input.
        /// </summary>
        internal static void Fft(double[] re, double[] im, bool inverse)
        {
            int n = re.Length;
            int j = 0;
            for (int i = 1; i < n; i++)
            {
                // Advances j as a bit-reversed counter: clear set bits from the top down, then set
                // the first clear one. Swapping only when i < j swaps each pair once.
                int bit = n >> 1;
                while ((j & bit) != 0) { j ^= bit; bit >>= 1; }
                j ^= bit;
                if (i < j)
                {
                    double tr = re[i]; re[i] = re[j]; re[j] = tr;
                    double ti = im[i]; im[i] = im[j]; im[j] = ti;
                }
            }
            for (int len = 2; len <= n; len <<= 1)
            {
                double ang = 2.0 * Math.PI / len * (inverse ? 1.0 : -1.0);
                double wr = Math.Cos(ang);
                double wi = Math.Sin(ang);
                int half = len >> 1;
                for (int i = 0; i < n; i += len)
                {
                    double curR = 1.0, curI = 0.0;
                    for (int k = 0; k < half; k++)
                    {
                        double ur = re[i + k], ui = im[i + k];
                        double vr = re[i + k + half] * curR - im[i + k + half] * curI;
                        double vi = re[i + k + half] * curI + im[i + k + half] * curR;
                        re[i + k] = ur + vr;
                        im[i + k] = ui + vi;
                        re[i + k + half] = ur - vr;
                        im[i + k + half] = ui - vi;
                        // The twiddle rotates by ang each step instead of calling Cos and Sin for
                        // every k.
                        double nr = curR * wr - curI * wi;
                        curI = curR * wi + curI * wr;
                        curR = nr;
                    }
                }
            }
            if (inverse)
            {
                for (int i = 0; i < n; i++)
                {
                    re[i] /= n;
                    im[i] /= n;
                }
            }
        }

        /// <summary>
        /// Thins a sound to a sparse, stepped spectrum. 512-sample sine-windowed frames with 50%
        /// overlap are transformed, weak bins and bins above a cutoff are zeroed, and surviving
        /// magnitudes snap to coarse log steps. The frames are then inverted and overlap-added. A
        /// larger amount in 0..1 raises the threshold and lowers the cutoff.
        /// </summary>
        internal static float[] SpectralThin(float[] x, Rng rng, double amount)
        {
            int n = x.Length;
            // 512 zeros on each side, so the first and last samples are covered by two overlapping
            // frames like the interior ones.
            double[] padded = new double[n + 1024];
            for (int i = 0; i < n; i++)
                padded[512 + i] = x[i];
            double[] res = new double[padded.Length];
            double[] win = new double[512];
            for (int i = 0; i < 512; i++)
                win[i] = Math.Sin(Math.PI * (i + 0.5) / 512.0);
            // Highest kept bin: amount 0 gives 140 (about 6560 Hz at 46.875 Hz per bin), and
            // amount 1 gives 76 (about 3560 Hz).
            int cut = (int)(256.0 * (0.3 + 0.25 * (1.0 - amount)));
            double[] sre = new double[512], sim = new double[512];
            for (int start = 0; start + 512 <= padded.Length; start += 256)
            {
                for (int i = 0; i < 512; i++)
                {
                    sre[i] = padded[start + i] * win[i];
                    sim[i] = 0.0;
                }
                Fft(sre, sim, false);
                double peak = 1e-9;
                // The peak over bins 1 to 255 skips DC and Nyquist. Starting at 1e-9 keeps the
                // threshold positive in silent frames.
                for (int i = 1; i < 256; i++)
                {
                    double m0 = Math.Sqrt(sre[i] * sre[i] + sim[i] * sim[i]);
                    if (m0 > peak) peak = m0;
                }
                // The per-frame threshold is 4% to 26% of the peak depending on amount, randomly
                // scaled by 0.6 to 1.4 so the sparsity flickers from frame to frame.
                double frame = (0.04 + 0.22 * amount) * peak * (0.6 + 0.8 * R01(rng));
                for (int i = 0; i <= 256; i++)
                {
                    double m = Math.Sqrt(sre[i] * sre[i] + sim[i] * sim[i]);
                    if (m < frame || i > cut || m <= 1e-12)
                    {
                        sre[i] = 0.0;
                        sim[i] = 0.0;
                    }
                    else
                    {
                        // Magnitude is rounded to the nearest multiple of 0.35 in natural log,
                        // steps of about 1.42 times. Scaling re and im by q/m keeps the phase.
                        double q = Math.Exp(Math.Round(Math.Log(m) / 0.35) * 0.35);
                        sre[i] *= q / m;
                        sim[i] *= q / m;
                    }
                    if (i > 0 && i < 256)
                    {
                        // Bins 1 to 255 are mirrored as complex conjugates into 511 down to 257,
                        // so the inverse is real; the imaginary output is ignored.
                        sre[512 - i] = sre[i];
                        sim[512 - i] = -sim[i];
                    }
                }
                Fft(sre, sim, true);
                for (int i = 0; i < 512; i++)
                    res[start + i] += sre[i] * win[i];
            }
            float[] outp = new float[n];
            for (int i = 0; i < n; i++)
                outp[i] = (float)res[512 + i];
            return outp;
        }

        /// <summary>
        /// Splits the signal into 1024-sample blocks (about 43 ms); one draw r per block picks at
        /// most one effect, with thresholds scaled by amount. Worked case amount 0.3: r below 0.021
        /// silences the block except a 0.6 click, below 0.075 repeats the previous block at 0.92,
        /// below 0.114 bit-crushes, below 0.129 reverses, below 0.15 replays slowed, and below
        /// 0.168 overdrives. The other ~83% of blocks pass unchanged.
        /// </summary>
        internal static float[] GlitchFrames(float[] x, Rng rng, double amount)
        {
            int n = x.Length;
            float[] y = (float[])x.Clone();
            // last holds the previous block after processing, so repeats can chain, each 0.92
            // times the one before.
            float[] last = null;
            for (int s = 0; s < n; s += 1024)
            {
                int m = Math.Min(1024, n - s);
                double r = R01(rng);
                float[] frame = new float[m];
                Array.Copy(y, s, frame, 0, m);
                if (r < 0.07 * amount)
                {
                    for (int i = 0; i < m; i++)
                        frame[i] = 0f;
                    frame[0] = 0.6f;
                }
                else if (r < 0.25 * amount && last != null)
                {
                    // If this range is hit on the first block, last is null and the chain falls
                    // through to the bit-crush test, which r then also passes.
                    for (int i = 0; i < m; i++)
                        frame[i] = i < last.Length ? last[i] * 0.92f : 0f;
                }
                else if (r < 0.38 * amount)
                {
                    // 3 to 5 bits (8 to 32 levels) with a sample-and-hold of 2 to 6 samples.
                    int bits = 3 + (int)(R01(rng) * 3);
                    int hold = 2 + (int)(R01(rng) * 5);
                    double levels = 1 << bits;
                    double q = 0.0;
                    for (int i = 0; i < m; i++)
                    {
                        if (i % hold == 0) q = System.Math.Round(frame[i] * levels) / levels;
                        frame[i] = (float)q;
                    }
                }
                else if (r < 0.43 * amount)
                {
                    Array.Reverse(frame);
                }
                else if (r < 0.5 * amount)
                {
                    // Slowed replay reads the unprocessed input x from the block start at 0.6 or
                    // 0.75 speed, lowering pitch; positions past the end become 0.
                    double rate = R01(rng) < 0.5 ? 0.6 : 0.75;
                    for (int i = 0; i < m; i++)
                    {
                        double idx = s + i * rate;
                        int j0 = (int)idx;
                        if (j0 + 1 < n)
                        {
                            double fr = idx - j0;
                            frame[i] = (float)(x[j0] * (1.0 - fr) + x[j0 + 1] * fr);
                        }
                        else frame[i] = 0f;
                    }
                }
                else if (r < 0.56 * amount)
                {
                    // 8x gain clipped at ±0.9, a hard overdrive.
                    for (int i = 0; i < m; i++)
                        frame[i] = Math.Max(-0.9f, Math.Min(0.9f, frame[i] * 8f));
                }
                Array.Copy(frame, 0, y, s, m);
                last = frame;
            }
            return y;
        }

        /// <summary>
        /// Runs the corruption chain on a copy of x: normalize to 0.9, SpectralThin at 0.8 *
        /// amount, GlitchFrames at amount, renormalize to 0.95, then tanh at 1.1. The clone keeps
        /// Normalize's in-place scaling off the caller's array. Both stages share one Rng, so
        /// SpectralThin's one draw per frame shifts which glitches GlitchFrames picks.
        /// </summary>
        public static float[] Corrupt(float[] x, uint seed, double amount)
        {
            Rng rng = new Rng(seed);
            float[] y = SpectralThin(Normalize((float[])x.Clone(), 0.9f), rng, amount * 0.8);
            y = GlitchFrames(y, rng, amount);
            y = Normalize(y, 0.95f);
            for (int i = 0; i < y.Length; i++)
                y[i] = (float)Math.Tanh(y[i] * 1.1);
            return y;
        }

        /// <summary>
        /// Renders a roar whose pitch swells from 85 to 175 Hz at 55% of the length and falls to 70
        /// Hz (times pitch). F1 and F2 open between 30% and 70%; a half-pitch layer at 0.8 and a
        /// low noise band near 400 Hz are mixed in.
        /// </summary>
        public static float[] Roar(uint seed, float seconds, float pitch)
        {
            int n = (int)(seconds * Rate);
            Rng rng = new Rng(seed);
            float[] f0 = {
                0f, 85f * pitch, 0.25f * seconds, 150f * pitch, 0.55f * seconds, 175f * pitch,
                0.85f * seconds, 120f * pitch, seconds, 70f * pitch
            };
            var forms = new[] {
                new[] { 0f, 550f, 0.3f * seconds, 820f, 0.7f * seconds, 760f, seconds, 520f },
                new[] { 0f, 950f, 0.3f * seconds, 1250f, 0.7f * seconds, 1150f, seconds, 900f },
                new[] { 0f, 2300f, seconds, 2200f },
                new[] { 0f, 3100f, seconds, 3000f },
            };
            float[] gain = { 0f, 0.55f, 0.3f * seconds, 0.42f, seconds, 0.6f };
            float[] noise = { 0f, 1f, seconds, 1f };
            float[] sub = { 0f, 0.5f, seconds, 0.6f };
            float[] vib = { 0f, 3f, 0.4f * seconds, 3.6f, seconds, 2.6f };
            float[] oq = { 0f, 0.5f, seconds, 0.55f };
            float[] vAmp = { 0f, 0.02f, seconds, 0.03f };
            // Positional slots: gain is the noise blend (0.42 to 0.6), noise the sub-harmonic
            // depth 1, sub the 31 Hz modulation depth, vib the tanh drive (2.6 to 3.6) and oq the
            // open quotient.
            float[] grit = Voice(n, rng, f0, forms, gain, noise, sub, 31.0,
                                 vib, oq, 0.05, 0.4, vAmp, 0.6, 0.4);
            float[] up = Voice(n, rng, Half(f0), forms, gain, noise, sub, 26.0,
                               vib, oq, 0.06, 0.45, vAmp, 0.45, 0.3);
            float[] air = BandNoise(n, rng, new[] { 0f, 420f, seconds, 380f },
                                    new[] { 0f, 300f, seconds, 300f }, new[] { 0f, 1f, seconds, 1f });
            air = Agc(air, 0.25);
            float[] mix = new float[n];
            for (int i = 0; i < n; i++)
                mix[i] = grit[i] + 0.8f * up[i] + 0.35f * air[i];
            mix = DcBlock(Level(mix, 0.23, 0.85));
            // Envelope: 0.12 s attack, hold to 70% of the length, 0.35 s decay. It is applied
            // after leveling so the swell and fade survive.
            mix = Shape(mix, 0.12, seconds * 0.7, 0.35);
            for (int i = 0; i < n; i++)
                mix[i] = (float)Math.Tanh(mix[i] * 1.4);
            return mix;
        }

        /// <summary>
        /// Offsetting the seed by 50 keeps the corruption's random draws apart from the roar's own.
        /// </summary>
        public static float[] RoarCorrupt(uint seed, float seconds, float pitch, double amount)
            => Corrupt(Roar(seed, seconds, pitch), seed + 50, amount);

        /// <summary>
        /// Stutters the roar's opening. The first 0.1 s is kept, then the next 90 to 130 ms snippet
        /// repeats 3 to 5 times with gain rising from 0.7 to 1.0, then the roar plays on from 0.1
        /// s. The result is longer by rep * snip before a light Corrupt at 0.3. With rep=3 the
        /// gains are 0.7, 0.85 and 1.0.
        /// </summary>
        public static float[] RoarStutter(uint seed, float seconds, float pitch)
        {
            float[] x = Roar(seed, seconds, pitch);
            Rng rng = new Rng(seed + 70);
            int clean = (int)(0.1 * Rate);
            int snip = (int)((0.09 + 0.04 * R01(rng)) * Rate);
            int rep = 3 + (int)(R01(rng) * 3);
            var outp = new List<float>(x.Length + rep * snip);
            for (int i = 0; i < clean && i < x.Length; i++)
                outp.Add(x[i]);
            for (int k = 0; k < rep; k++)
            {
                float gain = 0.7f + 0.3f * k / Math.Max(1, rep - 1);
                for (int i = clean; i < clean + snip && i < x.Length; i++)
                    outp.Add(x[i] * gain);
            }
            for (int i = clean; i < x.Length; i++)
                outp.Add(x[i]);
            return Corrupt(outp.ToArray(), seed + 51, 0.3);
        }

        /// <summary>
        /// Reads x at i * rate with linear interpolation into a buffer of the same length. A rate
        /// above 1 raises pitch and leaves zeros at the tail once the read passes the end; a rate
        /// below 1 lowers pitch and drops the last part of x.
        /// </summary>
        private static float[] Resample(float[] x, double rate)
        {
            int n = x.Length;
            float[] y = new float[n];
            for (int i = 0; i < n; i++)
            {
                double idx = i * rate;
                int j = (int)idx;
                if (j + 1 < n)
                {
                    double fr = idx - j;
                    y[i] = (float)(x[j] * (1.0 - fr) + x[j + 1] * fr);
                }
            }
            return y;
        }

        /// <summary>
        /// Layers a 2.8 s roar with copies resampled at 0.97 and 1.035 (about 3% lower and 3.5%
        /// higher), so the three detuned voices beat and thicken, then applies Corrupt at 0.45.
        /// </summary>
        public static float[] DemonRoar(uint seed, float pitch = 0.62f)
        {
            float[] root = Roar(seed, 2.8f, pitch);
            float[] low = Resample(root, 0.97);
            float[] hi = Resample(root, 1.035);
            float[] body = new float[root.Length];
            for (int i = 0; i < body.Length; i++)
                body[i] = root[i] + 0.6f * low[i] + 0.5f * hi[i];
            return Corrupt(body, seed + 52, 0.45);
        }

        /// <summary>
        /// Reversing a 1.2 s shriek turns its decay into a swell that ends in an abrupt cut, which
        /// Corrupt then roughens at 0.3.
        /// </summary>
        public static float[] ReverseScream(uint seed, float pitch)
        {
            float[] s = Shriek(1.2f, seed, pitch);
            Array.Reverse(s);
            return Corrupt(s, seed + 53, 0.3);
        }

        /// <summary>
        /// Renders digital-noise bursts. The buffer is filled with back-to-back segments of 20 to
        /// 80 ms, each a looped random waveform cycle, coarsely quantized noise, a square-wave
        /// sweep or silence. The whole buffer is then enveloped and passed through Speaker. Every
        /// segment is at least 480 samples, so the loop always advances.
        /// </summary>
        public static float[] DataBurst(uint seed, float seconds)
        {
            int n = (int)(seconds * Rate);
            Rng rng = new Rng(seed);
            float[] y = new float[n];
            int pos = 0;
            double orphase = 0.0;
            while (pos < n)
            {
                int dur = (int)((0.02 + 0.06 * R01(rng)) * Rate);
                double kind = R01(rng);
                if (kind < 0.45)
                {
                    // A random cycle of 16 to 79 samples is looped into a buzz at Rate/k: 1500 Hz
                    // at k=16, down to about 304 Hz at k=79.
                    int k = 16 + (int)(R01(rng) * 64);
                    double[] period = new double[k];
                    for (int i = 0; i < k; i++) period[i] = rng.Noise();
                    for (int i = 0; i < dur; i++)
                        if (pos + i < n)
                            y[pos + i] = (float)(period[i % k] * 0.7);
                }
                else if (kind < 0.7)
                {
                    // 2 to 4 bits: noise rounded to 4 to 16 steps per unit and scaled to 0.55.
                    int bits = 2 + (int)(R01(rng) * 3);
                    double levels = 1 << bits;
                    for (int i = 0; i < dur; i++)
                        if (pos + i < n)
                            y[pos + i] = (float)(Math.Round(rng.Noise() * levels) / levels * 0.55);
                }
                else if (kind < 0.85)
                {
                    // Square sweep from f0a to f0b across the segment. orphase carries over
                    // between sweep segments, so joins stay continuous in phase.
                    double f0a = 200 + 1400 * R01(rng);
                    double f0b = 200 + 1400 * R01(rng);
                    for (int i = 0; i < dur; i++)
                    {
                        if (pos + i < n)
                        {
                            double f0 = f0a + (f0b - f0a) * i / dur;
                            orphase += f0 / Rate;
                            y[pos + i] = (float)((Math.Sin(TwoPi * orphase) >= 0.0 ? 1.0 : -1.0) * 0.4);
                        }
                    }
                }
                // The remaining 15% of draws leave the segment at zero, a gap.
                pos += dur;
            }
            for (int i = 0; i < n; i++)
                y[i] = (float)(y[i] * Envelope(i, 0.004, seconds * 0.8, 0.08));
            return Speaker(y, 0.03, 0.25, 1.6);
        }
        #endregion

        #region Building blocks

        /// <summary>
        /// Copy of a keyframe array with every value (odd index) halved and the times kept; applied
        /// to an f0 track it gives an octave-lower layer.
        /// </summary>
        private static float[] Half(float[] keys)
        {
            float[] r = (float[])keys.Clone();
            for (int i = 1; i < r.Length; i += 2) r[i] *= 0.5f;
            return r;
        }

        /// <summary>
        /// White noise runs through two resonators in series at the tracked center f and bandwidth
        /// bw, then is scaled by the tracked gain. The second pass steepens the band edges. The
        /// output level grows with bandwidth, so callers set a target RMS with Agc.
        /// </summary>
        internal static float[] BandNoise(int n, Rng rng, float[] fk, float[] bwk, float[] gk)
        {
            float[] y = new float[n];
            var resF = new Resonator();
            var resI = new Resonator();
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)Rate;
                double f = Track(fk, t), bw = Track(bwk, t), g = Track(gk, t);
                y[i] = (float)(resI.Run(resF.Run(rng.Noise(), f, bw), f, bw) * g);
            }
            return y;
        }

        /// <summary>
        /// Scales each sample toward a target RMS using a running mean square with coefficient
        /// 1/720 (about 30 ms at 24 kHz), with gain capped at 4000. The average starts at zero, so
        /// gain is high over the first samples until it settles.
        /// </summary>
        internal static float[] Agc(float[] x, double target)
        {
            float[] y = new float[x.Length];
            double rms = 0.0;
            const double kTau = 1.0 / 720.0;
            for (int i = 0; i < x.Length; i++)
            {
                rms += ((double)x[i] * x[i] - rms) * kTau;
                y[i] = (float)(x[i] * Math.Min(4000.0, target / (Math.Sqrt(rms) + 1e-6)));
            }
            return y;
        }

        /// <summary>
        /// Random pops: each sample starts a pop with probability density/Rate (10/24000 for
        /// density 10), so about density pops per second. A pop is 12 samples of decay with time
        /// constant 2.5 samples, alternating sign at 1 and -0.6, at up to gain. Each pop takes an
        /// extra Noise draw, so later draws depend on how many pops occurred.
        /// </summary>
        internal static float[] Crackle(int n, Rng rng, double density, double gain)
        {
            float[] y = new float[n];
            double prob = density / Rate;
            for (int i = 0; i < n; i++)
            {
                if ((rng.Noise() * 0.5 + 0.5) < prob)
                {
                    double pop = (rng.Noise() * 0.5 + 0.5) * gain;
                    int len = Math.Min(n - i, 12);
                    for (int k = 0; k < len; k++)
                        y[i + k] += (float)(pop * Math.Exp(-k / 2.5) * (k % 2 == 0 ? 1.0 : -0.6));
                }
            }
            return y;
        }

        /// <summary>
        /// Speaker colouring: a one-pole highpass (low, coefficient 1 - hp, corner roughly 190 Hz
        /// at hp 0.05), then a one-pole lowpass (high, coefficient lp), then tanh at drive. A
        /// larger lp lets more treble through.
        /// </summary>
        internal static float[] Speaker(float[] x, double hp, double lp, double drive)
        {
            float[] y = new float[x.Length];
            double low = 0.0, high = 0.0, prev = 0.0;
            for (int i = 0; i < x.Length; i++)
            {
                double v = x[i];
                low = (1.0 - hp) * (low + v - prev);
                prev = v;
                high += (low - high) * lp;
                y[i] = (float)Math.Tanh(high * drive);
            }
            return y;
        }

        /// <summary>
        /// Adds src times gain into dst starting at `at` seconds. Samples past dst's end are
        /// dropped, and nothing is written if the offset lies beyond dst; at must not be negative.
        /// </summary>
        internal static void Place(float[] dst, float[] src, double at, float gain)
        {
            int off = (int)(at * Rate);
            int m = Math.Min(src.Length, dst.Length - off);
            for (int i = 0; i < m; i++)
                dst[off + i] += src[i] * gain;
        }

        /// <summary>
        /// Returns a new buffer of x times Envelope, leaving x unchanged.
        /// </summary>
        internal static float[] Shape(float[] x, double attack, double hold, double decay)
        {
            float[] r = new float[x.Length];
            for (int i = 0; i < x.Length; i++)
                r[i] = (float)(x[i] * Envelope(i, attack, hold, decay));
            return r;
        }

        /// <summary>
        /// Scales x in place so its largest absolute sample equals peak, and returns the same
        /// array. Near-silent input (peak below 1e-6) is returned untouched. Callers that must keep
        /// their input clone it first, as Corrupt does.
        /// </summary>
        public static float[] Normalize(float[] x, float peak = 0.9f)
        {
            float m = 0f;
            for (int i = 0; i < x.Length; i++)
            {
                float a = Math.Abs(x[i]);
                if (a > m) m = a;
            }
            if (m < 1e-6f) return x;
            float s = peak / m;
            for (int i = 0; i < x.Length; i++)
                x[i] *= s;
            return x;
        }

        /// <summary>
        /// Reads a flat (time, value) keyframe array at t. Before the first time it returns the
        /// first value, after the last the last value, and between keys it eases with smoothstep
        /// 3f²-2f³. Times must ascend, and the scan restarts from the first key on every call.
        /// Example: keys {0, 46, 0.5, 60} at t=0.25 give f=0.5, eased 0.5, value 53.
        /// </summary>
        internal static double Track(float[] k, double t)
        {
            if (t <= k[0]) return k[1];
            int n = k.Length / 2;
            for (int i = 1; i < n; i++)
            {
                double t0 = k[(i - 1) * 2], v0 = k[(i - 1) * 2 + 1];
                double t1 = k[i * 2], v1 = k[i * 2 + 1];
                if (t <= t1)
                {
                    double f = (t - t0) / (t1 - t0);
                    f = f * f * (3.0 - 2.0 * f);
                    return v0 + (v1 - v0) * f;
                }
            }
            return k[k.Length - 1];
        }

        /// <summary>
        /// One cycle of a glottal-like pulse at phase p in 0..1. Over the first 62% of oq it is a
        /// positive half-sine scaled by 0.38/0.62 (peak about 0.31); over the next 38% a negative
        /// quarter-sine reaching -1; then 0 (closed) for the rest of the cycle.
        /// </summary>
        internal static double Glottal(double p, double oq)
        {
            double open = oq * 0.62;
            double close = oq * 0.38;
            if (p < open)
                return 0.5 * Math.Sin(Math.PI * p / open) * (close / open);
            if (p < open + close)
                return -Math.Sin(Math.PI / 2.0 * (p - open) / close);
            return 0.0;
        }

        /// <summary>
        /// Core source-filter voice. Per sample, f0 comes from its track with 5.8 Hz vibrato and
        /// per-period jitter. Sub-harmonic depth alternately stretches and shrinks periods and
        /// attenuates every other cycle. A Glottal pulse with shimmer is blended with noise, shaped
        /// by four series resonators and given optional amplitude modulation, then auto-leveled,
        /// driven through tanh, lowpassed by lp and given a first-difference boost by bright. Each
        /// call draws from rng every sample and every period, so the order of calls on a shared rng
        /// matters.
        /// </summary>
        internal static float[] Voice(int n, Rng rng, float[] f0k, float[][] formk, float[] noisek,
                                      float[] subk, float[] amk, double amRate, float[] drivek,
                                      float[] oqk, double jitter, double shimmer, float[] vibk,
                                      double lp, double bright)
        {
            float[] y = new float[n];
            var res = new Resonator[] { new Resonator(), new Resonator(), new Resonator(), new Resonator() };
            // Base bandwidths for the four formants; each widens by 4% of its frequency, so a 700
            // Hz F1 gets 98 Hz.
            double[] bw = { 70.0, 90.0, 140.0, 200.0 };
            double[] ff = new double[4];
            double phase = 0.0, sign = 1.0, jlag = 0.0, shim = 1.0;
            double smooth = 0.0;
            double prevSmooth = 0.0;
            double power = 0.0;
            double meterTau = 1.0 / 600.0;
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)Rate;
                double f0 = Track(f0k, t);
                double vib = Track(vibk, t);
                // jlag is the jitter drawn at the last period start and held for the whole cycle.
                f0 *= 1.0 + vib * Math.Sin(TwoPi * 5.8 * t) + jlag;
                double sub = Track(subk, t);
                // sign flips every period. With sub 1, periods alternate 6% faster and slower, and
                // the cycles where sign is +1 are cut by 45% below, giving a period-doubling
                // roughness.
                f0 *= 1.0 + 0.06 * sub * sign;
                phase += f0 / Rate;
                // The phase wraps at most once per sample, which holds while f0 stays below Rate.
                if (phase >= 1.0)
                {
                    phase -= 1.0;
                    sign = -sign;
                    jlag = rng.Noise() * jitter;
                    shim = 1.0 + rng.Noise() * shimmer;
                }
                double oq = Track(oqk, t);
                double src = Glottal(phase, oq) * shim * (1.0 - 0.45 * sub * (sign + 1.0) * 0.5);
                double nz = Track(noisek, t);
                // Noise is weighted 1.0 while the phase is within oq and 0.4 after, so the breath
                // noise pulses with the glottal opening.
                src = src * (1.0 - nz) + rng.Noise() * nz * (0.35 + 0.65 * (phase < oq ? 1.0 : 0.4));
                for (int k = 0; k < 4; k++)
                    ff[k] = Track(formk[k], t);
                double v = src;
                for (int k = 0; k < 4; k++)
                    v = res[k].Run(v, ff[k], bw[k] + 0.04 * ff[k]);
                double am = Track(amk, t);
                // Modulation applies only when depth is positive: the factor dips from 1 down to 1
                // - am at amRate hertz.
                if (am > 0.0)
                    v *= 1.0 - am * (0.5 + 0.5 * Math.Sin(TwoPi * amRate * t));
                // Running power with coefficient 1/600 (25 ms) steers the level toward 0.3 RMS
                // before tanh, so drive values act on a steady level. Gain is capped at 4000.
                power += (v * v - power) * meterTau;
                v *= Math.Min(4000.0, 0.3 / (Math.Sqrt(power) + 1e-6));
                v = Math.Tanh(Track(drivek, t) * v);
                smooth += (v - smooth) * lp;
                // bright adds the sample-to-sample change of the smoothed signal, lifting treble
                // that the lowpass removed.
                y[i] = (float)(smooth + bright * (smooth - prevSmooth));
                prevSmooth = smooth;
            }
            return y;
        }

        /// <summary>
        /// Slow leveler: running mean square with coefficient 1/480 (20 ms) and gain (target / (rms
        /// + 0.004))^power, capped at 400; a power below 1 only partly corrects the level. Example:
        /// target 0.22, rms 0.1, power 0.9 gives (0.22/0.104)^0.9 ≈ 1.96.
        /// </summary>
        internal static float[] Level(float[] x, double target, double power)
        {
            double tau = 480.0;
            double acc = 0.0;
            float[] y = new float[x.Length];
            for (int i = 0; i < x.Length; i++)
            {
                double v = x[i];
                acc += (v * v - acc) / tau;
                double gain = Math.Pow(target / (Math.Sqrt(acc) + 0.004), power);
                y[i] = (float)(v * Math.Min(400.0, gain));
            }
            return y;
        }

        /// <summary>
        /// One-zero, one-pole highpass y = x - x_prev + 0.995 * y_prev, with a corner near 19 Hz at
        /// 24 kHz, removing constant offset and sub-audio drift.
        /// </summary>
        internal static float[] DcBlock(float[] x)
        {
            float[] y = new float[x.Length];
            double prev = 0.0, out1 = 0.0;
            for (int i = 0; i < x.Length; i++)
            {
                double v = x[i];
                out1 = v - prev + 0.995 * out1;
                prev = v;
                y[i] = (float)out1;
            }
            return y;
        }

        /// <summary>
        /// Gain at sample i: a raised-cosine rise from 0 to 1 over attack seconds, flat until hold,
        /// then exp(-3 (t - hold)/decay), about 5% after decay seconds. hold counts from time zero,
        /// not from the end of the attack.
        /// </summary>
        internal static double Envelope(int i, double attack, double hold, double decay)
        {
            double t = i / (double)Rate;
            double a = Math.Min(1.0, t / attack);
            a = 0.5 - 0.5 * Math.Cos(Math.PI * a);
            double d = 1.0;
            if (t > hold)
                d = Math.Exp(-(t - hold) / decay * 3.0);
            return a * d;
        }

        /// <summary>
        /// Xorshift32 generator (shifts 13, 17, 5), deterministic per seed. Seed 0 is mapped to 1
        /// because a zero state would stay zero forever.
        /// </summary>
        internal sealed class Rng
        {
            private uint _s;
            public Rng(uint seed) => _s = seed == 0 ? 1u : seed;

            private uint Next()
            {
                uint x = _s;
                x ^= x << 13;
                x ^= x >> 17;
                x ^= x << 5;
                _s = x;
                return x;
            }

            /// <summary>
            /// The top 24 bits divided by 2^23, minus 1, give -1 up to just below 1 in steps of
            /// 2^-23.
            /// </summary>
            public double Noise() => (Next() >> 8) / (double)(1 << 23) - 1.0;
        }

        /// <summary>
        /// Two-pole resonator with pole radius exp(-π bw / Rate) and angle 2π f / Rate. The input
        /// gain factor normalizes the peak gain to about 1, so formants shape the signal rather
        /// than boost it. Coefficients are recomputed on every call so f and bw can glide per
        /// sample, while the two state values persist, so each filter needs its own instance.
        /// </summary>
        internal sealed class Resonator
        {
            private double _y1, _y2;

            public double Run(double x, double f, double bw)
            {
                double r = Math.Exp(-Math.PI * bw / Rate);
                double w0 = TwoPi * f / Rate;
                double a1 = 2.0 * r * Math.Cos(w0);
                double a2 = -r * r;
                // Max with 1e-6 keeps the square root from reaching zero when f sits at 0 or
                // Nyquist with a narrow bandwidth.
                double y = (1.0 - r) * Math.Sqrt(Math.Max(1e-6, 1.0 - 2.0 * r * Math.Cos(2.0 * w0) + r * r)) * x
                         + a1 * _y1 + a2 * _y2;
                _y2 = _y1;
                _y1 = y;
                return y;
            }
        }

        #endregion
    }
}
