using System;
using System.Collections.Generic;
using UnityEngine;

namespace ParanoiaMod
{
    /// <summary>
    /// A small formant synthesiser in the manner of the early eighties: a
    /// glottal pulse train (Rosenberg pulse) shaped by a vocal tract of three
    /// resonant filters, with a separately filtered noise for the friction
    /// sounds. The voiced/noise mix feeds one shared tract, so a vowel turns
    /// breathy or whispered when its source changes rather than merely fading.
    /// At the end the signal is band limited, overdriven and crushed to a
    /// coarse resolution, like a radio transmission.
    ///
    /// The parameters:
    ///
    /// - pitch: the fundamental frequency in Hz.
    /// - speed: above 1 shortens the phonemes, below 1 lengthens them.
    /// - voiced vs noise (0-1): whether a tonal pulse train or a toneless
    ///   noise serves as the glottal source.
    /// - garble (0-1): short stretches of the speech drop out, and above 0.3
    ///   a short piece may stutter. Which parts is decided by the seed.
    /// - cut (0-1): the portion of the message that still gets through
    ///   before it breaks off mid-sentence. Values close to 0 or 1 play the
    ///   entire message.
    /// </summary>
    internal static class RadioVoice
    {
        /// <summary>
        /// All sample counts below derive from this rate: 1600 samples is 0.1 s, 64 samples is 4
        /// ms, and the resonators are clamped below 0.45 * 16000 = 7200 Hz, under the 8 kHz Nyquist
        /// limit.
        /// </summary>
        public const int Rate = 16000;

        internal class Result
        {
            public AudioClip Clip;
            public float Length;

            /// <summary>When the speech begins; before that comes the carrier and the click.</summary>
            public float SpeechStart;

            /// <summary>Length of the speech material, so the cut can be found on the output's time axis.</summary>
            public float SpeechSeconds;
            /// <summary>
            /// True only when cutAt lies strictly between 0.05 and 0.98.
            /// </summary>
            public bool Cut;
        }

        // ------------------------------------------------------------------
        // Seg: one phoneme as the synthesiser sees it. The formants, pitch and
        // the shaping of the two sources are constant for the whole phoneme.
        private struct Seg
        {
            public float Dur;
            public float F1, F2, F3; // vocal tract formants (Hz)

            public float Voiced;   // how much pulse train the glottal source has, 0..1
            public float Noise;    // level of the friction noise, 0..1
            public float NoiseF;   // centre frequency of the friction noise (Hz)
            public float Gain;     // output level of the phoneme
            public float Accent;   // this phoneme sits slightly above/below F0
        }

        // ------------------------------------------------------------------
        // Normalised two-pole resonator (Klatt style, as in the old formant
        // synthesisers): the bandwidth is in Hz and the gain at DC stays 1
        // regardless of the centre frequency, so a low formant cannot blow
        // up the output.
        private struct Res
        {
            private float _a, _b1, _b2;
            private float _y1, _y2;

            public void Set(float f, float bw)
            {
                // These clamps keep the pole radius below 1 and the angle below Nyquist, so the
                // filter stays stable for any formant the smoothing passes through.
                f = Mathf.Clamp(f, 80f, Rate * 0.45f);
                bw = Mathf.Clamp(bw, 30f, 4000f);
                // Pole radius from bandwidth: 30 Hz gives r ≈ 0.994 and 4000 Hz gives r ≈ 0.456.
                float r = Mathf.Exp(-Mathf.PI * bw / Rate);
                float theta = 2f * Mathf.PI * f / Rate;
                _b1 = 2f * r * Mathf.Cos(theta);
                _b2 = -r * r;
                // At DC the output settles to a*x / (1 - b1 - b2), so this choice makes that gain
                // exactly 1. For f = 500 Hz and bw = 105 Hz: r ≈ 0.980, b1 ≈ 1.922, b2 ≈ -0.960, a
                // ≈ 0.038.
                _a = 1f - _b1 - _b2;
            }

            /// <summary>
            /// The history survives Set, so coefficients can change mid-sound without a reset
            /// click. Res is a struct, so it must be stepped in place and never through a copy.
            /// </summary>
            public float Step(float x)
            {
                float y = _a * x + _b1 * _y1 + _b2 * _y2;
                _y2 = _y1;
                _y1 = y;
                return y;
            }
        }

        // ------------------------------------------------------------------
        private static Seg Make(float dur, float f1, float f2, float f3,
            float voiced, float noise, float noiseF, float gain, float accent)
        {
            return new Seg { Dur = dur, F1 = f1, F2 = f2, F3 = f3,
                Voiced = voiced, Noise = noise, NoiseF = noiseF, Gain = gain, Accent = accent };
        }

        private static Seg Vowel(float f1, float f2, float f3, float dur, float accent)
        {
            // A vowel is all source, no friction noise.
            return Make(dur, f1, f2, f3, 1f, 0f, 3000f, 1f, accent);
        }

        private static Seg Silence(float dur)
        {
            // Gain 0 mutes the phoneme, while the neutral formants give the smoothing a resting
            // target.
            return Make(dur, 500f, 1500f, 2500f, 0f, 0f, 3000f, 0f, 1f);
        }

        // Friction consonant (s, sh, f, h, x and the like): full friction
        // noise around the given centre; voiced ones such as z add some of
        // the pulse train through the tract.
        private static Seg Fricative(float center, float dur, float voiced, float gain)
        {
            return Make(dur, 400f, 1400f, 2400f, voiced, 1f, center, gain, 1f);
        }

        // Voice bar with a low first formant: the nasals m and n, and the
        // closure before the release of the voiced stops b, d and g.
        private static Seg Murmur(float dur)
        {
            return Make(dur, 250f, 1100f, 2200f, 0.85f, 0f, 3000f, 0.55f, 1f);
        }

        // The soft consonants l, r, j and v (also the Cyrillic л, р, й, в):
        // the pulse train through a low first formant with the given second
        // formant and no friction noise.
        private static Seg Liquid(float dur, float f2)
        {
            return Make(dur, 380f, f2, 2500f, 0.9f, 0f, 3000f, 0.7f, 1f);
        }

        // The Cyrillic я, ю, є and ї begin with a short [j], spoken with the
        // first formant of an [i].
        private const float IodForm = 270f;

        // The letters c and x are always treated as fricatives; c is read
        // as a soft /s/ sound.

        private static bool TryVowel(char c, out float f1, out float f2, out float f3)
        {
            // Latin and Cyrillic letters that look alike are distinct chars, so each needs its own
            // case.
            switch (c)
            {
                case 'a': case 'а':
                    f1 = 730f; f2 = 1090f; f3 = 2440f;
                    return true;
                case 'e': case 'е':
                    f1 = 530f; f2 = 1840f; f3 = 2480f;
                    return true;
                case 'i': case 'y': case 'і':
                    f1 = 270f; f2 = 2290f; f3 = 3010f;
                    return true;
                case 'и':
                    f1 = 400f; f2 = 1600f; f3 = 2500f;
                    return true;
                case 'o': case 'о':
                    f1 = 570f; f2 = 840f; f3 = 2410f;
                    return true;
                case 'u': case 'у':
                    f1 = 300f; f2 = 870f; f3 = 2240f;
                    return true;
                default:
                    f1 = f2 = f3 = 0f;
                    return false;
            }
        }

        /// <summary>
        /// Every char draws two random numbers, including chars that produce no sound, so the
        /// random sequence depends on the whole text. Digits and unlisted letters are silently
        /// skipped.
        /// </summary>
        private static List<Seg> Parse(string text, float speed, System.Random rng)
        {
            var segs = new List<Seg>();
            string s = text.ToLowerInvariant();
            // Speed 2 halves the durations, and any speed at or below 0.5 doubles them and no
            // more.
            float len = 1f / Mathf.Max(0.5f, speed);

            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // 0.85..1.15 times len.
                float jitter = (0.85f + (float)rng.NextDouble() * 0.3f) * len;
                // Per-phoneme pitch factor 0.94..1.08.
                float accent = 0.94f + (float)rng.NextDouble() * 0.14f;

                if (TryVowel(c, out float f1, out float f2, out float f3))
                {
                    segs.Add(Vowel(f1, f2, f3, 0.115f * jitter, accent));
                    continue;
                }

                switch (c)
                {
                    // The stops are a closure followed by a short burst:
                    // voiceless ones (p, t, k) close with silence, voiced
                    // ones (b, d, g) with the voice bar.

                    // Cyrillic jotated vowels: a short [j] followed by the
                    // vowel.
                    case 'я':
                        segs.Add(Vowel(IodForm, 2290f, 3010f, 0.04f * jitter, accent));
                        segs.Add(Vowel(730f, 1090f, 2440f, 0.11f * jitter, accent));
                        break;
                    case 'ю':
                        segs.Add(Vowel(IodForm, 2290f, 3010f, 0.04f * jitter, accent));
                        segs.Add(Vowel(300f, 870f, 2240f, 0.11f * jitter, accent));
                        break;
                    case 'є':
                        segs.Add(Vowel(IodForm, 2290f, 3010f, 0.04f * jitter, accent));
                        segs.Add(Vowel(530f, 1840f, 2480f, 0.11f * jitter, accent));
                        break;
                    case 'ї':
                        // "ji".
                        segs.Add(Vowel(IodForm, 2290f, 3010f, 0.04f * jitter, accent));
                        segs.Add(Vowel(IodForm, 2290f, 3010f, 0.10f * jitter, accent));
                        break;

                    case 's': case 'z': case 'з': case 'с':
                        // S: fricative peak at 5.2 kHz; the voiced z and з
                        // add half of the pulse train.
                        segs.Add(Fricative(5200f,
                            0.09f * jitter, c == 'z' || c == 'з' ? 0.5f : 0f, 1f));
                        break;
                    case 'c':
                        // A soft /s/ sound, slightly lower and quieter than s.
                        segs.Add(Fricative(5000f, 0.08f * jitter, 0f, 0.9f));
                        break;
                    case 'ц':
                        // The Cyrillic ц is the sound ts: a short onset
                        // followed by the same high hiss as s.
                        segs.Add(Silence(0.02f));
                        segs.Add(Fricative(5200f, 0.08f * jitter, 0f, 1f));
                        break;
                    case 'ж': case 'ш':
                        segs.Add(Fricative(3100f, 0.1f * jitter, c == 'ж' ? 0.5f : 0f, 1f));
                        break;
                    case 'щ':
                        segs.Add(Fricative(3300f, 0.14f * jitter, 0f, 1f));
                        break;
                    case 'ч':
                        // "ch" as in child, a stop + sh combination.
                        segs.Add(Silence(0.02f));
                        segs.Add(Fricative(3200f, 0.09f * jitter, 0f, 1f));
                        break;
                    case 'x':
                        // "x" as [ks]: the k closure and then the hiss.
                        segs.Add(Silence(0.02f)); // the /k/ sound
                        segs.Add(Fricative(4200f, 0.1f * jitter, 0f, 0.9f));
                        break;
                    case 'f': case 'ф':
                        segs.Add(Fricative(4400f, 0.08f * jitter, 0f, 0.55f));
                        break;
                    case 'h': case 'х':
                        segs.Add(Fricative(1800f, 0.09f * jitter, 0f, 0.7f));
                        break;
                    case 'г':
                        segs.Add(Fricative(1500f, 0.08f * jitter, 0.6f, 0.6f));
                        break;
                    // The closure and burst durations of the stops are fixed and ignore speed and
                    // jitter.
                    case 'p': case 'п':
                        segs.Add(Silence(0.035f));
                        segs.Add(Fricative(900f, 0.02f, 0f, 1.1f));
                        break;
                    case 'b': case 'б':
                        segs.Add(Murmur(0.03f));
                        segs.Add(Fricative(700f, 0.018f, 0.5f, 0.9f));
                        break;
                    case 't': case 'т':
                        segs.Add(Silence(0.035f));
                        segs.Add(Fricative(4200f, 0.02f, 0f, 1.1f));
                        break;
                    case 'd': case 'д':
                        segs.Add(Murmur(0.03f));
                        segs.Add(Fricative(3500f, 0.018f, 0.5f, 0.9f));
                        break;
                    case 'k': case 'q': case 'к':
                        segs.Add(Silence(0.04f));
                        segs.Add(Fricative(2200f, 0.025f, 0f, 1.1f));
                        break;
                    case 'g': case 'ґ':
                        segs.Add(Murmur(0.03f));
                        segs.Add(Fricative(1800f, 0.02f, 0.5f, 0.9f));
                        break;
                    case 'm': case 'n': case 'м': case 'н':
                        segs.Add(Murmur(0.075f * jitter));
                        break;
                    case 'l': case 'л':
                        segs.Add(Liquid(0.07f * jitter, 1200f));
                        break;
                    case 'r': case 'р':
                        segs.Add(Liquid(0.06f * jitter, 1500f));
                        break;
                    case 'j': case 'й':
                        segs.Add(Liquid(0.05f * jitter, 2100f));
                        break;
                    case 'v': case 'w': case 'в':
                        segs.Add(Liquid(0.06f * jitter, 900f));
                        break;
                    case ' ':
                        // A space draws a third random number, giving 0.8..1.4 times the base
                        // pause.
                        segs.Add(Silence(0.09f * len * (0.8f + (float)rng.NextDouble() * 0.6f)));
                        break;
                    case ',':
                        segs.Add(Silence(0.17f * len));
                        break;
                    case '.':
                        segs.Add(Silence(0.24f * len));
                        break;
                    case '!': case '?':
                        segs.Add(Silence(0.30f * len));
                        break;
                    case '-': case '—':
                        segs.Add(Silence(0.10f * len));
                        break;
                    case '…':
                        // A taken breath, a fairly long silence.
                        segs.Add(Silence(0.40f * len));
                        break;
                }
            }

            // Silence at the end, so the final phoneme does not click.
            segs.Add(Silence(0.05f));
            return segs;
        }

        // ------------------------------------------------------------------
        // Rosenberg's glottal pulse: a smooth rise, a quarter-cosine fall and
        // then the closed phase. More natural buzz than a hard saw wave.
        private static float Rosenberg(float x)
        {
            // The pulse rises over the first 60 % of the period, falls over the next 20 % and is
            // closed for the last 20 %. Both branches meet at 1 at x = 0.6 and reach 0 at x = 0.8,
            // so the pulse has no jumps.
            const float open = 0.6f, close = 0.8f;
            if (x < open)
                return 0.5f * (1f - Mathf.Cos(Mathf.PI * x / open));
            if (x < close)
                return Mathf.Cos(Mathf.PI * (x - open) / (2f * (close - open)));
            return 0f;
        }

        // The tract filters are recalculated every 64 samples, 250 times per
        // second; the samples in between only run the filters.
        private const int TractStep = 64;

        /// <summary>
        /// Voice and friction are rendered to separate buffers because Synthesize normalises each
        /// to its own level.
        /// </summary>
        private static void Render(List<Seg> segs, float f0, float voicedMix,
            System.Random rng, out float[] voice, out float[] fric)
        {
            float total = 0f;
            for (int i = 0; i < segs.Count; i++) total += segs[i].Dur;

            // 0.1 s of room at the end for the filters to ring out.
            int sampleCount = Mathf.Max(TractStep, (int)(total * Rate) + 1600);
            voice = new float[sampleCount];
            fric = new float[sampleCount];

            var rV1 = new Res();
            var rV2 = new Res();
            var rV3 = new Res();
            var rN = new Res();

            float cF1 = 500f, cF2 = 1500f, cF3 = 2500f, cNoiseF = 3000f;
            float cVoiced = 0f, cNoise = 0f, cGain = 0f, cAccent = 1f;
            float phase = 0f, prevPulse = 0f;
            int idx = 0;

            for (int si = 0; si < segs.Count; si++)
            {
                Seg seg = segs[si];
                // Every segment gets at least one sample, and durations are truncated to whole
                // samples.
                int samples = Mathf.Max(1, (int)(seg.Dur * Rate));
                for (int j = 0; j < samples && idx < sampleCount; j++, idx++)
                {
                    // Updates follow the absolute sample index, not segment boundaries, so targets
                    // are approached in steps. With 0.28 per step, 0.72^4 ≈ 27 % of a formant jump
                    // remains after 16 ms. Accent moves only 10 % per step.
                    if (idx % TractStep == 0)
                    {
                        cF1 += (seg.F1 - cF1) * 0.28f;
                        cF2 += (seg.F2 - cF2) * 0.28f;
                        cF3 += (seg.F3 - cF3) * 0.28f;
                        cNoiseF += (seg.NoiseF - cNoiseF) * 0.5f;
                        cVoiced += (seg.Voiced - cVoiced) * 0.45f;
                        cNoise += (seg.Noise - cNoise) * 0.55f;
                        cGain += (seg.Gain - cGain) * 0.45f;
                        cAccent += (seg.Accent - cAccent) * 0.1f;

                        // Bandwidth widens with the formant: F1 = 500 Hz gets 105 Hz.
                        rV1.Set(cF1, 70f + cF1 * 0.07f);
                        rV2.Set(cF2, 90f + cF2 * 0.05f);
                        rV3.Set(cF3, 130f + cF3 * 0.04f);
                        // Noise bandwidth is 55 % of its centre: 5200 Hz gets 2860 Hz.
                        rN.Set(cNoiseF, cNoiseF * 0.55f);
                    }

                    float t = idx / (float)Rate;

                    // The pitch wobbles 2% around F0, so the voice does not
                    // hold one constant note, and falls slightly towards the
                    // end of the message, as a sentence does.
                    float f = f0 * cAccent
                        * (1f + 0.02f * Mathf.Sin(2f * Mathf.PI * 4.7f * t))
                        * (1f - 0.12f * t / Mathf.Max(0.5f, total));
                    phase += f / Rate;
                    // Keeps the phase in [0, 1), the domain Rosenberg expects.
                    phase -= Mathf.Floor(phase);

                    // The derivative of the Rosenberg pulse excites the tract,
                    // as the closing of real vocal folds does.
                    float p = Rosenberg(phase);
                    float diff = p - prevPulse;
                    prevPulse = p;

                    // White noise: mixed into the glottal source by voicedMix
                    // (plus a little breath always), and on its own through
                    // the friction filter.
                    float n = (float)(rng.NextDouble() * 2f - 1f);
                    // voicedMix = 1 gives 8 * diff + 0.08 * n; voicedMix = 0 gives 0.78 * n. The
                    // factor 8 lifts the small per-sample slope of the pulse.
                    float src = voicedMix * diff * 8f
                        + (1f - voicedMix) * n * 0.7f + n * 0.08f;

                    // The three formants are in series, and cVoiced scales the source before them.
                    voice[idx] = rV3.Step(rV2.Step(rV1.Step(cVoiced * src))) * cGain;
                    // The friction noise reuses the same noise sample as the glottal source.
                    fric[idx] = rN.Step(n) * cNoise * cGain;
                }
            }
        }

        // Scales the buffer to a fixed RMS, so every message sits at the same
        // level regardless of its text. NaN and infinity become silence.
        private static void Normalize(float[] data, float targetRms)
        {
            double sum = 0;
            for (int i = 0; i < data.Length; i++)
            {
                float v = data[i];
                // Bad samples are zeroed in the buffer itself, not just skipped in the sum.
                if (float.IsNaN(v) || float.IsInfinity(v)) data[i] = v = 0f;
                sum += v * v;
            }
            // The floor of 1 avoids division by zero on an empty buffer.
            float rms = (float)Math.Sqrt(sum / Math.Max(1, data.Length));
            // A silent buffer is left as is instead of being scaled by a huge factor.
            if (rms < 1e-7f) return;
            float scale = targetRms / rms;
            for (int i = 0; i < data.Length; i++) data[i] *= scale;
        }

        /// <param name="voicedMix">The mix of the two source types, 0 = pure noise, 1 = pure tonal pulse train.</param>
        /// <param name="cutAt">The fraction of the message that gets through, 0..1. Between 0.05 and 0.98 the message breaks off mid-sentence; otherwise it plays whole.</param>
        public static Result Synthesize(string text, float f0, float speed,
            float voicedMix, float garble, float cutAt, int seed)
        {
            // One generator feeds parsing, rendering, garbling and the carrier. The same arguments
            // and seed give the same clip, and any extra draw shifts everything after it.
            var rng = new System.Random(seed);

            var segs = Parse(text, speed, rng);
            // Only voicedMix is clamped; f0, speed and garble are used as given.
            Render(segs, f0, Mathf.Clamp01(voicedMix), rng, out float[] voice, out float[] fric);

            // Voice and friction each get a fixed level, so the balance
            // between them is the same for every message.
            Normalize(voice, 0.22f);
            Normalize(fric, 0.10f);

            int sampleCount = voice.Length;
            // The silent tail is dropped, keeping at least 0.1 s.
            while (sampleCount > 1600 && Mathf.Abs(voice[sampleCount - 1]) < 0.0001f
                   && Mathf.Abs(fric[sampleCount - 1]) < 0.0001f)
                sampleCount--;

            float[] mono = new float[sampleCount];
            for (int i = 0; i < sampleCount; i++) mono[i] = voice[i] + fric[i];

            bool cut = cutAt > 0.05f && cutAt < 0.98f;
            // At least 4000 samples (0.25 s) get through a cut. With 32000 samples, cutAt 0.5
            // keeps 16000, while cutAt 0.1 gives 3200, raised to 4000.
            int speechN = cut ? Mathf.Min(sampleCount, Mathf.Max(4000, (int)(sampleCount * cutAt))) : sampleCount;

            // Radio band: a high pass at about 330 Hz and two low passes at
            // about 2.8 kHz, then overdrive, quantisation and a halved
            // sample rate.
            float aHigh = 1f - Mathf.Exp(-2f * Mathf.PI * 330f / Rate);
            float aLow = 1f - Mathf.Exp(-2f * Mathf.PI * 2800f / Rate);
            float hpPrev = 0f, hpOut = 0f, lpOut = 0f, hold = 0f;
            for (int i = 0; i < speechN; i++)
            {
                float x = mono[i];
                hpPrev += (x - hpPrev) * aHigh;
                // Subtracting the one-pole low pass leaves the high-passed signal.
                x -= hpPrev;
                lpOut += (x - lpOut) * aLow;
                // The second one-pole stage runs on the first, steepening the low-pass roll-off.
                hpOut += (lpOut - hpOut) * aLow;
                float shaped = (float)Math.Tanh(hpOut * 5.5f); // overdrive/clipping

                // Sample and hold: the signal is only updated every 2nd sample.
                if ((i & 1) == 0) hold = Mathf.Round(shaped * 40f) / 40f;
                mono[i] = hold;
            }

            // Garbling: a few short stretches of the speech drop out almost
            // completely; more garble means more dropouts.
            var gain = new float[speechN];
            for (int i = 0; i < speechN; i++) gain[i] = 1f;

            // garble 0 gives 1 dropout, 0.5 gives 3 and 1 gives 5.
            int repeats = 1 + (int)(garble * 4f);
            for (int r = 0; r < repeats; r++)
            {
                // 0.05..0.16 s, which is 800..2560 samples.
                float len = 0.05f + (float)rng.NextDouble() * 0.11f;
                int n = (int)(len * Rate);
                // Too-short speech ends the loop, so no later dropouts are tried either.
                if (speechN <= n + 3200) break;
                // The start is in [2000, speechN - n), so the first 0.125 s is never dropped and
                // each dropout ends inside the speech. Dropouts may overlap.
                int span = 2000 + rng.Next(0, speechN - n - 2000);
                for (int i = span; i < span + n && i < speechN; i++)
                    gain[i] = 0.06f; // near-mute
            }

            // Possibly a stutter: a 70 ms piece of the speech is repeated
            // twice over what follows it.
            if (garble > 0.3f && rng.NextDouble() < 0.7d && speechN > Rate)
            {
                // 70 * 16000 / 1000 = 1120 samples.
                const int burstLen = 70 * Rate / 1000;
                // Starts at least a third of a second in. Max(1, ...) keeps the range valid for
                // Next when the speech is barely over 1 s. The repeat copies the processed signal,
                // and dropout gains still apply by position.
                int start = Rate / 3 + rng.Next(0, Mathf.Max(1, speechN - Rate / 3 - burstLen * 3));
                for (int k = 1; k <= 2; k++)
                    for (int i = 0; i < burstLen; i++)
                    {
                        int dst = start + k * burstLen + i;
                        if (dst < speechN) mono[dst] = mono[start + i];
                    }
            }

            // 4800 samples of intro. The tail is 7200 samples after a cut and 4800 otherwise.
            int introN = (int)(0.30f * Rate); // carrier and click
            int tailN = cut ? (int)(0.45f * Rate) : (int)(0.30f * Rate); // a cut gets a longer tail for its noise burst
            int total = introN + speechN + tailN;
            var output = new float[total];

            // Carrier noise: high-passed static under the whole
            // transmission, louder with more garble.
            float hissAmp = 0.05f + 0.1f * garble;
            float pop = 0f, prevL = 0f;

            // The carrier runs on for 0.2 s after a cut and 0.12 s after a
            // normal end.
            int carrierEnd = cut ? introN + speechN + (int)(0.2f * Rate) : introN + speechN + (int)(0.12f * Rate);

            for (int i = 0; i < total; i++)
            {
                float t = i / (float)Rate;
                float s = 0f;
                int si = i - introN;

                if (si >= 0 && si < speechN) s += mono[si] * gain[si] * 0.9f;

                // Carrier: slowly pulsing static, louder in the dropouts so
                // they sound like interference rather than silence.
                if (i < carrierEnd)
                {
                    float raw = (float)(rng.NextDouble() * 2 - 1);
                    prevL += (raw - prevL) * 0.35f;
                    // Raw noise minus its smoothed copy is high-passed static. Its level swings
                    // between 0.5 and 1 times hissAmp.
                    float hissVal = (raw - prevL) * hissAmp * (0.75f + 0.25f * Mathf.Sin(8.16814f * t + 1f));
                    if (si >= 0 && si < speechN && gain[si] < 0.5f) hissVal *= 2.6f;
                    // Now and then a short decaying pop.
                    if (rng.NextDouble() < 0.0006)
                    {
                        pop = (rng.NextDouble() < 0.5 ? -1f : 1f) * (0.4f + (float)rng.NextDouble() * 0.5f);
                    }
                    pop *= 0.985f;
                    hissVal += pop * 0.5f;
                    s += hissVal;
                }

                // A burst of static as the transmission opens, with a click on top.
                if (t < 0.09f) s += (float)(rng.NextDouble() * 2 - 1) * 0.35f * (1f - t / 0.09f);
                // A DC step over the first 64 samples makes the click.
                if (t < 0.004f) s += 0.6f;

                // The end of the message.
                int ei = i - (introN + speechN);
                if (ei >= 0)
                {
                    if (cut)
                    {
                        // A cut: a harsh burst of noise and buzz that dies
                        // away quickly.
                        float et = ei / (float)Rate;
                        if (et < 0.2f)
                        {
                            // A ±0.25 square buzz. exp(-12 * et) has fallen to about 0.09 by 0.2
                            // s.
                            float buzz = ((Mathf.Repeat(et * 38f, 1f) < 0.5f) ? 1f : -1f) * 0.25f;
                            s += ((float)(rng.NextDouble() * 2 - 1) * 0.8f + buzz) * Mathf.Exp(-et * 12f);
                        }
                    }
                    else
                    {
                        float et = ei / (float)Rate;
                        if (et < 0.14f)
                        {
                            s += (float)(rng.NextDouble() * 2 - 1) * 0.3f * (1f - et / 0.14f);
                            if (et < 0.004f) s += 0.5f; // click
                        }
                    }
                }

                output[i] = s;
            }

            // One fixed peak level across the whole clip, so every message
            // ends up equally loud.
            float peak = 0.0001f;
            for (int i = 0; i < total; i++)
            {
                float v = output[i];
                if (float.IsNaN(v) || float.IsInfinity(v)) output[i] = v = 0f;
                if (Mathf.Abs(v) > peak) peak = Mathf.Abs(v);
            }
            float norm = 0.85f / peak;
            for (int i = 0; i < total; i++) output[i] *= norm;

            var clip = AudioClip.Create("ParanoiaRadio", total, 1, Rate, false);
            clip.SetData(output, 0);
            // The clip is not saved and is not freed by scene loads or by unloading unused assets,
            // so it stays alive until destroyed explicitly.
            clip.hideFlags = HideFlags.HideAndDontSave;

            return new Result
            {
                Clip = clip,
                Length = total / (float)Rate,
                SpeechStart = introN / (float)Rate,
                SpeechSeconds = speechN / (float)Rate,
                Cut = cut,
            };
        }
    }
}
