using UnityEngine;

namespace ParanoiaMod
{
    /// <summary>
    /// One-shot sounds shared by every event, a view check, and four plain cues synthesized on
    /// first use: the test beep, a thud, a bang and a heartbeat.
    /// </summary>
    internal static class TestSounds
    {
        private const int Rate = 44100;
        private static AudioClip _beep, _thud, _bang, _heartbeat;

        // Unity's null check also treats a destroyed clip as null, so it is rebuilt on next use.
        public static AudioClip Beep => _beep != null ? _beep : _beep = MakeBeep();
        public static AudioClip Thud => _thud != null ? _thud : _thud = MakeThud();
        public static AudioClip Bang => _bang != null ? _bang : _bang = MakeBang();
        public static AudioClip Heartbeat => _heartbeat != null ? _heartbeat : _heartbeat = MakeHeartbeat();

        // Plays in the player's head, at the same level wherever the player stands.
        public static void Play2D(AudioClip clip, float volume, float pitch)
        {
            Play(clip, Vector3.zero, volume, pitch, 0f, 0f, 500f);
        }

        /// <summary>
        /// Plays at a world position, fully 3D with linear falloff to maxDistance. A lowPassHz above
        /// zero muffles it, as if through a wall. Returns the source, or null without a clip.
        /// </summary>
        public static AudioSource Play3D(AudioClip clip, Vector3 position, float volume, float pitch, float lowPassHz, float maxDistance)
        {
            return Play(clip, position, volume, pitch, lowPassHz, 1f, maxDistance);
        }

        // The source's object removes itself once the clip has played at the given pitch.
        private static AudioSource Play(AudioClip clip, Vector3 position, float volume, float pitch, float lowPassHz, float spatialBlend, float maxDistance)
        {
            if (clip == null) return null;
            var go = new GameObject("ParanoiaOneShot");
            go.transform.position = position;
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.volume = Mathf.Clamp01(volume);
            src.pitch = pitch;
            src.spatialBlend = spatialBlend;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 1f;
            src.maxDistance = maxDistance;
            src.dopplerLevel = 0f;
            src.playOnAwake = false;
            if (lowPassHz > 0f) go.AddComponent<AudioLowPassFilter>().cutoffFrequency = lowPassHz;
            src.Play();
            Object.Destroy(go, clip.length / Mathf.Max(Mathf.Abs(pitch), 0.05f) + 0.2f);
            return src;
        }

        // True when the point lies within the given angle of the camera's view direction.
        public static bool IsLookingAt(Transform cam, Vector3 point, float degrees)
        {
            if (cam == null) return false;
            return Vector3.Angle(cam.forward, point - cam.position) <= degrees;
        }

        // A short 880 Hz tone with soft edges.
        private static AudioClip MakeBeep()
        {
            int n = Rate / 4;
            float[] data = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float env = Mathf.Clamp01(t / 0.01f) * Mathf.Clamp01((0.25f - t) / 0.03f);
                data[i] = Mathf.Sin(2f * Mathf.PI * 880f * t) * env * 0.6f;
            }
            return Create("ParanoiaBeep", data);
        }

        // A heavy body falling: a low falling sine with a muffled noise crack.
        private static AudioClip MakeThud()
        {
            int n = (int)(Rate * 0.6f);
            float[] data = new float[n];
            var rng = new System.Random(31);
            float phase = 0f, lp = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                phase += 2f * Mathf.PI * (42f + 40f * Mathf.Exp(-t * 25f)) / Rate;
                lp += ((float)(rng.NextDouble() * 2.0 - 1.0) - lp) * 0.05f;
                data[i] = Mathf.Clamp(Mathf.Sin(phase) * Mathf.Exp(-t * 9f) + lp * Mathf.Exp(-t * 40f) * 3f, -1f, 1f) * 0.9f;
            }
            return Create("ParanoiaThud", data);
        }

        // A metal bang: a bright noise hit over a ringing low body.
        private static AudioClip MakeBang()
        {
            int n = (int)(Rate * 1.2f);
            float[] data = new float[n];
            var rng = new System.Random(57);
            float lp = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                lp += ((float)(rng.NextDouble() * 2.0 - 1.0) - lp) * 0.4f;
                float ring = Mathf.Sin(2f * Mathf.PI * 96f * t) + 0.5f * Mathf.Sin(2f * Mathf.PI * 231f * t);
                float v = lp * Mathf.Exp(-t * 18f) * 1.6f + ring * Mathf.Exp(-t * 4.5f) * 0.5f;
                data[i] = Mathf.Clamp(v, -1f, 1f) * 0.9f;
            }
            return Create("ParanoiaBang", data);
        }

        // One lub-dub: two low thumps 0.28 s apart, the second softer.
        private static AudioClip MakeHeartbeat()
        {
            int n = (int)(Rate * 0.8f);
            float[] data = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)Rate;
                float v = Thump(t, 52f) + 0.7f * Thump(t - 0.28f, 46f);
                data[i] = Mathf.Clamp(v, -1f, 1f) * 0.9f;
            }
            return Create("ParanoiaHeartbeat", data);
        }

        private static float Thump(float t, float freq)
        {
            if (t < 0f) return 0f;
            return Mathf.Sin(2f * Mathf.PI * freq * t) * Mathf.Clamp01(t / 0.008f) * Mathf.Exp(-t * 16f);
        }

        private static AudioClip Create(string name, float[] data)
        {
            var clip = AudioClip.Create(name, data.Length, 1, Rate, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
}
