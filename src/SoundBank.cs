/*
 * Builds, on first use, a static catalogue of enemy audio clips and picks from it by tag. Build
 * scans every loaded ScriptableObject whose type is named EnemyType, reads AudioClip fields,
 * arrays and lists on its prefab's MonoBehaviours by reflection, and then reads the prefab's
 * AudioSource clips. Clips are deduplicated by instance ID and tagged from their names. Build also
 * copies StartOfRound's footstep surfaces and writes a text listing to the BepInEx config folder.
 * HasTag and Pick filter by tag and a '|'-separated ban list from config, which is re-parsed only
 * when the string changes. Pick also prefers enemies on the current level and avoids the last five
 * picks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace ParanoiaMod
{
    /// <summary>
    /// Every AudioClip on every EnemyType prefab, tagged by what it sounds like.
    ///
    /// Classification is a plain substring match over the clip name and the field it came from; only names are read,
    /// which never loads any audio data. Clips whose names point to damage, death or attacks are marked excluded.
    /// The player footstep surfaces are collected as well, and the whole list is written next to the config.
    /// </summary>
    internal static class SoundBank
    {
        /// <summary>
        /// Key is "Enemy/clipname"; both the recent-pick queue and the ban list compare against it.
        /// </summary>
        public class Entry
        {
            public AudioClip Clip;
            public string Enemy;
            public string Field;
            /// <summary>
            /// Replaced in AddEntry by the set from TagsFor.
            /// </summary>
            public HashSet<string> Tags = new HashSet<string>();
            public string Key { get { return Enemy + "/" + (Clip != null ? Clip.name : "?"); } }
        }

        /// <summary>
        /// A match here sets only "excluded" and stops all other tagging.
        /// </summary>
        static readonly string[] ExcludedWords =
        {
            "hit", "hurt", "damage", "die", "death", "dead", "kill", "stun", "explo", "bite", "attack",
            "slam", "shoot", "swing", "impact", "splat"
        };
        static readonly string[] StepWords = { "step", "foot", "stomp", "skitter", "scurry", "patter", "trot", "clomp", "walk" };
        /// <summary>
        /// Tags are not exclusive. "moan" appears in both GrowlWords and CallWords, so such a clip
        /// gets both growl and call.
        /// </summary>
        static readonly string[] MusicWords = { "weasel", "music", "jack", "crank", "tune", "melody", "lullaby", "box" };
        static readonly string[] ScreamWords = { "scream", "screech", "roar", "shriek", "wail", "yell", "howl", "bellow" };
        static readonly string[] GrowlWords =
        {
            "growl", "snarl", "rumble", "idle", "chitter", "hiss", "purr", "moan", "groan", "mumble", "mutter",
            "laugh", "giggle", "cackle", "click", "rattle", "squeak", "chirp", "bark", "snort", "buzz", "hum", "whine"
        };
        static readonly string[] BreathWords = { "breath", "gasp", "sniff", "pant", "exhale", "inhale", "whisper", "whimper" };
        static readonly string[] CallWords =
        {
            "call", "cry", "voc", "squawk", "wheeze", "moan", "mumble", "nervous", "peep", "bark", "snort", "whistle"
        };

        /// <summary>
        /// Cleared at the start of Build and read by every picker afterwards.
        /// </summary>
        static readonly List<Entry> _all = new List<Entry>();
        /// <summary>
        /// Parallel lists: _surfaceTags[i] names _surfaceClips[i]. PlayerStep uses the player's
        /// currentFootstepSurfaceIndex directly as an index into them.
        /// </summary>
        static readonly List<string> _surfaceTags = new List<string>();
        static readonly List<AudioClip[]> _surfaceClips = new List<AudioClip[]>();
        static readonly HashSet<string> _levelEnemies = new HashSet<string>();
        /// <summary>
        /// Holds at most five keys and is shared by all tags and callers of Pick.
        /// </summary>
        static readonly Queue<string> _recent = new Queue<string>();
        static readonly HashSet<string> _bannedSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The config string that _bannedSet was last parsed from.
        /// </summary>
        static string _bannedRaw = "";
        static bool _built;
        static float _nextTry;

        public static IList<Entry> All { get { return _all; } }

        /// <summary>
        /// Once the bank holds clips this returns true for good. An exception in Build is logged
        /// and treated like an empty result, so a build that runs before enemy assets are loaded is
        /// retried later.
        /// </summary>
        public static bool EnsureBuilt()
        {
            if (_built) return true;
            if (Time.unscaledTime < _nextTry) return false; // an empty bank is retried at most every 20 seconds
            _nextTry = Time.unscaledTime + 20f;
            try { Build(); }
            catch (Exception e) { Plugin.Log.LogError("SoundBank build failed: " + e); }
            _built = _all.Count > 0;
            return _built;
        }

        private static void Build()
        {
            _all.Clear();
            var seen = new HashSet<int>();
            int enemyTypes = 0;

            // Matched by type name. FindObjectsOfTypeAll also returns loaded assets that are not
            // in any scene.
            foreach (var asset in Resources.FindObjectsOfTypeAll<ScriptableObject>())
            {
                if (asset == null || asset.GetType().Name != "EnemyType") continue;
                var prefab = GameReflection.Get(asset, "enemyPrefab") as GameObject;
                if (prefab == null) continue;
                string enemy = GameReflection.GetString(asset, "enemyName");
                if (string.IsNullOrEmpty(enemy)) enemy = asset.name;
                enemyTypes++;
                // seen is shared across all enemies, so a clip used by two enemies is stored once,
                // under whichever enemy is scanned first.
                AddFromPrefab(enemy, prefab, seen);
            }

            BuildSurfaces();
            WriteDump(enemyTypes);
            Plugin.Log.LogInfo("SoundBank: " + enemyTypes + " enemy types, " + _all.Count + " clips (step " +
                               Count("step") + ", growl " + Count("growl") + ", breath " + Count("breath") + ", music " + Count("music") +
                               ", scream " + Count("scream") + ", call " + Count("call") + "), " + _surfaceClips.Count + " player footstep surfaces.");
        }

        private static void AddFromPrefab(string enemy, GameObject prefab, HashSet<int> seen)
        {
            foreach (var behaviour in prefab.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behaviour == null) continue;
                // Walks up the class chain to MonoBehaviour with DeclaredOnly, so private fields
                // of base classes are reached and each field is read once.
                for (var type = behaviour.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
                {
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        object value;
                        // Fields whose value cannot be read are skipped instead of ending the
                        // scan.
                        try { value = field.GetValue(behaviour); }
                        catch { continue; }
                        var clip = value as AudioClip;
                        if (clip != null) { AddEntry(enemy, field.Name, clip, seen); continue; }
                        var array = value as AudioClip[];
                        if (array != null) { for (int i = 0; i < array.Length; i++) AddEntry(enemy, field.Name, array[i], seen); continue; }
                        var list = value as List<AudioClip>;
                        if (list != null) { for (int i = 0; i < list.Count; i++) AddEntry(enemy, field.Name, list[i], seen); }
                    }
                }
            }

            // AudioSource clips come after the fields, so a clip already found through a field
            // keeps that field's name.
            var sources = prefab.GetComponentsInChildren<AudioSource>(true);
            for (int i = 0; i < sources.Length; i++)
                if (sources[i] != null && sources[i].clip != null) AddEntry(enemy, "AudioSource", sources[i].clip, seen);
        }

        private static void AddEntry(string enemy, string field, AudioClip clip, HashSet<int> seen)
        {
            if (clip == null || string.IsNullOrEmpty(clip.name)) return;
            if (!seen.Add(clip.GetInstanceID())) return; // the same clip can be referenced more than once
            var entry = new Entry();
            entry.Clip = clip;
            entry.Enemy = enemy;
            entry.Field = field;
            entry.Tags = TagsFor(clip.name, field);
            _all.Add(entry);
        }

        private static HashSet<string> TagsFor(string clipName, string fieldName)
        {
            // The field name is matched as well. For example, clip "Idle01" in field "footstepSFX"
            // gives "idle01 footstepsfx", which is tagged both growl and step.
            string text = (clipName + " " + fieldName).ToLowerInvariant();
            var tags = new HashSet<string>();
            // "chitter" is removed first because it contains "hit". Without this, "chitter2" would
            // be excluded; with it, the clip is tagged growl.
            if (ContainsAny(text.Replace("chitter", ""), ExcludedWords)) { tags.Add("excluded"); return tags; }
            if (ContainsAny(text, StepWords)) tags.Add("step");
            if (ContainsAny(text, MusicWords)) tags.Add("music");
            if (ContainsAny(text, ScreamWords)) tags.Add("scream");
            if (ContainsAny(text, GrowlWords)) tags.Add("growl");
            if (ContainsAny(text, BreathWords)) tags.Add("breath");
            // "novocal" is removed because it contains "voc". For example, "music_novocal" gets
            // only music, not call.
            if (ContainsAny(text.Replace("novocal", "").Replace("no vocal", ""), CallWords)) tags.Add("call");
            return tags;
        }

        private static bool ContainsAny(string text, string[] words)
        {
            // Ordinal matching is enough because TagsFor has already lowercased the text.
            for (int i = 0; i < words.Length; i++) if (text.IndexOf(words[i], StringComparison.Ordinal) >= 0) return true;
            return false;
        }

        private static int Count(string tag)
        {
            int n = 0;
            for (int i = 0; i < _all.Count; i++) if (_all[i].Tags.Contains(tag)) n++;
            return n;
        }

        // ---------------------------------------------------------------- player footsteps ---

        private static void BuildSurfaces()
        {
            _surfaceTags.Clear();
            _surfaceClips.Clear();
            var round = StartOfRound.Instance;
            if (round == null) return;
            // Read as a plain IEnumerable, so the element type of the surface list does not matter
            // here.
            var surfaces = GameReflection.Get(round, "footstepSurfaces") as IEnumerable;
            if (surfaces == null) { Plugin.Log.LogWarning("SoundBank: StartOfRound.footstepSurfaces was not found, fallback footsteps will be used."); return; }

            int index = 0;
            foreach (var surface in surfaces)
            {
                string tag = GameReflection.GetString(surface, "surfaceTag");
                // A surface without a tag gets a name from its position, such as "surface2" for
                // the third one.
                if (string.IsNullOrEmpty(tag)) tag = "surface" + index;
                var clips = GameReflection.Get(surface, "clips") as AudioClip[];
                _surfaceTags.Add(tag);
                // Null clip arrays become empty arrays so that indexes stay aligned with
                // _surfaceTags; PlayerStep skips empty surfaces.
                _surfaceClips.Add(clips ?? new AudioClip[0]);
                index++;
            }
        }

        // ------------------------------------------------------------------ export for analysis ---

        private static void WriteDump(int enemyTypes)
        {
            try
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("# Paranoia sound bank");
                sb.AppendLine("# enemy types scanned: " + enemyTypes + ", clips: " + _all.Count);
                sb.AppendLine("# footstep surfaces: " + string.Join(", ", _surfaceTags.ToArray()));
                sb.AppendLine("# tags | enemy | field | clip | length");
                for (int i = 0; i < _all.Count; i++)
                {
                    var entry = _all[i];
                    // Entries with no tags are written as "-".
                    string tags = entry.Tags.Count > 0 ? string.Join(",", new List<string>(entry.Tags).ToArray()) : "-";
                    string length = "?";
                    // Reading the length can throw, in which case "?" is kept.
                    try { length = entry.Clip.length.ToString("F1") + "s"; } catch { }
                    sb.AppendLine(tags + " | " + entry.Enemy + " | " + entry.Field + " | " + entry.Clip.name + " | " + length);
                }
                // The file is overwritten on every successful Build.
                File.WriteAllText(Path.Combine(Paths.ConfigPath, "ParanoiaMod_SoundBank.txt"), sb.ToString());
            }
            catch (Exception e) { Plugin.Log.LogWarning("Could not write the sound bank list: " + e.Message); }
        }

        // ---------------------------------------------------------------- pool access ---

        /// <summary>Whether there is at least one clip in the bank with this tag.</summary>
        public static bool HasTag(string tag)
        {
            // Builds lazily, and skips destroyed clips and banned entries.
            if (!EnsureBuilt()) return false;
            for (int i = 0; i < _all.Count; i++)
            {
                var entry = _all[i];
                if (entry.Clip != null && entry.Tags.Contains(tag) && !IsBanned(entry)) return true;
            }
            return false;
        }

        /// <summary>
        /// Picks a clip with the requested tag. When preferLevel is set the candidates are first narrowed down to the
        /// enemies that actually spawn on the current level (if any of them have that tag), and recently played clips
        /// are avoided where possible. When an enemy is given, only that enemy is picked from. Returns null when
        /// nothing fits.
        /// </summary>
        public static Entry Pick(string tag, bool preferLevel, string enemy = null, AudioClip avoid = null)
        {
            if (!EnsureBuilt()) return null;

            var candidates = new List<Entry>();
            for (int i = 0; i < _all.Count; i++)
            {
                var entry = _all[i];
                if (entry.Clip == null || !entry.Tags.Contains(tag)) continue;
                if (enemy != null && entry.Enemy != enemy) continue;
                if (IsBanned(entry)) continue;
                candidates.Add(entry);
            }
            // The tag, enemy and ban filters all run before any narrowing, so null here means
            // nothing fits at all.
            if (candidates.Count == 0) return null;

            if (preferLevel && enemy == null)
            {
                RefreshLevelEnemies();
                if (_levelEnemies.Count > 0)
                {
                    // Only the level's "Enemies" list is used. The narrowing is applied only if it
                    // leaves at least one candidate, so a tag no local enemy has still uses every
                    // enemy.
                    var narrowed = candidates.FindAll(delegate(Entry e) { return _levelEnemies.Contains(e.Enemy); });
                    if (narrowed.Count > 0) candidates = narrowed;
                }
            }

            // Relaxed in the same way: if both candidates are in _recent, one of them is still
            // picked rather than nothing.
            var fresh = candidates.FindAll(delegate(Entry e) { return e.Clip != avoid && !_recent.Contains(e.Key); });
            if (fresh.Count > 0) candidates = fresh;

            var chosen = candidates[UnityEngine.Random.Range(0, candidates.Count)];
            _recent.Enqueue(chosen.Key);
            while (_recent.Count > 5) _recent.Dequeue();
            return chosen;
        }

        /// <summary>One footstep, using the surface the local player is currently walking on.</summary>
        public static AudioClip PlayerStep(GameNetcodeStuff.PlayerControllerB local, AudioClip avoid)
        {
            // The result is ignored because Build fills the surfaces even when no enemy clips were
            // found, so footsteps can still work.
            EnsureBuilt();
            if (_surfaceClips.Count == 0) return null;

            // A value of -1 stands for an unreadable field and leads to the fallback surface.
            int surface = GameReflection.GetInt(local, "currentFootstepSurfaceIndex", -1);
            if (surface < 0 || surface >= _surfaceClips.Count || _surfaceClips[surface] == null || _surfaceClips[surface].Length == 0)
                surface = FallbackSurface();
            if (surface < 0) return null;

            var clips = _surfaceClips[surface];
            AudioClip picked = null;
            // Up to four draws are made to avoid repeating avoid. A one-clip surface stops at
            // once, and after four misses the avoided clip can still be returned.
            for (int attempt = 0; attempt < 4; attempt++)
            {
                picked = clips[UnityEngine.Random.Range(0, clips.Length)];
                if (picked != avoid || clips.Length == 1) break;
            }
            return picked;
        }

        private static int FallbackSurface()
        {
            // The first non-empty surface whose tag contains "metal" wins, then one with
            // "concrete", then any non-empty surface; -1 means none has clips.
            string[] wanted = { "metal", "concrete" };
            for (int step = 0; step < wanted.Length; step++)
                for (int i = 0; i < _surfaceTags.Count; i++)
                    if (_surfaceClips[i] != null && _surfaceClips[i].Length > 0 && _surfaceTags[i].ToLowerInvariant().Contains(wanted[step])) return i;
            for (int i = 0; i < _surfaceClips.Count; i++) if (_surfaceClips[i] != null && _surfaceClips[i].Length > 0) return i;
            return -1;
        }

        private static void RefreshLevelEnemies()
        {
            // Rebuilt on every Pick that prefers the level, so a level change takes effect at the
            // next pick.
            _levelEnemies.Clear();
            var round = RoundManager.Instance;
            if (round == null) return;
            var level = GameReflection.Get(round, "currentLevel");
            var enemies = GameReflection.Get(level, "Enemies") as IEnumerable;
            if (enemies == null) return;
            foreach (var spawn in enemies)
            {
                var type = GameReflection.Get(spawn, "enemyType");
                string name = GameReflection.GetString(type, "enemyName");
                if (!string.IsNullOrEmpty(name)) _levelEnemies.Add(name);
            }
        }

        /// <summary>The enemy names that spawn on this level, inside or outside.</summary>
        public static HashSet<string> LevelEnemies(bool inside)
        {
            // Unlike RefreshLevelEnemies, this returns a new set, and null when the level or its
            // list is missing; an empty list gives an empty set.
            var round = RoundManager.Instance;
            if (round == null) return null;
            var level = GameReflection.Get(round, "currentLevel");
            var enemies = GameReflection.Get(level, inside ? "Enemies" : "OutsideEnemies") as IEnumerable;
            if (enemies == null) return null;

            var result = new HashSet<string>();
            foreach (var spawn in enemies)
            {
                var type = GameReflection.Get(spawn, "enemyType");
                string name = GameReflection.GetString(type, "enemyName");
                if (!string.IsNullOrEmpty(name)) result.Add(name);
            }
            return result;
        }

        public static bool IsBanned(Entry entry)
        {
            return IsBannedKey(entry.Key, entry.Clip != null ? entry.Clip.name : null);
        }

        /// <summary>Whether the ban list covers a sound: by its key or by the clip's own name.</summary>
        public static bool IsBannedKey(string key, string clipName)
        {
            // Parsed again only when the config string differs. For example, "Foo/clip1| clip2 "
            // gives {"Foo/clip1", "clip2"}, compared ignoring case.
            string raw = Plugin.SoundsBannedClips.Value ?? "";
            if (!string.Equals(raw, _bannedRaw))
            {
                _bannedRaw = raw;
                _bannedSet.Clear();
                foreach (var part in raw.Split('|'))
                {
                    string trimmed = part.Trim();
                    if (trimmed.Length > 0) _bannedSet.Add(trimmed);
                }
            }
            if (_bannedSet.Count == 0) return false;
            // A bare clip name bans that clip under every enemy, while a full key bans only that
            // enemy's entry.
            return (key != null && _bannedSet.Contains(key)) || (clipName != null && _bannedSet.Contains(clipName));
        }

        public static void Ban(Entry entry)
        {
            if (IsBanned(entry)) return;
            string current = Plugin.SoundsBannedClips.Value;
            // The appended key changes the config string, so the next IsBannedKey call re-parses
            // the set and includes it.
            Plugin.SoundsBannedClips.Value = string.IsNullOrEmpty(current) ? entry.Key : current + "|" + entry.Key;
        }
    }
}
