/*
 * Plays occasional fake walkie-talkie transmissions to a lone player, with a subtitle and an
 * optional follow-up sound. AutoTick is the gate: it checks config, loneliness, the meter, the
 * cooldown and a once-per-second chance roll, then picks a weighted scenario through Choose, and
 * Begin starts the Run coroutine. Run synthesizes the audio through RadioVoice, plays it from a
 * source that follows the camera and reveals the subtitle in step with the speech. It then holds
 * the subtitle, may play footsteps or a thud, and in its finally block clears the per-transmission
 * objects, stamps _lastEnd and nulls _routine, which IsRunning reads. TestNext and Abort share the
 * same _routine and _lastEnd state, and the caption canvas is built once and reused until
 * OnDestroy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;

namespace ParanoiaMod
{
    // A fake transmission over the walkie-talkie: synthesized speech that may cut off mid-sentence,
    // shown as a subtitle with the name of another player. Afterwards the scenario may add
    // footsteps from behind you or a distant thud - and you are still alone.
    // Text comes from the scenario, in English.
    public class FakeRadio : MonoBehaviour
    {
        /// <summary>
        /// Chooses the follow-up stage in Run; None skips the whole wait-and-sound stage after the
        /// caption is hidden.
        /// </summary>
        private enum After { None, Footsteps, Thud }

        private class Scenario
        {
            public string Name;
            /// <summary>
            /// Choose leaves a scenario out while the meter is below this value.
            /// </summary>
            public float MinMeter;
            /// <summary>
            /// Relative share in the weighted pick. For example, with HelpMe (3), WhereAreYou (3)
            /// and Static (2) in the pool the total is 8, so HelpMe comes up 3 times in 8.
            /// </summary>
            public float Weight;
            /// <summary>
            /// Begin picks one entry at random with equal odds, so the array must hold at least one
            /// line.
            /// </summary>
            public string[] En;
            // Caption shown instead of the spoken text - e.g. "[unintelligible]" while the audio plays garbled sounds. Null = same as En.
            public string CaptionEn;
            /// <summary>
            /// Below 0.1, Run draws the pitch from its own 110–150 range instead of the two normal
            /// bands.
            /// </summary>
            public float Voiced;    // 0 a buzz, 1 a voice
            /// <summary>
            /// Passed through to RadioVoice.Synthesize unchanged.
            /// </summary>
            public float Garble;
            // 0..1: chance the signal is lost - truncate = cutAt; 1 is always cut.
            public float CutChance;
            /// <summary>
            /// When a cut happens, its fraction is drawn between CutMin and CutMax. The same
            /// fraction also shortens an uncaptioned subtitle.
            /// </summary>
            public float CutMin;
            public float CutMax;
            public After After;
        }

        /// <summary>
        /// Filled once in Awake. The order matters only to TestNext, which cycles through it by
        /// index.
        /// </summary>
        private readonly List<Scenario> _scenarios = new List<Scenario>();

        /// <summary>
        /// Both timers start at spawn: no auto transmission before RadioStartDelay, and the
        /// cooldown also counts from now.
        /// </summary>
        private void Awake()
        {
            _startAfter = Time.unscaledTime + Plugin.RadioStartDelay.Value;
            _lastEnd = Time.unscaledTime;

            _scenarios.Add(new Scenario { Name = "HelpMe", MinMeter = 25f, Weight = 3f, Voiced = 0.6f, Garble = 0.35f, CutChance = 0.85f, CutMin = 0.55f, CutMax = 0.85f, After = After.Footsteps,
                En = new[] { "Help... I need help... can anyone hear me?", "Hello... please help... I can't... no", "Help me... they're already here..." } });
            _scenarios.Add(new Scenario { Name = "WhereAreYou", MinMeter = 20f, Weight = 3f, Voiced = 0.7f, Garble = 0.25f, CutChance = 0.35f, CutMin = 0.70f, CutMax = 0.95f, After = After.None,
                En = new[] { "I'm here... where are you?", "Where is everyone? I can't see anyone...", "It's me... I'm here... where are you now?" } });
            _scenarios.Add(new Scenario { Name = "DontGoThere", MinMeter = 40f, Weight = 2f, Voiced = 0.5f, Garble = 0.3f, CutChance = 0.9f, CutMin = 0.6f, CutMax = 0.9f, After = After.Thud,
                En = new[] { "Don't go there... do you hear me? Don't go in there!", "Don't go there... they're in there... don't..." } });
            _scenarios.Add(new Scenario { Name = "Whisper", MinMeter = 55f, Weight = 1f, Voiced = 0f, Garble = 0.5f, CutChance = 0f, CutMin = 0.7f, CutMax = 0.9f, After = After.Footsteps,
                En = new[] { "I can see you...", "You're not alone...", "Why are you alone...", "Don't turn around..." } });
            _scenarios.Add(new Scenario { Name = "Static", MinMeter = 15f, Weight = 2f, Voiced = 0.3f, Garble = 0.85f, CutChance = 0f, CutMin = 0.7f, CutMax = 0.9f, After = After.None,
                En = new[] { "sh... kr... there... ts... sh... no... kr" }, CaptionEn = "[unintelligible]" });
        }

        /// <summary>
        /// Non-null from Begin until Run's finally block or Abort clears it.
        /// </summary>
        private Coroutine _routine;
        /// <summary>
        /// Unscaled time when the last transmission ended or was aborted; AutoTick measures the
        /// cooldown from it.
        /// </summary>
        private float _lastEnd;
        private float _startAfter;
        /// <summary>
        /// Limits the chance roll to once per second of unscaled time, however often AutoTick is
        /// called.
        /// </summary>
        private float _nextRoll;
        /// <summary>
        /// Name of the last scenario started, whether by auto or by test, so Choose can avoid
        /// repeating it.
        /// </summary>
        private string _lastName;
        /// <summary>
        /// Starts at -1 so the first TestNext lands on index 0.
        /// </summary>
        private int _testIndex = -1;

        /// <summary>
        /// Per-transmission objects owned by this component; Cleanup destroys the GameObject and
        /// the synthesized clip.
        /// </summary>
        private GameObject _soundGo;
        private AudioSource _source;
        private RadioVoice.Result _result;
        /// <summary>
        /// Built once, then only hidden between transmissions; destroyed in OnDestroy.
        /// </summary>
        private GameObject _captionGo;
        private TextMeshProUGUI _captionText;

        // Shown by /paranoia radio: which scenario, when, and why it is not playing.
        public string LastInfo { get; private set; }

        // True while a transmission is playing - the director must not mix in its own events on top of it.
        public bool IsRunning => _routine != null;

        /// <summary>
        /// Cleanup only hides the caption, so it is destroyed separately here.
        /// </summary>
        private void OnDestroy()
        {
            Cleanup();
            if (_captionGo != null) Destroy(_captionGo);
        }

        // Once a second: a transmission starts only with a played-out meter, when you are alone, and with a low chance.
        public void AutoTick(float meter, bool isAlone, PlayerControllerB local)
        {
            // The cheap checks run first. _nextRoll is set only after every gate passes, so the
            // once-per-second limit applies only while a transmission is actually possible.
            if (!Plugin.RadioEnabled.Value || !Plugin.RadioAuto.Value) return;
            if (IsRunning || local == null || !isAlone) return;
            if (Time.unscaledTime < _startAfter) return;
            if (meter < Plugin.RadioMinParanoia.Value) return;
            if (Time.unscaledTime - _lastEnd < Plugin.RadioCooldown.Value) return;
            if (Time.unscaledTime < _nextRoll) return;
            _nextRoll = Time.unscaledTime + 1f;

            // The config chance is scaled from ×0.5 at meter 0 to ×2 at meter 100 and above. With
            // a chance of 0.02 and meter 50: Lerp gives 1.25, so the roll succeeds at 0.025.
            float chance = Plugin.RadioChance.Value * Mathf.Lerp(0.5f, 2f, Mathf.Clamp01(meter / 100f));
            if (UnityEngine.Random.value > chance) return;

            // The walkie is checked only after a successful roll. Without one, and when it is not
            // required, the audio plays flat in the player's head.
            bool walkie = HasPoweredWalkie(local);
            if (Plugin.RadioRequireWalkie.Value && !walkie) return;

            // Null when the meter is below every MinMeter or every eligible scenario is disabled.
            var sc = Choose(meter);
            if (sc == null) return;
            Begin(local, sc, "auto: meter " + meter.ToString("F0"), walkie, false);
        }

        // /paranoia radio test: cycle scenarios, ignore the meter and the cooldown.
        public bool TestNext(PlayerControllerB local, out string name, out string error)
        {
            name = null;
            error = null;
            if (!Plugin.RadioEnabled.Value) { error = "disabled in config"; return false; }
            if (IsRunning) { error = "already running"; return false; }
            if (local == null || local.isPlayerDead) { error = "no active player"; return false; }

            // Tries each scenario at most once, starting after the last tested index, and skips
            // disabled ones. With five scenarios, index 4 wraps to 0.
            for (int tries = 0; tries < _scenarios.Count; tries++)
            {
                _testIndex = (_testIndex + 1) % _scenarios.Count;
                var sc = _scenarios[_testIndex];
                if (IsDisabled(sc.Name)) continue;
                name = sc.Name;
                Begin(local, sc, "manual test", HasPoweredWalkie(local), true);
                return true;
            }
            error = "all scenarios are disabled in config";
            return false;
        }

        public void Abort()
        {
            // Stamps _lastEnd so the cooldown runs from the abort. Cleanup runs even when nothing
            // was playing.
            if (_routine != null) { StopCoroutine(_routine); _routine = null; _lastEnd = Time.unscaledTime; }
            Cleanup();
        }

        /// <summary>
        /// RadioDisabled is a '|'-separated list of names, trimmed and matched case-insensitively
        /// and parsed again on every call. For example, "helpme | Static" disables HelpMe and
        /// Static.
        /// </summary>
        private static bool IsDisabled(string name)
        {
            string list = Plugin.RadioDisabled.Value;
            if (string.IsNullOrEmpty(list)) return false;
            foreach (string n in list.Split('|'))
                if (string.Equals(n.Trim(), name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Builds a pool by meter and config, then draws by weight. At meter 30 the pool is HelpMe,
        /// WhereAreYou and Static. If HelpMe was last, the weights are 3 and 2 for a total of 5. A
        /// roll of 3.5 minus 3 leaves 0.5, and minus 2 it goes below zero, so Static is chosen.
        /// </summary>
        private Scenario Choose(float meter)
        {
            var pool = new List<Scenario>();
            int i;
            for (i = 0; i < _scenarios.Count; i++)
            {
                var s = _scenarios[i];
                if (meter < s.MinMeter) continue;
                if (IsDisabled(s.Name)) continue;
                pool.Add(s);
            }
            // Do not repeat the same one twice in a row, if there is a choice at all.
            if (pool.Count > 1) pool.RemoveAll(x => x.Name == _lastName);
            if (pool.Count == 0) return null;

            float w = 0f;
            for (i = 0; i < pool.Count; i++) w += pool[i].Weight;
            float r = UnityEngine.Random.value * w;
            for (i = 0; i < pool.Count; i++)
            {
                r -= pool[i].Weight;
                if (r <= 0f) return pool[i];
            }
            // Fallback when rounding leaves r slightly above zero after the last subtraction.
            return pool[pool.Count - 1];
        }

        /// <summary>
        /// Matches items by runtime type name and reads isBeingUsed through GameReflection. Any
        /// exception counts as having no powered walkie.
        /// </summary>
        private static bool HasPoweredWalkie(PlayerControllerB local)
        {
            try
            {
                var slots = local.ItemSlots;
                if (slots == null) return false;
                for (int i = 0; i < slots.Length; i++)
                {
                    var it = slots[i];
                    if (it == null) continue;
                    if (it.GetType().Name != "WalkieTalkie") continue;
                    if (GameReflection.GetBool(it, "isBeingUsed", true)) return true;
                }
            }
            catch { }
            return false;
        }

        // Who we supposedly heard: a different player's walkie.
        private static string SpeakerName(PlayerControllerB local)
        {
            try
            {
                var sor = StartOfRound.Instance;
                if (sor == null || sor.allPlayerScripts == null) return "???";
                var names = new List<string>();
                for (int i = 0; i < sor.allPlayerScripts.Length; i++)
                {
                    var p = sor.allPlayerScripts[i];
                    if (p == null || p == local || !p.isPlayerControlled || p.isPlayerDead) continue;
                    if (!string.IsNullOrEmpty(p.playerUsername)) names.Add(p.playerUsername);
                }
                if (names.Count > 0) return names[UnityEngine.Random.Range(0, names.Count)];
            }
            catch { }
            return "???";
        }

        private void Begin(PlayerControllerB local, Scenario sc, string reason, bool walkie, bool test)
        {
            string[] langList = sc.En;
            // The index is logged so a specific line can be identified.
            int idx = UnityEngine.Random.Range(0, langList.Length);
            string text = langList[idx];
            string caption = sc.CaptionEn ?? text;

            _lastName = sc.Name;
            LastInfo = sc.Name + (walkie ? "" : " (no powered walkie: played in your head)");
            Plugin.Log.LogInfo("FakeRadio (" + reason + "): " + sc.Name + ", " + ", line " + idx + ".");

            // _routine is set at once, so IsRunning is already true before Run's first frame.
            _routine = StartCoroutine(Run(local, sc, text, caption, walkie));
        }

        private IEnumerator Run(PlayerControllerB local, Scenario sc, string text, string caption, bool walkie)
        {
            yield return null;   // let the director's mute release go by first
            try
            {
                // A cutAt of 0 means no cut. HelpMe cuts 85% of the time, somewhere between 0.55
                // and 0.85 of the way through.
                float cutAt = UnityEngine.Random.value < sc.CutChance ? UnityEngine.Random.Range(sc.CutMin, sc.CutMax) : 0f;
                // The pitch comes from one of two bands, 105–135 or 175–215, each chosen half the
                // time.
                float f0 = UnityEngine.Random.value < 0.5f ? UnityEngine.Random.Range(105f, 135f) : UnityEngine.Random.Range(175f, 215f);
                if (sc.Voiced < 0.1f) f0 = UnityEngine.Random.Range(110f, 150f);

                _result = Synthesize(text, f0, UnityEngine.Random.Range(0.9f, 1.05f), sc.Voiced, sc.Garble, cutAt);
                // A failed synthesis ends the coroutine at once; the finally block still resets
                // the state.
                if (_result == null) yield break;

                string speaker = SpeakerName(local);
                string shown = caption;
                if (_result.Cut && sc.CaptionEn == null)
                {
                    // The subtitles end where the signal has been cut.
                    int cut = Mathf.Clamp(Mathf.RoundToInt(caption.Length * cutAt), 3, caption.Length);
                    shown = caption.Substring(0, cut).TrimEnd(' ', '.', ',') + "—";
                }

                // Created after the caption text is settled, so playback and the reveal loop start
                // together.
                CreateSource(local, _result.Clip, walkie);

                float start = Time.time;
                bool lostShown = false;
                // Runs for the clip length plus 0.15 s. Each frame it stops on invalid state,
                // moves the source and refreshes the subtitle.
                while (Time.time - start < _result.Length + 0.15f)
                {
                    if (!StillValid(local)) yield break;
                    FollowPlayer(local, walkie);

                    float d = Time.time - start;
                    if (Plugin.RadioSubtitles.Value && d >= _result.SpeechStart)
                    {
                        // The reveal spans SpeechSeconds, with the divisor never below 0.3 s. With
                        // SpeechStart 0.4, SpeechSeconds 2 and d 1.4, frac is 0.5, so half the
                        // characters are shown, rounded up.
                        float frac = Mathf.Clamp01((d - _result.SpeechStart) / Mathf.Max(0.3f, _result.SpeechSeconds));
                        int show = Mathf.CeilToInt(shown.Length * frac);
                        // The lost marker appears 0.10 s after the speech ends, and only for a cut
                        // transmission.
                        bool showLost = _result.Cut && d > _result.SpeechStart + _result.SpeechSeconds + 0.10f;
                        if (showLost) lostShown = true;
                        ShowCaption(speaker, shown.Substring(0, Mathf.Clamp(show, 0, shown.Length)), showLost);
                    }
                    yield return null;
                }

                // The signal is lost, then a pause, then what is outside starts.
                float hold = 0f;
                // A slightly shorter hold when the lost marker has already been on screen.
                float holdFor = lostShown ? 1.6f : 1.8f;
                while (hold < holdFor)
                {
                    if (!StillValid(local)) yield break;
                    hold += Time.deltaTime;
                    yield return null;
                }
                HideCaption();

                if (sc.After != After.None)
                {
                    // A random 1.2–2.8 s pause before the follow-up sound, still checking validity
                    // every frame.
                    float wait = UnityEngine.Random.Range(1.2f, 2.8f);
                    while (wait > 0f)
                    {
                        if (!StillValid(local)) yield break;
                        wait -= Time.deltaTime;
                        yield return null;
                    }

                    if (sc.After == After.Footsteps)
                    {
                        // Steps from somewhere behind you - they stop once you turn and look.
                        Transform cam = local.gameplayCamera.transform;
                        // Horizontal direction behind the camera. When looking almost straight up
                        // or down, the body's backward direction stands in.
                        Vector3 back = -cam.forward; back.y = 0f;
                        if (back.sqrMagnitude < 0.01f) back = -local.transform.forward;
                        back.Normalize();
                        // Turned by up to 40° either way, so the steps are not dead behind.
                        back = Quaternion.Euler(0f, UnityEngine.Random.Range(-40f, 40f), 0f) * back;

                        AudioClip last = null;
                        for (int step = 0; step < 5; step++)
                        {
                            if (!StillValid(local)) yield break;
                            // The steps close in from 16 m to 9 m over five steps at step/4: 16,
                            // 14.25, 12.5, 10.75 and 9 m.
                            Vector3 src = local.transform.position + back * Mathf.Lerp(16f, 9f, step / 4f) + Vector3.up * 0.2f;
                            // The first step always plays. Later steps stop once
                            // TestSounds.IsLookingAt, given 35, reports the camera facing the
                            // source.
                            if (step > 0 && TestSounds.IsLookingAt(cam, src, 35f)) break;

                            AudioClip clip = null;
                            // The previous clip is passed back to Pick; when no step clip is
                            // found, the thud sound plays instead.
                            var foot = SoundBank.Pick("step", true, null, last);
                            if (foot != null) clip = foot.Clip;
                            last = clip;
                            TestSounds.Play3D(clip != null ? clip : TestSounds.Thud, src, 0.5f * Plugin.RadioVolume.Value, UnityEngine.Random.Range(0.9f, 1.05f), 1500f, 40f);

                            float gap = 0f;
                            // About 0.62 s between steps, with validity still checked every frame.
                            while (gap < 0.62f) { if (!StillValid(local)) yield break; gap += Time.deltaTime; yield return null; }
                        }
                    }
                    else
                    {
                        // A single bang at a random bearing, 16–26 m away and 1 m up.
                        Vector3 dir = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
                        Vector3 src = local.transform.position + dir * UnityEngine.Random.Range(16f, 26f) + Vector3.up * 1.0f;
                        TestSounds.Play3D(TestSounds.Bang, src, 0.7f * Plugin.RadioVolume.Value, UnityEngine.Random.Range(0.8f, 0.95f), 500f, 45f);
                    }
                }
            }
            finally
            {
                // Runs on normal completion, on yield break and on exceptions, so IsRunning turns
                // false and the cooldown restarts in every case.
                Cleanup();
                _lastEnd = Time.unscaledTime;
                _routine = null;
                Plugin.Log.LogInfo("FakeRadio: transmission finished.");
            }
        }

        /// <summary>
        /// Uses a fresh positive seed for each transmission. Exceptions are logged and turned into
        /// null, which Run treats as "play nothing".
        /// </summary>
        private static RadioVoice.Result Synthesize(string text, float f0, float speed, float voiced, float garble, float cutAt)
        {
            try
            {
                int seed = UnityEngine.Random.Range(1, int.MaxValue);
                return RadioVoice.Synthesize(text, f0, speed, voiced, garble, cutAt, seed);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("FakeRadio: could not synthesize the transmission: " + e);
                return null;
            }
        }

        /// <summary>
        /// Checked every frame of Run. It fails on disabled config, a missing or dead player, a
        /// missing camera, or the ship phase.
        /// </summary>
        private static bool StillValid(PlayerControllerB local)
        {
            if (!Plugin.Enabled.Value || !Plugin.RadioEnabled.Value) return false;
            if (local == null || local.isPlayerDead || local.gameplayCamera == null) return false;
            var sor = StartOfRound.Instance;
            if (sor != null && sor.inShipPhase) return false;
            return true;
        }

        private void CreateSource(PlayerControllerB local, AudioClip clip, bool walkie)
        {
            _soundGo = new GameObject("ParanoiaRadioSound");
            _source = _soundGo.AddComponent<AudioSource>();
            _source.clip = clip;
            // Product of the two volumes, clamped to 0–1. For example, 0.8 × 1.5 = 1.2, which
            // plays at 1.
            _source.volume = Mathf.Clamp01(Plugin.RadioVolume.Value * Plugin.Volume.Value);
            _source.playOnAwake = false;
            _source.loop = false;
            _source.dopplerLevel = 0f;
            // No `ignoreListenerVolume`: DissonanceVoice mutes AudioListener while it talks.
            if (walkie)
            {
                // Out of your walkie-talkie: just off you, partly spatial, fading out over a short distance.
                _source.spatialBlend = 0.45f;
                _source.rolloffMode = AudioRolloffMode.Linear;
                _source.minDistance = 1f;
                _source.maxDistance = 12f;
            }
            else _source.spatialBlend = 0f;

            // Positioned before Play so the first audible frame already comes from the right
            // place.
            FollowPlayer(local, walkie);
            _source.Play();
        }

        /// <summary>
        /// The position is set in both modes. With spatialBlend 0, Unity ignores it for panning.
        /// </summary>
        private void FollowPlayer(PlayerControllerB local, bool walkie)
        {
            if (_soundGo == null || local == null || local.gameplayCamera == null) return;
            Transform cam = local.gameplayCamera.transform;
            // To your right and below the camera - like a walkie-talkie clipped to you.
            _soundGo.transform.position = cam.position + cam.right * 0.3f - cam.up * 0.4f;
        }

        /// <summary>
        /// Can be called repeatedly, because each object is checked before it is destroyed.
        /// </summary>
        private void Cleanup()
        {
            if (_soundGo != null) Destroy(_soundGo);
            if (_result != null && _result.Clip != null) Destroy(_result.Clip);
            _soundGo = null;
            _source = null;
            _result = null;
            HideCaption();
        }

        // ========== subtitles ==========
        // The game font, `<color>` tags, an outline, near the bottom of the screen.

        private static TMP_FontAsset FindFont()
        {
            try
            {
                HUDManager hud = HUDManager.Instance;
                if (hud != null)
                {
                    TextMeshProUGUI body = GameReflection.Get(hud, "tipsPanelBody") as TextMeshProUGUI;
                    if (body != null && body.font != null) return body.font;
                    TextMeshProUGUI header = GameReflection.Get(hud, "tipsPanelHeader") as TextMeshProUGUI;
                    if (header != null && header.font != null) return header.font;
                }
                return TMP_Settings.defaultFontAsset;
            }
            catch { return null; }
        }

        // True if every non-ASCII character in the text has a glyph in this font. A font often
        // carries only what the game itself shows; whatever is missing renders as an empty space.
        private static bool CanRender(string text, TMP_FontAsset font)
        {
            // A missing font and any exception both count as renderable; only characters at code
            // 128 or above are checked.
            if (font == null) return true;
            try
            {
                int i;
                for (i = 0; i < text.Length; i++)
                {
                    char c = text[i];
                    if (c >= 128 && !font.HasCharacter(c, false, false)) return false;
                }
            }
            catch { return true; }
            return true;
        }

        /// <summary>
        /// Rebuilds the caption if either the GameObject or its text component has been lost,
        /// destroying any leftover GameObject first.
        /// </summary>
        private void EnsureCaption()
        {
            if (_captionGo != null && _captionText != null) return;
            if (_captionGo != null) Destroy(_captionGo);

            _captionGo = new GameObject("ParanoiaRadioCaption");
            _captionGo.hideFlags = HideFlags.HideAndDontSave;

            Canvas canvas = _captionGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Order 150 draws it above overlay canvases with a lower sorting order.
            canvas.sortingOrder = 150;

            GameObject textGo = new GameObject("Text");
            textGo.hideFlags = HideFlags.HideAndDontSave;
            textGo.transform.SetParent(_captionGo.transform, false);

            _captionText = textGo.AddComponent<TextMeshProUGUI>();
            TMP_FontAsset font = FindFont();
            if (font != null) _captionText.font = font;
            _captionText.alignment = TextAlignmentOptions.Center;
            // 3.2% of screen height, clamped to 18–42: 1080 px gives 34.56, 480 px rises to 18,
            // and 1440 px caps at 42.
            _captionText.fontSize = Mathf.Clamp(Screen.height * 0.032f, 18f, 42f);
            _captionText.color = new Color(0.86f, 1f, 0.9f, 1f);
            _captionText.raycastTarget = false;
            // Outline failures are ignored, and the caption then shows without an outline.
            try
            {
                _captionText.outlineWidth = 0.22f;
                _captionText.outlineColor = new Color32(0, 0, 0, 255);
            }
            catch { }

            // A strip near the bottom of the screen.
            RectTransform rt = _captionText.rectTransform;
            // Spans 12–88% of the width and 10–20% of the height, measured from the bottom.
            rt.anchorMin = new Vector2(0.12f, 0.10f);
            rt.anchorMax = new Vector2(0.88f, 0.20f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Called every frame during playback with the text revealed so far. Errors are logged
        /// rather than thrown, so Run keeps going.
        /// </summary>
        private void ShowCaption(string speaker, string body, bool signalLost)
        {
            try
            {
                EnsureCaption();
                if (_captionGo == null || _captionText == null) return;
                if (!_captionGo.activeSelf) _captionGo.SetActive(true);

                const string tag = "RADIO";
                const string lost = "[SIGNAL LOST]";
                _captionText.text = "<color=#6fcf8a>[" + tag + "] " + speaker + ":</color> " +
                                    body + (signalLost ? "\n<color=#a04040>" + lost + "</color>" : "");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("FakeRadio: subtitles failed: " + e.Message);
            }
        }

        /// <summary>
        /// Deactivates the caption rather than destroying it, so the next transmission reuses the
        /// same objects.
        /// </summary>
        private void HideCaption()
        {
            if (_captionGo != null && _captionGo.activeSelf) _captionGo.SetActive(false);
        }
    }
}
