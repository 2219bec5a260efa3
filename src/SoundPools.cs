/*
 * Chooses the sound each phantom-sound slot plays. For each pool, Pick merges three filtered
 * lists: game clips (monster entries from SoundBank, plus ambient clips found by name among all
 * loaded AudioClips), synthesized entries that carry only a name until played, and WAV files read
 * from per-pool folders under the BepInEx config path. It rolls a source by the configured
 * weights, then a sound inside that source, avoiding the last six keys handed out. PickSteps
 * builds a StepSet the same way, falling back to a monster's steps or player-like steps.
 * OnNewLevel resets the ambient and folder-scan timers and writes a listing of every pool to a
 * text file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using UnityEngine;

namespace ParanoiaMod
{
    // The replaceable sound pools. Each slot of the mod (monsters far away, outdoor ambient...) draws from three sources whose
    // mix is editable: the game's own library, the mod's synthesized sounds, and files the player drops next to the config
    // (config\ParanoiaMod\sounds\<pool folder>\).
    // An empty source is skipped and its share goes to the others, so the slot always plays something.
    internal static class SoundPools
    {
        /// <summary>
        /// Every loop over pools uses this array, so its order sets the order in which folders are
        /// created, scanned and written to the dump. A pool left out of it gets no folder and no
        /// user sounds.
        /// </summary>
        private static readonly PoolId[] AllPools = new PoolId[]
        {
            PoolId.OutdoorMonsters, PoolId.FacilityMonsters, PoolId.Footsteps,
            PoolId.AmbientOutdoor, PoolId.AmbientIndoor, PoolId.ScreamsOutdoor, PoolId.ScreamsIndoor
        };

        // game ambient classification, resolved by name (clip name prefix)
        private static readonly string[] IndoorPrefixes = { "Creak", "LoudCreak", "WoodCreak", "v50MetalCreak", "MineshaftSteelCreak", "DoorCreakOpen",
            "PipeNoise", "PipeCrack", "PipeValveTwist", "CaveShifting", "StrangeNoise", "WaterDroplet", "BedCreak" };
        /// <summary>
        /// Door slams count as indoor ambience, but BuildAmbient gives them a lower weight and the
        /// Distant flag.
        /// </summary>
        private static readonly string[] IndoorDoorPrefixes = { "SteelDoorClose", "BigDoorClose", "MetalHatchClose", "CloseMineDoor" };
        /// <summary>
        /// Outdoor clips matched here play at any time of day; the night and day lists below
        /// restrict their clips to one phase.
        /// </summary>
        private static readonly string[] OutdoorAnyPrefixes = { "WindOutsideShip", "BushRustle", "BranchSnap" };
        /// <summary>
        /// Matched exactly, so that names such as WindOutsideShip fall under the prefix list
        /// instead.
        /// </summary>
        private static readonly string[] OutdoorAnyExact = { "WindOutside" };
        /// <summary>
        /// Thunder clips from this list get half weight in BuildAmbient; the rest get full weight.
        /// All of them are night-only.
        /// </summary>
        private static readonly string[] OutdoorNightPrefixes = { "Howling", "BreakTree", "BumpOutsideShip", "RockOutsideShip", "Thunder" };
        private static readonly string[] OutdoorDayExact = { "Bird1", "Bird2", "Bird3", "Jungle1" };
        /// <summary>
        /// These game clips are not ambience: BuildAmbient puts them in OutdoorScreamsGame, which
        /// is appended only to the outdoor scream pool.
        /// </summary>
        private static readonly string[] OutdoorScreamPrefixes = { "ScreamOutsideShip" };

        /// <summary>
        /// Built once per pool on first use and never rebuilt, because synthesized entries depend
        /// only on the pool id.
        /// </summary>
        private static readonly Dictionary<PoolId, List<PoolSound>> SynthCache = new Dictionary<PoolId, List<PoolSound>>();
        /// <summary>
        /// Per pool, the user sounds found by the last folder scan. Entries appear only after
        /// ScanUser has run.
        /// </summary>
        private static readonly Dictionary<PoolId, List<PoolSound>> UserCache = new Dictionary<PoolId, List<PoolSound>>();
        /// <summary>
        /// Keyed by full file path. It also keeps null for files that failed to load, so a broken
        /// file is not reread until its stamp changes.
        /// </summary>
        private static readonly Dictionary<string, PoolSound> UserByPath = new Dictionary<string, PoolSound>();
        /// <summary>
        /// Size XOR last-write ticks for each scanned path. A matching stamp on the next scan
        /// reuses the loaded clip instead of decoding the file again.
        /// </summary>
        private static readonly Dictionary<string, long> UserStamp = new Dictionary<string, long>();
        /// <summary>
        /// Set only when the ambient scan found at least one indoor or outdoor clip. OnNewLevel
        /// clears it, which forces a rescan on the new level.
        /// </summary>
        private static bool _ambientBuilt;
        /// <summary>
        /// Earliest unscaled time at which a failed or empty ambient scan may run again.
        /// </summary>
        private static float _nextAmbientTry;
        /// <summary>
        /// These three lists are filled by BuildAmbient and handed out directly by GameSounds.
        /// Callers only read them through Filter, which copies.
        /// </summary>
        private static readonly List<PoolSound> AmbientIndoor = new List<PoolSound>();
        private static readonly List<PoolSound> AmbientOutdoor = new List<PoolSound>();
        private static readonly List<PoolSound> OutdoorScreamsGame = new List<PoolSound>();
        /// <summary>
        /// Keys of the last six sounds PickFrom returned, shared across all pools, so the same key
        /// is avoided even when another pool draws it.
        /// </summary>
        private static readonly Queue<string> Recent = new Queue<string>();
        // caps: skip 1-2 frame leftovers and anything that would loop or hang around for half a minute
        private const float MinLength = 0.15f;
        /// <summary>
        /// Used only for game monster entries; BuildAmbient applies its own 0.1 to 15 s window.
        /// </summary>
        private const float MaxLength = 14f;
        /// <summary>
        /// Music-tagged monster entries can reach the pools only when MonsterSounds' facility flag
        /// is set, and they get this longer cap.
        /// </summary>
        private const float MaxMusicLength = 45f;
        private static float _nextUserScan;
        private static bool _foldersReady;

        /// <summary>
        /// Maps a pool to the subfolder name used on disk, in log lines and in the dump. Any id not
        /// listed falls back to its enum name.
        /// </summary>
        public static string FolderOf(PoolId id)
        {
            switch (id)
            {
                case PoolId.OutdoorMonsters: return "outdoor_monsters";
                case PoolId.FacilityMonsters: return "facility_monsters";
                case PoolId.Footsteps: return "footsteps";
                case PoolId.AmbientOutdoor: return "ambient_outdoor";
                case PoolId.AmbientIndoor: return "ambient_indoor";
                case PoolId.ScreamsOutdoor: return "screams_outdoor";
                case PoolId.ScreamsIndoor: return "screams_indoor";
                default: return id.ToString();
            }
        }

        /// <summary>
        /// The result is &lt;BepInEx config path&gt;/ParanoiaMod/sounds, the root under which every
        /// pool folder sits.
        /// </summary>
        private static string RootFolder()
        {
            return Path.Combine(Path.Combine(Paths.ConfigPath, "ParanoiaMod"), "sounds");
        }

        /// <summary>
        /// Creates the root and one folder per pool, plus a README if none exists. It runs at most
        /// once per session, because the flag is set before the attempt; if the attempt fails it is
        /// logged and not retried.
        /// </summary>
        public static void PrepareFolders()
        {
            if (_foldersReady)
            {
                return;
            }
            // Setting the flag before the try means a failing file system is not hit again on each
            // Pick.
            _foldersReady = true;
            try
            {
                string root = RootFolder();
                Directory.CreateDirectory(root);
                for (int i = 0; i < AllPools.Length; i++)
                {
                    Directory.CreateDirectory(Path.Combine(root, FolderOf(AllPools[i])));
                }
                string readme = Path.Combine(root, "README.txt");
                // An existing README is never overwritten, so a player's edits to it survive.
                if (!File.Exists(readme))
                {
                    File.WriteAllText(readme, ReadmeText());
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not create the custom sounds folder: " + ex.Message);
            }
        }

        /// <summary>
        /// Text of the README written into the sounds root; PrepareFolders only writes it when the
        /// file is missing.
        /// </summary>
        private static string ReadmeText()
        {
            return
@"Paranoia: your own phantom sounds
=================================
Drop plain WAV files into the folders next to this file. The mod mixes them into the matching pool together with the game's own
sounds and the mod's built-in synthesized ones. New files are picked up while the game runs (a rescan every ~90 s and on every new planet).

  outdoor_monsters   far monster sounds, heard at night when you are outside or on the ship (muffled, distant)
  facility_monsters  monster sounds inside the facility (far away). A file name containing ""near"" plays close behind you instead.
  footsteps          ONE step per file (short, 0.1-0.6 s). The mod plays several in a row from behind or from the side.
  ambient_outdoor    background noises outside (wind, branches...). ""night"" or ""day"" in a file name limits it to that time of day.
  ambient_indoor     background noises in the facility (creaks, pipes, distant thumps...)
  screams_outdoor    rare far screams outside at night
  screams_indoor     rare far screams in the facility

Format: plain WAV (PCM 8/16/24/32-bit or float), any sample rate, mono or stereo, up to 60 s. mp3, ogg and compressed WAV are NOT
supported: convert them to plain WAV first (for example with Audacity). Volume is used as recorded: adjust it in the file or with
[Sounds] Volume in local.paranoiamod.cfg. To remove a sound, delete the file. To switch your sounds off: [SoundPools] UserSounds = false.

Ukrainian: kydai zvychaini WAV-fajly u potribni papky, mod pidkhopyt yikh sam (dyvys' perelik vyshche).
";
        }

        /// <summary>
        /// Called at the start of Pick and PickSteps. It makes sure the folders exist, then rescans
        /// the user folders at most once every 90 s of unscaled time; OnNewLevel zeroes the timer
        /// to force a scan.
        /// </summary>
        private static void RefreshUser()
        {
            PrepareFolders();
            // When user sounds are switched off, only the per-pool lists are emptied. The clips
            // stay in UserByPath, so switching back on reuses them without rereading the files.
            if (!Plugin.PoolUserEnabled.Value)
            {
                if (UserCache.Count > 0)
                {
                    UserCache.Clear();
                }
                return;
            }
            if (Time.unscaledTime < _nextUserScan)
            {
                return;
            }
            // The next scan time is set before scanning, so a scan that throws waits the full 90 s
            // instead of retrying on every pick.
            _nextUserScan = Time.unscaledTime + 90f;
            try
            {
                ScanUser();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Scanning the custom sounds folder failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Rebuilds each pool's user list from the *.wav files in its folder. It reloads a file
        /// only when its stamp changed, then drops tracked paths that were not seen in any folder.
        /// </summary>
        private static void ScanUser()
        {
            string root = RootFolder();
            HashSet<string> seen = new HashSet<string>();
            for (int p = 0; p < AllPools.Length; p++)
            {
                PoolId id = AllPools[p];
                List<PoolSound> list = new List<PoolSound>();
                string folder = Path.Combine(root, FolderOf(id));
                if (Directory.Exists(folder))
                {
                    string[] files = Directory.GetFiles(folder, "*.wav");
                    // Sorting by name keeps each pool's list order stable from scan to scan,
                    // whatever order the file system returns.
                    Array.Sort(files, StringComparer.OrdinalIgnoreCase);
                    for (int i = 0; i < files.Length; i++)
                    {
                        string path = files[i];
                        // Paths are recorded here before any load attempt, so a file that fails to
                        // decode is still treated as present and is not purged below.
                        seen.Add(path);
                        FileInfo info = new FileInfo(path);
                        // Example: a 1000-byte file rewritten at a new time yields a new value,
                        // which triggers a reload. The stamp could also stay equal after a change
                        // if size and ticks happened to shift in matching bits.
                        long stamp = info.Length ^ info.LastWriteTimeUtc.Ticks;
                        long old;
                        PoolSound cached;
                        if (UserStamp.TryGetValue(path, out old) && old == stamp)
                        {
                            UserByPath.TryGetValue(path, out cached);
                        }
                        else
                        {
                            PoolSound previous;
                            // The clip from the previous version of a changed file is destroyed
                            // before loading the new one, so the old AudioClip does not linger in
                            // memory.
                            if (UserByPath.TryGetValue(path, out previous) && previous != null && previous.Clip != null)
                            {
                                UnityEngine.Object.Destroy(previous.Clip);
                            }
                            cached = LoadUser(path, id);
                            // The stamp is stored even when the load returned null, so a bad file
                            // is logged once and then skipped until it is modified again.
                            UserStamp[path] = stamp;
                            UserByPath[path] = cached;
                            if (cached != null)
                            {
                                Plugin.Log.LogInfo("Custom sound loaded: " + FolderOf(id) + "/" + Path.GetFileName(path) + " (" + cached.Clip.length.ToString("F1") + " s).");
                            }
                        }
                        if (cached != null && cached.Clip != null)
                        {
                            list.Add(cached);
                        }
                    }
                }
                UserCache[id] = list;
            }
            // files the player deleted
            List<string> gone = new List<string>();
            foreach (KeyValuePair<string, long> kv in UserStamp)
            {
                if (!seen.Contains(kv.Key))
                {
                    gone.Add(kv.Key);
                }
            }
            for (int i = 0; i < gone.Count; i++)
            {
                PoolSound removed;
                if (UserByPath.TryGetValue(gone[i], out removed) && removed != null && removed.Clip != null)
                {
                    UnityEngine.Object.Destroy(removed.Clip);
                }
                UserByPath.Remove(gone[i]);
                UserStamp.Remove(gone[i]);
            }
        }

        /// <summary>
        /// Reads one WAV into a one-channel AudioClip and tags it from its file name. It returns
        /// null and logs why when the file is over 20 MB, when WavReader rejects it, or on any
        /// exception.
        /// </summary>
        private static PoolSound LoadUser(string path, PoolId id)
        {
            string name = Path.GetFileName(path);
            try
            {
                FileInfo info = new FileInfo(path);
                if (info.Length > 20 * 1024 * 1024)
                {
                    Plugin.Log.LogWarning("Custom sound " + name + " skipped: the file is larger than 20 MB.");
                    return null;
                }
                byte[] bytes = File.ReadAllBytes(path);
                float[] data;
                int rate;
                string why;
                if (!WavReader.TryRead(bytes, out data, out rate, out why))
                {
                    Plugin.Log.LogWarning("Custom sound " + name + " skipped: " + why + ".");
                    return null;
                }
                // The clip is created with one channel and data.Length samples at the decoded
                // rate, so the decoded samples are taken as a single mono stream. Streaming is
                // off, so SetData fills the whole clip at once.
                AudioClip clip = AudioClip.Create("ParanoiaUser_" + name, data.Length, 1, rate, false);
                clip.SetData(data, 0);
                // HideAndDontSave keeps the clip out of scene saving and the hierarchy, and out of
                // Unity's unused-asset unloading, so it lives until ScanUser destroys it.
                clip.hideFlags = HideFlags.HideAndDontSave;
                string lower = name.ToLowerInvariant();
                PoolSound ps = new PoolSound();
                ps.Source = "user";
                ps.Key = "User/" + name;
                ps.Label = "user " + name;
                ps.Clip = clip;
                // Only the facility monster pool reads the near mark: for example, near_breath.wav
                // there is flagged Near, but the same name in another pool is not.
                ps.Near = id == PoolId.FacilityMonsters && lower.Contains("near");
                if (id == PoolId.AmbientOutdoor)
                {
                    ps.NightOnly = lower.Contains("night");
                    // Night wins when both words appear: day_and_night.wav becomes night-only, not
                    // day-only.
                    ps.DayOnly = !ps.NightOnly && lower.Contains("day");
                }
                return ps;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Custom sound " + name + " skipped: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// A pool with no scan result yet gets a fresh empty list, so callers can filter it without
        /// a null check.
        /// </summary>
        private static List<PoolSound> UserSounds(PoolId id)
        {
            List<PoolSound> list;
            return UserCache.TryGetValue(id, out list) ? list : new List<PoolSound>();
        }

        /// <summary>
        /// Names of the built-in synthesized sounds per pool. The names are passed on as SynthName
        /// and Key and are also what the footstep Kind is derived from.
        /// </summary>
        private static string[] SynthNames(PoolId id)
        {
            switch (id)
            {
                case PoolId.OutdoorMonsters: return new[] { "FarHowl", "LowBellow", "ShrillCall" };
                case PoolId.FacilityMonsters: return new[] { "WetGrowl", "ClickChatter", "VentScrabble", "LowMoan" };
                case PoolId.Footsteps: return new[] { "BareStepA", "BareStepB", "BareStepC", "HeavyStepA", "HeavyStepB", "Shuffle" };
                case PoolId.AmbientOutdoor: return new[] { "WindGust", "LowDrone", "TwigSnap" };
                case PoolId.AmbientIndoor: return new[] { "PipeTicks", "VentWhoosh", "FarThump", "LightBuzz" };
                case PoolId.ScreamsOutdoor: return new[] { "EchoScream", "AnimalShriek" };
                case PoolId.ScreamsIndoor: return new[] { "FarScream", "ShortCry", "LongWail" };
                default: return new string[0];
            }
        }

        /// <summary>
        /// Builds the synthesized entries for a pool once and caches them. The entries get no Clip
        /// here, which is why Filter lets synth entries through without one.
        /// </summary>
        private static List<PoolSound> SynthSounds(PoolId id)
        {
            List<PoolSound> list;
            if (SynthCache.TryGetValue(id, out list))
            {
                return list;
            }
            list = new List<PoolSound>();
            string[] names = SynthNames(id);
            for (int i = 0; i < names.Length; i++)
            {
                PoolSound ps = new PoolSound();
                ps.Source = "synth";
                ps.SynthName = names[i];
                ps.Key = "Synth/" + names[i];
                ps.Label = "synth " + names[i];
                if (names[i] == "LowDrone")
                {
                    ps.NightOnly = true;
                }
                if (id == PoolId.Footsteps)
                {
                    // The kind comes from the name prefix: BareStepA gives bare, HeavyStepB gives
                    // heavy, and anything else, such as Shuffle, gives shuffle. PickSteps groups
                    // clips by this value.
                    ps.Kind = names[i].StartsWith("Bare", StringComparison.Ordinal) ? "bare" : names[i].StartsWith("Heavy", StringComparison.Ordinal) ? "heavy" : "shuffle";
                }
                list.Add(ps);
            }
            SynthCache[id] = list;
            return list;
        }

        /// <summary>
        /// Picks SoundBank entries for a monster or scream pool. The result is empty when the bank
        /// cannot be built; otherwise entries are kept by level enemy, tags and length.
        /// </summary>
        private static List<PoolSound> MonsterSounds(PoolId id)
        {
            List<PoolSound> list = new List<PoolSound>();
            if (!SoundBank.EnsureBuilt())
            {
                return list;
            }
            // True for the two facility pools. It is passed to LevelEnemies the way
            // PickStepMonster passes Place.Inside, and it lets music-tagged entries count as
            // creature sounds.
            bool outside = id == PoolId.FacilityMonsters || id == PoolId.ScreamsIndoor;
            bool scream = id == PoolId.ScreamsIndoor || id == PoolId.ScreamsOutdoor;
            // A null set means no restriction by level, so every enemy's entries are considered.
            HashSet<string> able = SoundBank.LevelEnemies(outside);
            foreach (SoundBank.Entry e in SoundBank.All)
            {
                if (e.Clip == null || SoundBank.IsBanned(e)) continue;
                if (able != null && !able.Contains(e.Enemy)) continue;
                if (e.Tags.Contains("step")) continue;   // footsteps are their own pool
                bool isScream = e.Tags.Contains("scream");
                bool music = e.Tags.Contains("music");
                // Example: an entry tagged growl goes to a non-scream pool; an entry tagged only
                // music goes to FacilityMonsters but not to OutdoorMonsters.
                bool creature = e.Tags.Contains("growl") || e.Tags.Contains("breath") || e.Tags.Contains("call") || (outside && music);
                if (scream)
                {
                    if (!isScream)
                    {
                        continue;   // a scream pool takes only screams
                    }
                }
                else if (isScream || !creature)
                {
                    continue;
                }
                float len;
                // Reading the length can throw on a broken clip; such an entry is skipped instead
                // of aborting the whole list.
                try { len = e.Clip.length; } catch (Exception) { continue; }
                if (len < MinLength || len > (music ? MaxMusicLength : MaxLength)) continue;
                PoolSound ps = new PoolSound();
                ps.Source = "game";
                ps.Key = e.Key;
                ps.Label = "game " + e.Key;
                ps.Clip = e.Clip;
                ps.Enemy = e.Enemy;
                // Breath entries in the facility monster pool are marked Near, matching the near
                // file-name mark on user files.
                ps.Near = id == PoolId.FacilityMonsters && e.Tags.Contains("breath");
                list.Add(ps);
            }
            return list;
        }

        /// <summary>
        /// Routes a pool to its game source. Monster and scream pools get a freshly built list each
        /// call, while the ambient pools trigger a lazy, throttled scan and receive the shared
        /// cached lists.
        /// </summary>
        private static List<PoolSound> GameSounds(PoolId id)
        {
            switch (id)
            {
                case PoolId.OutdoorMonsters:
                case PoolId.FacilityMonsters:
                case PoolId.ScreamsIndoor:
                    return MonsterSounds(id);
                case PoolId.ScreamsOutdoor:
                    // MonsterSounds returns a new list, so appending the outdoor scream clips does
                    // not alter OutdoorScreamsGame.
                    List<PoolSound> outdoor = MonsterSounds(id);
                    EnsureAmbient();
                    outdoor.AddRange(OutdoorScreamsGame);
                    return outdoor;
                case PoolId.AmbientIndoor:
                    EnsureAmbient();
                    return AmbientIndoor;
                case PoolId.AmbientOutdoor:
                    EnsureAmbient();
                    return AmbientOutdoor;
                default:
                    return new List<PoolSound>();
            }
        }

        /// <summary>
        /// Case-insensitive prefix test: LoudCreak1 matches the prefix LoudCreak, and loudcreak1
        /// matches too.
        /// </summary>
        private static bool StartsAny(string name, string[] prefixes)
        {
            for (int i = 0; i < prefixes.Length; i++)
            {
                if (name.StartsWith(prefixes[i], StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool EqualsAny(string name, string[] names)
        {
            for (int i = 0; i < names.Length; i++)
            {
                if (string.Equals(name, names[i], StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds the ambient lists once per level. After an exception or an empty result it allows
        /// another try 30 s later, since the game's clips may not be loaded yet.
        /// </summary>
        private static void EnsureAmbient()
        {
            if (_ambientBuilt)
            {
                return;
            }
            // retry after a failed/empty scan
            if (Time.unscaledTime < _nextAmbientTry)
            {
                return;
            }
            _nextAmbientTry = Time.unscaledTime + 30f;
            try
            {
                BuildAmbient();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Ambient sound scan failed: " + ex.Message);
            }
            // The flag depends only on the indoor and outdoor lists, so a scan that found only
            // outdoor screams is repeated.
            _ambientBuilt = AmbientIndoor.Count + AmbientOutdoor.Count > 0;
        }

        /// <summary>
        /// Sorts every loaded AudioClip into the indoor, outdoor or outdoor-scream lists by name,
        /// using the first matching category in the order of the branches below.
        /// </summary>
        private static void BuildAmbient()
        {
            AmbientIndoor.Clear();
            AmbientOutdoor.Clear();
            OutdoorScreamsGame.Clear();
            // FindObjectsOfTypeAll also returns loaded clips that are not playing in any scene,
            // which is why the game's library can be searched here by name.
            AudioClip[] clips = Resources.FindObjectsOfTypeAll<AudioClip>();
            HashSet<int> taken = new HashSet<int>();
            for (int i = 0; i < clips.Length; i++)
            {
                AudioClip c = clips[i];
                // Instance IDs guard against the same clip object appearing twice in the result.
                if (c == null || string.IsNullOrEmpty(c.name) || !taken.Add(c.GetInstanceID()))
                {
                    continue;
                }
                float cap;
                try { cap = c.length; } catch (Exception) { continue; }
                if (cap < 0.1f || cap > 15f) continue;   // long tracks, music and 2-frame ghosts are not ambience
                string n = c.name;
                // Branch order matters: a name matching an indoor prefix never reaches the outdoor
                // checks below it.
                if (StartsAny(n, IndoorPrefixes))
                {
                    AmbientIndoor.Add(AmbientSound(c, 1f, false, false, false));
                }
                else if (StartsAny(n, IndoorDoorPrefixes))
                {
                    AmbientIndoor.Add(AmbientSound(c, 0.6f, false, false, true));
                }
                else if (StartsAny(n, OutdoorAnyPrefixes) || EqualsAny(n, OutdoorAnyExact))
                {
                    AmbientOutdoor.Add(AmbientSound(c, 1f, false, false, false));
                }
                else if (StartsAny(n, OutdoorNightPrefixes))
                {
                    bool dist = n.StartsWith("Thunder", StringComparison.OrdinalIgnoreCase);
                    AmbientOutdoor.Add(AmbientSound(c, dist ? 0.5f : 1f, true, false, false));
                }
                else if (EqualsAny(n, OutdoorDayExact))
                {
                    AmbientOutdoor.Add(AmbientSound(c, 1f, false, true, false));
                }
                else if (StartsAny(n, OutdoorScreamPrefixes))
                {
                    OutdoorScreamsGame.Add(AmbientSound(c, 1f, true, false, false));
                }
            }
        }

        /// <summary>
        /// Wraps a game clip as an ambient pool entry. The key is Ambient/ plus the clip name, so
        /// two distinct clips sharing a name share a key in the recent list and the ban check.
        /// </summary>
        private static PoolSound AmbientSound(AudioClip c, float weight, bool night, bool day, bool distant)
        {
            PoolSound ps = new PoolSound();
            ps.Source = "game";
            ps.Key = "Ambient/" + c.name;
            ps.Label = "game " + ps.Key;
            ps.Clip = c;
            ps.Weight = weight;
            ps.NightOnly = night;
            ps.DayOnly = day;
            ps.Distant = distant;
            return ps;
        }

        // usable now: phase matches and the player has not switched this sound or these sounds off
        private static List<PoolSound> Filter(List<PoolSound> source, DayPhase phase)
        {
            List<PoolSound> list = new List<PoolSound>();
            for (int i = 0; i < source.Count; i++)
            {
                PoolSound s = source[i];
                if (s == null) continue;
                if (s.Source != "synth" && s.Clip == null) continue;   // built-in sounds have no clip until they play
                if (phase == DayPhase.Night && s.DayOnly) continue;
                if (phase == DayPhase.Day && s.NightOnly) continue;
                // Banned items are checked by key plus the clip name, or the synth name for
                // built-in sounds that have no clip yet.
                if (SoundBank.IsBannedKey(s.Key, s.Clip != null ? s.Clip.name : s.SynthName)) continue;
                list.Add(s);
            }
            return list;
        }

        /// <summary>
        /// Returns one sound for the pool, or null when nothing is usable. It picks a source by its
        /// configured weight among the non-empty sources, then a sound inside that source by
        /// PickFrom.
        /// </summary>
        public static PoolSound Pick(PoolId id, DayPhase phase)
        {
            RefreshUser();
            List<PoolSound> game = Filter(GameSounds(id), phase);
            List<PoolSound> synth = Filter(SynthSounds(id), phase);
            List<PoolSound> user = Filter(UserSounds(id), phase);
            float gw = game.Count > 0 ? Mathf.Max(0f, Plugin.PoolGameWeight.Value) : 0f;
            float sw = synth.Count > 0 ? Mathf.Max(0f, Plugin.PoolSynthWeight.Value) : 0f;
            float uw = user.Count > 0 ? Mathf.Max(0f, Plugin.PoolUserWeight.Value) : 0f;
            // If every weight of a non-empty source is zero or negative, each non-empty source
            // gets weight 1, so the player's zeroed weights still leave something playable.
            if (gw + sw + uw <= 0f)
            {
                gw = game.Count > 0 ? 1f : 0f;
                sw = synth.Count > 0 ? 1f : 0f;
                uw = user.Count > 0 ? 1f : 0f;
            }
            float total = gw + sw + uw;
            if (total <= 0f)
            {
                return null;
            }
            float roll = UnityEngine.Random.value * total;
            // Example: with gw 1, sw 1 and uw 2, the total is 4; a roll of 3.1 picks user, 1.5
            // picks synth, and 0.4 picks game. The trailing fallbacks cover a zero game weight,
            // where a low roll goes to synth or then user.
            List<PoolSound> pick = uw > 0f && roll >= gw + sw ? user : sw > 0f && roll >= gw ? synth : gw > 0f ? game : sw > 0f ? synth : user;
            return PickFrom(pick);
        }

        /// <summary>
        /// Weighted draw that prefers sounds not in Recent. It makes up to three attempts, dropping
        /// a candidate whose GetClip returns null, and returns null if none yields a clip.
        /// </summary>
        private static PoolSound PickFrom(List<PoolSound> source)
        {
            List<PoolSound> pool = new List<PoolSound>(source);
            for (int t = 0; t < 3 && pool.Count > 0; t++)
            {
                List<PoolSound> fresh = pool.FindAll(delegate(PoolSound x) { return !Recent.Contains(x.Key); });
                // When every candidate was played recently, the whole pool is used again instead
                // of returning nothing.
                List<PoolSound> pick = fresh.Count > 0 ? fresh : pool;
                float total = 0f;
                for (int i = 0; i < pick.Count; i++)
                {
                    // A weight of zero or below still counts as 0.01, so such a sound stays rare
                    // but possible.
                    total += Mathf.Max(0.01f, pick[i].Weight);
                }
                float roll = UnityEngine.Random.value * total;
                // Starting from the last item covers rounding, where the roll never drops to zero
                // inside the loop.
                PoolSound chosen = pick[pick.Count - 1];
                for (int i = 0; i < pick.Count; i++)
                {
                    roll -= Mathf.Max(0.01f, pick[i].Weight);
                    if (roll <= 0f)
                    {
                        chosen = pick[i];
                        break;
                    }
                }
                if (chosen.GetClip() != null)
                {
                    Recent.Enqueue(chosen.Key);
                    // Only sounds that actually produced a clip enter the recent list, which is
                    // trimmed to its six newest keys.
                    while (Recent.Count > 6)
                    {
                        Recent.Dequeue();
                    }
                    return chosen;
                }
                pool.Remove(chosen);
            }
            return null;
        }

        // Footsteps: the player's files, or one of three synthesized flavors (bare steps twice as often as heavy ones,
        // shuffles least often). A pick with no clips falls back to a monster's steps or the player itself.
        public static StepSet PickSteps(Place place, bool running)
        {
            // Shuffles are removed below when running. The game weight always counts, even though
            // no game footstep list exists, because its share goes to the monster or player
            // fallback at the end.
            RefreshUser();
            StepSet set = new StepSet();
            List<PoolSound> user = Filter(UserSounds(PoolId.Footsteps), DayPhase.Any);
            List<PoolSound> synth = Filter(SynthSounds(PoolId.Footsteps), DayPhase.Any);
            if (running)
            {
                synth.RemoveAll(delegate(PoolSound x) { return x.Kind == "shuffle"; });
            }
            float gw = Mathf.Max(0f, Plugin.PoolGameWeight.Value); // game library has no footsteps: that share becomes the monster sounds or the player itself
            float sw = synth.Count > 0 ? Mathf.Max(0f, Plugin.PoolSynthWeight.Value) : 0f;
            float uw = user.Count > 0 ? Mathf.Max(0f, Plugin.PoolUserWeight.Value) : 0f;
            // With every weight at zero or below, gw 1 is set, which sends the pick straight to
            // the fallback.
            if (gw + sw + uw <= 0f)
            {
                gw = 1f;
            }
            float roll = UnityEngine.Random.value * (gw + sw + uw);
            bool useUser = uw > 0f && roll >= gw + sw;
            bool useSynth = !useUser && sw > 0f && roll >= gw;
            if (useUser)
            {
                set.Label = "your files";
                for (int i = 0; i < user.Count; i++)
                {
                    if (user[i].Clip != null)
                    {
                        set.Clips.Add(user[i].Clip);
                    }
                }
                // User steps get a fixed 0.50 to 0.65 s interval and a slight pitch spread. The
                // set is returned only if at least one clip exists; otherwise the code drops to
                // the monster or player fallback.
                set.IntervalMin = 0.50f;
                set.IntervalMax = 0.65f;
                set.PitchMin = 0.96f;
                set.PitchMax = 1.04f;
                if (set.Clips.Count > 0)
                {
                    return set;
                }
            }
            // useSynth is false whenever useUser was true, so an empty user pick skips synth and
            // goes straight to the fallback.
            if (useSynth)
            {
                string[] kinds = { "bare", "heavy", "shuffle" };
                // Only kinds present in the filtered synth list add their weight. Example with all
                // three present: the total is 5.5, and a roll of 4 subtracts 3 for bare, leaving
                // 1, then 1.5 for heavy, leaving -0.5, so heavy is chosen.
                float[] weights = { 3f, 1.5f, 1f };
                float kindTotal = 0f;
                for (int k = 0; k < kinds.Length; k++)
                {
                    string kind = kinds[k];
                    if (synth.Exists(delegate(PoolSound x) { return x.Kind == kind; }))
                    {
                        kindTotal += weights[k];
                    }
                }
                float kindRoll = UnityEngine.Random.value * kindTotal;
                string chosen = "bare";
                for (int k = 0; k < kinds.Length; k++)
                {
                    string kind = kinds[k];
                    if (!synth.Exists(delegate(PoolSound x) { return x.Kind == kind; }))
                    {
                        continue;
                    }
                    chosen = kind;
                    kindRoll -= weights[k];
                    if (kindRoll <= 0f)
                    {
                        break;
                    }
                }
                // All synth clips of the chosen kind go into the set. GetClip may return null, and
                // then the set stays empty and the fallback runs.
                for (int i = 0; i < synth.Count; i++)
                {
                    if (synth[i].Kind != chosen)
                    {
                        continue;
                    }
                    AudioClip clip = synth[i].GetClip();
                    if (clip != null)
                    {
                        set.Clips.Add(clip);
                    }
                }
                if (set.Clips.Count > 0)
                {
                    set.Label = "synth " + chosen;
                    // Bare keeps the StepSet's own defaults apart from gain. Heavy and shuffle set
                    // fewer, slower steps, and shuffle plays at a fixed pitch.
                    if (chosen == "bare")
                    {
                        set.Gain = 1.6f;
                    }
                    else if (chosen == "heavy")
                    {
                        set.Gain = 1.4f;
                        set.StepsMin = 5;
                        set.StepsMax = 7;
                        set.IntervalMin = 0.72f;
                        set.IntervalMax = 0.90f;
                        set.PitchMin = 0.92f;
                        set.PitchMax = 1.00f;
                    }
                    else
                    {
                        set.Gain = 1.6f;
                        set.StepsMin = 4;
                        set.StepsMax = 6;
                        set.IntervalMin = 0.95f;
                        set.IntervalMax = 1.30f;
                        set.PitchMin = 1.0f;
                        set.PitchMax = 1.0f;
                    }
                    return set;
                }
            }
            // The fallback uses a monster's steps 40% of the time when the level has any, and
            // otherwise player-like steps.
            string steps = UnityEngine.Random.value < 0.4f ? PickStepMonster(place) : null;
            if (steps != null)
            {
                set.Monster = steps;
                set.Label = "monster " + steps;
                set.IntervalMin = 0.62f;
                set.IntervalMax = 0.80f;
                set.PitchMin = 1.0f;
                set.PitchMax = 1.0f;
            }
            else
            {
                set.Player = true;
                set.Label = "player-like steps";
                set.PitchMin = 0.93f;
                set.PitchMax = 1.00f;
            }
            return set;
        }

        /// <summary>
        /// Returns a random enemy id that has a step-tagged, non-banned entry allowed on the
        /// current level. Each enemy counts once however many step clips it has; the result is null
        /// when none qualify.
        /// </summary>
        private static string PickStepMonster(Place place)
        {
            if (!SoundBank.EnsureBuilt())
            {
                return null;
            }
            HashSet<string> able = SoundBank.LevelEnemies(place == Place.Inside);
            List<string> ids = new List<string>();
            foreach (SoundBank.Entry e in SoundBank.All)
            {
                if (e.Clip == null || !e.Tags.Contains("step") || SoundBank.IsBanned(e)) continue;
                if (able != null && !able.Contains(e.Enemy)) continue;
                if (!ids.Contains(e.Enemy)) ids.Add(e.Enemy);
            }
            return ids.Count == 0 ? null : ids[UnityEngine.Random.Range(0, ids.Count)];
        }

        // called on a new level: resolve the game clips now and dump what each pool will be able to use
        public static void OnNewLevel(string level)
        {
            // Resetting these makes the ambient scan below run at once for the new level's clips
            // and makes the next Pick or PickSteps rescan the user folders.
            _ambientBuilt = false;
            _nextAmbientTry = 0f;
            _nextUserScan = 0f;
            try
            {
                StringBuilder summary = new StringBuilder();
                StringBuilder dump = new StringBuilder();
                dump.AppendLine("# Paranoia sound pools for: " + level);
                dump.AppendLine("# pool | source | key | length | flags");
                for (int i = 0; i < AllPools.Length; i++)
                {
                    PoolId id = AllPools[i];
                    List<PoolSound> game = Filter(GameSounds(id), DayPhase.Any);
                    List<PoolSound> synth = Filter(SynthSounds(id), DayPhase.Any);
                    // This reads the user lists from the last completed scan; the timer reset only
                    // takes effect on the next pick.
                    List<PoolSound> user = Filter(UserSounds(id), DayPhase.Any);
                    if (summary.Length > 0)
                    {
                        summary.Append("; ");
                    }
                    // Footsteps have no game list, so the summary names the monster-step fallback
                    // instead of a game count.
                    summary.Append(FolderOf(id)).Append(' ').Append(id == PoolId.Footsteps ? "(monster steps via bank)" : game.Count + " game").Append(" / ").Append(synth.Count).Append(" synth / ").Append(user.Count).Append(" yours");
                    AppendDump(dump, id, game);
                    AppendDump(dump, id, synth);
                    AppendDump(dump, id, user);
                }
                Plugin.Log.LogInfo("Sound pools for " + level + ": " + summary);
                // The file is overwritten on each new level, so it always describes the latest
                // level.
                File.WriteAllText(Path.Combine(Paths.ConfigPath, "ParanoiaMod_SoundPools.txt"), dump.ToString());
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not write the sound pool list: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes one pipe-separated line per sound. The length is a question mark for synth
        /// entries, which have no clip, and for any clip whose length cannot be read.
        /// </summary>
        private static void AppendDump(StringBuilder sb, PoolId id, List<PoolSound> list)
        {
            for (int i = 0; i < list.Count; i++)
            {
                PoolSound s = list[i];
                string len = "?";
                try { if (s.Clip != null) len = s.Clip.length.ToString("F1") + "s"; } catch (Exception) { }
                string flags = (s.Near ? "near " : "") + (s.NightOnly ? "night " : "") + (s.DayOnly ? "day " : "") + (s.Distant ? "distant" : "");
                sb.AppendLine(FolderOf(id) + " | " + s.Source + " | " + s.Key + " | " + len + " | " + flags.Trim());
            }
        }
    }
}
