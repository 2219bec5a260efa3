/*
 * Keeps one hidden fill level that grows only while Tick receives a positive growth factor, and
 * turns threshold crossings into a single pending event tier. A consumer reads Pending, acts on it
 * and calls Consume. Queue keeps only the highest tier and bumps Serial, so a caller can tell a
 * fresh event from one it has already seen. It also timestamps the event so that Tick drops it
 * after the configured wait, which is never less than one second.
 */
using BepInEx.Logging;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;


namespace ParanoiaMod
{
    // Event director: while a player is alone a global mark fills at the
    // given growth rate. Passing the light and medium marks queues an event
    // of that tier; a full mark queues a heavy event and starts over. An
    // event nobody takes in time is dropped.
    internal sealed class EventDirector
    {
        public const int None = 0, Light = 1, Medium = 2, Heavy = 3;

        private float _pendingSince;
        private bool _lightPassed;
        private bool _mediumPassed;

        public float Global { get; private set; }
        public int Pending { get; private set; }
        /// <summary>
        /// Counts every call to Queue that is not rejected, including one that re-queues the same
        /// tier.
        /// </summary>
        public int Serial { get; private set; }

        public static string TierName(int tier) =>
            tier == Light ? "light" : tier == Medium ? "medium" : tier == Heavy ? "heavy" : "none";

        /// <summary>
        /// Serial and the pending timestamp are left as they are; only the fill level, the queued
        /// tier and the two crossing flags restart.
        /// </summary>
        public void Reset()
        {
            Global = 0f;
            Pending = None;
            _lightPassed = _mediumPassed = false;
        }

        public void Tick(float dt, float growth)
        {
            // A stale event (nobody could take it in time) is dropped.
            float now = Time.unscaledTime;
            // The expiry check runs before the growth check, so a stale event is still dropped
            // while growth is zero.
            if (Pending != None
                && now - _pendingSince
                    > Mathf.Max(1f, Plugin.DirectorMarkWaitSeconds.Value))
            {
                Plugin.Log?.LogInfo(
                    $"Director: {TierName(Pending)} event missed its moment (nobody could take it), skipped.");
                Pending = None;
            }

            if (growth <= 0f)
                return;

            // With a fill time of 60 s and growth 1, the level rises by about 1.67 per second, or
            // about 0.027 per 16 ms frame. The 10 s floor caps the rise at 10 per second per unit
            // of growth.
            Global += (100f / Mathf.Max(10f, Plugin.DirectorFillSeconds.Value)) * growth * dt;

            float lightMark = Plugin.DirectorLightMark.Value;
            float medMark = Plugin.DirectorMediumMark.Value;
            if (!_lightPassed && Global >= lightMark) { _lightPassed = true; Queue(Light); }
            if (!_mediumPassed && Global >= medMark) { _mediumPassed = true; Queue(Medium); }
            // If one large step crosses light and full together, Light is queued first and Heavy
            // then replaces it.
            if (Global >= 100f)
            {
                // Full: queue the heavy event and start over.
                Global = 0f;
                _lightPassed = _mediumPassed = false;
                Queue(Heavy);
            }
        }

        private void Queue(int tier)
        {
            // An equal tier passes this check, so it re-queues, bumps Serial and restarts the
            // expiry timer.
            if (tier < Pending)
                return; // never downgrade a pending event
            if (Pending != None)
                Plugin.Log?.LogInfo($"Director: {TierName(Pending)} event replaced by {TierName(tier)}.");
            Pending = tier;
            Serial++;
            _pendingSince = Time.unscaledTime;
            Plugin.Log?.LogInfo($"Director: global mark reached, {TierName(tier)} event queued.");
        }

        public void Consume() => Pending = None;

        // Victim for events: the local player.
        public PlayerControllerB PickVictim(PlayerControllerB local) => local;
    }
}
