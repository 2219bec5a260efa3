using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace ParanoiaMod
{
    /// <summary>
    /// The sounds of the red light cutscene: a looping drone, a heartbeat
    /// that speeds up, crackles when the light flickers off, a breath behind
    /// the player, a distant growl and a bang at the end.
    /// </summary>
    internal class RedLightAudio
    {
        private const int SampleRate = 44100;

        /// <summary>
        /// Shared by every instance and built once.
        /// </summary>
        private static AudioClip _droneClip;
        private static AudioClip _crackleClip;

        private readonly List<GameObject> _owned = new List<GameObject>();
        private AudioSource _drone;
        /// <summary>
        /// Starting at 1 means a light already off on the first Tick counts as a switch-off and
        /// crackles.
        /// </summary>
        private float _lastFlicker = 1f;
        /// <summary>
        /// Zero makes the first heartbeat play on the first Tick where master exceeds 0.2.
        /// </summary>
        private float _nextBeat;
        /// <summary>
        /// Compared with unscaled time, so time scale and pausing do not change the 2.5 s spacing.
        /// </summary>
        private float _nextSting;
        private bool _breathDone;
        private bool _growlDone;

        /// <summary>Called just before the cutscene so nothing is synthesised on the frame of the power off.</summary>
        public static void Prewarm()
        {
            // Unity's == treats a destroyed clip as null, so a destroyed clip is rebuilt.
            if (_droneClip == null) _droneClip = MakeDrone();
            if (_crackleClip == null) _crackleClip = MakeCrackle();
        }

        public static AudioClip Crackle { get { Prewarm(); return _crackleClip; } }

        // V2 follows both the red light volume and the general volume, V3
        // only the red light volume.
        private static float V2(float x) { return Mathf.Clamp01(x * Plugin.RedLightVolume.Value * Plugin.Volume.Value); }
        private static float V3(float x) { return Mathf.Clamp01(x * Plugin.RedLightVolume.Value); }

        public void Begin(PlayerControllerB local)
        {
            // With sounds off nothing is created, _drone stays null and Tick skips the drone.
            if (!Plugin.RedLightSounds.Value) return;
            Prewarm();
            var go = new GameObject("ParanoiaRedDrone");
            _drone = go.AddComponent<AudioSource>();
            _drone.clip = _droneClip;
            _drone.loop = true;
            // Fully 2D. It starts at volume 0 and Tick sets the real level.
            _drone.spatialBlend = 0f;
            _drone.playOnAwake = false;
            _drone.volume = 0f;
            _drone.Play();
            _owned.Add(go);

            // A crackle as the cutscene starts, in 2D.
            TestSounds.Play2D(_crackleClip, V2(0.8f), 0.7f);
        }

        /// <param name="t">Seconds since the cutscene was started.</param>
        /// <param name="duration">The full length; the heartbeat speeds up and the breath and growl are timed by the fraction of it that has passed.</param>
        public void Tick(float t, float duration, float master, float flicker,
            PlayerControllerB local, Transform cam)
        {
            if (!Plugin.RedLightSounds.Value) return;
            // The 0.1 s floor avoids division by zero.
            float f = Mathf.Clamp01(t / Mathf.Max(0.1f, duration));

            if (_drone != null)
            {
                // While the light is off the drone drops; it does not disappear.
                float fl = flicker < 0.5f ? 0.55f : 1f;
                _drone.volume = V2(0.42f * master * fl);
                // ±5 % pitch sway with a period of about 7.9 s.
                _drone.pitch = 1f + 0.05f * Mathf.Sin(t * 0.8f);
            }

            // Heartbeat: slow at the start, faster close to the end.
            if (t >= _nextBeat && master > 0.2f)
            {
                // The interval shrinks from 1.25 s to 0.82 s; halfway through it is about 1.04 s.
                // While master is 0.2 or lower, beats are skipped and one is due as soon as master
                // rises again.
                _nextBeat = t + Mathf.Lerp(1.25f, 0.82f, f);
                TestSounds.Play2D(TestSounds.Heartbeat, V2(0.5f * master), 1f);
            }

            // Electric crackle every time the light goes off.
            if (_lastFlicker >= 0.5f && flicker < 0.5f)
            {
                // Only on the on-to-off transition, not for every frame spent off.
                TestSounds.Play2D(_crackleClip, V2(0.55f), Random.Range(0.8f, 1.2f));
            }
            _lastFlicker = flicker;

            // A breath behind the player, once.
            if (!_breathDone && f > 0.22f)
            {
                // Set before playing, so a missing breath clip is not retried.
                _breathDone = true;
                PlayBreath(local, cam);
            }
            // A distant growl, once.
            if (!_growlDone && f > 0.55f)
            {
                _growlDone = true;
                PlayGrowl(local);
            }
        }

        /// <summary>
        /// A sting when something is revealed. Below a weight of 1 it plays
        /// only by chance, and stings are at least 2.5 s apart.
        /// </summary>
        public void OnReveal(float weight)
        {
            if (!Plugin.RedLightSounds.Value) return;
            if (Time.unscaledTime < _nextSting) return;
            // Weight 1 or more always plays, and weight 0.3 plays 30 % of the time. The cooldown
            // starts only when a sting plays.
            if (weight < 1f && Random.value > weight) return;
            _nextSting = Time.unscaledTime + 2.5f;
            // Lerp clamps weight, so the level runs from 0.18 to 0.3.
            TestSounds.Play2D(TestSounds.Bang, V2(0.3f * Mathf.Lerp(0.6f, 1f, weight)),
                Random.Range(0.55f, 0.75f));
        }

        /// <summary>
        /// A low bang and a crackle at the moment the power goes out.
        /// </summary>
        public void OnPowerOut()
        {
            if (!Plugin.RedLightSounds.Value) return;
            Prewarm();
            TestSounds.Play2D(TestSounds.Bang, V2(0.4f), 0.5f);
            TestSounds.Play2D(_crackleClip, V2(0.55f), 0.6f);
        }

        /// <param name="natural">
        /// True when the cutscene ran to its end; only then the final bang plays.
        /// </param>
        public void Finish(bool natural, PlayerControllerB local, Transform cam)
        {
            // A bang behind the player, 8 m away and 1.2 m up.
            if (Plugin.RedLightSounds.Value && natural && local != null && cam != null)
            {
                var back = BackDirection(local, cam);
                var at = local.transform.position + back * 8f + Vector3.up * 1.2f;
                // V3 ignores the general volume.
                TestSounds.Play3D(TestSounds.Bang, at, V3(0.55f), 0.8f, 900f, 40f);
            }
            // Runs on every path, including an early end or sounds switched off.
            Dispose();
        }

        /// <summary>Stops whatever is still playing. Safe to call more than once.</summary>
        public void Dispose()
        {
            // Holds the drone and the 3D breath and growl sources. The 2D one-shots are not
            // tracked.
            for (int i = 0; i < _owned.Count; i++)
                if (_owned[i] != null) Object.Destroy(_owned[i]);
            _owned.Clear();
            _drone = null;
        }

        private void PlayBreath(PlayerControllerB local, Transform cam)
        {
            if (local == null || cam == null) return;
            var pack = SoundBank.Pick("breath", true);
            if (pack == null || pack.Clip == null) return;

            // Behind him and a little to one side, 1.8 to 3 m away.
            var away = Quaternion.AngleAxis(Random.Range(-35f, 35f), Vector3.up)
                       * BackDirection(local, cam);
            var at = local.transform.position + away * Random.Range(1.8f, 3f) + Vector3.up * 1.4f;
            Plugin.Log.LogInfo("Red light sound: breath " + pack.Key);
            Track(TestSounds.Play3D(pack.Clip, at, V3(0.55f), Random.Range(0.8f, 0.95f), 0f, 20f));
        }

        private void PlayGrowl(PlayerControllerB local)
        {
            if (local == null) return;
            var pack = SoundBank.Pick("growl", true);
            if (pack == null || pack.Clip == null) return;

            // 14 to 24 m out, in any direction.
            var dir = Quaternion.AngleAxis(Random.Range(0f, 360f), Vector3.up) * Vector3.forward;
            var at = local.transform.position + dir * Random.Range(14f, 24f) + Vector3.up * 1.2f;
            Plugin.Log.LogInfo("Red light sound: growl " + pack.Key);
            Track(TestSounds.Play3D(pack.Clip, at, V3(0.6f), Random.Range(0.9f, 1.05f), 1400f, 45f));
        }

        // ------------------------------------------------------------------
        private void Track(AudioSource source)
        {
            if (source != null) _owned.Add(source.gameObject);
        }

        private static Vector3 BackDirection(PlayerControllerB local, Transform cam)
        {
            var d = -cam.forward; d.y = 0f;
            // Looking almost straight up or down leaves a flattened vector shorter than 0.1, so
            // the player's own facing is used instead.
            if (d.sqrMagnitude < 0.01f) d = -local.transform.forward;
            return d.normalized;
        }

        // ------------------------------------------------------------------
        // Procedural sounds: no bundled asset, nothing can be missing, and the
        // clip lives as long as the game so that playing the cutscene again
        // cannot hand a destroyed clip to an AudioSource.

        private static AudioClip MakeDrone()
        {
            // In 4 s every component completes whole cycles: 160, 166, 332 and 4960, and the swell
            // 2. The loop has no seam. Peak is at most 1.05 * 0.85 ≈ 0.89.
            const int n = SampleRate * 4;
            var data = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)SampleRate;
                // Slow swell of the high layer, one cycle every two seconds.
                float swell = 0.5f + 0.5f * Mathf.Sin(Mathf.PI * t);
                // Two low tones 1.5 Hz apart beat against each other, with a
                // faint tone an octave above.
                float tone = 0.5f * Mathf.Sin(2f * Mathf.PI * 40f * t)
                           + 0.4f * Mathf.Sin(2f * Mathf.PI * 41.5f * t)
                           + 0.12f * Mathf.Sin(2f * Mathf.PI * 83f * t);
                // A faint high tone that swells and fades.
                float noise = 0.03f * Mathf.Sin(2f * Mathf.PI * 1240f * t) * swell;
                data[i] = (tone + noise) * 0.85f;
            }
            return Create("ParanoiaRedDrone", data);
        }

        /// <summary>A short electric crackle; its level is what makes the flicker.</summary>
        private static AudioClip MakeCrackle()
        {
            // 9702 samples.
            const int n = (int)(SampleRate * 0.22);
            var data = new float[n];
            var rng = new System.Random(777);       // fixed, so the clip content is reproducible
            float prev = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)SampleRate;
                float raw = (float)(rng.NextDouble() * 2 - 1);
                // The difference of successive samples tilts the noise
                // towards the highs, so it rustles.
                float v = raw - prev;
                prev = raw;
                // By the end, exp(-26 * 0.22) ≈ 0.003.
                float env = Mathf.Exp(-t * 26f);
                // The occasional dropout makes the crackle sputter instead of
                // being one constant noise.
                float gate = (i / 90 % 3 == 1) ? 0.25f : 1f;
                // The sample difference can reach ±2, so the first samples would exceed ±1 without
                // the clamp.
                data[i] = Mathf.Clamp(v * env * gate * 0.8f, -1f, 1f);
            }
            return Create("ParanoiaRedCrackle", data);
        }

        private static AudioClip Create(string name, float[] data)
        {
            var clip = AudioClip.Create(name, data.Length, 1, SampleRate, false);
            clip.SetData(data, 0);
            clip.hideFlags = HideFlags.HideAndDontSave;
            return clip;
        }
    }
}
