/*
 * Plays scary sounds for the local player while they are alone, chosen from a table of event
 * descriptions filled in Awake. An outside caller drives it each frame. AutoTick and TryAuto pick
 * one eligible event with ChooseSpec and start it through Begin. AmbientTick runs a separate
 * background layer that only pauses while an event runs. Each event runs as a coroutine inside
 * Wrap, which records when it ended so that cooldowns and the no-repeat rule work. Abort stops the
 * current event and destroys every source Play created. The test and audition methods reuse the
 * same runner, or a separate 2D source, for trying sounds by hand.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace ParanoiaMod
{
    /// <summary>Where the local player is, for choosing and placing sounds.</summary>
    internal enum Place { Inside, Outside, Ship }

    // Phantom sounds that play while the player is alone: footsteps walking up
    // from behind to about 3 m, steps passing by, distant monsters and screams,
    // and a quiet ambient layer. Everything is played on the local client only.
    public class PhantomSounds : MonoBehaviour
    {
        /// <summary>
        /// The event table, in the order Awake adds the entries; TestNext steps through it in that
        /// order, so adding an entry changes the manual test cycle.
        /// </summary>
        private readonly List<Spec> _specs = new List<Spec>();
        /// <summary>
        /// Sound objects started through Play, kept so Abort can destroy them at once; destroyed
        /// entries are pruned each time a new one is added.
        /// </summary>
        private readonly List<GameObject> _live = new List<GameObject>();

        private Coroutine _routine;
        private string _lastName;
        /// <summary>
        /// Starts far in the past so the global cooldown check in AutoTick passes on the very first
        /// roll.
        /// </summary>
        private float _lastAnyEnd = -99999f;
        /// <summary>
        /// Unscaled time before which no automatic event or ambient sound starts; set once in Awake
        /// from the start-delay setting.
        /// </summary>
        private float _startAfter;
        /// <summary>
        /// Unscaled time of the next chance roll in AutoTick, so the chance is tested at most once
        /// per second however often AutoTick is called.
        /// </summary>
        private float _nextRoll;
        private float _nextAmbient;
        /// <summary>
        /// Throttles CheckLevel to one planet lookup every 5 seconds.
        /// </summary>
        private float _nextLevelCheck;
        private string _lastLevel;
        /// <summary>
        /// True while a manually started event runs; PhaseFor then returns DayPhase.Any so a test
        /// is not limited by the day phase. Wrap and Abort reset it.
        /// </summary>
        private bool _manual;
        /// <summary>
        /// Position in _specs for TestNext; starting at -1 makes the first call land on index 0.
        /// </summary>
        private int _testIndex = -1;

        /// <summary>
        /// The bank entry last played by AuditionNext, remembered so BanAudition knows which one to
        /// ban; it stays set after a ban.
        /// </summary>
        private SoundBank.Entry _auditionEntry;
        private int _auditionIndex = -1;
        private GameObject _auditionObject;

        // Footstep-approach raycast mask: walls yes, remote players no.
        private int _probeMask;

        /// <summary>
        /// True from Begin until Wrap's finally or Abort clears _routine; every entry point checks
        /// it so only one event runs at a time.
        /// </summary>
        public bool IsRunning
        {
            get { return _routine != null; }
        }

        /// <summary>
        /// One schedulable event: the places it may play in, the fear meter needed, its own
        /// cooldown and weight for the random pick, and a factory for its coroutine.
        /// </summary>
        private class Spec
        {
            public string Name;
            public float MinMeter;
            public float Cooldown;
            public float Weight;
            public bool Inside;
            public bool Outside;
            public bool Ship;
            public bool Night;
            public bool ManualOnly;
            /// <summary>
            /// Optional extra gate checked at choice time; null means always ready. Only
            /// FootstepsBehind sets it, to require free space around the player.
            /// </summary>
            public Func<PlayerControllerB, bool> Ready;
            public Func<PlayerControllerB, IEnumerator> Run;
            /// <summary>
            /// Unscaled time the event last finished, compared with Cooldown in ChooseSpec; the
            /// very low start value makes every event available at first.
            /// </summary>
            public float LastEnd = -99999f;
        }

        private void Awake()
        {
            // Unscaled time is used here and below so pausing or slowing the game's time scale
            // does not stretch delays and cooldowns.
            _startAfter = Time.unscaledTime + Plugin.SoundsStartDelay.Value;

            // MinMeter is the fear level at which each event becomes possible.
            _specs.Add(new Spec
            {
                Name = "OutdoorMonster",
                MinMeter = 15f,
                Cooldown = 80f,
                Weight = 4f,
                Outside = true,
                Ship = true,
                Night = true,
                Run = OutdoorMonster,
            });
            _specs.Add(new Spec
            {
                Name = "FacilityMonster",
                MinMeter = 20f,
                Cooldown = 70f,
                Weight = 4f,
                Inside = true,
                Run = FacilityMonster,
            });
            _specs.Add(new Spec
            {
                Name = "FootstepsBehind",
                MinMeter = 30f,
                Cooldown = 100f,
                Weight = 3f,
                Inside = true,
                Outside = true,
                Night = true,
                Ready = CanApproach,
                Run = FootstepsBehind,
            });
            _specs.Add(new Spec
            {
                Name = "PassingSteps",
                MinMeter = 40f,
                Cooldown = 120f,
                Weight = 2f,
                Inside = true,
                Outside = true,
                Night = true,
                Run = PassingSteps,
            });
            _specs.Add(new Spec
            {
                Name = "ScreamIndoor",
                MinMeter = 75f,
                Cooldown = 420f,
                Weight = 1f,
                Inside = true,
                Run = ScreamIndoor,
            });
            _specs.Add(new Spec
            {
                Name = "ScreamOutdoor",
                MinMeter = 65f,
                Cooldown = 420f,
                Weight = 1f,
                Outside = true,
                Night = true,
                Run = ScreamOutdoor,
            });
            // ManualOnly entries are skipped by ChooseSpec, so these two run only from TestEvent
            // or TestNext; their meter, weight and cooldown are left at zero because the automatic
            // pick never reads them.
            _specs.Add(new Spec
            {
                Name = "AmbientIndoor",
                ManualOnly = true,
                Inside = true,
                Run = (PlayerControllerB p) => AmbientTest(p, true),
            });
            _specs.Add(new Spec
            {
                Name = "AmbientOutdoor",
                ManualOnly = true,
                Outside = true,
                Ship = true,
                Run = (PlayerControllerB p) => AmbientTest(p, false),
            });

            // Create the sound folders at load so they are ready to be filled.
            SoundPools.PrepareFolders();
        }

        /// <summary>
        /// Stops any running event and its sounds before the component goes away, then removes a 2D
        /// audition source that is still playing.
        /// </summary>
        private void OnDestroy()
        {
            Abort();
            if (_auditionObject != null)
            {
                Destroy(_auditionObject);
            }
        }

        /// <summary>
        /// The ship flag is checked first, so a player counted as inside the ship is always
        /// Place.Ship even if the factory flag is also set.
        /// </summary>
        internal static Place PlaceOf(PlayerControllerB p)
        {
            if (p.isInHangarShipRoom)
            {
                return Place.Ship;
            }
            return p.isInsideFactory ? Place.Inside : Place.Outside;
        }

        // Manual tests and indoor sounds take any phase; the rest follows the day phase rule.
        private DayPhase PhaseFor(Place place)
        {
            // Otherwise the phase is Night when the outdoor danger reaches the night threshold
            // setting and Day below it, and pools pick clips by that phase.
            if (_manual || place == Place.Inside)
            {
                return DayPhase.Any;
            }
            return FearSources.OutdoorDanger() >= Plugin.SoundsNightDanger.Value
                ? DayPhase.Night
                : DayPhase.Day;
        }

        // ---- Random scheduler ----------------------------------------------

        public void AutoTick(float meter, bool isAlone, PlayerControllerB local)
        {
            // The checks run from cheapest to costliest. The 1-second roll timer is set before the
            // alone, start-delay and cooldown checks, so a failed check still uses up that
            // second's roll.
            if (!Plugin.SoundsEnabled.Value || !Plugin.SoundsAuto.Value)
            {
                return;
            }
            if (IsRunning || local == null)
            {
                return;
            }
            if (Time.unscaledTime < _nextRoll)
            {
                return;
            }
            _nextRoll = Time.unscaledTime + 1f; // one roll per second

            if (!isAlone)
            {
                return; // only while the player is alone
            }
            if (Time.unscaledTime < _startAfter)
            {
                return;
            }
            // The global cooldown counts from the end of the last event, automatic or manual, as
            // recorded by Wrap or Abort.
            if (Time.unscaledTime - _lastAnyEnd < Plugin.SoundsGlobalCooldown.Value)
            {
                return;
            }

            Place place = PlaceOf(local);
            // The chance rises linearly with the meter: with min 0.02 and max 0.1, a meter of 50
            // gives 0.06 per roll, and values above 100 are clamped to the max.
            float chance = Mathf.Lerp(Plugin.SoundsChanceMin.Value, Plugin.SoundsChanceMax.Value,
                Mathf.Clamp01(meter / 100f));
            if (place == Place.Ship)
            {
                chance *= Plugin.SoundsShipChance.Value;
            }
            // Random.value lies in [0,1], so a chance of 1 or more always passes and a chance of 0
            // passes only on an exact 0 roll.
            if (UnityEngine.Random.value > chance)
            {
                return;
            }

            Spec spec = ChooseSpec(meter, local, place);
            if (spec == null)
            {
                return;
            }

            _manual = false;
            Begin(spec, local, "auto: meter " + meter.ToString("F0") + ", " + place);
        }

        // The director's way in: the same checks as AutoTick, without the roll and cooldowns.
        // Returns whether a sound event is running.
        public bool TryAuto(float meter, bool isAlone, PlayerControllerB local)
        {
            if (!Plugin.SoundsEnabled.Value || !Plugin.SoundsAuto.Value)
            {
                return false;
            }
            // Unlike AutoTick there is no per-second roll, no chance test and no global cooldown
            // here; each event's own cooldown still applies inside ChooseSpec.
            if (IsRunning || local == null || !isAlone || Time.unscaledTime < _startAfter)
            {
                return false;
            }
            Place place = PlaceOf(local);
            Spec spec = ChooseSpec(meter, local, place);
            if (spec == null)
            {
                return false;
            }
            _manual = false;
            Begin(spec, local, "director: meter " + meter.ToString("F0") + ", " + place);
            // IsRunning is already true here because Begin stores _routine before Wrap's first
            // step completes.
            return IsRunning;
        }

        /// <summary>
        /// Filters the table by manual flag, place, night rule, meter, disabled list, per-event
        /// cooldown and Ready gate, then makes a weighted random pick. Returns null when nothing
        /// qualifies.
        /// </summary>
        private Spec ChooseSpec(float meter, PlayerControllerB local, Place place)
        {
            List<Spec> eligible = new List<Spec>();
            // Indoors the danger is fixed at 1 and never read, because the night check below only
            // applies outside the facility.
            float danger = place == Place.Inside ? 1f : FearSources.OutdoorDanger();
            for (int i = 0; i < _specs.Count; i++)
            {
                Spec s = _specs[i];
                if (s.ManualOnly)
                {
                    continue;
                }
                if (place == Place.Inside && !s.Inside)
                {
                    continue;
                }
                if (place == Place.Outside && !s.Outside)
                {
                    continue;
                }
                if (place == Place.Ship && !s.Ship)
                {
                    continue;
                }
                // Night events outside or on the ship need the outdoor danger to reach the night
                // threshold setting; indoors they are never held back by it.
                if (place != Place.Inside && s.Night && danger < Plugin.SoundsNightDanger.Value)
                {
                    continue;
                }
                // On the ship the meter threshold does not apply.
                float minMeter = place == Place.Ship ? 0f : s.MinMeter;
                if (meter < minMeter)
                {
                    continue;
                }
                if (IsDisabled(s.Name))
                {
                    continue;
                }
                if (Time.unscaledTime - s.LastEnd < s.Cooldown)
                {
                    continue;
                }
                if (s.Ready != null && !s.Ready(local))
                {
                    continue;
                }
                eligible.Add(s);
            }

            // The last event is dropped only when another one remains, so a lone eligible event
            // may still repeat.
            if (eligible.Count > 1)
            {
                eligible.RemoveAll(x => x.Name == _lastName); // do not repeat the same event twice in a row
            }
            if (eligible.Count == 0)
            {
                return null;
            }

            // Weighted pick.
            float total = 0f;
            for (int i = 0; i < eligible.Count; i++)
            {
                total += eligible[i].Weight;
            }
            // Weighted pick. With weights 4, 3 and 2 the total is 9; a roll of 5.5 becomes 1.5
            // after the first and -1.5 after the second, so the second event is picked.
            float roll = UnityEngine.Random.value * total;
            for (int i = 0; i < eligible.Count; i++)
            {
                roll -= eligible[i].Weight;
                if (roll <= 0f)
                {
                    return eligible[i];
                }
            }
            // Reached only if rounding leaves the roll just above zero after every subtraction;
            // the last entry is then taken.
            return eligible[eligible.Count - 1];
        }

        // Which sounds are turned off, separated with '|'. 'DistantGrowl' switches
        // off both monster events, 'DistantScream' both screams.
        private static bool IsDisabled(string name)
        {
            // The setting is read on each call, so changes apply on the next choice. For example,
            // "DistantGrowl | ScreamIndoor" disables both monster events and the indoor scream.
            string text = Plugin.SoundsDisabledEvents.Value;
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            // Each part is trimmed and compared without case, so spaces around the separators and
            // any capitalisation still match.
            string[] parts = text.Split('|');
            for (int i = 0; i < parts.Length; i++)
            {
                string p = parts[i].Trim();
                if (string.Equals(p, name, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
                if (string.Equals(p, "DistantGrowl", StringComparison.OrdinalIgnoreCase)
                    && (name == "OutdoorMonster" || name == "FacilityMonster"))
                {
                    return true;
                }
                if (string.Equals(p, "DistantScream", StringComparison.OrdinalIgnoreCase)
                    && (name == "ScreamIndoor" || name == "ScreamOutdoor"))
                {
                    return true;
                }
            }
            return false;
        }

        // ---- Ambient environment loop --------------------------------------
        // A constant low layer of the place's own sounds, independent of the
        // event scheduler, timed by the ambient min/max settings.

        public void AmbientTick(float meter, bool isAlone, PlayerControllerB local, bool othersBusy)
        {
            // CheckLevel runs before the enabled checks, so the level change is still passed on to
            // the pools while ambient sounds are switched off.
            if (local == null)
            {
                return;
            }
            CheckLevel();
            if (!Plugin.SoundsEnabled.Value || !Plugin.SoundsAmbient.Value)
            {
                return;
            }
            float now = Time.unscaledTime;
            if (now < _nextAmbient)
            {
                return;
            }
            // When the player has company, something else is busy, an event is running, or the
            // start delay has not passed, the next try is put 3 seconds ahead rather than waiting
            // a full ambient interval.
            if (!isAlone | othersBusy || IsRunning || now < _startAfter)
            {
                _nextAmbient = now + 3f; // busy: try again shortly
                return;
            }

            Place place = PlaceOf(local);
            // The interval is at least 5 seconds and max is never below min, so a bad setting
            // cannot cause a flood or an inverted range.
            float min = Mathf.Max(5f, Plugin.SoundsAmbientMin.Value);
            float max = Mathf.Max(min, Plugin.SoundsAmbientMax.Value);
            // A higher meter shortens the gap and the ship lengthens it. With min 20, max 40 and a
            // meter of 100, the gap is 12 to 24 s; on the ship it is 19.2 to 38.4 s.
            float factor = Mathf.Lerp(1f, 0.6f, Mathf.Clamp01(meter / 100f));
            if (place == Place.Ship)
            {
                factor *= 1.6f; // rare on the ship
            }
            // The next time is set before playing, so an ambient sound that finds no clip still
            // waits the full interval.
            _nextAmbient = now + UnityEngine.Random.Range(min, max) * factor;
            PlayAmbient(local, place, false);
        }

        // One ambient sound around the player; returns how long to wait for it.
        private float PlayAmbient(PlayerControllerB local, Place place, bool manual)
        {
            // Alive also fails when the camera is missing, so a missing gameplay camera makes this
            // return 0 without playing anything.
            Transform cam = local.gameplayCamera != null ? local.gameplayCamera.transform : null;
            if (!Alive(local, cam))
            {
                return 0f;
            }
            bool inside = place == Place.Inside;
            bool ship = place == Place.Ship;
            // Manual tests ignore the disabled list and use DayPhase.Any, so a tester can hear a
            // sound that the automatic loop would never play.
            if (!manual && IsDisabled(inside ? "AmbientIndoor" : "AmbientOutdoor"))
            {
                return 0f;
            }

            // Both indoor and ship ambience come from their pools, and the ship uses the outdoor
            // pool.
            DayPhase phase = manual ? DayPhase.Any : PhaseFor(place);
            PoolSound sound = SoundPools.Pick(inside ? PoolId.AmbientIndoor : PoolId.AmbientOutdoor, phase);
            if (sound == null)
            {
                return 0f;
            }
            AudioClip clip = sound.GetClip();
            if (clip == null)
            {
                return 0f;
            }

            // Anywhere around the player.
            Vector3 dir = RotateYaw(Vector3.forward, UnityEngine.Random.Range(0f, 360f));
            // Indoors the sound is 5 to 16 m away and outside 12 to 32 m. Sounds marked Distant
            // always come from 18 to 30 m.
            float dist = inside
                ? UnityEngine.Random.Range(5f, 16f)
                : UnityEngine.Random.Range(12f, 32f);
            if (sound.Distant)
            {
                dist = UnityEngine.Random.Range(18f, 30f);
            }
            float height = inside
                ? UnityEngine.Random.Range(0.3f, 2.4f)
                : UnityEngine.Random.Range(0.5f, 3f);
            Vector3 pos = local.transform.position + dir * dist + Vector3.up * height;

            // Distant sounds are dull, the ship's hull muffles the rest.
            float lowPass;
            if (sound.Distant)
            {
                lowPass = 900f;
            }
            else if (ship)
            {
                lowPass = 1400f;
            }
            else if (inside)
            {
                // Metal through bulkheads is often dull, sometimes sharp in a corridor.
                lowPass = UnityEngine.Random.value < 0.5f
                    ? 0f
                    : UnityEngine.Random.Range(2500f, 9000f);
            }
            else
            {
                lowPass = UnityEngine.Random.Range(3000f, 12000f);
            }

            // A constant background layer, deliberately quieter than an event.
            float volume = Plugin.SoundsAmbientVolume.Value * (ship ? 0.7f : 1f);
            Plugin.Log.LogInfo("Ambient (" + place + "): " + sound.Label);
            PlayPool(sound, pos, volume, UnityEngine.Random.Range(0.94f, 1.06f),
                lowPass, dist + 18f, 8f);
            // Only AmbientTest uses this wait; it is capped at the same 8 seconds after which
            // PlayPool fades long clips.
            return Mathf.Min(clip.length, 8f);
        }

        /// <summary>
        /// With indoor set the sound is always chosen as inside, wherever the player is. Otherwise
        /// it is ship or outdoor ambience depending on the ship flag. The coroutine waits for the
        /// clip so the test counts as running until it ends.
        /// </summary>
        private IEnumerator AmbientTest(PlayerControllerB local, bool indoor)
        {
            Place place = indoor ? Place.Inside : (local.isInHangarShipRoom ? Place.Ship : Place.Outside);
            float wait = PlayAmbient(local, place, true);
            if (wait > 0f)
            {
                yield return new WaitForSeconds(wait);
            }
        }

        // On a new level, make sure the bank is built and let the pools know.
        private void CheckLevel()
        {
            // Runs at most every 5 seconds. A new planet name is only accepted once the bank
            // builds, so a failed build is retried on the next check instead of being skipped for
            // that level.
            if (Time.unscaledTime < _nextLevelCheck)
            {
                return;
            }
            _nextLevelCheck = Time.unscaledTime + 5f;
            RoundManager rm = RoundManager.Instance;
            if (rm == null)
            {
                return;
            }
            string planet = GameReflection.GetString(
                GameReflection.Get(rm, "currentLevel"), "PlanetName");
            // An empty name or the same planet returns early, so the pools are told about each
            // level only once per change.
            if (string.IsNullOrEmpty(planet) || planet == _lastLevel)
            {
                return;
            }
            if (!SoundBank.EnsureBuilt())
            {
                return;
            }
            _lastLevel = planet;
            SoundPools.OnNewLevel(planet);
        }

        // ---- Manual test ---------------------------------------------------

        public bool TestEvent(string name, PlayerControllerB local, out string error)
        {
            error = null;
            // A second call while something is running acts as a stop toggle: it aborts the event
            // and reports "stopped" instead of starting a new one.
            if (IsRunning)
            {
                Abort();
                error = "stopped";
                return false;
            }
            for (int i = 0; i < _specs.Count; i++)
            {
                if (_specs[i].Name != name)
                {
                    continue;
                }
                // The Ready gate is checked here to give a clear message. Begin does not check it,
                // and the automatic choice is skipped.
                if (_specs[i].Ready != null && !_specs[i].Ready(local))
                {
                    error = "no free space around you (walls everywhere), step away from the wall";
                    return false;
                }
                _manual = true;
                return Begin(_specs[i], local, "manual test");
            }
            error = "unknown event";
            return false;
        }

        public bool TestNext(PlayerControllerB local, out string name, out string error)
        {
            name = null;
            error = null;
            if (IsRunning)
            {
                Abort();
                error = "stopped";
                return false;
            }
            List<string> skipped = new List<string>();
            // Advances through the table, ManualOnly entries included, and skips events whose
            // Ready gate fails. After one full lap with every event skipped it reports the error.
            // The index stays where it stopped, so the next call continues from there.
            for (int attempt = 0; attempt < _specs.Count; attempt++)
            {
                _testIndex = (_testIndex + 1) % _specs.Count;
                Spec s = _specs[_testIndex];
                if (s.Ready != null && !s.Ready(local))
                {
                    skipped.Add(s.Name);
                    continue;
                }
                name = s.Name;
                if (skipped.Count > 0)
                {
                    string names = string.Join(", ", skipped.ToArray());
                    name = name + " (skipped, no free space: " + names + ")";
                    Plugin.Log.LogInfo("Sound test: skipped events without free space: " + names + ".");
                }
                _manual = true;
                return Begin(s, local, "manual test");
            }
            error = "no free space around you (walls everywhere)";
            return false;
        }

        // ---- Audition: listen to every clip of the bank ---------------------
        // Plays each clip of the bank in turn, with its key on screen.

        public void AuditionNext()
        {
            // Build the bank on demand if it is still empty.
            if (!SoundBank.EnsureBuilt())
            {
                ParanoiaDirector.Tip("Paranoia", "Sound bank is empty - join a round first");
                return;
            }
            // The index wraps around the bank and entries without a clip are skipped. If none has
            // a clip, the loop ends without playing or showing anything.
            IList<SoundBank.Entry> all = SoundBank.All;
            int count = all.Count;
            for (int attempt = 0; attempt < count; attempt++)
            {
                _auditionIndex = (_auditionIndex + 1) % count;
                SoundBank.Entry e = all[_auditionIndex];
                if (e.Clip == null)
                {
                    continue;
                }
                _auditionEntry = e;
                PlayAudition(e.Clip);
                // The tip shows a 1-based position, the tags or "-", and a BANNED mark, with the
                // entry key as its body; the log line also shows the entry's Field.
                string tags = e.Tags.Count > 0 ? string.Join(",", new List<string>(e.Tags).ToArray()) : "-";
                string banned = SoundBank.IsBanned(e) ? " BANNED" : "";
                ParanoiaDirector.Tip((_auditionIndex + 1) + "/" + count + " [" + tags + "]" + banned, e.Key);
                Plugin.Log.LogInfo("Audition " + (_auditionIndex + 1) + "/" + count + " [" + tags + "] " + e.Key
                    + " (" + e.Field + ")");
                return;
            }
        }

        // Ban the clip currently on screen and stop it.
        public void BanAudition()
        {
            if (_auditionEntry == null)
            {
                ParanoiaDirector.Tip("Paranoia", "Nothing to ban: play a sound with the audition key first");
                return;
            }
            // The entry is passed to SoundBank.Ban and the current audition source is stopped. A
            // later AuditionNext still lands on this entry, and its tip then shows BANNED.
            SoundBank.Ban(_auditionEntry);
            if (_auditionObject != null)
            {
                Destroy(_auditionObject);
            }
            ParanoiaDirector.Tip("Paranoia", "Banned: " + _auditionEntry.Key);
            Plugin.Log.LogInfo("Banned clip: " + _auditionEntry.Key);
        }

        /// <summary>
        /// Plays a clip as a flat 2D sound at the main volume setting, outside the event volume and
        /// the _live list, so Abort does not cut it. Each call replaces the previous audition
        /// source.
        /// </summary>
        private void PlayAudition(AudioClip clip)
        {
            if (_auditionObject != null)
            {
                Destroy(_auditionObject);
            }
            _auditionObject = new GameObject("ParanoiaAudition");
            AudioSource src = _auditionObject.AddComponent<AudioSource>();
            src.clip = clip;
            src.volume = Mathf.Clamp01(Plugin.Volume.Value);
            src.spatialBlend = 0f;
            src.playOnAwake = false;
            src.Play();
            // The object destroys itself after the clip length, capped at 15 seconds, plus 0.3 s,
            // so auditioning very long tracks stops on its own.
            Destroy(_auditionObject, Mathf.Min(clip.length, 15f) + 0.3f);
        }

        // ---- Runner --------------------------------------------------------

        private bool Begin(Spec spec, PlayerControllerB local, string reason)
        {
            // Begin does not check cooldowns or the Ready gate; callers do that. It returns false
            // only when an event already runs or there is no player.
            if (IsRunning || local == null)
            {
                return false;
            }
            Plugin.Log.LogInfo("Phantom sound: " + spec.Name + " (" + reason + ")");
            _routine = StartCoroutine(Wrap(spec, local));
            return true;
        }

        private IEnumerator Wrap(Spec spec, PlayerControllerB local)
        {
            // One frame first: a sound that ends before its first yield would otherwise run the
            // finally below before Begin stores _routine, and IsRunning would stay true for good.
            yield return null;
            try
            {
                IEnumerator inner = spec.Run(local);
                while (inner.MoveNext())
                {
                    yield return inner.Current;
                }
            }
            finally
            {
                // The finally runs when the inner routine finishes or breaks early. It records the
                // end time for the event's cooldown, the global cooldown and the no-repeat rule,
                // and clears the running state.
                spec.LastEnd = Time.unscaledTime;
                _lastAnyEnd = Time.unscaledTime;
                _lastName = spec.Name;
                _routine = null;
                _manual = false;
            }
        }

        /// <summary>
        /// Besides stopping the runner, it sets the global end time so the automatic scheduler
        /// waits its cooldown after a stop. Every sound started through Play is destroyed. Sources
        /// that FadeAndStop is still timing simply end when their object disappears.
        /// </summary>
        public void Abort()
        {
            if (_routine != null)
            {
                StopCoroutine(_routine);
                _routine = null;
                _lastAnyEnd = Time.unscaledTime;
            }
            _manual = false;
            for (int i = 0; i < _live.Count; i++)
            {
                if (_live[i] != null)
                {
                    Destroy(_live[i]);
                }
            }
            _live.Clear();
        }

        /// <summary>
        /// Every event sound goes through here, so the event volume setting scales them all and
        /// Abort can find them. A null clip plays nothing and returns null.
        /// </summary>
        private AudioSource Play(AudioClip clip, Vector3 position, float volume, float pitch, float lowPassHz, float maxDistance)
        {
            if (clip == null)
            {
                return null;
            }
            AudioSource src = TestSounds.Play3D(clip, position, volume * Plugin.SoundsVolume.Value, pitch, lowPassHz, maxDistance);
            if (src != null)
            {
                _live.RemoveAll(delegate (GameObject g) { return g == null; });
                _live.Add(src.gameObject);
            }
            return src;
        }

        // ---- Bank sounds ----------------------------------------------------
        // Next footstep clip of a step set: the player's own steps, a monster's
        // steps short enough for a cadence, or one of the set's own clips.

        private UnityEngine.AudioClip NextStep(StepSet set, PlayerControllerB local, UnityEngine.AudioClip last)
        {
            UnityEngine.AudioClip clip = null;
            if (set.Player)
            {
                clip = SoundBank.PlayerStep(local, last);
            }
            else if (set.Monster != null)
            {
                // Up to four monster steps are drawn, and the first one no longer than 1.5 s is
                // kept. If all four are longer, or none is found, the clip stays null and the
                // fallback is used.
                for (int i = 0; i < 4; i++)
                {
                    SoundBank.Entry e = SoundBank.Pick("step", false, set.Monster, last);
                    if (e != null && e.Clip != null)
                    {
                        clip = e.Clip;
                        if (clip.length <= 1.5f)
                        {
                            break;
                        }
                        clip = null; // a monster shuffle too long for a cadence
                    }
                }
            }
            else if (set.Clips.Count > 0)
            {
                // A named set: pick at random, avoiding the last clip.
                for (int t = 0; t < 3; t++)
                {
                    // Up to three draws avoid repeating the last clip. A set with one clip accepts
                    // it at once, and after three misses the last draw is kept even if it repeats.
                    clip = set.Clips[UnityEngine.Random.Range(0, set.Clips.Count)];
                    if (clip != last || set.Clips.Count == 1)
                    {
                        break;
                    }
                }
            }
            // Every branch can end without a clip, so this fallback means the caller always gets a
            // clip to play.
            if (clip == null)
            {
                // Generated fallback when nothing else was found.
                clip = TestSounds.Thud;
            }
            return clip;
        }

        // ---- Sounds ----------------------------------------------------------

        // Footsteps walking up behind the player and stopping at about 3 m. They
        // come from a direction with a free run, so walls make them start closer
        // instead of inside one. They stop if the player looks that way.
        private IEnumerator FootstepsBehind(PlayerControllerB local)
        {
            Transform cam = local.gameplayCamera.transform;

            Vector3 direction;
            float clear;
            // The Ready gate already checked for free space, but it is checked again here because
            // the player may have moved during Wrap's first frame.
            if (!FindApproach(local, cam, out direction, out clear))
            {
                Plugin.Log.LogInfo("FootstepsBehind: no free space around the player (walls), skipped.");
                yield break;
            }
            // A step set for the place the player is in.
            StepSet set = SoundPools.PickSteps(PlaceOf(local), false);
            Vector3 side = Vector3.Cross(Vector3.up, direction);
            // Random.Range with ints excludes the upper bound, hence the +1 so StepsMax itself can
            // occur.
            int steps = UnityEngine.Random.Range(set.StepsMin, set.StepsMax + 1);
            // The start stays 1 m short of the wall but never under 4 m: with 14 m free it is 9 to
            // 12 m, with 6 m free it is 5 m, and with 5 m free it is 4 m.
            float startDist = Mathf.Max(4f, Mathf.Min(UnityEngine.Random.Range(9f, 12f), clear - 1f));
            float endDist = UnityEngine.Random.Range(2.5f, 3.5f);
            // The end stays at least 1.5 m closer than the start so the steps still approach: a
            // start of 4 m and a drawn end of 3 m gives max(2, 2.5) = 2.5 m.
            if (endDist > startDist - 1.5f)
            {
                endDist = Mathf.Max(2f, startDist - 1.5f);
            }
            float interval = UnityEngine.Random.Range(set.IntervalMin, set.IntervalMax);
            Plugin.Log.LogInfo("FootstepsBehind: " + set.Label + ", " + steps + " steps, from "
                + startDist.ToString("F1") + " m (free space " + clear.ToString("F1") + " m).");

            AudioClip last = null;
            for (int i = 0; i < steps; i++)
            {
                if (!Alive(local, cam))
                {
                    yield break;
                }
                // t runs from 0 on the first step to 1 on the last, and a single step is placed
                // straight at the end distance.
                float t = steps > 1 ? i / (float)(steps - 1) : 1f;
                float dist = Mathf.Lerp(startDist, endDist, t);
                Vector3 pos = local.transform.position + direction * dist
                    + side * (i % 2 == 0 ? 0.15f : -0.15f);

                // A 45° view test at head height; the steps stop as soon as the player turns
                // toward them.
                if (TestSounds.IsLookingAt(cam, pos + Vector3.up, 45f))
                {
                    Plugin.Log.LogInfo("FootstepsBehind: stopped, the player looked that way.");
                    yield break;
                }

                AudioClip clip = NextStep(set, local, last);
                last = clip;
                float pitch = UnityEngine.Random.Range(set.PitchMin, set.PitchMax);
                // Near steps are louder and brighter. Over the walk, volume goes from 0.35 to 1
                // times the set gain and the low-pass cutoff from 3000 to 22000 Hz.
                float lowPass = Mathf.Lerp(3000f, 22000f, t); // duller when far
                Play(clip, pos,
                    Mathf.Lerp(0.35f, 1f, t) * set.Gain,
                    pitch,
                    lowPass,
                    35f);

                // The gap between steps is waited frame by frame instead of with WaitForSeconds,
                // so the look and death checks can end the scene within a frame.
                float wait = interval;
                while (wait > 0f)
                {
                    if (!Alive(local, cam))
                    {
                        yield break;
                    }
                    // This look test uses the step's distance without the left-right sway; the
                    // player's current position is used, so it follows them if they move.
                    if (TestSounds.IsLookingAt(cam, local.transform.position + direction * dist
                        + Vector3.up, 45f))
                    {
                        Plugin.Log.LogInfo("FootstepsBehind: stopped, the player looked that way.");
                        yield break;
                    }
                    wait -= Time.deltaTime;
                    yield return null;
                }
            }
        }

        // Footsteps walking by fast to one side, muffled when a wall is in between.
        private IEnumerator PassingSteps(PlayerControllerB local)
        {
            Transform cam = local.gameplayCamera.transform;
            Vector3 forward = cam.forward;
            forward.y = 0f;
            // When the camera looks almost straight up or down, its flattened forward is near
            // zero, so the body's forward is used instead.
            if (forward.sqrMagnitude < 0.01f)
            {
                forward = local.transform.forward;
            }
            forward.Normalize();
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            // The walk passes 5 to 8 m to the left or right, chosen by a coin flip, along a line
            // fixed at the player's position when the event starts.
            float lateral = UnityEngine.Random.Range(5f, 8f) * (UnityEngine.Random.value < 0.5f ? 1f : -1f);
            Vector3 origin = local.transform.position;

            // Faster than the approach.
            StepSet set = SoundPools.PickSteps(PlaceOf(local), true);
            int steps = UnityEngine.Random.Range(set.StepsMin, set.StepsMax + 1);
            // The set's interval is cut to 55% with a floor of 0.22 s: an interval of 0.6 s
            // becomes 0.33 s, and one of 0.3 s becomes 0.22 s.
            float interval = Mathf.Max(0.22f, UnityEngine.Random.Range(set.IntervalMin, set.IntervalMax) * 0.55f);
            Plugin.Log.LogInfo("PassingSteps: " + set.Label + ", " + steps + " steps.");

            AudioClip last = null;
            for (int i = 0; i < steps; i++)
            {
                if (!Alive(local, cam))
                {
                    yield break;
                }
                float t = steps > 1 ? i / (float)(steps - 1) : 1f;
                // The steps walk from 6 m behind to 9 m ahead of the starting point, parallel to
                // the player's view.
                Vector3 pos = origin + forward * Mathf.Lerp(-6f, 9f, t) + right * lateral;

                // The line of sight is tested with the wall-only mask, from chest height to just
                // above the step; a hit makes that step quieter and muffled.
                bool behindWall = Physics.Linecast(local.transform.position + Vector3.up * 1.4f,
                    pos + Vector3.up, ProbeMask(), QueryTriggerInteraction.Ignore);

                AudioClip clip = NextStep(set, local, last);
                last = clip;
                // Player steps use a fixed higher pitch and other sets draw from their own range.
                float pitch = set.Player ? 1.12f : UnityEngine.Random.Range(set.PitchMin, set.PitchMax);
                Play(clip, pos,
                    (behindWall ? 0.5f : 0.8f) * set.Gain,
                    pitch,
                    behindWall ? 1500f : 9000f,
                    35f);

                yield return new WaitForSeconds(interval * UnityEngine.Random.Range(0.9f, 1.1f));
            }
        }

        // ---- Pool-based events ----------------------------------------------
        // Monsters and screams, drawn from the sound pools.

        // A monster sound far away in any direction, duller on the ship.
        private IEnumerator OutdoorMonster(PlayerControllerB local)
        {
            Place place = PlaceOf(local);
            PoolSound s = SoundPools.Pick(PoolId.OutdoorMonsters, PhaseFor(place));
            if (s == null)
            {
                yield break;
            }
            AudioClip clip = s.GetClip();
            if (clip == null)
            {
                yield break;
            }

            bool ship = place == Place.Ship;
            // The sound comes from any direction at 28 to 48 m. On the ship it is quieter and cut
            // lower at 700 Hz, and clips longer than 9 s are faded out.
            Vector3 direction = RotateYaw(Vector3.forward, UnityEngine.Random.Range(0f, 360f));
            float dist = UnityEngine.Random.Range(28f, 48f);
            Vector3 pos = local.transform.position + direction * dist + Vector3.up * 1.5f;
            Plugin.Log.LogInfo("OutdoorMonster: " + s.Label + (ship ? " (muffled, on the ship)" : ""));
            PlayPool(s, pos,
                ship ? 0.5f : 0.7f,
                UnityEngine.Random.Range(0.92f, 1.05f),
                ship ? 700f : 1800f,
                dist + 22f, 9f);
            yield return new WaitForSeconds(Mathf.Min(clip.length, 9f));
        }

        /// <summary>
        /// Pool sounds marked Near play quietly 1.8 to 3 m behind the player, within ±35°. All
        /// others play 14 to 24 m away in any direction, muffled at 1400 Hz. Either way the
        /// coroutine waits for the clip, up to the fade limit, so the event counts as running until
        /// then.
        /// </summary>
        private IEnumerator FacilityMonster(PlayerControllerB local)
        {
            PoolSound s = SoundPools.Pick(PoolId.FacilityMonsters, DayPhase.Any);
            if (s == null)
            {
                yield break;
            }
            AudioClip clip = s.GetClip();
            if (clip == null)
            {
                yield break;
            }

            Transform cam = local.gameplayCamera.transform;
            if (s.Near)
            {
                // Close, just behind the player.
                Vector3 dir = RotateYaw(BackDirection(local, cam), UnityEngine.Random.Range(-35f, 35f));
                Vector3 at = local.transform.position + dir * UnityEngine.Random.Range(1.8f, 3f)
                    + Vector3.up * 1.4f;
                Plugin.Log.LogInfo("FacilityMonster (close behind): " + s.Label);
                PlayPool(s, at, 0.4f, UnityEngine.Random.Range(0.8f, 0.95f), 0f, 20f, 6f);
                yield return new WaitForSeconds(Mathf.Min(clip.length, 6f));
            }
            else
            {
                // Further away in any direction, dull as if through walls.
                Vector3 direction = RotateYaw(Vector3.forward, UnityEngine.Random.Range(0f, 360f));
                float dist = UnityEngine.Random.Range(14f, 24f);
                Vector3 pos = local.transform.position + direction * dist + Vector3.up * 1.2f;
                // Clips over 20 s are allowed 12 s before the fadeout and shorter ones 8 s; the
                // wait below uses the same limit.
                float wait = clip.length > 20f ? 12f : 8f;
                Plugin.Log.LogInfo("FacilityMonster: " + s.Label);
                PlayPool(s, pos,
                    0.6f,
                    UnityEngine.Random.Range(0.9f, 1.05f),
                    1400f,
                    45f,
                    wait);
                yield return new WaitForSeconds(Mathf.Min(clip.length, wait));
            }
        }

        /// <summary>
        /// Both screams share Scream and differ only in the pool, which also sets the distance and
        /// filter below.
        /// </summary>
        private IEnumerator ScreamIndoor(PlayerControllerB local)
        {
            return Scream(local, PoolId.ScreamsIndoor);
        }

        private IEnumerator ScreamOutdoor(PlayerControllerB local)
        {
            return Scream(local, PoolId.ScreamsOutdoor);
        }

        /// <summary>
        /// The day phase applies only outside or on the ship, since PhaseFor gives DayPhase.Any
        /// indoors. The scream plays 22 to 30 m away indoors or 30 to 45 m outside, and quieter and
        /// duller on the ship.
        /// </summary>
        private IEnumerator Scream(PlayerControllerB local, PoolId pool)
        {
            Place place = PlaceOf(local);
            PoolSound s = SoundPools.Pick(pool, PhaseFor(place));
            if (s == null)
            {
                yield break;
            }
            AudioClip clip = s.GetClip();
            if (clip == null)
            {
                yield break;
            }

            // ScreamIndoor is only Inside in the table, so this ship flag can only be true for the
            // outdoor scream.
            bool ship = place == Place.Ship;
            bool indoor = pool == PoolId.ScreamsIndoor;
            Vector3 direction = RotateYaw(Vector3.forward, UnityEngine.Random.Range(0f, 360f));
            float dist = indoor ? UnityEngine.Random.Range(22f, 30f) : UnityEngine.Random.Range(30f, 45f);
            Vector3 pos = local.transform.position + direction * dist + Vector3.up * 1.2f;
            Plugin.Log.LogInfo((indoor ? "ScreamIndoor: " : "ScreamOutdoor: ") + s.Label);
            PlayPool(s, pos,
                ship ? 0.35f : 0.5f,
                UnityEngine.Random.Range(0.92f, 1.02f),
                ship ? 800f : (indoor ? 1500f : 1800f),
                dist + 30f, 8f);
            yield return new WaitForSeconds(Mathf.Min(clip.length, 8f));
        }

        // Play a pool sound at a position; clips longer than maxSeconds are
        // faded out after that time.
        private AudioSource PlayPool(PoolSound sound, Vector3 position, float volume, float pitch,
            float lowPassHz, float maxDistance, float maxSeconds)
        {
            AudioClip clip = sound == null ? null : sound.GetClip();
            if (clip == null)
            {
                return null;
            }

            AudioSource src = Play(clip, position, volume, pitch, lowPassHz, maxDistance);
            // The played length is the clip length divided by the pitch, with the pitch floored at
            // 0.1. A 20 s clip at pitch 1 with maxSeconds 8 is over 8.5 s, so it plays 8 s and
            // then fades; a 8.3 s clip plays out in full.
            if (src != null && clip.length / Mathf.Max(0.1f, pitch) > maxSeconds + 0.5f)
            {
                // Long tracks get a short fadeout rather than a hard cut.
                StartCoroutine(FadeAndStop(src, maxSeconds));
            }
            return src;
        }

        /// <summary>
        /// Waits the given time frame by frame, then lowers the volume linearly to zero over 1.2 s
        /// and destroys the object. It ends quietly if the source was destroyed first, for example
        /// by Abort.
        /// </summary>
        private IEnumerator FadeAndStop(AudioSource src, float after)
        {
            float t = 0f;
            while (src != null && t < after)
            {
                t += Time.deltaTime;
                yield return null;
            }
            if (src == null)
            {
                yield break;
            }
            // The fade starts from the volume at this moment, so it takes in any volume the source
            // was started with.
            float start = src.volume;
            float f = 0f;
            while (src != null && f < 1.2f)
            {
                f += Time.deltaTime;
                src.volume = start * Mathf.Clamp01(1f - f / 1.2f);
                yield return null;
            }
            if (src != null)
            {
                Destroy(src.gameObject);
            }
        }

        // ---- Geometry / validity ---------------------------------------------

        private static bool Alive(PlayerControllerB local, Transform cam)
        {
            if (local == null || cam == null)
            {
                return false;
            }
            // Events stop when the player is not controlled or is dead, and also while
            // StartOfRound reports inShipPhase. With no StartOfRound instance that last check is
            // skipped.
            if (!local.isPlayerControlled || local.isPlayerDead)
            {
                return false;
            }
            StartOfRound sor = StartOfRound.Instance;
            return sor == null || !sor.inShipPhase;
        }

        /// <summary>
        /// The direction behind the view, flattened to the ground plane. If the camera points
        /// almost straight up or down, the body's backward is used instead, so the result is never
        /// a zero vector.
        /// </summary>
        private static Vector3 BackDirection(PlayerControllerB local, Transform cam)
        {
            Vector3 back = -cam.forward;
            back.y = 0f;
            if (back.sqrMagnitude < 0.01f)
            {
                back = -local.transform.forward;
            }
            return back.normalized;
        }

        /// <summary>
        /// Positive degrees turn the vector around the world up axis, so applied to forward a
        /// random 0 to 360 gives any horizontal direction.
        /// </summary>
        private static Vector3 RotateYaw(Vector3 direction, float degrees)
        {
            return Quaternion.AngleAxis(degrees, Vector3.up) * direction;
        }

        // Walls only: players must not count as a wall.
        private int ProbeMask()
        {
            // Zero means the mask is not built yet. If none of the named layers exist, GetMask
            // returns 0 and every layer is used, so the probes still hit something.
            if (_probeMask == 0)
            {
                int mask = LayerMask.GetMask("Default", "Room", "Colliders", "MiscLevelGeometry",
                    "Terrain", "Railing");
                _probeMask = mask != 0 ? mask : ~0;
            }
            return _probeMask;
        }

        // Free distance along a direction at chest height, up to max.
        private float ClearDistance(Vector3 origin, Vector3 direction, float max)
        {
            RaycastHit hit;
            // Triggers are ignored so trigger volumes do not count as walls. Without a hit the
            // full max is returned, so results are capped at max.
            if (Physics.Raycast(origin, direction, out hit, max, ProbeMask(), QueryTriggerInteraction.Ignore))
            {
                return hit.distance;
            }
            return max;
        }

        // The directions a footstep scene can be played from must have a run of
        // free space. The direction is picked at random among the free ones,
        // weighted to the sound coming from behind.
        private bool FindApproach(PlayerControllerB local, Transform cam, out Vector3 direction, out float clear)
        {
            direction = Vector3.zero;
            clear = 0f;
            if (local == null || cam == null)
            {
                return false;
            }
            // Rays start 1.2 m above the player's feet and are measured from the flattened
            // backward direction.
            Vector3 back = BackDirection(local, cam);
            Vector3 origin = local.transform.position + Vector3.up * 1.2f;
            // Seven directions from straight behind out to 100° on each side, with the most weight
            // behind: 0° has weight 3, ±35° 2, ±70° 1.2 and ±100° 0.8.
            float[] angles = { 0f, 35f, -35f, 70f, -70f, 100f, -100f };
            float[] weights = { 3f, 2f, 2f, 1.2f, 1.2f, 0.8f, 0.8f };
            const float probe = 14f;
            const float minClear = 5f; // the first step can be 4 m and they need room

            Vector3[] dirs = new Vector3[angles.Length];
            float[] distances = new float[angles.Length];
            float total = 0f;
            for (int i = 0; i < angles.Length; i++)
            {
                dirs[i] = RotateYaw(back, angles[i]);
                distances[i] = ClearDistance(origin, dirs[i], probe);
                // A direction counts only with at least 5 m free out of the 14 m probe;
                // FootstepsBehind needs that room to start its walk at 4 m or more.
                if (distances[i] >= minClear)
                {
                    total += weights[i];
                }
            }
            // No free direction gives no footstep scene; CanApproach reports this as not ready.
            if (total <= 0f)
            {
                return false;
            }

            // Weighted pick among the directions that do have a run of free space.
            float roll = UnityEngine.Random.value * total;
            // The chosen index follows each free direction as the roll is used up. If rounding
            // keeps the roll above zero, the last free direction is kept.
            int chosen = -1;
            for (int i = 0; i < angles.Length; i++)
            {
                if (distances[i] < minClear)
                {
                    continue;
                }
                chosen = i;
                roll -= weights[i];
                if (roll <= 0f)
                {
                    break;
                }
            }
            // With a positive total at least one direction is free, so this holds only if that
            // were not the case.
            if (chosen < 0)
            {
                return false;
            }
            direction = dirs[chosen];
            clear = distances[chosen];
            return true;
        }

        // Ready gate for the behind-steps: a free approach direction exists.
        private bool CanApproach(PlayerControllerB local)
        {
            // A missing camera counts as not ready, so ChooseSpec and the tests skip
            // FootstepsBehind before it would read the camera.
            if (local == null || local.gameplayCamera == null)
            {
                return false;
            }
            Vector3 direction;
            float clear;
            // Each call runs seven raycasts, and the result is thrown away; FootstepsBehind runs
            // the probe again when it starts.
            return FindApproach(local, local.gameplayCamera.transform, out direction, out clear);
        }
    }
}
