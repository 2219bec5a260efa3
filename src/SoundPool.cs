using System.Collections.Generic;
using UnityEngine;

namespace ParanoiaMod
{
    /// <summary>The sound pools; each has its own folder of user sounds and its own synthesized set.</summary>
    internal enum PoolId
    {
        OutdoorMonsters, FacilityMonsters, Footsteps, AmbientOutdoor, AmbientIndoor, ScreamsOutdoor, ScreamsIndoor
    }

    /// <summary>Which sounds a pick may use: Day drops night-only sounds, Night drops day-only ones.</summary>
    internal enum DayPhase { Any, Day, Night }

    /// <summary>
    /// One possible voice of a trap: a ready clip, or the name of one that is synthesized on first use.
    /// </summary>
    internal sealed class PoolSound
    {
        public string Source;
        public string Key;
        public string Label;
        public AudioClip Clip;
        public string SynthName;
        public string Enemy;
        public bool Near;
        public bool NightOnly;
        public bool DayOnly;
        public bool Distant;
        public float Weight = 1f;
        public string Kind;

        // Synthesized clips are made on first use and then kept.
        public AudioClip GetClip()
        {
            if (Clip == null && SynthName != null) Clip = PhantomSynth.Get(SynthName);
            return Clip;
        }
    }

    /// <summary>
    /// Footstep sounds for a walking round, either the local player's or a monster's, with ranges for the number
    /// of steps, the interval between them, the pitch and the gain.
    /// </summary>
    internal sealed class StepSet
    {
        public bool Player;
        public string Monster;
        public string Label = "steps";
        public readonly List<AudioClip> Clips = new List<AudioClip>();
        /// <summary>
        /// Defaults give 6 to 9 steps, 0.5 to 0.6 s apart, at pitch 0.95 to 1.05.
        /// </summary>
        public int StepsMin = 6;
        public int StepsMax = 9;
        public float IntervalMin = 0.5f;
        public float IntervalMax = 0.6f;
        public float PitchMin = 0.95f;
        public float PitchMax = 1.05f;
        public float Gain = 1f;
    }
}
