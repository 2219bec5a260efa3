/*
 * Turns what the local player can see into three paranoia rates and one-time jumps. Update is
 * called each frame with the frame time. Every 0.2 s it runs Scan, which reads spawned enemies and
 * dead teammates' bodies by reflection, sets MonsterRate, CorpseRate, Chased, EventsBlocked and
 * the HUD Summary, and returns a one-time amount for bodies seen for the first time. Update then
 * counts down the after-chase afterglow based on whether Scan found the player engaged. Static
 * helpers turn the game clock into an outdoor danger value from 0 to 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace ParanoiaMod
{
    // What the player sees right now, turned into paranoia.
    //
    // Three sources, tracked independently so the HUD can say WHY there is fear:
    //   Monster - a monster you can see near you, or one that targets you. The big one.
    //   Corpse  - a teammate's body in view, with a one-time jump when first seen.
    //   After   - the seconds after a chase ends (the "it got away" feeling).
    internal sealed class FearSources
    {
        /// <summary>
        /// Time.time of the next scan; it starts at 0, so the first Update scans.
        /// </summary>
        private float _nextScan;
        /// <summary>
        /// Seconds of after-chase fear left.
        /// </summary>
        private float _afterglow;
        private bool _engaged;
        /// <summary>
        /// Chase state from the previous scan, used to log only when a chase starts or ends.
        /// </summary>
        private bool _wasChased;
        /// <summary>
        /// Cached mask; 0 means it has not been built yet.
        /// </summary>
        private int _sightMask;

        /// <summary>
        /// Instance IDs of bodies that already gave their one-time jump; Calm keeps them and only
        /// Reset clears them.
        /// </summary>
        private readonly HashSet<int> _seenBodies = new HashSet<int>();

        public float MonsterRate { get; private set; }
        public float CorpseRate { get; private set; }
        public float AfterRate { get; private set; }
        public bool Chased { get; private set; }
        public int BodiesSeen { get { return _seenBodies.Count; } }
        public string Summary { get; private set; }

        public FearSources()
        {
            Summary = "";
        }

        public void Reset()
        {
            _seenBodies.Clear();
            Calm();
            _afterglow = 0f;
            _engaged = false;
            _wasChased = false;
        }

        /// <summary>
        /// Zeroes only the outputs; the afterglow timer, the engaged flag and the remembered bodies
        /// stay.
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

        public bool EventsBlocked { get; private set; }

        // Rebuilds the three rates. Returns an extra paranoia amount to add once,
        // from the body triggers.
        //
        // The scan runs 5 times a second instead of once per frame, and sight uses
        // a single layer mask instead of Physics.RaycastAll.
        public float Update(PlayerControllerB local, StartOfRound round, float dt)
        {
            // This early return also skips the afterglow countdown, so the timer stays where it
            // was while fear is off.
            if (!Plugin.FearEnabled.Value || local == null || round == null)
            {
                Calm();
                return 0f;
            }
            float extra = 0f;
            if (Time.time >= _nextScan)
            {
                _nextScan = Time.time + 0.2f;  // 5 Hz
                try { extra = Scan(local, round); }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Fear scan failed: " + ex.Message);
                    // A failed scan zeroes the outputs, but _engaged keeps its value from the last
                    // scan that worked.
                    Calm();
                }
            }

            // After-chase afterglow, driven by the chase ending.
            if (_engaged)
            {
                // While engaged, the timer is held at full; example: 10 s means AfterRate runs for
                // 10 s after the chase ends.
                _afterglow = Plugin.FearAfterChaseSeconds.Value;
                AfterRate = 0f;
            }
            else if (_afterglow > 0f)
            {
                _afterglow = Mathf.Max(0f, _afterglow - dt);
                AfterRate = _afterglow > 0f ? Plugin.FearAfterChaseRise.Value : 0f;
            }
            else
            {
                AfterRate = 0f;
            }

            return extra;
        }

        // ------------------------------------------------------------- time / outdoors

        // Fraction of the day that has passed, -1 when unknown.
        public static float TimeOfDayFraction()
        {
            TimeOfDay tod = TimeOfDay.Instance;
            if (tod == null) return -1f;
            object normalized = GameReflection.Get(tod, "normalizedTimeOfDay");
            // Prefers the game's normalized time, then current/total; total must be above 1 to be
            // used.
            if (normalized is float) return Mathf.Clamp01((float)normalized);
            object current = GameReflection.Get(tod, "currentDayTime");
            object total = GameReflection.Get(tod, "totalTime");
            if (current is float && total is float && (float)total > 1f)
                return Mathf.Clamp01((float)current / (float)total);
            return -1f;
        }

        // 0 (safe daylight) .. 1 (pitch night) for a player outside.
        public static float OutdoorDanger()
        {
            float clock = TimeOfDayFraction();
            if (clock < 0f) return 1f;        // unknown clock: assume night
            float from = Plugin.OutdoorSafeUntil.Value;
            // Keeps the range at least 0.01 wide, so the division below never divides by zero.
            float to = Mathf.Max(from + 0.01f, Plugin.OutdoorFullAt.Value);
            float t = Mathf.Clamp01((clock - from) / (to - from));
            // Example: from 0.5 and to 0.7 with clock 0.65 give t = 0.75 and danger 0.5625 × 1.5 ≈
            // 0.84.
            return t * t * (3f - 2f * t);     // smoothstep: no hard line at sunset
        }

        // --------------------------------------------------------------- sight

        // Layers that block sight: level geometry, terrain and railings.
        private int SightMask()
        {
            if (_sightMask == 0)
            {
                int mask = LayerMask.GetMask("Default", "Room", "Colliders", "MiscLevelGeometry", "Terrain", "Railing");
                // If none of the named layers exist, GetMask returns 0 and every layer is used.
                _sightMask = mask != 0 ? mask : ~0;
            }
            return _sightMask;
        }

        private bool CanSee(Transform cam, Vector3 point)
        {
            if (cam == null) return false;
            Vector3 to = point - cam.position;
            // Anything within 0.5 m counts as seen without a ray.
            if (to.sqrMagnitude < 0.25f) return true;
            // More than 60° off the view direction, which is a 120° cone, counts as out of view.
            if (Vector3.Angle(cam.forward, to) > 60f) return false;   // not looking at it
            // One mask instead of RaycastAll, and trigger volumes are ignored.
            return !Physics.Linecast(cam.position, point, SightMask(), QueryTriggerInteraction.Ignore);
        }

        // Manticoils and docile locust bees never attack players; every other
        // monster counts.
        private static bool IsHarmless(object enemy)
        {
            string name = GameReflection.GetString(GameReflection.Get(enemy, "enemyType"), "enemyName");
            // An unnamed enemy counts as dangerous.
            if (string.IsNullOrEmpty(name)) return false;
            name = name.ToLowerInvariant();
            return name.Contains("docile") || name.Contains("manticoil");
        }

        // ---------------------------------------------------------------- scan

        private static string NameOf(object enemy)
        {
            string n = GameReflection.GetString(GameReflection.Get(enemy, "enemyType"), "enemyName");
            return string.IsNullOrEmpty(n) ? "a monster" : n;
        }

        // Returns a one-time paranoia amount for bodies newly seen.
        private float Scan(PlayerControllerB local, StartOfRound round)
        {
            // Without a camera, CanSee returns false, so every monster is treated as behind a
            // wall.
            Camera cam = local.gameplayCamera;
            Transform camT = cam != null ? cam.transform : null;
            Vector3 origin = local.transform.position;
            float extra = 0f;

            // ----- monsters (SpawnedEnemies holds every spawned enemy)
            float bestSight = 0f;     // summed proximity 0..1 per monster, discounted behind walls
            bool chasing = false;
            bool close = false;
            bool blocking = false;    // a monster is hunting this player
            float nearestDist = float.PositiveInfinity;
            string nearestName = null;
            string chaserName = null;
            float chaserDist = 0f;
            float range = Mathf.Max(5f, Plugin.FearMonsterRange.Value);
            IList spawned = GameReflection.Get(RoundManager.Instance, "SpawnedEnemies") as IList;
            if (spawned != null)
            {
                for (int i = 0; i < spawned.Count; i++)
                {
                    object enemy = spawned[i];
                    Component comp = enemy as Component;
                    if (comp == null || GameReflection.GetBool(enemy, "isEnemyDead", false)) continue;
                    if (IsHarmless(enemy)) continue;
                    // Ignore monsters inside while the player is outside, and the other way round.
                    object outside = GameReflection.Get(enemy, "isOutside");
                    // isOutside equal to isInsideFactory means the enemy is on the other side; if
                    // the field is missing, the enemy is kept.
                    if (outside is bool && (bool)outside == local.isInsideFactory) continue;

                    Vector3 ePos = comp.transform.position;
                    float dist = Vector3.Distance(origin, ePos);

                    // Targeting this player: a chase.
                    object target = GameReflection.Get(enemy, "targetPlayer");
                    int behaviour = GameReflection.GetInt(enemy, "currentBehaviourStateIndex", 0);
                    // The chase test runs before the range cutoff and reaches 2.5 × range, for
                    // example 50 m with a range of 20.
                    if (target != null && target == (object)local && behaviour >= 1 && dist < range * 2.5f)
                    {
                        blocking = true;
                        // The nearest chaser is the one named.
                        if (chaserName == null || dist < chaserDist) { chaserName = NameOf(enemy); chaserDist = dist; }
                    }

                    if (dist > range) continue;
                    bool seen = CanSee(camT, ePos + Vector3.up * 1.2f);
                    // Example: range 20 and dist 5 give 0.75 in view, or 0.2625 behind a wall.
                    float prox = Mathf.Clamp01(1f - dist / range);
                    // Behind a wall a monster is barely scary: heavily discounted.
                    bestSight += seen ? prox : prox * 0.35f;

                    if (dist < nearestDist) { nearestDist = dist; nearestName = NameOf(enemy); }

                    if (seen)
                    {
                        // A visible monster within 12 m keeps the player engaged even when it is
                        // not targeting them.
                        if (dist < 12f) chasing = true;
                        if (dist < 15f) close = true;
                    }
                    // Something nearly on top of you counts even through a wall.
                    if (!seen && dist < 8f) close = true;
                }
            }

            // Sums are capped at 1.5; two visible monsters at 0.75 and 0.9 give 1.65, which is cut
            // to 1.5.
            MonsterRate = Plugin.FearMonsterRise.Value * Mathf.Min(bestSight, 1.5f);
            if (blocking) MonsterRate += Plugin.FearChaseRise.Value;
            Chased = blocking;
            _engaged = blocking || chasing;
            // Blocks events during a chase or when any monster is close.
            EventsBlocked = blocking || close;

            if (blocking && !_wasChased)
                Plugin.Log.LogInfo("Fear: " + chaserName + " is chasing you (" + chaserDist.ToString("F0")
                                   + " m), paranoia grows and automatic events wait.");
            else if (!blocking && _wasChased)
                Plugin.Log.LogInfo("Fear: the chase is over, the feeling of danger lingers for "
                                   + Plugin.FearAfterChaseSeconds.Value.ToString("F0") + " s.");
            _wasChased = blocking;

            // ----- bodies & the dead
            float corpse = 0f;
            int bodiesInView = 0;
            PlayerControllerB[] players = round.allPlayerScripts;
            if (players != null)
            {
                float bodyRange = Mathf.Max(3f, Plugin.FearCorpseRange.Value);
                for (int i = 0; i < players.Length; i++)
                {
                    PlayerControllerB other = players[i];
                    if (other == null || other == local || !other.isPlayerDead) continue;
                    Component body = GameReflection.Get(other, "deadBody") as Component;
                    if (body == null || !body.gameObject.activeInHierarchy) continue;
                    Vector3 bpos = body.transform.position;
                    float dist = Vector3.Distance(origin, bpos);
                    if (dist > bodyRange) continue;
                    if (!CanSee(camT, bpos + Vector3.up * 0.35f)) continue;
                    bodiesInView++;
                    // A flat rate for any body within 8 m, not scaled by distance.
                    if (dist < 8f) corpse = Plugin.FearCorpseRise.Value;
                    // HashSet.Add is true only the first time a body's ID is seen, so each body
                    // gives the jump once.
                    if (_seenBodies.Add(body.GetInstanceID()))
                    {
                        extra += Plugin.FearCorpseJump.Value;
                        Plugin.Log.LogInfo("Fear: you saw the body of "
                                           + (string.IsNullOrEmpty(other.playerUsername) ? "a teammate" : other.playerUsername)
                                           + " (" + dist.ToString("F0") + " m), paranoia +" + Plugin.FearCorpseJump.Value.ToString("F0") + ".");
                    }
                }
            }
            CorpseRate = corpse;

            // ----- summary for the HUD
            string reason = "";
            // The chase takes priority over the nearest monster in the summary.
            if (blocking) reason = "chased by " + chaserName;
            else if (nearestName != null) reason = nearestName + " " + nearestDist.ToString("F0") + " m";
            if (bodiesInView > 0) reason += (reason.Length > 0 ? ", " : "") + "body in view";
            // Afterglow runs after Scan in Update, so this reads the AfterRate left from the
            // previous call.
            if (AfterRate > 0f) reason += (reason.Length > 0 ? ", " : "") + "after-chase";
            Summary = reason;
            return extra;
        }
    }
}
