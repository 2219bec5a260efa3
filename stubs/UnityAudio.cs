// Stand-in for Unity's audio components (no sound device here): AudioSource keeps its settings and
// plays clips against game time, so isPlaying ends when the clip does; filters hold their settings.
// Played is the stand-in's speaker: a host or test sees each clip as it starts.
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioSource : Behaviour
    {
        private float _endsAt;

        /// <summary>Raised when a source starts a clip (Play or PlayOneShot), with the volume it plays at.</summary>
        public static event Action<AudioSource, AudioClip, float> Played;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public bool isPlaying => _playing && (loop || Time.time < _endsAt);
        private bool _playing;

        public void Play()
        {
            if (clip == null) return;
            _playing = true;
            _endsAt = Time.time + clip.length / Math.Max(0.01f, Math.Abs(pitch));
            Played?.Invoke(this, clip, volume);
        }
        public void Stop() { _playing = false; }
        public void PlayOneShot(AudioClip shot) { PlayOneShot(shot, 1f); }
        public void PlayOneShot(AudioClip shot, float volumeScale) { if (shot != null) Played?.Invoke(this, shot, volume * volumeScale); }
    }

    public class AudioLowPassFilter : Behaviour { public float cutoffFrequency { get; set; } = 5000f; }
    public class AudioHighPassFilter : Behaviour { public float cutoffFrequency { get; set; } = 5000f; }
    public class AudioDistortionFilter : Behaviour { public float distortionLevel { get; set; } = 0.5f; }
    public class AudioReverbFilter : Behaviour { }
    public class AudioEchoFilter : Behaviour { }
    public class AudioChorusFilter : Behaviour
    {
        public float dryMix { get; set; } = 0.5f;
        public float wetMix1 { get; set; } = 0.5f;
        public float wetMix2 { get; set; } = 0.5f;
        public float wetMix3 { get; set; } = 0.5f;
        public float delay { get; set; } = 40f;
        public float rate { get; set; } = 0.8f;
        public float depth { get; set; } = 0.03f;
    }
}
