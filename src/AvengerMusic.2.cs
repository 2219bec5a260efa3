using System;
using UnityEngine;

namespace ParanoiaMod
{
    /// <summary>
    /// The Avenger's music, built in code: a 12 s seamless drone loop and a one-shot
    /// hit. Every tone in the loop is a whole number of cycles per loop, so the loop
    /// has no seam.
    /// </summary>
    internal static class AvengerMusic
    {
        private const int Rate = 12000;
        private const int LoopSeconds = 12;
        private const double TwoPi = Math.PI * 2;
        private const float TwoPiF = (float)(Math.PI * 2);

        private static AudioClip _loop;
        private static AudioClip _hit;

        /// <summary>The looping bed, made the first time it is asked for.</summary>
        public static AudioClip Loop
        {
            get
            {
                // Unity's == also reads a destroyed clip as null, so a destroyed clip is rebuilt
                // here.
                if (_loop == null) _loop = MakeLoop();
                return _loop;
            }
        }

        /// <summary>The one-shot hit.</summary>
        public static AudioClip Hit
        {
            get
            {
                if (_hit == null) _hit = MakeHit();
                return _hit;
            }
        }

        /// <summary>Build both clips up front so there is no stutter when they are first played.</summary>
        public static void Prewarm()
        {
            var loop = Loop;
            var hit = Hit;
            if (loop == null || hit == null)
                Plugin.Log.LogWarning("Avenger music: clips were not created.");
        }

        /// <summary>A pure tone: an integer number of cycles per loop.</summary>
        private static float Tone(long cycles, long i, int n)
        {
            // Reducing cycles * i modulo n before scaling keeps the angle below 2π, so precision
            // does not drift late in the loop. Sample n would equal sample 0, so the wrap has no
            // seam.
            return (float)Math.Sin(TwoPi * ((cycles * i) % n) / n);
        }

        /// <summary>
        /// A low thump with a downward pitch glide and a second harmonic, lasting up
        /// to 1.6 s after its start.
        /// </summary>
        private static float Boom(float m, float start, float gain)
        {
            float t = m - start;
            // By 1.6 s the envelope is about e^-10.4, so the cut-off is inaudible.
            if (t < 0f || t > 1.6f) return 0f;
            float env = Mathf.Exp(-t * 6.5f) * (1f - Mathf.Exp(-t * 250f));
            // The phase is the integral of a frequency of 38 + 26·e^(-9t) Hz, which glides from 64
            // Hz to 38 Hz.
            float p = TwoPiF * (38f * t + 26f * (1f - Mathf.Exp(-t * 9f)) / 9f);
            return (Mathf.Sin(p)
                + 0.55f * Mathf.Sin(p * 2f)) * env * gain;
        }

        private static AudioClip MakeLoop()
        {
            // Must equal Rate * LoopSeconds (12000 * 12), or the whole-cycle counts no longer fit
            // the loop.
            const int n = 144000; // exactly 12 s
            var m = new float[n];

            // Voice pitches in whole cycles per loop, their levels and their swell band.
            long[] pitch = { 989, 1048, 1398, 1482, 2963, 3139 };
            float[] vol = { 0.300f, 0.260f, 0.220f, 0.180f, 0.090f, 0.080f };
            int[] band = { 0, 1, 2, 0, 1, 2 };

            // Glint pitches in whole cycles per loop; 15822 cycles over 12 s is about 1318 Hz.
            long[] gl = { 15822, 23712, 31644 };

            // Filtered noise bed; its first samples are blended with the samples past
            // the loop end, so the seam does not click.
            const int blend = 6000;
            var rngAir = new System.Random(7771);
            var w = new float[n + blend];
            float acc = 0f;
            float acc2 = 0f;
            for (int i = 0; i < w.Length; i++)
            {
                float raw = (float)(rngAir.NextDouble() * 2 - 1);
                acc += (raw - acc) * 0.12f;
                acc2 += (acc - acc2) * 0.12f;
                w[i] = acc2;
            }
            // At i = 0 the bed takes w[n], which follows w[n - 1] in the filtered stream, so the
            // last loop sample runs straight into the first. By i = blend (0.5 s) the bed is its
            // own again.
            for (int i = 0; i < blend; i++)
            {
                float a = i / (float)blend;
                w[i] = w[i] * a + w[n + i] * (1f - a);
            }

            var bw = new float[3]; // per-band slow amplitude swell
            for (int i = 0; i < n; i++)
            {
                float s = 0f;

                float warp = 0.75f + 0.25f * Tone(1, i, n);

                // Two low tones under the voices.
                s += (Tone(494, i, n) * 0.26f + Tone(524, i, n) * 0.20f) * warp;

                // Each band swells at its own rate.
                bw[0] = 0.55f + 0.45f * Tone(1, i, n);
                bw[1] = 0.55f + 0.45f * Tone(2, i, n);
                bw[2] = 0.55f + 0.45f * Tone(3, i, n);
                for (int v = 0; v < 6; v++)
                {
                    var c = pitch[v];
                    float tone = Tone(c, i, n);
                    if (v < 4) tone += 0.5f * Tone(c * 2, i, n) + 0.28f * Tone(c * 3, i, n);
                    float wv = bw[band[v]];
                    s += tone * vol[v] * wv;
                }

                // High glints that breathe in and out three times per loop.
                float sm = Tone(3, i + 40000, n);
                // Squaring the positive half keeps the glints silent for half of each cycle and
                // softens their entry.
                sm = Mathf.Max(0f, sm);
                sm *= sm;
                float par = 0f;
                for (int v = 0; v < gl.Length; v++)
                    par += Tone(gl[v], i, n) / (1f + v * 0.6f);
                s += par * 0.035f * sm;
                s += w[i] * 0.55f * bw[1];

                // Seconds within a 2 s cycle; 144000 / 24000 gives exactly 6 hits per loop. A boom
                // at 0.36 s ends by 1.96 s, so none is cut off at the wrap.
                float hm = (i % 24000) / 12000f;
                s += Boom(hm, 0f, 0.95f) + Boom(hm, 0.36f, 0.6f);
                m[i] = s;
            }

            Normalize(m, 0.85f);
            var clip = AudioClip.Create("ParanoiaAvengerDread", n, 1, Rate, false);
            clip.SetData(m, 0);
            clip.hideFlags = HideFlags.HideAndDontSave;
            return clip;
        }

        private static AudioClip MakeHit()
        {
            const int n = 48000; // 4 s
            var m = new float[n];
            var rng = new System.Random(4242);
            float low = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;

                float attack = 1f - Mathf.Exp(-t * 400f);

                // The body: a falling sub tone with its second harmonic.
                float bp = TwoPiF * (30f * t + 48f * (1f - Mathf.Exp(-t * 5f)) / 5f);
                float body = (Mathf.Sin(bp) + 0.5f * Mathf.Sin(bp * 2f))
                    * Mathf.Exp(-t * 1.7f) * attack;

                // A metallic ring that swells in and dies away.
                float ringEnv = (1f - Mathf.Exp(-t * 2.5f)) * Mathf.Exp(-t * 0.95f);
                // These coefficients multiply t with no 2π, so they are in radians per second. All
                // stay below the 6000 Hz Nyquist limit of a 12 kHz clip (37699 rad/s).
                float ring =
                    (Mathf.Sin(517.7345f * t) + Mathf.Sin(548.5221f * t)
                     + 0.8f * Mathf.Sin(731.9911f * t)
                     + 0.5f * Mathf.Sin(1551.3185f * t)
                     + 0.5f * Mathf.Sin(1643.6814f * t))
                    * 0.12f * ringEnv;

                // High shimmer above it.
                float sh =
                    (Mathf.Sin(8281.238f * t) + 0.7f * Mathf.Sin(12415.574f * t)
                     + 0.5f * Mathf.Sin(17674.602f * t))
                    * 0.05f * Mathf.Exp(-t * 3.2f) * attack;

                // Air: a single-pole low-passed noise burst.
                float rw = (float)(rng.NextDouble() * 2 - 1);
                low += (rw - low) * 0.25f;
                float air = low * 0.9f * Mathf.Exp(-t * 14f);

                m[i] = body * 0.9f + ring + sh + air;
            }
            // Fade out the tail so the clip does not end with a click.
            int fade = 3000;
            for (int i = n - fade; i < n; i++) m[i] *= (float)(n - i) / fade;
            Normalize(m, 0.9f);
            var clip = AudioClip.Create("ParanoiaAvengerHit", n, 1, Rate, false);
            clip.SetData(m, 0);
            clip.hideFlags = HideFlags.HideAndDontSave;
            return clip;
        }

        private static void Normalize(float[] data, float peakTarget)
        {
            // Starting the peak at 0.001 avoids dividing by zero on silence and caps the gain at
            // peakTarget / 0.001.
            float peak = 0.001f;
            for (int i = 0; i < data.Length; i++)
                if (Mathf.Abs(data[i]) > peak) peak = Mathf.Abs(data[i]);
            float scale = peakTarget / peak;
            for (int i = 0; i < data.Length; i++) data[i] *= scale;
        }
    }
}
