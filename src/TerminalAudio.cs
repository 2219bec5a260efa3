/*
 * Builds five mono sound cues entirely in code at 44100 Hz and hands them out as cached Unity
 * AudioClips. Each public property builds its clip on first read through a Make method and keeps
 * it in a static field, so later reads return that same clip. A Make method fills a float buffer
 * by layering generators (sweeps, beeps, static, clicks, slams), optionally adds echoes, then
 * scales with Normalize or clamps, and wraps the samples with Create. Every random source has a
 * fixed seed, so each cue renders identically on every run. WarmAll spreads the first builds
 * across frames.
 */
using System;
using System.Collections;
using UnityEngine;

namespace ParanoiaMod;

// Synthesized terminal-alert cues: no audio assets required_
internal static class TerminalAudio
{
    /// <summary>
    /// Every seconds-to-sample conversion uses this rate, e.g. 0.84 s × 44100 ≈ 37044 samples.
    /// </summary>
    private const int Rate = 44100;
    private static AudioClip _alert, _error, _typing, _knock, _lockdown;

    /// <summary>
    /// Unity's overloaded != also treats a destroyed clip as null, so a destroyed clip is rebuilt
    /// on the next read.
    /// </summary>
    public static AudioClip Lockdown => _lockdown != null ? _lockdown : _lockdown = MakeLockdown();
    public static AudioClip Alert => _alert != null ? _alert : _alert = MakeAlert();
    public static AudioClip Error => _error != null ? _error : _error = MakeError();
    public static AudioClip Typing => _typing != null ? _typing : _typing = MakeTyping();

    public static AudioClip Knock => _knock != null
        ? _knock
        : _knock = MakeKnock();

    // Pre-render every cue at load so the first playback cannot hitch
    public static IEnumerator WarmAll()
    {
        // Each property read may synthesize a whole clip, so yielding one frame between reads
        // keeps the cost out of a single frame.
        AudioClip clip = Alert;
        yield return null;
        clip = Error;
        yield return null;
        clip = Typing;
        yield return null;
        clip = Knock;
        yield return null;
        clip = Lockdown;
        yield return null;
        // Only the last read, Lockdown, is tested here.
        if (clip == null)
            Plugin.Log.LogWarning("Terminal audio: clips could not be created.");
    }

    // Brief static hiss, then three rising electronic alarm shrieks with echo tail
    private static AudioClip MakeAlert()
    {
        int n = 152145; // ~3.45s
        float[] data = new float[n];
        var rng = new System.Random(2026);

        AddStatic(data, 0f, 0.12f, 0.6f, rng);

        for (int k = 0; k < 3; k++)
        {
            // Shrieks start at 0.1, 1.1 and 2.1 s; the third ends near sample 129654, leaving the
            // rest of the 152145-sample buffer for the echo tail.
            int start = (int)(Rate * (0.1f + k * 1.0f));
            int len = 37044; // ~0.84s
            float ph1 = 0f, ph2 = 0f;
            for (int i = 0; i < len && start + i < n; i++)
            {
                float t = i / (float)Rate;
                float s = t / 0.6f;
                // Frequency rises exponentially from 380 Hz to 380 × 2.4 = 912 Hz over 0.6 s, then
                // holds at 912 because the exponent is clamped to 1.
                float freq = 380f * Mathf.Pow(2.4f, Mathf.Clamp01(s));
                // Accumulating phase, rather than using freq × t, keeps the wave continuous while
                // the frequency changes.
                ph1 += 2f * Mathf.PI * freq / Rate;
                ph2 += 2f * Mathf.PI * freq * 1.019f / Rate; // gentle detune
                // 6 ms fade-in and a 35 ms fade-out that reaches zero exactly at 0.84 s, the end
                // of the shriek.
                float env = Mathf.Clamp01(t / 0.006f) * Mathf.Clamp01((0.84f - t) / 0.035f);
                float am = 0.78f + 0.22f * Mathf.Sin(2f * Mathf.PI * 17f * t); // warble
                float v = (Saw(ph1) + 0.85f * Saw(ph2)) * env * am;
                // Tanh soft-clips the boosted saw pair, adding grit without hard edges.
                v = (float)Math.Tanh(v * 2.1f);
                // Low falling tone under each shriek
                float sub = Mathf.Sin(2f * Mathf.PI * (48f + 34f * Mathf.Exp(-t * 18f)) * t)
                    * Mathf.Exp(-t * 6.5f);
                // Adding rather than assigning keeps the static already written at the start.
                data[start + i] += v * 0.55f + sub * 0.55f;
            }
        }

        // Echo tail (3 decaying repeats)
        AddEcho(data, 0.085f, 0.34f);
        // Each echo pass reads the output of the previous passes, so the later repeats also echo
        // the earlier ones.
        AddEcho(data, 0.19f, 0.20f);
        AddEcho(data, 0.33f, 0.11f);

        Normalize(data, 0.92f);
        return Create("ParanoiaTerminalAlert", data);
    }

    // 7-harmonic saw approximation
    private static float Saw(float phase)
    {
        float s = 0f;
        // Summing sin(h·phase)/h is the sawtooth Fourier series cut at the 7th harmonic; 0.62
        // scales its peak down.
        for (int h = 1; h <= 7; h++)
            s += Mathf.Sin(h * phase) / h;
        return s * 0.62f;
    }

    // ~2.1s "HOSTILE PROTOCOL" cue: 1.15s rising drone + two metallic slams
    private static AudioClip MakeLockdown()
    {
        int n = 92609; // ~2.1s
        float[] data = new float[n];
        var rng = new System.Random(404);

        // Low sawtooth drone rising 62 -> 110 Hz over 1.15s with filtered noise
        float phA = 0f, lp = 0f;
        // Limits the drone to its first 50715 samples, i.e. 1.15 s at 44100 Hz.
        for (int i = 0; i < n && i < 50715; i++)
        {
            float t = i / (float)Rate;
            float s = t / 1.15f;
            float freq = 62f + 48f * s;
            phA += 2f * Mathf.PI * freq / Rate;
            float raw = (float)(rng.NextDouble() * 2.0 - 1.0);
            // One-pole low-pass: each step moves 6% toward the new noise sample, giving a dull
            // rumble.
            lp += (raw - lp) * 0.06f;
            // 0.12 s fade-in, a linear taper to 60% level by 1.15 s, then a 40 ms fade-out.
            float env = Mathf.Clamp01(t / 0.12f)
                * (1f - 0.4f * s)
                * Mathf.Clamp01((1.15f - t) / 0.04f);
            float v = Saw(phA) * 0.35f + lp * 0.9f;
            data[i] += v * env * 0.5f;
        }

        // Two metallic slams (impact noise + inharmonic ring): a full one as the drone ends, a softer one after
        AddSlam(data, 1.10f, 1.0f, rng);
        // This slam starts at sample 62622 and would run past the 92609-sample buffer; AddSlam's
        // bound cuts it off.
        AddSlam(data, 1.42f, 0.45f, rng);

        AddEcho(data, 0.07f, 0.28f);
        AddEcho(data, 0.16f, 0.14f);

        Normalize(data, 0.92f);
        return Create("ParanoiaTerminalLockdown", data);
    }

    // Slam = pitch-dropping thump + low-passed noise crash + inharmonic ring
    private static void AddSlam(float[] data, float startSeconds, float amp,
        System.Random rng)
    {
        int start = (int)(Rate * startSeconds);
        int len = 39690; // ~0.9s
        float lp = 0f;
        for (int i = 0; i < len && start + i < data.Length; i++)
        {
            float t = i / (float)Rate;
            float thump = Mathf.Sin(2f * Mathf.PI
                * (48f + 40f * Mathf.Exp(-t * 25f)) * t)
                * Mathf.Exp(-t * 7f);
            float raw = (float)(rng.NextDouble() * 2.0 - 1.0);
            // A 0.35 coefficient lets more high frequency through than the drone's 0.06, so the
            // crash sounds brighter.
            lp += (raw - lp) * 0.35f;
            float crash = lp * Mathf.Exp(-t * 16f);
            // 210, 347 and 811 Hz are not integer multiples, which gives a metallic ring; higher
            // partials decay faster.
            float ring = Mathf.Sin(2f * Mathf.PI * 210f * t) * Mathf.Exp(-t * 9f)
                + 0.7f * Mathf.Sin(2f * Mathf.PI * 347f * t) * Mathf.Exp(-t * 12f)
                + 0.5f * Mathf.Sin(2f * Mathf.PI * 811f * t) * Mathf.Exp(-t * 15f);
            data[start + i] += (thump * 0.9f + crash * 0.7f + ring * 0.25f) * amp;
        }
    }

    private static void AddEcho(float[] data, float delaySeconds, float gain)
    {
        int d = (int)(Rate * delaySeconds);
        // Walking backward means data[i - d] is still unechoed when read, so each call adds
        // exactly one repeat; a delay of at least the buffer length changes nothing.
        for (int i = data.Length - 1; i >= d; i--)
            data[i] += data[i - d] * gain;
    }

    // Two short low buzzes ("INVALID REQUEST")
    private static AudioClip MakeError()
    {
        int n = 33075; // ~0.75s
        float[] data = new float[n];
        // Two buzzes: 0–0.15 s at 520 Hz, then 0.22–0.52 s at 390 Hz.
        AddBeep(data, 0f, 0.15f, 520f, 0.9f);
        AddBeep(data, 0.22f, 0.30f, 390f, 0.9f);

        // Light echo
        int d = (int)(Rate * 0.07f);
        // Unlike AddEcho this runs forward, so echoed samples are echoed again, a decaying chain
        // with ratio 0.22.
        for (int i = d; i < n; i++)
            data[i] += data[i - d] * 0.22f;

        Normalize(data, 0.8f);
        return Create("ParanoiaTerminalError", data);
    }

    private static void AddBeep(float[] data, float startSeconds, float duration,
        float frequency, float amp)
    {
        int start = (int)(Rate * startSeconds);
        int len = (int)(Rate * duration);
        for (int i = 0; i < len && start + i < data.Length; i++)
        {
            float t = i / (float)Rate;
            // 4 ms attack and 20 ms release, so the tone starts and stops without clicks.
            float env = Mathf.Clamp01(t / 0.004f) * Mathf.Clamp01((duration - t) / 0.02f);
            float ph = 2f * Mathf.PI * frequency * t;
            // Odd harmonics only, which gives a square-ish buzz.
            float tone = Mathf.Sin(ph) + 0.3f * Mathf.Sin(3f * ph) + 0.18f * Mathf.Sin(5f * ph);
            // Adds up to 60% extra level at onset, decaying within a few tens of milliseconds.
            float thump = 1f + 0.6f * Mathf.Exp(-t * 90f);
            data[start + i] += tone * env * thump * amp * 0.45f;
        }
    }

    // Band-limited radio static used for the startup blip
    private static void AddStatic(float[] data, float startSeconds, float duration,
        float amp, System.Random rng)
    {
        int start = (int)(Rate * startSeconds);
        int len = (int)(Rate * duration);
        float prev = 0f;
        for (int i = 0; i < len && start + i < data.Length; i++)
        {
            float t = i / (float)Rate;
            float raw = (float)(rng.NextDouble() * 2.0 - 1.0);
            // The difference between successive noise samples is a simple high-pass.
            float hp = raw - prev;
            prev = raw;
            // Every 70-sample block counts up; one block in four drops to 30% level.
            float slow = (i / 70) % 4 == 2 ? 0.3f : 1f; // tape-ish level flutter
            float env = Mathf.Exp(-t * 20f) * slow;
            data[start + i] += hp * env * amp * 0.6f;
        }
    }

    // ~2.6s of clearly separated mechanical clicks grouped into random keystroke runs
    private static AudioClip MakeTyping()
    {
        int n = 114659; // ~2.6s
        float[] data = new float[n];
        var rng = new System.Random(555);

        int pos = 0;
        while (pos < n)
        {
            // Runs of 3–7 clicks, spaced 55–125 ms apart, with 120–370 ms pauses between runs.
            int run = 3 + rng.Next(5);
            // pos may already be past n here; AddClick's bound stops any write beyond the buffer.
            for (int k = 0; k < run && pos < n; k++)
            {
                AddClick(data, pos, rng);
                pos += (int)(Rate * (0.055 + 0.07 * rng.NextDouble()));
            }
            pos += (int)(Rate * (0.12 + 0.25 * rng.NextDouble()));
        }

        // Clamping instead of normalizing keeps the clicks' random per-key gain differences.
        for (int i = 0; i < n; i++)
            data[i] = Mathf.Clamp(data[i], -1f, 1f);
        return Create("ParanoiaTerminalTyping", data);
    }

    // One key: filtered-noise transient + hollow body tone
    private static void AddClick(float[] data, int pos, System.Random rng)
    {
        float gain = 0.5f + 0.5f * (float)rng.NextDouble();
        // Each key sound lasts 30 ms, 1323 samples.
        int len = (int)(Rate * 0.03f);
        float prev = 0f;
        for (int i = 0; i < len && pos + i < data.Length; i++)
        {
            float t = i / (float)Rate;
            float raw = (float)(rng.NextDouble() * 2.0 - 1.0);
            float hp = raw - prev; // high-pass = sharp snap
            prev = raw;
            float click = hp * Mathf.Exp(-t * 700f) * 0.9f
                + Mathf.Sin(2f * Mathf.PI * 140f * t) * Mathf.Exp(-t * 260f) * 0.6f;
            data[pos + i] += click * gain * 0.6f;
        }
    }

    // One soft, low knock
    private static AudioClip MakeKnock()
    {
        int n = 22050; // 0.5s
        float[] data = new float[n];
        var rng = new System.Random(77);
        float phase = 0f;
        float lp = 0f;
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)Rate;
            // The pitch starts at 100 Hz and falls toward 55 Hz.
            float freq = 55f + 45f * Mathf.Exp(-t * 35f); // pitch dips down
            phase += 2f * Mathf.PI * freq / Rate;
            float raw = (float)(rng.NextDouble() * 2.0 - 1.0);
            lp += (raw - lp) * 0.1f;
            float thump = Mathf.Sin(phase) * Mathf.Exp(-t * 14f) * 0.9f;
            float crack = lp * Mathf.Exp(-t * 30f) * 2.5f * 0.5f;
            // The knock clamps each sample itself and skips Normalize.
            data[i] = Mathf.Clamp(thump + crack, -1f, 1f);
        }
        return Create("ParanoiaTerminalKnock", data);
    }

    private static void Normalize(float[] data, float target)
    {
        // Starting from a small floor avoids dividing by zero; an all-zero buffer stays zero.
        float peak = 0.0001f;
        for (int i = 0; i < data.Length; i++)
        {
            float a = Mathf.Abs(data[i]);
            if (a > peak)
                peak = a;
        }
        // Scales so the loudest sample lands exactly at target, e.g. peak 2.0 and target 0.92
        // gives k = 0.46.
        float k = target / peak;
        for (int i = 0; i < data.Length; i++)
            data[i] *= k;
    }

    private static AudioClip Create(string name, float[] data)
    {
        // One channel at Rate, not streamed; SetData then copies the whole buffer in from offset
        // 0.
        var clip = AudioClip.Create(name, data.Length, 1, Rate, false);
        clip.SetData(data, 0);
        // HideAndDontSave keeps the clip hidden, unsaved, and out of unused-asset unloading, so
        // the cached clip stays alive.
        clip.hideFlags = HideFlags.HideAndDontSave;
        return clip;
    }
}
