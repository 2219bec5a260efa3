/*
 * Synthesizes two mono 12 kHz clips in memory on first access and caches them: a 12-second drone
 * loop and a 4-second impact. Every periodic part of the loop completes a whole number of cycles
 * in the loop length, and its noise bed is crossfaded from its end into its start, so the loop
 * repeats without a seam. Each clip is peak-normalized before it is copied into an AudioClip
 * flagged HideAndDontSave.
 */
using System;
using UnityEngine;

namespace ParanoiaMod
{
    // The music and sounds of the blood avenger: the dread drone loop and the
    // impact, both built in code.
    //
    // A local deterministic PRNG is used for the noise, so the clips come out
    // the same every time.
    internal static class AvengerMusic
    {
        /// <summary>
        /// At 12000 samples per second, the loop is 144000 samples long and the hit is 48000.
        /// </summary>
        private const int Rate = 12000;
        private const int LoopSeconds = 12;
        private const double TwoPi = Math.PI * 2.0;
        private const float TwoPiF = (float)(Math.PI * 2.0);

        private static AudioClip _loop;
        private static AudioClip _hit;

        /// <summary>
        /// Built on first access; Unity's null check also rebuilds the clip if it was destroyed.
        /// </summary>
        public static AudioClip Loop
        {
            get { return _loop != null ? _loop : (_loop = MakeLoop()); }
        }

        public static AudioClip Hit
        {
            get { return _hit != null ? _hit : (_hit = MakeHit()); }
        }

        /// <summary>
        /// Forces both clips to be synthesized now instead of at first playback.
        /// </summary>
        public static void Prewarm()
        {
            var loop = Loop;
            var hit = Hit;
            if (loop == null || hit == null)
                Plugin.Log.LogWarning("Avenger music: clips were not created.");
        }

        /// <summary>
        /// Phase is reduced modulo n in 64-bit arithmetic, since a product such as 31644 * 143999
        /// exceeds Int32, and the small remainder keeps the double precise. With n = 144000, 494
        /// cycles is about 41.2 Hz.
        /// </summary>
        private static float Tone(long cycles, long i, int n)
        {
            // A tone that winds through a whole number of cycles per loop, so the
            // seam cannot click
            return (float)Math.Sin(TwoPi * ((cycles * i) % n) / n);
        }

        /// <summary>
        /// One thump starting at start seconds, with its pitch gliding from 64 Hz toward 38 Hz (38
        /// + 26·e^(-9t)) plus a second harmonic. The envelope rises almost instantly, decays as
        /// e^(-6.5t) and is cut off after 1.6 s.
        /// </summary>
        private static float Boom(float m, float start, float gain)
        {
            float t = m - start;
            if (t < 0f || t > 1.6f) return 0f;
            float env = Mathf.Exp(-t * 6.5f) * (1f - Mathf.Exp(-t * 250f));
            float phase = TwoPiF * (38f * t
                + 26f * (1f - Mathf.Exp(-t * 9f)) / 9f);
            return (Mathf.Sin(phase) + 0.55f * Mathf.Sin(phase * 2f)) * env * gain;
        }

        private static AudioClip MakeLoop()
        {
            int n = Rate * LoopSeconds;
            var data = new float[n];

            // Partials are given as cycles per loop; for example, 989 cycles over 12 s is about
            // 82.4 Hz. The arrays amp and grp are parallel to it and give each partial's level and
            // swell group.
            long[] fund = { 989, 1048, 1398, 1482, 2963, 3139 };
            float[] amp = { 0.300f, 0.260f, 0.220f, 0.180f, 0.090f, 0.080f };
            int[] grp = { 0, 1, 2, 0, 1, 2 };
            long[] moan = { 15822, 23712, 31644 };

            int fade = 6000;
            var rng = new System.Random(7771);

            // The wind, turned into a loop: the tail is blended over the head so
            // the seam is continuous
            var raw = new float[n + fade];
            // Two cascaded one-pole low-pass filters with coefficient 0.12 turn uniform noise into
            // a rumble; fade extra samples are produced past the loop end for the crossfade.
            float a = 0f, f = 0f;
            for (int i = 0; i < raw.Length; i++)
            {
                float u = (float)(rng.NextDouble() * 2 - 1);
                a += (u - a) * 0.12f;
                f += (a - f) * 0.12f;
                raw[i] = f;
            }
            // At i = 0 the sample equals raw[n], which follows raw[n-1], so the loop's end flows
            // into its start. By i = fade (0.5 s) the sample is raw[i] alone.
            for (int i = 0; i < fade; i++)
            {
                float t = i / (float)fade;
                raw[i] = raw[i] * t + raw[n + i] * (1f - t);
            }

            // Slowly wandering gains of the three tone groups
            var grpGain = new float[3];

            for (int i = 0; i < n; i++)
            {
                float s = 0f;

                // A low moan that rises and falls
                float swell = 0.75f + 0.25f * Tone(1, i, n);
                // swell ranges from 0.5 to 1.0 with one cycle per loop.
                s += (Tone(494, i, n) * 0.26f + Tone(524, i, n) * 0.20f) * swell;

                // Three groups swelling against each other
                grpGain[0] = 0.55f + 0.45f * Tone(1, i, n);
                grpGain[1] = 0.55f + 0.45f * Tone(2, i, n);
                grpGain[2] = 0.55f + 0.45f * Tone(3, i, n);
                // The group gains span 0.1 to 1.0 at 1, 2 and 3 cycles per loop, so they drift
                // against each other; the first four partials also get a second and third
                // harmonic.
                for (int k = 0; k < fund.Length; k++)
                {
                    long c = fund[k];
                    float p = Tone(c, i, n);
                    if (k < 4)
                        p += 0.5f * Tone(c * 2, i, n) + 0.28f * Tone(c * 3, i, n);
                    float g = grpGain[grp[k]];
                    s += p * amp[k] * g;
                }

                // A tone that breathes in and out
                float breath = Tone(3, i + 40000, n);
                // Clipping the negative half and squaring leaves three soft pulses per loop with
                // silence between; the 40000-sample offset only shifts their phase, and the modulo
                // in Tone keeps it periodic.
                breath = Mathf.Max(0f, breath);
                breath *= breath;
                float mo = 0f;
                for (int k = 0; k < moan.Length; k++)
                    mo += Tone(moan[k], i, n) / (1f + k * 0.6f);
                s += mo * 0.035f * breath;

                // The wind and two footsteps an avenger walks with
                s += raw[i] * 0.55f * grpGain[1];
                // Time within a 2-second cycle. The 12 s loop holds exactly six cycles, and the
                // later thump ends at 1.96 s, before the cycle restarts.
                float m = (i % (Rate * 2)) / (float)Rate;
                s += Boom(m, 0f, 0.95f) + Boom(m, 0.36f, 0.60f);

                data[i] = s;
            }

            Normalize(data, 0.85f);
            // One channel and not streamed, so the whole buffer is set at once by SetData.
            var clip = AudioClip.Create("ParanoiaAvengerDread", n, 1, Rate, false);
            clip.SetData(data, 0);
            clip.hideFlags = HideFlags.HideAndDontSave;
            return clip;
        }

        private static AudioClip MakeHit()
        {
            int n = Rate * 4;
            var data = new float[n];
            var rng = new System.Random(4242);
            float lp = 0f;

            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                // Rises from 0 to about 0.98 within 10 ms, which softens the onset of the body and
                // the snap.
                float click = 1f - Mathf.Exp(-t * 400f);

                // The clap itself: a hit body and its bursts of break
                float swell = TwoPiF * (30f * t +
                    48f * (1f - Mathf.Exp(-t * 5f)) / 5f);
                // The body's pitch glides from 78 Hz down toward 30 Hz (30 + 48·e^(-5t)) while
                // decaying as e^(-1.7t).
                float body = (Mathf.Sin(swell)
                    + 0.5f * Mathf.Sin(swell * 2f)) * Mathf.Exp(-t * 1.7f) * click;

                // Rises at rate 2.5 against a decay at rate 0.95, so it peaks about 0.52 s in.
                float burst = (1f - Mathf.Exp(-t * 2.5f)) *
                    Mathf.Exp(-t * 0.95f);
                float breaks = (Mathf.Sin(TwoPiF * 82.4f * t)
                    + Mathf.Sin(TwoPiF * 87.3f * t)
                    + 0.8f * Mathf.Sin(TwoPiF * 116.5f * t)
                    + 0.5f * Mathf.Sin(TwoPiF * 246.9f * t)
                    + 0.5f * Mathf.Sin(TwoPiF * 261.6f * t)) * 0.12f * burst;

                // A bite of high frequencies on the first instant
                float snap = (Mathf.Sin(TwoPiF * 1318f * t)
                    + 0.7f * Mathf.Sin(TwoPiF * 1976f * t)
                    + 0.5f * Mathf.Sin(TwoPiF * 2813f * t))
                    * 0.05f * Mathf.Exp(-t * 3.2f) * click;

                float u = (float)(rng.NextDouble() * 2 - 1);
                // A single one-pole low-pass; the noise decays at rate 14 and is near silent after
                // 0.3 s.
                lp += (u - lp) * 0.25f;
                float noise = lp * 0.9f * Mathf.Exp(-t * 14f);

                data[i] = body * 0.9f + breaks + snap + noise;
            }

            // A fade-out over the tail of the clip
            int fade = 3000;
            // Linear ramp over the last 3000 samples (0.25 s), from 1 at the first faded sample
            // down to 1/3000 at the last.
            for (int i = n - fade; i < n; i++)
                data[i] *= (n - i) / (float)fade;

            Normalize(data, 0.9f);
            var clip = AudioClip.Create("ParanoiaAvengerHit", n, 1, Rate, false);
            clip.SetData(data, 0);
            clip.hideFlags = HideFlags.HideAndDontSave;
            return clip;
        }

        private static void Normalize(float[] data, float peakTarget)
        {
            // Starting at 0.001 avoids dividing by zero on silent data; every sample is then
            // scaled so the largest magnitude equals peakTarget.
            float peak = 0.001f;
            for (int i = 0; i < data.Length; i++)
                peak = Mathf.Max(peak, Mathf.Abs(data[i]));
            float gain = peakTarget / peak;
            for (int i = 0; i < data.Length; i++) data[i] *= gain;
        }
    }
}
