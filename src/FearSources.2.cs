/*
 * Works out the player's fear inputs. Update runs Scan at most every 0.2 s over spawned enemies
 * and dead teammates. Scan sets the monster and corpse rates, the chase and event-block flags and
 * a status summary, and returns a one-off jump for bodies not seen before. Scan also sets
 * _engaged, which Update then uses to hold or drain the after-chase timer behind AfterRate. All
 * game members are read through GameReflection, so a missing member falls back to a default
 * instead of throwing, and the static helpers turn the game clock into a 0-1 outdoor danger curve.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace ParanoiaMod
{
    // Fear from the things around the player: teammates' bodies in view, monsters near and out of sight,
    // the ebb of fear once a chase is over, and the more ominous night.
    internal sealed class FearSources
    {
        /// <summary>
        /// Instance IDs of body GameObjects already counted, so each body gives its jump once; only
        /// Reset clears this set.
        /// </summary>
        private readonly HashSet<int> _seenBodies = new HashSet<int>();
        /// <summary>
        /// Time.time at which the next scan may run; between scans the rates, flags and summary
        /// keep their last values.
        /// </summary>
        private float _nextScan;
        /// <summary>
        /// Seconds of lingering fear left; refilled to FearAfterChaseSeconds while engaged and
        /// drained by dt once disengaged.
        /// </summary>
        private float _afterglow;
        /// <summary>
        /// Set by Scan when the player is chased or a visible monster is within 12 m; Update reads
        /// it to decide whether to refill the afterglow.
        /// </summary>
        private bool _engaged;
        /// <summary>
        /// Chase state from the previous scan, compared with the new one so the chase log lines
        /// fire only on a change.
        /// </summary>
        private bool _wasChased;
        /// <summary>
        /// Cached layer mask; 0 means not built yet.
        /// </summary>
        private int _sightMask;

        public float MonsterRate { get; private set; }
        public float CorpseRate { get; private set; }
        public float AfterRate { get; private set; }
        public bool Chased { get; private set; }
        /// <summary>True when a monster is interested in the player and the events should wait for a better moment.</summary>
        public bool EventsBlocked { get; private set; }
        /// <summary>
        /// Counts distinct bodies seen since the last Reset, not the bodies currently in view.
        /// </summary>
        public int BodiesSeen { get { return _seenBodies.Count; } }
        public string Summary { get; private set; }

        public FearSources()
        {
            Summary = "";
        }

        /// <summary>
        /// Full reset that also forgets seen bodies and the afterglow; Calm alone keeps both.
        /// </summary>
        public void Reset()
        {
            _seenBodies.Clear();
            Calm();
            _afterglow = 0f;
            _engaged = false;
            _wasChased = false;
        }

        /// <summary>
        /// Zeroes only the public outputs, so a disabled or failed tick does not forget which
        /// bodies were already counted or how much afterglow is left.
        /// </summary>
        public void Calm()
        {
            MonsterRate = 0f;
            CorpseRate = 0f;
            AfterRate = 0f;
            Chased = false;
            EventsBlocked = false;
            Summary = "";
        }

        // An instant paranoia jump when a teammate's body newly comes into view (each body counted once until reset).
        public float Update(PlayerControllerB local, StartOfRound round, float dt)
        {
            // This early return also skips the afterglow step below, so the after-chase timer
            // pauses rather than drains while fear is off.
            if (!Plugin.FearEnabled.Value || local == null || round == null)
            {
                Calm();
                return 0f;
            }

            float jump = 0f;
            if (Time.time >= _nextScan)
            {
                // Example: a scan at 10.00 s blocks the next one until 10.20 s, so at 60 frames
                // per second about one frame in twelve scans.
                _nextScan = Time.time + 0.2f;
                // If Scan throws, Calm zeroes the outputs and this tick returns no jump; the next
                // scan still comes 0.2 s later.
                try { jump = Scan(local, round); }
                catch (Exception ex) { Plugin.Log.LogWarning("Fear scan failed: " + ex.Message); Calm(); }
            }

            // _engaged comes from the latest scan, so it keeps refilling the timer on the frames
            // between scans too.
            if (_engaged)
            {
                _afterglow = Plugin.FearAfterChaseSeconds.Value;
                AfterRate = 0f;
            }
            else if (_afterglow > 0f)
            {
                // Example: with FearAfterChaseSeconds at 10 and dt 0.02, the timer reaches zero
                // after 500 frames; until then AfterRate holds the full FearAfterChaseRise.
                _afterglow = Mathf.Max(0f, _afterglow - dt);
                AfterRate = _afterglow > 0f ? Plugin.FearAfterChaseRise.Value : 0f;
            }
            else
            {
                AfterRate = 0f;
            }

            // Non-zero only on a frame where a scan ran and found a new body.
            return jump;
        }

        // 0 at the start of the day, 1 at the deadline, -1 when unknown.
        public static float TimeOfDayFraction()
        {
            TimeOfDay tod = TimeOfDay.Instance;
            if (tod == null)
            {
                return -1f;
            }

            // The normalized value is preferred; the day-time ratio is used only when that member
            // is missing or not a float.
            object normalized = GameReflection.Get(tod, "normalizedTimeOfDay");
            if (normalized is float)
            {
                return Mathf.Clamp01((float)normalized);
            }

            object dayTime = GameReflection.Get(tod, "currentDayTime");
            object totalTime = GameReflection.Get(tod, "totalTime");
            // Requiring totalTime above 1 keeps the division away from zero or a tiny divisor.
            if (dayTime is float && totalTime is float && (float)totalTime > 1f)
            {
                return Mathf.Clamp01((float)dayTime / (float)totalTime);
            }

            return -1f;
        }

        // 0-1 how ominous the sky is: nothing before the configured safe time, full at the configured end.
        public static float OutdoorDanger()
        {
            float fraction = TimeOfDayFraction();
            if (fraction < 0f)
            {
                return 1f; // no game clock: fall back to the flat rate.
            }

            float start = Plugin.OutdoorSafeUntil.Value;
            // The end is kept at least 0.01 past the start so the divisor below is always
            // positive.
            float end = Mathf.Max(start + 0.01f, Plugin.OutdoorFullAt.Value);
            float t = Mathf.Clamp01((fraction - start) / (end - start));
            // Smoothstep of t. Example: start 0.3, end 0.7, fraction 0.4 gives t 0.25 and 0.25 ×
            // 0.25 × 2.5 = 0.15625; fraction 0.5 gives 0.5.
            return t * t * (3f - 2f * t);
        }

        private int SightMask()
        {
            if (_sightMask == 0)
            {
                // Only these layers block sight; if none of them exist the mask is 0 and is
                // replaced by ~0 (every layer), which also keeps the cache from being rebuilt each
                // call.
                int mask = LayerMask.GetMask("Default", "Room", "Colliders", "MiscLevelGeometry", "Terrain", "Railing");
                _sightMask = mask != 0 ? mask : ~0;
            }

            return _sightMask;
        }

        private bool CanSee(Transform cam, Vector3 point)
        {
            if (cam == null)
            {
                return false;
            }

            Vector3 toPoint = point - cam.position;
            // Anything within 0.5 m counts as seen, whatever the facing or obstacles.
            if (toPoint.sqrMagnitude < 0.25f)
            {
                return true;
            }

            // More than 60° off the camera's forward axis, a 120° cone in total, counts as unseen.
            if (Vector3.Angle(cam.forward, toPoint) > 60f)
            {
                return false;
            }

            // Triggers are ignored; any other collider on the mask between the camera and the
            // point blocks sight.
            return !Physics.Linecast(cam.position, point, SightMask(), QueryTriggerInteraction.Ignore);
        }

        // Docile creatures and manticoils don't count as a threat.
        private static bool IsHarmless(object enemy)
        {
            // A missing enemyType or name yields null here, so an unidentified enemy counts as a
            // threat.
            string name = GameReflection.GetString(GameReflection.Get(enemy, "enemyType"), "enemyName");
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            name = name.ToLowerInvariant();
            // Case-insensitive substring match on the enemy's type name.
            return name.Contains("docile") || name.Contains("manticoil");
        }

        private static string NameOf(object enemy)
        {
            string enemyName = GameReflection.GetString(GameReflection.Get(enemy, "enemyType"), "enemyName");
            return !string.IsNullOrEmpty(enemyName) ? enemyName : "a monster";
        }

        private float Scan(PlayerControllerB local, StartOfRound round)
        {
            Camera cam = local.gameplayCamera;
            Transform camT = cam != null ? cam.transform : null;
            Vector3 playerPos = local.transform.position;

            float jump = 0f;
            float monster = 0f;
            // Range is at least 5 m whatever the config says.
            float maxRange = Mathf.Max(5f, Plugin.FearMonsterRange.Value);
            bool chased = false;
            bool mortalChase = false;      // a monster close and in sight
            bool blockEvents = false;      // a monster in sight or very close
            float nearest = float.PositiveInfinity;
            string nearestName = null;
            string chaserName = null;
            float chaserDistance = 0f;

            // If RoundManager or this member is missing, no monster is counted and only the corpse
            // fear applies.
            IList enemies = GameReflection.Get(RoundManager.Instance, "SpawnedEnemies") as IList;
            if (enemies != null)
            {
                for (int i = 0; i < enemies.Count; i++)
                {
                    object enemy = enemies[i];
                    Component ec = enemy as Component;
                    // An enemy without a readable isEnemyDead counts as alive.
                    if (ec == null || GameReflection.GetBool(enemy, "isEnemyDead", false) || IsHarmless(enemy))
                    {
                        continue;
                    }

                    object isOutside = GameReflection.Get(enemy, "isOutside");
                    // Skips an enemy whose isOutside flag matches the player being inside, meaning
                    // it is on the other side of the factory walls; an enemy without the flag is
                    // never skipped here.
                    if (isOutside is bool && (bool)isOutside == local.isInsideFactory)
                    {
                        continue; // enemies outside stay outside, and vice versa.
                    }

                    Vector3 pos = ec.transform.position;
                    float dist = Vector3.Distance(playerPos, pos);

                    object target = GameReflection.Get(enemy, "targetPlayer");
                    int behaviour = GameReflection.GetInt(enemy, "currentBehaviourStateIndex", 0);
                    // A chase needs this player as the target, a behaviour state index of 1 or
                    // more, and a distance under 2.5× the range; with a 20 m range that is up to
                    // 50 m, beyond where proximity counts.
                    if (target == (object)local && behaviour >= 1 && dist < maxRange * 2.5f)
                    {
                        chased = true;
                        // Among several chasers the nearest one names the chase.
                        if (chaserName == null || dist < chaserDistance)
                        {
                            chaserName = NameOf(enemy);
                            chaserDistance = dist;
                        }
                    }

                    if (dist > maxRange)
                    {
                        continue;
                    }

                    bool visible = CanSee(camT, pos + Vector3.up * 1.2f);
                    // Example: range 20 m, distance 5 m gives proximity 0.75, added in full if
                    // visible or as 0.2625 if hidden.
                    float proximity = Mathf.Clamp01(1f - dist / maxRange);
                    monster += visible ? proximity : proximity * 0.35f;

                    if (dist < nearest)
                    {
                        nearest = dist;
                        nearestName = NameOf(enemy);
                    }

                    if (visible && dist < 12f)
                    {
                        mortalChase = true; // someone on your heels you can see: adrenaline beats dread.
                    }
                    // In sight within 15 m, or within 8 m at all.
                    if ((visible && dist < 15f) || dist < 8f)
                    {
                        blockEvents = true;
                    }
                }
            }

            // The summed proximity is capped at 1.5: two visible monsters at 0.75 already reach
            // the cap, and a third adds nothing.
            float monsterGain = Plugin.FearMonsterRise.Value * Mathf.Min(monster, 1.5f);
            if (chased)
            {
                monsterGain += Plugin.FearChaseRise.Value;
            }

            MonsterRate = monsterGain;
            Chased = chased;
            // A visible monster within 12 m holds the afterglow like a real chase does, but only a
            // chase adds FearChaseRise.
            _engaged = chased || mortalChase;
            EventsBlocked = chased || blockEvents;

            if (chased && !_wasChased)
            {
                Plugin.Log.LogInfo("Fear: " + chaserName + " is chasing you (" + chaserDistance.ToString("F0")
                    + " m), paranoia grows and automatic events wait.");
            }
            else if (!chased && _wasChased)
            {
                Plugin.Log.LogInfo("Fear: the chase is over, the feeling of danger lingers for "
                    + Plugin.FearAfterChaseSeconds.Value.ToString("F0") + " s.");
            }

            _wasChased = chased;

            float corpse = 0f;
            int bodiesInView = 0;
            PlayerControllerB[] players = round.allPlayerScripts;
            if (players != null)
            {
                float corpseRange = Mathf.Max(3f, Plugin.FearCorpseRange.Value);
                for (int i = 0; i < players.Length; i++)
                {
                    PlayerControllerB other = players[i];
                    // Only dead players other than the local one are checked.
                    if (other == null || other == local || !other.isPlayerDead)
                    {
                        continue;
                    }

                    Component body = GameReflection.Get(other, "deadBody") as Component;
                    // A body that is missing or inactive in the hierarchy is skipped.
                    if (body == null || !body.gameObject.activeInHierarchy)
                    {
                        continue;
                    }

                    Vector3 pos = body.transform.position;
                    float dist = Vector3.Distance(playerPos, pos);
                    // Sight is tested 0.35 m above the body's origin, within a range of at least 3
                    // m.
                    if (dist > corpseRange || !CanSee(camT, pos + Vector3.up * 0.35f))
                    {
                        continue;
                    }

                    bodiesInView++;
                    if (dist < 8f)
                    {
                        // The corpse rate is a flat FearCorpseRise when any visible body is within
                        // 8 m, not a sum; farther bodies count only toward the summary and the
                        // jump.
                        corpse = Plugin.FearCorpseRise.Value;
                    }

                    // Each body counts once until reset.
                    if (_seenBodies.Add(body.gameObject.GetInstanceID()))
                    {
                        // HashSet.Add returns false for a known ID, so only the first sighting
                        // adds a jump, and several new bodies in one scan add one jump each.
                        jump += Plugin.FearCorpseJump.Value;
                        string who = !string.IsNullOrEmpty(other.playerUsername) ? other.playerUsername : "a teammate";
                        Plugin.Log.LogInfo("Fear: you saw the body of " + who + " (" + dist.ToString("F0") + " m), paranoia +" + Plugin.FearCorpseJump.Value.ToString("F0") + ".");
                    }
                }
            }

            CorpseRate = corpse;

            // Order: the chase or the nearest monster in range, then bodies, then after-chase.
            // AfterRate here is the value from the previous Update, because the afterglow step
            // runs after Scan.
            string summary = "";
            if (chased)
            {
                summary = "chased by " + chaserName;
            }
            else if (nearestName != null)
            {
                // The nearest monster is picked only among those within range, and its distance is
                // rounded to whole metres.
                summary = nearestName + " " + nearest.ToString("F0") + " m";
            }

            if (bodiesInView > 0)
            {
                summary += (summary.Length > 0 ? ", " : "") + "body in view";
            }

            if (AfterRate > 0f)
            {
                summary += (summary.Length > 0 ? ", " : "") + "after-chase";
            }

            Summary = summary;
            return jump;
        }
    }
}
