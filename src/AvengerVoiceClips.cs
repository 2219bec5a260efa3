/*
 * Builds and serves the monster's voice clips. The first request for any clip runs Load. Load
 * synthesizes the full cry, the growl and two shriek takes on the calling thread. It then starts a
 * background thread that renders thirteen sample pools as plain float arrays, and may swap in an
 * embedded WAV recording. Pool requests call EnsurePools. Once the background thread has raised
 * the volatile done flag, EnsurePools turns the arrays into AudioClips on the calling thread, one
 * time only. Each pool request then picks a random clip other than that pool's previous pick, and
 * gets null while that pool is not built.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using BepInEx.Logging;
using UnityEngine;

namespace ParanoiaMod;

/// <summary>The Avenger's sounds.
///
/// The full cry, the growl and two shrieks are synthesized when first needed.
/// The larger sets of short sounds (barks, rasps, long rasps, chuckles,
/// gurgles, hisses, jaw chatter, mutters, breathing, corrupted roars,
/// stuttering roars, demon roars and reverse screams) are synthesized on a
/// background thread and turned into clips on the main thread once ready.
/// A recording of the voice, if one is embedded and enabled, replaces the
/// synthesized cry, growl and shriek.</summary>
internal static class AvengerVoiceClips
{
    /// <summary>
    /// Manifest resource looked up by LoadRecording; if it is absent, that is logged as information
    /// and the synthesized voice stays.
    /// </summary>
    private const string ResourceName = "ParanoiaMod.avenger_voice.wav";

    /// <summary>Where the scream starts in the embedded recording.</summary>
    private const float ShriekStart = 0.64f;

    /// <summary>
    /// Set before any work in Load, so synthesis and recording load run at most once, and a failure
    /// is not retried on every request.
    /// </summary>
    private static bool _tried;
    /// <summary>
    /// Each stays null if synthesis threw; the properties below fall back around the missing ones.
    /// </summary>
    private static AudioClip _synthFull, _synthGrowl, _synthShriekA, _synthShriekB;
    private static AudioClip[] _barks, _rasps, _raspsLong, _chuckles, _gurgles, _hisses, _chatters, _mutters, _breaths;
    private static AudioClip[] _roars, _stutters, _demons, _reverses;
    /// <summary>
    /// True only when the config entry is on and the full recording clip was created.
    /// </summary>
    private static bool _useRecording;
    /// <summary>
    /// The whole recording, and the recording from ShriekStart to its end.
    /// </summary>
    private static AudioClip _recFull, _recShriek;

    /// <summary>The pools, built on a background thread.
    /// Read after _poolDone turns true.</summary>
    private static volatile bool _poolDone;
    /// <summary>
    /// Written by the background thread before _poolDone is raised, then read and cleared by
    /// EnsurePools; index 0 is barks, in order through 12, reverse screams.
    /// </summary>
    private static float[][][] _poolData;
    /// <summary>
    /// Set when the thread could not start or its build threw; logged by EnsurePools.
    /// </summary>
    private static string _poolError;
    private static long _poolMs;
    /// <summary>
    /// Main-thread flag that EnsurePools has already consumed the pool data, whether it succeeded
    /// or failed.
    /// </summary>
    private static bool _poolBuilt;

    public static AudioClip Full
    {
        get
        {
            Load();
            // Without a usable recording this is the synthesized cry, which is null if synthesis
            // threw.
            return (_useRecording && _recFull != null) ? _recFull : _synthFull;
        }
    }

    /// <summary>Each scream is one of two takes, picked at random, so the
    /// same scream is not heard every time.</summary>
    public static AudioClip Shriek
    {
        get
        {
            Load();
            if (_useRecording && _recShriek != null) return _recShriek;
            // When both takes exist, B is returned half the time.
            if (_synthShriekB != null && UnityEngine.Random.value < 0.5f) return _synthShriekB;
            // Falls to B when A failed, and to null when both failed.
            return _synthShriekA != null ? _synthShriekA : _synthShriekB;
        }
    }

    public static AudioClip Growl
    {
        get
        {
            Load();
            // While the recording is used, the growl is also the recording's scream part;
            // otherwise it falls back to Shriek when the growl failed to synthesize.
            if (_useRecording && _recShriek != null) return _recShriek;
            return _synthGrowl != null ? _synthGrowl : Shriek;
        }
    }

    // The raspy pools.
    public static AudioClip Bark => Get(_barks, ref _lastBark);
    public static AudioClip Rasp => Get(_rasps, ref _lastRasp);
    public static AudioClip RaspLong => Get(_raspsLong, ref _lastRaspLong);
    public static AudioClip Chuckle => Get(_chuckles, ref _lastChuckle);
    public static AudioClip Gurgle => Get(_gurgles, ref _lastGurgle);
    public static AudioClip Hiss => Get(_hisses, ref _lastHiss);
    public static AudioClip Chatter => Get(_chatters, ref _lastChatter);
    public static AudioClip Mutter => Get(_mutters, ref _lastMutter);

    // Breathing, then the corrupted roars: the roar family, the stuttering
    // roar, the demon roar and the reverse scream.
    public static AudioClip Breath => Get(_breaths, ref _lastBreath);
    public static AudioClip Roar => Get(_roars, ref _lastRoar);
    public static AudioClip RoarStutter => Get(_stutters, ref _lastStutter);
    public static AudioClip DemonRoar => Get(_demons, ref _lastDemon);
    public static AudioClip ReverseScream => Get(_reverses, ref _lastReverse);

    /// <summary>
    /// Each pool keeps its own last index, passed by ref through Get; -1 matches no index, so the
    /// first pick from a pool is unrestricted.
    /// </summary>
    private static int _lastRoar = -1;
    private static int _lastStutter = -1;
    private static int _lastDemon = -1;
    private static int _lastReverse = -1;
    private static int _lastBark = -1, _lastRasp = -1, _lastRaspLong = -1, _lastChuckle = -1,
        _lastGurgle = -1, _lastHiss = -1, _lastChatter = -1, _lastMutter = -1, _lastBreath = -1;

    /// <summary>
    /// Load starts the background build if needed. EnsurePools converts only after the build has
    /// finished, so until then the pool field is null and Pick returns null; callers must cope with
    /// null.
    /// </summary>
    private static AudioClip Get(AudioClip[] pool, ref int last)
    {
        Load();
        EnsurePools();
        return Pick(pool, ref last);
    }

    /// <summary>A clip out of the pool, never the one played last time, so the
    /// sound varies instead of repeating one clip.</summary>
    private static AudioClip Pick(AudioClip[] pool, ref int last)
    {
        if (pool == null || pool.Length == 0) return null;
        // Random.Range with ints excludes the upper bound, so i is 0 to Length-1.
        int i = UnityEngine.Random.Range(0, pool.Length);
        // Redraw that skips the last index. Example: for a pool of 5 with last = 2, when i = 2 the
        // offset Range(0, 4) gives 0 to 3, so i becomes 3, 4, 0 or 1, never 2. A one-clip pool
        // always repeats.
        if (pool.Length > 1 && i == last)
            i = (i + 1 + UnityEngine.Random.Range(0, pool.Length - 1)) % pool.Length;
        last = i;
        return pool[i];
    }

    /// <summary>Synthesizes the clips early, so no scream waits for it.</summary>
    public static void Prewarm()
    {
        // EnsurePools does nothing until the background thread is done, so the conversion may
        // happen on a later pool request instead.
        Load();
        EnsurePools();
    }

    private static void Load()
    {
        if (_tried) return;
        _tried = true;

        try
        {
            var sw = Stopwatch.StartNew();
            _synthFull = MakeClip("ParanoiaAvengerFull", AvengerVoiceSynth.Normalize(AvengerVoiceSynth.Full(), 0.9f));
            _synthGrowl = MakeClip("ParanoiaAvengerGrowl", AvengerVoiceSynth.Normalize(AvengerVoiceSynth.Growl(1.9f, 11), 0.9f));
            _synthShriekA = MakeClip("ParanoiaAvengerShriekA", AvengerVoiceSynth.Normalize(AvengerVoiceSynth.Shriek(1.15f, 23, 1f), 0.9f));
            _synthShriekB = MakeClip("ParanoiaAvengerShriekB", AvengerVoiceSynth.Normalize(AvengerVoiceSynth.Shriek(0.95f, 77, 0.88f), 0.9f));
            // Inside the same try as the four clips, so a synthesis failure also skips the pools
            // and leaves every pool field null.
            StartPools();
            sw.Stop();
            // The time covers only the four clips and starting the thread, not the pool build.
            Plugin.Log.LogInfo("Avenger voice: synthesized in " + sw.ElapsedMilliseconds + " ms" +
                               " (full " + Seconds(_synthFull) + " s, growl " + Seconds(_synthGrowl) +
                               " s, shriek " + Seconds(_synthShriekA) + " / " + Seconds(_synthShriekB) + " s).");
        }
        catch (Exception e) { Plugin.Log.LogWarning("Avenger voice: synthesis failed (" + e.Message + "), the game's growl is used instead."); }

        try
        {
            // A recording failure leaves _useRecording false, so the synthesized voice is served.
            if (Plugin.AvengerUseRecording != null && Plugin.AvengerUseRecording.Value)
            {
                LoadRecording();
                // Both recording clips come from the same data, so a non-null _recFull means
                // _recShriek was made too.
                _useRecording = _recFull != null;
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning("Avenger voice: the recording failed to load: " + e.Message); }
    }

    // -- The raspy pools, built on a background thread ------------------------
    private static void StartPools()
    {
        // If the thread cannot start, the done flag is raised with no data, so EnsurePools logs
        // the error and falls back instead of waiting forever.
        try
        {
            // A background thread does not keep the process alive at exit.
            new Thread(BuildPoolData) { IsBackground = true, Name = "ParanoiaAvengerVoice" }.Start();
        }
        catch (Exception e) { _poolError = e.Message; _poolDone = true; }
    }

    private static float[] N(float[] x) => AvengerVoiceSynth.Normalize(x, 0.9f);

    /// <summary>
    /// Maps p.Noise() through x * 0.5 + 0.5; a noise value of -0.4 gives 0.3.
    /// </summary>
    private static double U(AvengerVoiceSynth.Rng p) => p.Noise() * 0.5 + 0.5;

    /// <summary>Background thread: only float math, never Unity objects. One
    /// random sequence drives every pool, in order.</summary>
    private static void BuildPoolData()
    {
        try
        {
            var sw = Stopwatch.StartNew();
            var pools = new float[13][][];
            // Every pool draws its parameters from this one generator in order, so adding,
            // removing or reordering any draw changes the parameters of every later clip.
            var p = new AvengerVoiceSynth.Rng(20261119);

            pools[0] = new float[5][];
            // C# evaluates arguments left to right, so each clip draws its count before its third
            // argument. With U = 0.7, the count is 1 + 2 = 3 and the third argument is 0.82 + 0.36
            // * 0.7 = 1.072.
            for (int i = 0; i < pools[0].Length; i++)
                pools[0][i] = N(AvengerVoiceSynth.Bark((uint)(101 + 20 * i), 1 + (int)(U(p) * 3), (float)(0.82 + 0.36 * U(p))));

            pools[1] = new float[6][];
            // The third argument is true when that draw is below 0.4; each clip makes three draws.
            for (int i = 0; i < pools[1].Length; i++)
                pools[1][i] = N(AvengerVoiceSynth.Rasp((uint)(201 + 10 * i), (float)(1.3 + 1.1 * U(p)), U(p) < 0.4, (float)(0.8 + 0.4 * U(p))));

            pools[2] = new float[7][];
            // The last argument cycles 0, 1, 2, 3, 0, 1, 2 over the seven clips.
            for (int i = 0; i < pools[2].Length; i++)
                pools[2][i] = N(AvengerVoiceSynth.RaspLong((uint)(501 + 10 * i), (float)(2.8 + 1.8 * U(p)), (float)(0.85 + 0.3 * U(p)), i % 4));

            pools[3] = new float[5][];
            // With U = 0.5 the count is 3 + 3 = 6.
            for (int i = 0; i < pools[3].Length; i++)
                pools[3][i] = N(AvengerVoiceSynth.Chuckle((uint)(301 + 30 * i), 3 + (int)(U(p) * 6), (float)(0.8 + 0.4 * U(p)), (float)(0.75 + 0.4 * U(p))));

            pools[4] = new float[3][];
            for (int i = 0; i < pools[4].Length; i++)
                pools[4][i] = N(AvengerVoiceSynth.Gurgle((uint)(601 + 10 * i), (float)(1.8 + 1.6 * U(p))));

            pools[5] = new float[3][];
            for (int i = 0; i < pools[5].Length; i++)
                pools[5][i] = N(AvengerVoiceSynth.Hiss((uint)(701 + 10 * i), (float)(1.2 + 1.4 * U(p))));

            pools[6] = new float[3][];
            for (int i = 0; i < pools[6].Length; i++)
                pools[6][i] = N(AvengerVoiceSynth.JawChatter((uint)(801 + 10 * i), (float)(0.9 + 1.3 * U(p))));

            pools[7] = new float[5][];
            for (int i = 0; i < pools[7].Length; i++)
                pools[7][i] = N(AvengerVoiceSynth.Mutter((uint)(1001 + 10 * i), 3 + (int)(U(p) * 6), (float)(0.8 + 0.35 * U(p))));

            // Two 4 s breathing loops, left as they are so end meets start.
            pools[8] = new[] { AvengerVoiceSynth.BreathLoop(401, 4f, 1f), AvengerVoiceSynth.BreathLoop(421, 4f, 0.85f) };

            pools[9] = new float[5][];
            for (int i = 0; i < pools[9].Length; i++)
                pools[9][i] = N(AvengerVoiceSynth.RoarCorrupt((uint)(1101 + 10 * i), (float)(1.6 + 1.6 * U(p)), (float)(0.75 + 0.5 * U(p)), 0.35 + 0.45 * U(p)));

            pools[10] = new float[3][];
            for (int i = 0; i < pools[10].Length; i++)
                pools[10][i] = N(AvengerVoiceSynth.RoarStutter((uint)(1201 + 10 * i), (float)(1.7 + 0.9 * U(p)), (float)(0.85 + 0.35 * U(p))));

            pools[11] = new float[2][];
            for (int i = 0; i < pools[11].Length; i++)
                pools[11][i] = N(AvengerVoiceSynth.DemonRoar((uint)(1301 + 10 * i), (float)(0.55 + 0.15 * U(p))));

            pools[12] = new float[3][];
            for (int i = 0; i < pools[12].Length; i++)
                pools[12][i] = N(AvengerVoiceSynth.ReverseScream((uint)(1401 + 10 * i), (float)(0.7 + 0.3 * U(p))));

            _poolMs = sw.ElapsedMilliseconds;
            // Assigned last in the try, before the volatile write of _poolDone in finally, so a
            // thread that sees _poolDone true also sees the finished array.
            _poolData = pools;
        }
        catch (Exception e) { _poolError = e.GetType().Name + ": " + e.Message; }
        finally { _poolDone = true; }
    }

    /// <summary>Main thread, once: the clips are created (AudioClip.Create is a
    /// main thread call) and the pool falls back to the old voice if it failed.</summary>
    private static void EnsurePools()
    {
        // _poolBuilt is set before the conversion, so it is attempted once even if it throws.
        if (_poolBuilt || !_poolDone) return;
        _poolBuilt = true;
        var d = _poolData;
        // Dropping the reference lets the float arrays be collected once the clips hold the data.
        _poolData = null;
        // Null when the build threw or the thread never started.
        if (d == null)
        {
            Plugin.Log.LogWarning("Avenger voice: the raspy voice set failed (" + _poolError + "), the old voice is used.");
            return;
        }
        try
        {
            _barks = CMake("Bark", d[0]); _rasps = CMake("Rasp", d[1]); _raspsLong = CMake("RaspLong", d[2]);
            _chuckles = CMake("Chuckle", d[3]); _gurgles = CMake("Gurgle", d[4]); _hisses = CMake("Hiss", d[5]);
            _chatters = CMake("Chatter", d[6]); _mutters = CMake("Mutter", d[7]);
            // Breathing goes through MakeLoop, without the fade in, so its loop stays seamless.
            _breaths = new AudioClip[d[8].Length];
            for (int i = 0; i < d[8].Length; i++)
                _breaths[i] = MakeLoop("ParanoiaAvengerBreath" + i, d[8][i]);
            _roars = CMake("Roar", d[9]);
            _stutters = CMake("RoarStutter", d[10]);
            _demons = CMake("DemonRoar", d[11]);
            _reverses = CMake("ReverseScream", d[12]);

            int n = 0; double secs = 0;
            // 24000 is the rate both clip makers use, so 96000 samples count as 4 s.
            foreach (var pool in d) foreach (var x in pool) { n++; secs += x.Length / 24000.0; }
            Plugin.Log.LogInfo("Avenger voice: raspy set ready (" + n + " clips, " + secs.ToString("F0") + " s of sound, " + _poolMs +
                               " ms in the background): barks " + _barks.Length +
                               ", rasps " + _rasps.Length + ", long rasps " + _raspsLong.Length +
                               ", chuckles " + _chuckles.Length + ", gurgles " + _gurgles.Length +
                               ", hisses " + _hisses.Length + ", jaw chatter " + _chatters.Length +
                               ", mutters " + _mutters.Length + ", breathing " + _breaths.Length +
                               ", corrupted roars " + _roars.Length + ", stutters " + _stutters.Length +
                               ", legion " + _demons.Length + ", reverse screams " + _reverses.Length + ".");
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Avenger voice: the raspy voice set could not be turned into sounds (" + e.Message +
                                  "), the old voice is used.");
            // Every pool is nulled together, so no pool serves a partial set; all pool properties
            // then return null.
            _barks = _rasps = _raspsLong = _chuckles = _gurgles = _hisses = _chatters = _mutters = _breaths = null;
            _roars = _stutters = _demons = _reverses = null;
        }
    }

    private static AudioClip[] CMake(string name, float[][] data)
    {
        var r = new AudioClip[data.Length];
        // Clip names carry the index, for example ParanoiaAvengerBark0 to ParanoiaAvengerBark4.
        for (int i = 0; i < data.Length; i++) r[i] = MakeClip("ParanoiaAvenger" + name + i, data[i]);
        return r;
    }

    /// <summary>
    /// "-" for a missing clip, else its length with two decimals.
    /// </summary>
    private static string Seconds(AudioClip clip) => clip == null ? "-" : clip.length.ToString("F2");

    /// <summary>Unity's own mono AudioClip from samples. Created with a 4 ms fade
    /// in while the data is still in a local array, so no click reaches the
    /// listener's ears, and not tied to a scene.</summary>
    private static AudioClip MakeClip(string name, float[] data)
    {
        int n = data.Length;
        // 96 samples at 24000 Hz is 4 ms; a shorter array fades over its whole length.
        int fade = Mathf.Min(n, 96);
        // Scales the caller's array in place: sample 0 becomes 0 and sample 48 is halved.
        for (int i = 0; i < fade; i++) data[i] *= i / (float)fade;
        // Mono, 24000 Hz, not streamed, so the whole array must be set at once.
        var clip = AudioClip.Create(name, n, 1, AvengerVoiceSynth.Rate, false);
        clip.SetData(data, 0);
        clip.hideFlags = HideFlags.HideAndDontSave; // do not clutter the scene listing
        return clip;
    }

    /// <summary>No fade: the breathing loop is gapless, end meets start.</summary>
    private static AudioClip MakeLoop(string name, float[] data)
    {
        var clip = AudioClip.Create(name, data.Length, 1, AvengerVoiceSynth.Rate, false);
        clip.SetData(data, 0);
        clip.hideFlags = HideFlags.HideAndDontSave;
        return clip;
    }

    /// <summary>If a recording is embedded, it is adopted instead of the
    /// synthesized voice.</summary>
    private static void LoadRecording()
    {
        byte[] raw;
        using (var s = typeof(AvengerVoiceClips).Assembly.GetManifestResourceStream(ResourceName))
        {
            if (s == null)
            {
                Plugin.Log.LogInfo("Avenger voice: UseRecording is on, but no recording is embedded in this build; the synthesized voice stays.");
                return;
            }
            var ms = new MemoryStream();
            s.CopyTo(ms);
            raw = ms.ToArray();
        }

        if (!ParseWav(raw, out var data, out var rate, out var why))
        {
            Plugin.Log.LogWarning("Avenger voice: cannot read the recording (" + why + "), the synthesized voice stays.");
            return;
        }

        _recFull = Make("ParanoiaAvengerVoice", data, 0, rate);
        // The clamp keeps the start inside the data, so a recording shorter than 0.64 s still
        // gives a shriek of at least one sample. ParseWav guarantees at least one frame.
        int cut = Mathf.Clamp((int)(ShriekStart * rate), 0, data.Length - 1);
        _recShriek = Make("ParanoiaAvengerShriek", data, cut, rate);
        Plugin.Log.LogInfo($"Avenger voice: the embedded recording is used ({data.Length / (float)rate:F2} s, {rate} Hz).");
    }

    private static AudioClip Make(string name, float[] data, int start, int rate)
    {
        // Copies into a new array because both recording clips are cut from the same data, and the
        // fade must not alter the shared samples.
        int n = data.Length - start;
        var part = new float[n];
        Array.Copy(data, start, part, 0, n);
        // 6 ms at the recording's rate: 264 samples at 44100 Hz.
        int fade = Mathf.Min(n, (int)(0.006f * rate));
        for (int i = 0; i < fade; i++)
            part[i] *= i / (float)fade;
        var clip = AudioClip.Create(name, n, 1, rate, false);
        clip.SetData(part, 0);
        clip.hideFlags = HideFlags.HideAndDontSave;
        return clip;
    }

    /// <summary>Minimal reader for a PCM wav: 16-bit, any channel
    /// count (mixed down to mono), any rate. The chunks are found by id.</summary>
    private static bool ParseWav(byte[] b, out float[] data, out int rate, out string why)
    {
        data = null; rate = 0; why = null;
        // 44 bytes is the smallest header that holds RIFF, fmt and data chunk headers.
        if (b == null || b.Length < 44 || b[0] != 'R' || b[1] != 'I' || b[2] != 'F' || b[3] != 'F')
        {
            why = "not a RIFF file";
            return false;
        }
        int channels = 0, bits = 0, format = 0;
        // Chunks start after the 12-byte RIFF header.
        int pos = 12;
        while (pos + 8 <= b.Length)
        {
            string id = ((char)b[pos]).ToString() + (char)b[pos + 1] + (char)b[pos + 2] + (char)b[pos + 3];
            int size = BitConverter.ToInt32(b, pos + 4);
            int start = pos + 8;

            if (id == "fmt ")
            {
                format = BitConverter.ToInt16(b, start);
                channels = BitConverter.ToInt16(b, start + 2);
                rate = BitConverter.ToInt32(b, start + 4);
                bits = BitConverter.ToInt16(b, start + 14);
            }
            else if (id == "data")
            {
                // The fmt chunk must come before data; otherwise format is still 0 and the file is
                // rejected.
                if (format != 1 || bits != 16 || channels < 1 || rate <= 0)
                {
                    why = "unsupported format " + format + "/" + bits + " bit/" + channels + " ch";
                    return false;
                }
                // Limited to the bytes present, so a truncated file yields the frames it holds.
                int avail = Mathf.Min(size, b.Length - start);
                // Example: 1000 bytes of stereo give 1000 / 4 = 250 frames.
                int frames = avail / (2 * channels);
                data = new float[frames];
                for (int i = 0; i < frames; i++)
                {
                    float s = 0;
                    for (int c = 0; c < channels; c++)
                        s += BitConverter.ToInt16(b, start + (i * channels + c) * 2) / 32768f;
                    data[i] = s / channels;
                }
                // Zero frames count as failure, which keeps the data non-empty for Make's clamp.
                return frames > 0;
            }
            // RIFF pads odd chunks to even length: size 17 moves to start + 18.
            pos = start + size + (size & 1);
        }
        why = "no data chunk";
        return false;
    }
}
