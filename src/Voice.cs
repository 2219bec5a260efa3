/*
 * Builds the Avenger's voice clips once, the first time any clip property or Prewarm asks for
 * them. Load always synthesizes four clips from AvengerVoiceSynth, which renders glottal pulses
 * through four resonators and then levels, DC-filters, envelopes and soft-clips them. If the
 * UseRecording setting is on, it also tries to read the embedded WAV, split it into a full clip
 * and a shriek clip, and use those instead. The properties choose between the recorded and
 * synthesized clips at each call. Shriek alternates at random between two synthesized takes.
 */
using System;
using System.IO;
using UnityEngine;

namespace ParanoiaMod
{
    /// <summary>
    /// The Avenger's voice. If recordings are enabled and a 16-bit WAV take is
    /// embedded in the mod, that take is used.
    ///
    /// Otherwise the voice is synthesized: a glottal pulse source through four
    /// formant resonators, with jitter, shimmer and vibrato, a low growl joined to
    /// a high shriek.
    /// </summary>
    internal static class AvengerVoiceClips
    {
        private const string ResourceName = "ParanoiaMod.avenger_voice.wav";

        /// <summary>Where the shriek begins in the recording.</summary>
        private const float ShriekStart = 0.64f;

        /// <summary>
        /// Set before any work is done, so a failed synthesis or recording load is never retried;
        /// later calls just return whatever clips exist.
        /// </summary>
        private static bool _tried;

        // The synthesized voice.
        private static AudioClip _synthFull;
        private static AudioClip _synthGrowl;
        private static AudioClip _synthShriekA;
        private static AudioClip _synthShriekB;

        // The embedded take, used only if its clips made it through.
        private static AudioClip _recFull;
        private static AudioClip _recShriek;
        private static bool _useRecording;

        public static AudioClip Full
        {
            get
            {
                Load();
                // Falls back to the synthesized clip, which is null if synthesis threw.
                return _useRecording && _recFull != null ? _recFull : _synthFull;
            }
        }

        /// <summary>The shriek; the synthesized one picks one of two takes at random.</summary>
        public static AudioClip Shriek
        {
            get
            {
                Load();
                if (_useRecording && _recShriek != null) return _recShriek;
                // Each call flips a fresh coin, so successive shrieks vary between the two takes;
                // if take A is missing, B is always returned.
                if (_synthShriekB != null && UnityEngine.Random.value < 0.5f) return _synthShriekB;
                return _synthShriekA != null ? _synthShriekA : _synthShriekB;
            }
        }

        /// <summary>The low growl.</summary>
        public static AudioClip Growl
        {
            get
            {
                Load();
                if (_useRecording && _recShriek != null) return _recShriek;
                // With no synthesized growl, this falls through to the Shriek logic, so a shriek
                // take or null comes back.
                return _synthGrowl != null ? _synthGrowl : Shriek;
            }
        }

        public static void Prewarm() { Load(); }

        /// <summary>
        /// Synthesis and the recording run in separate try blocks, so a failure in one leaves the
        /// clips from the other usable.
        /// </summary>
        private static void Load()
        {
            if (_tried) return;
            _tried = true;

            try
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // Each buffer is peak-normalized to 0.90 before MakeClip applies its fade-in, so
                // the fade only lowers the first few milliseconds.
                _synthFull = MakeClip("ParanoiaAvengerFull", AvengerVoiceSynth.Normalize(AvengerVoiceSynth.Full(), 0.90f));
                _synthGrowl = MakeClip("ParanoiaAvengerGrowl", AvengerVoiceSynth.Normalize(AvengerVoiceSynth.Growl(1.90f, 11), 0.90f));
                _synthShriekA = MakeClip("ParanoiaAvengerShriekA", AvengerVoiceSynth.Normalize(AvengerVoiceSynth.Shriek(1.15f, 23, 1.00f), 0.90f));
                _synthShriekB = MakeClip("ParanoiaAvengerShriekB", AvengerVoiceSynth.Normalize(AvengerVoiceSynth.Shriek(0.95f, 77, 0.88f), 0.90f));
                sw.Stop();
                Plugin.Log.LogInfo("Avenger voice: synthesized in " + sw.ElapsedMilliseconds
                    + " ms (full " + Seconds(_synthFull) + " s, growl " + Seconds(_synthGrowl)
                    + " s, shriek " + Seconds(_synthShriekA) + " / " + Seconds(_synthShriekB) + " s).");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Avenger voice: synthesis failed (" + e.Message
                    + "), the game's growl is used instead.");
            }

            try
            {
                if (Plugin.AvengerUseRecording != null && Plugin.AvengerUseRecording.Value)
                {
                    LoadRecording();
                    // The recording is used only if its full clip was built; a missing resource or
                    // a parse failure leaves the synthesized voice in place.
                    _useRecording = _recFull != null;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Avenger voice: the recording failed to load: " + e.Message);
            }
        }

        private static string Seconds(AudioClip clip)
        {
            return clip == null ? "-" : clip.length.ToString("F2");
        }

        private static AudioClip MakeClip(string name, float[] data)
        {
            int n = data.Length;
            // A 4 ms linear fade-in at 24 kHz, which is 96 samples (fewer if the buffer is
            // shorter), keeps the first sample from clicking.
            int fade = Mathf.Min(n, (int)(0.004f * 24000));
            for (int i = 0; i < fade; i++) data[i] *= i / (float)fade;
            var clip = AudioClip.Create(name, n, 1, AvengerVoiceSynth.Rate, false);
            clip.SetData(data, 0);
            clip.hideFlags = HideFlags.HideAndDontSave;
            return clip;
        }

        // ------------------------------------------------------------------ embedded recording

        private static void LoadRecording()
        {
            byte[] raw;
            using (var stream = typeof(AvengerVoiceClips).Assembly.GetManifestResourceStream(ResourceName))
            {
                if (stream == null)
                {
                    Plugin.Log.LogInfo("Avenger voice: UseRecording is on, but no recording is embedded in "
                        + "this build; the synthesized voice stays.");
                    return;
                }
                var ms = new MemoryStream();
                stream.CopyTo(ms);
                raw = ms.ToArray();
            }

            float[] data;
            int rate;
            string why;
            if (!ParseWav(raw, out data, out rate, out why))
            {
                Plugin.Log.LogWarning("Avenger voice: cannot read the recording (" + why
                    + "), the synthesized voice stays.");
                return;
            }

            _recFull = Make("ParanoiaAvengerVoice", data, 0, rate);
            // The shriek clip starts ShriekStart seconds in and runs to the end of the take. At
            // 44100 Hz the cut is sample 28224. The clamp keeps at least one sample.
            int cut = Mathf.Clamp((int)(ShriekStart * rate), 0, data.Length - 1);
            _recShriek = Make("ParanoiaAvengerShriek", data, cut, rate);
            Plugin.Log.LogInfo("Avenger voice: the embedded recording is used ("
                + (data.Length / (float)rate).ToString("F2") + " s, " + rate + " Hz).");
        }

        private static AudioClip Make(string name, float[] data, int start, int rate)
        {
            int n = data.Length - start;
            var part = new float[n];
            Array.Copy(data, start, part, 0, n);
            // The fade-in lasts 6 ms at the recording's own rate, for example 264 samples at 44100
            // Hz.
            int fade = Mathf.Min(n, (int)(0.006f * rate));
            for (int i = 0; i < fade; i++) part[i] *= i / (float)fade;
            var clip = AudioClip.Create(name, n, 1, rate, false);
            clip.SetData(part, 0);
            clip.hideFlags = HideFlags.HideAndDontSave;
            return clip;
        }

        /// <summary>Mono float samples of a 16-bit PCM WAV; channels are averaged.</summary>
        private static bool ParseWav(byte[] b, out float[] data, out int rate, out string why)
        {
            data = null; rate = 0; why = null;
            if (b == null || b.Length < 44 || b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F')
            {
                why = "not a RIFF file";
                return false;
            }

            int ch = 0, bits = 0, fmt = 0;
            // Skips the 12-byte RIFF header (tag, size and form type) and walks the chunks after
            // it.
            int p = 12;
            while (p + 8 <= b.Length)
            {
                string tag = "" + (char)b[p] + (char)b[p + 1] + (char)b[p + 2] + (char)b[p + 3];
                int size = BitConverter.ToInt32(b, p + 4);
                int at = p + 8;
                if (tag == "fmt ")
                {
                    // The fmt chunk holds the format code at offset 0, the channel count at 2, the
                    // sample rate at 4 and the bits per sample at 14. This parser needs the fmt
                    // chunk to appear before the data chunk.
                    fmt = BitConverter.ToInt16(b, at);
                    ch = BitConverter.ToInt16(b, at + 2);
                    rate = BitConverter.ToInt32(b, at + 4);
                    bits = BitConverter.ToInt16(b, at + 14);
                }
                else if (tag == "data")
                {
                    if (fmt != 1 || bits != 16 || ch < 1 || rate <= 0)
                    {
                        why = "unsupported format " + fmt + "/" + bits + " bit/" + ch + " ch";
                        return false;
                    }
                    // A declared size past the end of the buffer is cut to the bytes actually
                    // present. Interleaved 16-bit frames take 2 × ch bytes each.
                    int frames = Mathf.Min(size, b.Length - at) / (2 * ch);
                    data = new float[frames];
                    for (int i = 0; i < frames; i++)
                    {
                        float v = 0f;
                        for (int c = 0; c < ch; c++)
                            v += BitConverter.ToInt16(b, at + (i * ch + c) * 2) / 32768f;
                        data[i] = v / ch;
                    }
                    // An empty data chunk counts as a failure, although why stays null.
                    return frames > 0;
                }
                // RIFF chunks are padded to an even length, so an odd size skips one extra pad
                // byte.
                p = at + size + (size & 1);
            }
            why = "no data chunk";
            return false;
        }
    }

    internal static class AvengerVoiceSynth
    {
        public const int Rate = 24000;

        private const double TwoPi = Math.PI * 2;

        public static float[] Growl(float seconds = 1.9f, uint seed = 11)
        {
            int n = (int)(seconds * Rate);
            var rng = new Rng(seed);
            float end = seconds;
            // Breakpoint tracks are flat pairs of (time in seconds, value) that Track
            // interpolates. This one sets the pitch in Hz, rising from 46 to 104 by 1.4 s and
            // settling at 66.
            float[] f0 = { 0f, 46, 0.5f, 60, 1f, 76, 1.4f, 104, end, 66 };
            float[][] fm =
            {
                new[] { 0f, 430f, 1f, 520f, 1.3f, 760f, end, 560 },
                new[] { 0f, 760f, 1f, 900f, 1.3f, 1250f, end, 900 },
                new[] { 0f, 2400f, end, 2600 },
                new[] { 0f, 3300f, end, 3400 },
            };
            float[] n1 = { 0f, 0.10f, 1f, 0.18f, 1.35f, 0.40f, end, 0.25f };
            float[] n2 = { 0f, 0.50f, end, 0.90f };
            float[] am = { 0f, 0.55f, 1.2f, 0.45f, end, 0.25f };
            float[] drv = { 0f, 1.4f, 1.3f, 2.6f, end, 1.8f };
            float[] oq = { 0f, 0.55f, end, 0.50f };
            float[] vib = { 0f, 0.020f, end, 0.030f };

            // Both voices draw from the same Rng in sequence, so the second voice's jitter and
            // noise depend on the first voice's draws.
            var voice = Voice(n, rng, f0, fm, n1, n2, am, 31, drv, oq, 0.025, 0.25, vib, 0.30, 0.25);
            var f02 = (float[])f0.Clone();
            // Only the odd indices hold pitches; the even indices are times and stay unchanged.
            for (int i = 1; i < f02.Length; i += 2) f02[i] *= 0.5f;
            // A second voice an octave below the first.
            var low = Voice(n, rng, f02, fm, n1, n2, am, 27, drv, oq, 0.040, 0.30, vib, 0.25, 0.20);
            var s = new float[n];
            for (int i = 0; i < n; i++) s[i] = voice[i] + 0.55f * low[i];
            s = DcBlock(Level(s, 0.22, 0.90));
            // The envelope rises over 0.30 s and holds until 1.35 s, then falls by e^-3 every 0.30
            // s. So at 1.65 s it is about 0.05 of full level before tanh saturates it.
            for (int i = 0; i < n; i++) s[i] = (float)Math.Tanh(s[i] * Envelope(i, 0.30, 1.35, 0.30));
            return s;
        }

        public static float[] Shriek(float seconds = 1.15f, uint seed = 23, float pitch = 1f)
        {
            int n = (int)(seconds * Rate);
            var rng = new Rng(seed);
            float end = seconds;
            float[] f0 = { 0f, 250 * pitch, 0.08f, 430 * pitch, 0.35f, 650 * pitch, 0.70f, 560 * pitch, end, 330 * pitch };
            float[][] fm =
            {
                new[] { 0f, 800f, 0.40f, 420f, 0.80f, 760f, end, 650 },
                new[] { 0f, 1250f, 0.40f, 2200f, 0.80f, 1300f, end, 1100 },
                new[] { 0f, 2700f, 0.40f, 3000f, end, 2700 },
                new[] { 0f, 3500f, 0.40f, 3700f, end, 3500 },
            };
            float[] n1 = { 0f, 0.22f, 0.50f, 0.30f, end, 0.50f };
            float[] n2 = { 0f, 0f, 0.3f, 0f, 0.6f, 0.9f, end, 0.7f };
            float[] am = { 0f, 0f, end, 0f };
            float[] drv = { 0f, 2.0f, end, 2.6f };
            float[] oq = { 0f, 0.70f, end, 0.55f };
            // no vibrato at the onset; it grows in as the note holds
            float[] vib = { 0f, 0f, 0.2f, 0.012f, 0.8f, 0.030f, end, 0.030f };

            var s = Voice(n, rng, f0, fm, n1, n2, am, 0, drv, oq, 0.015, 0.20, vib, 0.80, 0.90);
            var f02 = (float[])f0.Clone();
            // Slightly above half pitch, not exactly an octave down, so the two voices beat slowly
            // against each other.
            for (int i = 1; i < f02.Length; i += 2) f02[i] *= 0.5035f;
            var s2 = Voice(n, rng, f02, fm, n1, n2, am, 0, drv, oq, 0.030, 0.25, vib, 0.6, 0.6);
            for (int i = 0; i < n; i++) s[i] += 0.5f * s2[i];
            s = DcBlock(Level(s, 0.22, 0.90));
            // The hold scales with length: a 1.15 s shriek starts decaying at 0.621 s, a 0.95 s
            // one at 0.513 s.
            double hold = end * 0.54;
            for (int i = 0; i < n; i++)
                s[i] = (float)Math.Tanh(s[i] * Envelope(i, 0.03, hold, 0.30));
            return s;
        }

        public static float[] Full()
        {
            var growl = Growl(1.45f, 11);
            var shriek = Shriek(1.15f, 23, 1.00f);
            // The shriek starts at 22080 samples and the result is 22080 + 27600 = 49680 samples
            // (2.07 s). From the cut to the growl's last sample (34800), the growl fades out
            // linearly under the shriek.
            int cut = 22080; // 0.92 s
            int total = cut + shriek.Length;
            var s = new float[total];
            for (int i = 0; i < growl.Length; i++)
                s[i] += growl[i] * 0.75f * (float)(i < cut ? 1.0 : Math.Max(0, 1.0 - (i - cut) / (double)(growl.Length - cut)));
            for (int i = 0; i < shriek.Length; i++) s[cut + i] += shriek[i] * 0.9f;
            for (int i = 0; i < total; i++) s[i] = (float)Math.Tanh(s[i] * 1.10);
            return s;
        }

        public static float[] Normalize(float[] x, float peak = 0.9f)
        {
            float m = 0f;
            for (int i = 0; i < x.Length; i++) { float a = Math.Abs(x[i]); if (a > m) m = a; }
            // A near-silent buffer is returned unscaled rather than boosted by a huge gain.
            if (m < 1e-6f) return x;
            float g = peak / m;
            for (int i = 0; i < x.Length; i++) x[i] *= g;
            return x;
        }

        /// <summary>
        /// Before the first breakpoint the first value holds, and past the last one the last value
        /// holds. Between breakpoints a smoothstep curve (3a² − 2a³) eases in and out, so each
        /// segment starts and ends with zero slope.
        /// </summary>
        internal static double Track(float[] k, double t)
        {
            if (t <= k[0]) return k[1];
            for (int i = 2; i < k.Length; i += 2)
                if (t <= k[i])
                {
                    double u = k[i - 2], v = k[i - 1], w = k[i], z = k[i + 1];
                    double a = (t - u) / (w - u);
                    a = a * a * (3 - 2 * a);
                    return v + (z - v) * a;
                }
            return k[k.Length - 1];
        }

        internal static double Glottal(double p, double oq)
        {
            // Within one pitch period p runs from 0 to 1. The opening phase takes 62% of the open
            // quotient and the closing phase 38%, and the rest of the period is silent. The
            // positive bump is scaled by 0.5 × shut/open, so the sharp negative closing stroke
            // dominates.
            double open = oq * 0.62, shut = oq * 0.38;
            if (p < open) return 0.50 * Math.Sin(Math.PI * p / open) * (shut / open);
            if (p < open + shut) return -Math.Sin(Math.PI / 2 * (p - open) / shut);
            return 0.0;
        }

        internal static float[] Voice(int n, Rng rng, float[] f0k, float[][] formk,
            float[] noisek, float[] subk, float[] amk, double amRate, float[] drivek,
            float[] oqk, double jitter, double shimmer, float[] vibk, double lp, double bright)
        {
            var o = new float[n];
            var R = new Resonator[4];
            for (int i = 0; i < 4; i++) R[i] = new Resonator();
            // Each resonator's bandwidth is this base plus 4% of its formant frequency; an 800 Hz
            // first formant gets 70 + 32 = 102 Hz.
            double[] pb = { 70, 90, 140, 200 };
            var bw = new double[4];
            double ph = 0, sign = 1, jit = 0, shm = 1, acc = 0, lpS = 0, lpMs = 0;
            // A one-pole smoothing coefficient of 1/600 samples, which is 25 ms at 24 kHz.
            const double rms = 1.0 / 600; // 25 ms

            for (int i = 0; i < n; i++)
            {
                double t = i / (double)Rate;
                double f0 = Track(f0k, t);
                double vib = Track(vibk, t);
                f0 *= 1 + vib * Math.Sin(TwoPi * 5.8 * t) + jit;
                double sub = Track(subk, t);
                f0 *= 1 + 0.06 * sub * sign;
                ph += f0 / Rate;
                // Jitter and shimmer are redrawn once per glottal cycle, not per sample, so pitch
                // and level wobble period by period.
                if (ph >= 1) { ph -= 1; sign = -sign; jit = rng.Noise() * jitter; shm = 1 + rng.Noise() * shimmer; }
                double oq = Track(oqk, t);
                double g = Glottal(ph, oq) * shm * (1 - 0.45 * sub * (sign + 1) * 0.5);
                // breath noise, louder during the open phase
                double n1 = Track(noisek, t);
                g = g * (1 - n1) + rng.Noise() * n1 * (0.35 + 0.65 * (ph < oq ? 1.0 : 0.4));

                for (int k = 0; k < 4; k++) bw[k] = Track(formk[k], t);
                double x = g;
                // formk gives each formant's centre frequency, here in bw[k], and the third
                // argument is the bandwidth. The four resonators run in series.
                for (int k = 0; k < 4; k++) x = R[k].Run(x, bw[k], pb[k] + 0.04 * bw[k]);
                double am = Track(amk, t);
                if (am > 0) x *= 1 - am * (0.5 + 0.5 * Math.Sin(TwoPi * amRate * t));
                // Level against the running power, not the instantaneous value, with a cap on the gain.
                lpS += (x * x - lpS) * rms;
                // The gain needed to bring the running RMS to 0.30 is capped at 4000, so
                // near-silent stretches are not amplified without limit.
                x *= Math.Min(4000, 0.30 / (Math.Sqrt(lpS) + 1e-6));
                // drive the nonlinearity here, once
                x = Math.Tanh(Track(drivek, t) * x);
                acc += (x - acc) * lp;
                // a little upper-band emphasis
                o[i] = (float)(acc + bright * (acc - lpMs));
                lpMs = acc;
            }
            return o;
        }

        internal sealed class Resonator
        {
            private double _y1, _y2;

            public double Run(double x, double f, double bw)
            {
                // The pole radius comes from the bandwidth and the pole angle from the frequency.
                // The input scale factor holds the gain at the resonant frequency near one, so
                // changing formants hardly changes loudness.
                double r = Math.Exp(-Math.PI * bw / Rate);
                double w = TwoPi * f / Rate;
                double b1 = 2 * r * Math.Cos(w), b2 = -r * r;
                double y = (1 - r) * Math.Sqrt(Math.Max(1e-6, 1 - 2 * r * Math.Cos(2 * w) + r * r)) * x
                    + b1 * _y1 + b2 * _y2;
                _y2 = _y1;
                _y1 = y;
                return y;
            }
        }

        internal static float[] Level(float[] x, double target, double power)
        {
            var o = new float[x.Length];
            double a = 1.0 / 480, mean = 0; // 20 ms
            for (int i = 0; i < x.Length; i++)
            {
                double v = x[i];
                mean += (v * v - mean) * a;
                // The running mean square has a 20 ms time constant (480 samples at 24 kHz). A
                // power below one only partly flattens loudness. The 0.004 floor and the cap of
                // 400 limit the boost in quiet passages.
                double g = Math.Pow(target / (Math.Sqrt(mean) + 0.004), power);
                o[i] = (float)(v * Math.Min(400, g));
            }
            return o;
        }

        internal static float[] DcBlock(float[] x)
        {
            var o = new float[x.Length];
            double xp = 0, yp = 0;
            // The difference of successive inputs, with feedback of 0.995, removes the DC offset
            // left by the asymmetric glottal pulse.
            for (int i = 0; i < x.Length; i++) { double d = x[i]; yp = d - xp + 0.995 * yp; xp = d; o[i] = (float)yp; }
            return o;
        }

        internal static double Envelope(int i, double attack, double hold, double decay)
        {
            double t = i / (double)Rate;
            // A raised-cosine attack over the attack time, then from the hold time an exponential
            // decay that falls by e^-3 per decay seconds. A zero attack would divide by zero.
            double e = Math.Min(1, t / attack);
            e = 0.5 - 0.5 * Math.Cos(Math.PI * e);
            if (t > hold) e *= Math.Exp(-(t - hold) / decay * 3);
            return e;
        }

        internal sealed class Rng
        {
            private uint _s;
            /// <summary>
            /// Xorshift32 with shifts 13, 17, 5 would stay at zero forever, so a zero seed is
            /// replaced by 1.
            /// </summary>
            public Rng(uint seed) { _s = seed == 0 ? 1u : seed; }
            private uint Next() { uint x = _s; x ^= x << 13; x ^= x >> 17; x ^= x << 5; _s = x; return x; }
            /// <summary>
            /// The top 24 bits are divided by 2^23 and shifted down by 1, giving uniform values in
            /// [-1, 1).
            /// </summary>
            public double Noise() { return (Next() >> 8) / 8388608.0 - 1; }
        }
    }
}
