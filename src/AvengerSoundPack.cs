/*
 * Decodes the Avenger's voice clips from resources embedded in the assembly and hands them out by
 * kind. Each set is parsed at most once into a Bank, whose Groups are filled by clip-name prefix.
 * A set that loads is cached in Banks; a missing or invalid one is recorded in Failed. Select
 * chooses the active set from the configured style, picks at random for style 0, and falls back to
 * any other set that loads; the voice properties pick lazily through it. Crack always comes from
 * set 3, whatever the style, and Own records every clip created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace ParanoiaMod;

// The Avenger's voices, read from sound sets embedded in the assembly, one set per style
// (avenger_sounds_1.bin, avenger_sounds_2.bin and so on).
internal static class AvengerSoundPack
{
    // Style 0 is not one of these sets but means taking one at random, which is the default.
    public static readonly string[] StyleNames = { "random", "Bon Bon", "nightmare", "beast" };
    /// <summary>
    /// 0 while no set is loaded.
    /// </summary>
    public static int Style => _style;
    /// <summary>
    /// StyleNames must have MaxStyle + 1 entries, because Load and Select index it by style number.
    /// </summary>
    private const int MaxStyle = 3;

    private static Bank _bank;
    private static readonly Dictionary<int, Bank> Banks = new();
    /// <summary>
    /// Keeps a missing or broken set from being read and logged again on every call.
    /// </summary>
    private static readonly HashSet<int> Failed = new();
    private static int _style;

    /// <summary>
    /// Asking for Ready can itself load a set; both roars and snarls must be present.
    /// </summary>
    public static bool Ready
    {
        get
        {
            if (_bank == null) Select(false);
            return _bank != null && _bank.Ready;
        }
    }

    /// <summary>
    /// Each returns null when no set loads or its group is empty.
    /// </summary>
    public static AudioClip Roar => Pick(0);
    public static AudioClip Snarl => Pick(1);
    public static AudioClip Growl => Pick(2);
    public static AudioClip Breath => Pick(3);
    public static AudioClip Laugh => Pick(4);
    public static AudioClip Mutter => Pick(5);
    public static AudioClip Reverse => Pick(6);
    public static AudioClip Swell => Pick(7);
    public static AudioClip Distant => Pick(8);
    public static AudioClip Click => Pick(9);
    public static AudioClip BreathLoop => Pick(10);
    /// <summary>
    /// Always reads set 3, apart from the active style, so crack sounds need set 3 embedded.
    /// </summary>
    public static AudioClip Crack
    {
        get
        {
            var bank = Load(3);
            return bank == null ? null : bank.Cracks.Pick();
        }
    }

    // Whether a clip came from the pack.
    private static readonly HashSet<AudioClip> Own = new();
    /// <summary>
    /// Covers every clip any set created, including ones left out of all groups.
    /// </summary>
    public static bool Owns(AudioClip clip) => clip != null && Own.Contains(clip);

    // Loads a set ahead of a hunt.
    public static void Prewarm() => Select(false);

    // Called when a hunt begins, so the style can be picked at random again, and is logged.
    public static void BeginHunt() => Select(true);

    private static AudioClip Pick(int which)
    {
        if (_bank == null) Select(false);
        if (_bank == null) return null;
        // Any index past 9 falls through to the breathing loops.
        return which switch
        {
            0 => _bank.Roars.Pick(),
            1 => _bank.Snarls.Pick(),
            2 => _bank.Growls.Pick(),
            3 => _bank.Breaths.Pick(),
            4 => _bank.Laughs.Pick(),
            5 => _bank.Mutters.Pick(),
            6 => _bank.Reverse.Pick(),
            7 => _bank.Swells.Pick(),
            8 => _bank.Distant.Pick(),
            9 => _bank.Clicks.Pick(),
            _ => _bank.Loops.Pick(),
        };
    }

    private static void Select(bool newHunt)
    {
        // Out-of-range values are clamped, so 7 means 3. A nonzero style is used as set. With 0, a
        // new hunt or a first pick rolls 1 to 3, and otherwise the current style is kept.
        int wanted = Mathf.Clamp(Plugin.AvengerVoiceStyle.Value, 0, MaxStyle);
        int pick = wanted != 0 ? wanted
            : newHunt || _style == 0 ? UnityEngine.Random.Range(1, MaxStyle + 1)
            : _style;
        var bank = Load(pick);

        // If the chosen set is missing, another set that is there is used instead.
        if (bank == null)
        {
            // Tries the others from the highest down, skipping the one that already failed.
            for (int i = MaxStyle; i >= 1 && bank == null; i--)
                if (i != pick)
                {
                    bank = Load(i);
                    if (bank != null) pick = i;
                }
        }

        // Logs only a change of style or the start of a hunt, so repeated Prewarm calls stay
        // quiet.
        if (bank != null && (pick != _style || newHunt))
            Plugin.Log.LogInfo($"Avenger voice style: {pick} ({StyleNames[pick]}){(wanted == 0 ? ", picked at random" : pick != wanted ? ", the only set in this build" : "")}.");
        _bank = bank;
        // When nothing loads, _bank stays null and every voice returns null; later calls retry
        // cheaply because Failed short-circuits Load.
        _style = bank != null ? pick : 0;
    }

    // Each style is read once; one that fails is not tried again.
    private static Bank Load(int style)
    {
        if (Banks.TryGetValue(style, out var loaded)) return loaded;
        if (Failed.Contains(style)) return null;
        // The manifest name is the default namespace followed by the file name.
        string resource = "ParanoiaMod.avenger_sounds_" + style + ".bin";
        try
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            byte[] data;
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
            {
                if (s == null)
                {
                    // Only an explicitly chosen style reports its absence, so random picks and
                    // fallback probing do not log.
                    if (Plugin.AvengerVoiceStyle.Value == style)
                        Plugin.Log.LogInfo($"Avenger sound pack {style}: not embedded in this build.");
                    Failed.Add(style);
                    return null;
                }
                var ms = new MemoryStream();
                s.CopyTo(ms);
                data = ms.ToArray();
            }

            var mulaw = MuLawTable();
            var bank = new Bank();
            double seconds = 0;
            int count;
            using (var r = new BinaryReader(new MemoryStream(data)))
            {
                // Layout: a 4-byte ASCII tag, an int32 version that must be 1, and a clip count of
                // 1 to 500. Each clip has an int32 name length of 1 to 100, then the UTF-8 name,
                // an int32 rate of 8000 to 48000, and an int32 frame count of up to 120 s,
                // followed by one mu-law byte per mono frame. A 4-byte end tag closes the set. Any
                // check that fails throws, and the set is marked failed.
                if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "PAVS")
                    throw new IOException("bad header");
                int version = r.ReadInt32();
                if (version != 1) throw new IOException($"unknown version {version}");
                count = r.ReadInt32();
                if (count <= 0 || count > 500) throw new IOException($"bad clip count {count}");

                for (int i = 0; i < count; i++)
                {
                    int nameLen = r.ReadInt32();
                    if (nameLen <= 0 || nameLen > 100) throw new IOException("bad name");
                    string name = Encoding.UTF8.GetString(r.ReadBytes(nameLen));
                    int rate = r.ReadInt32();
                    int frames = r.ReadInt32();
                    if (rate < 8000 || rate > 48000 || frames <= 0 || frames > rate * 120)
                        throw new IOException($"bad clip {name}");
                    var body = r.ReadBytes(frames);
                    // ReadBytes returns short at the end of the stream instead of throwing, hence
                    // this check.
                    if (body.Length != frames) throw new IOException($"truncated clip {name}");

                    var pcm = new float[frames];
                    for (int f = 0; f < frames; f++) pcm[f] = mulaw[body[f]];

                    // Loops are left unfaded so their ends join up.
                    bool loop = name.StartsWith("loop");
                    if (!loop)
                    {
                        // A fade at each end, so a clip does not click.
                        int fadeIn = Mathf.Min(frames / 2, (int)(0.005f * rate));
                        for (int f = 0; f < fadeIn; f++)
                        {
                            float g = (float)f / fadeIn;
                            pcm[f] *= g;
                            pcm[frames - 1 - f] *= g;
                        }
                    }

                    // Mono and decompressed in memory; HideAndDontSave also keeps the clip from
                    // being unloaded as an unused asset.
                    var clip = AudioClip.Create($"ParanoiaPack{style}_{name}", frames, 1, rate, false);
                    clip.SetData(pcm, 0);
                    clip.hideFlags = HideFlags.HideAndDontSave;
                    Own.Add(clip);
                    seconds += (double)frames / rate;
                    // The first matching prefix wins, so order matters. A name that matches none,
                    // and does not start with "loop", is created and recorded in Own but joins no
                    // group.
                    var group = name.StartsWith("roar") ? bank.Roars
                        : name.StartsWith("snarl") ? bank.Snarls
                        : name.StartsWith("growl") ? bank.Growls
                        : name.StartsWith("breath") ? bank.Breaths
                        : name.StartsWith("laugh") ? bank.Laughs
                        : name.StartsWith("mutter") ? bank.Mutters
                        : name.StartsWith("rev") ? bank.Reverse
                        : name.StartsWith("swell") ? bank.Swells
                        : name.StartsWith("distant") ? bank.Distant
                        : name.StartsWith("click") ? bank.Clicks
                        : name.StartsWith("crack") ? bank.Cracks
                        : loop ? bank.Loops
                        : null;
                    group?.Clips.Add(clip);
                }
                if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "END!")
                    throw new IOException("bad ending");
            }

            // A set needs both roars and snarls to count as loaded.
            if (!bank.Ready) throw new IOException("no roars in the set");
            sw.Stop();
            Plugin.Log.LogInfo($"Avenger sound pack {style} ({StyleNames[style]}): {count} sounds, {seconds:F0} s, loaded in {sw.ElapsedMilliseconds} ms: roars {bank.Roars.Clips.Count}, snarls {bank.Snarls.Clips.Count}, growls {bank.Growls.Clips.Count}, breathing {bank.Breaths.Clips.Count}, laughs {bank.Laughs.Clips.Count}, mutters {bank.Mutters.Clips.Count}, reversed {bank.Reverse.Clips.Count}, swells {bank.Swells.Clips.Count}, distant roars {bank.Distant.Clips.Count}, clicks {bank.Clicks.Clips.Count}, breathing loop {bank.Loops.Clips.Count}, bone cracks {bank.Cracks.Clips.Count}.");
            // Cached only after the whole set has been read.
            Banks[style] = bank;
            return bank;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"Avenger sound pack {style}: could not be read ({ex.Message}).");
            Failed.Add(style);
            return null;
        }
    }

    // Maps each stored byte back to a sample by mu-law expansion.
    private static float[] MuLawTable()
    {
        // Each byte maps linearly to u in -1..1, then expands as (256^|u| - 1) / 255 with the sign
        // kept. Byte 255 gives 1, byte 0 gives -1, and byte 128 gives about 0.000086, so quiet
        // levels get most of the codes.
        var t = new float[256];
        for (int i = 0; i < 256; i++)
        {
            double u = i / 255.0 * 2 - 1;
            double mag = (Math.Pow(256, Math.Abs(u)) - 1) / 255;
            t[i] = (float)(u < 0 ? -mag : mag);
        }
        return t;
    }

    // Picked at random, but never the same clip twice in a row.
    private sealed class Group
    {
        public readonly List<AudioClip> Clips = new();
        public int Last = -1;

        public AudioClip Pick()
        {
            if (Clips.Count == 0) return null;
            int pick = UnityEngine.Random.Range(0, Clips.Count);
            if (Clips.Count > 1 && pick == Last)
                pick = (pick + 1 + UnityEngine.Random.Range(0, Clips.Count - 1)) % Clips.Count;
            Last = pick;
            return Clips[pick];
        }
    }

    private sealed class Bank
    {
        public readonly Group Roars = new();
        public readonly Group Snarls = new();
        public readonly Group Growls = new();
        public readonly Group Breaths = new();
        public readonly Group Laughs = new();
        public readonly Group Mutters = new();
        public readonly Group Reverse = new();
        public readonly Group Swells = new();
        public readonly Group Distant = new();
        public readonly Group Clicks = new();
        public readonly Group Loops = new();
        // Played when the neck is twisted.
        public readonly Group Cracks = new();
        /// <summary>
        /// Gates Ready and the load check in Load.
        /// </summary>
        public bool Ready => Roars.Clips.Count > 0 && Snarls.Clips.Count > 0;
    }
}
