/*
 * Plays a synthesized fake radio line to the local player. AutoTick makes a rate-limited random
 * roll, TryAuto skips the cooldown and roll for the director, and TestNext cycles through the
 * scenarios in order; all three pick a Scenario and hand it to Begin. Begin starts the Run
 * coroutine, which synthesizes a clip through RadioVoice and plays it from a temporary AudioSource
 * kept beside the camera. Run types out a subtitle in step with the speech, then may add footsteps
 * or a distant bang. _routine marks a transmission in progress, _lastEnd feeds the cooldown and
 * _lastName stops one scenario from repeating. Cleanup releases the clip, sound object and
 * caption, and is reached from Run's finally block, from Abort and from OnDestroy.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ParanoiaMod
{
    // Fake radio transmissions: an eerie voice from nobody. It sounds like
    // radio interference, as if the voice were coming through a
    // walkie-talkie. The words are deliberately incomplete: garbled
    // syllables, and a line that may get cut off mid-sentence. With a
    // powered walkie in inventory the signal seems to come in through it
    // (it follows you in space).
    public class FakeRadio : MonoBehaviour
    {
        private enum After { None, Footsteps, Thud }

        /// <summary>
        /// One kind of transmission. MinMeter is the lowest meter at which Choose offers it, and
        /// Weight is its relative odds. En holds the alternative lines. A non-null CaptionEn
        /// replaces the subtitle and disables its cut truncation. Voiced and Garble go straight to
        /// synthesis, and a Voiced value below 0.1 also changes the pitch range. CutChance is the
        /// probability of a cut, drawn at a fraction between CutMin and CutMax.
        /// </summary>
        private sealed class Scenario
        {
            public string Name;
            public float MinMeter;
            public float Weight;
            public string[] En;
            public string CaptionEn;
            public float Voiced, Garble;
            public float CutChance, CutMin, CutMax;
            public After After;
        }

        /// <summary>
        /// TestNext walks this list in insertion order.
        /// </summary>
        private readonly List<Scenario> _scenarios = new List<Scenario>();

        private Coroutine _routine;
        private float _lastEnd;
        private float _startAfter;
        private float _nextRoll;
        /// <summary>
        /// Starts at -1 so that the first test call lands on index 0.
        /// </summary>
        private int _testIndex = -1;
        private string _lastName;

        private GameObject _soundGo;
        private AudioSource _source;
        private RadioVoice.Result _result;

        private GameObject _captionGo;
        private TextMeshProUGUI _captionText;

        public string LastInfo { get; private set; }
        public bool IsRunning => _routine != null;

        private void Awake()
        {
            _startAfter = Time.unscaledTime + Plugin.RadioStartDelay.Value;
            // The cooldown therefore also counts from creation, not only from the last
            // transmission.
            _lastEnd = Time.unscaledTime;

            _scenarios.Add(new Scenario
            {
                Name = "HelpMe", MinMeter = 25, Weight = 3,
                En = new[] {
                    "Help... I need help... can anyone hear me?",
                    "Hello... please help... I can't... no",
                    "Help me... they're already here..."
                },
                Voiced = 0.6f, Garble = 0.35f,
                CutChance = 0.85f, CutMin = 0.55f, CutMax = 0.85f,
                After = After.Footsteps
            });
            _scenarios.Add(new Scenario
            {
                Name = "WhereAreYou", MinMeter = 20, Weight = 3,
                En = new[] {
                    "I'm here... where are you?",
                    "Where is everyone? I can't see anyone...",
                    "It's me... I'm here... where are you now?"
                },
                Voiced = 0.7f, Garble = 0.25f,
                CutChance = 0.35f, CutMin = 0.7f, CutMax = 0.95f,
                After = After.None
            });
            _scenarios.Add(new Scenario
            {
                Name = "DontGoThere", MinMeter = 40, Weight = 2,
                En = new[] {
                    "Don't go there... do you hear me? Don't go in there!",
                    "Don't go there... they're in there... don't..."
                },
                Voiced = 0.5f, Garble = 0.3f,
                CutChance = 0.9f, CutMin = 0.6f, CutMax = 0.9f,
                After = After.Thud
            });
            _scenarios.Add(new Scenario
            {
                Name = "Whisper", MinMeter = 55, Weight = 1,
                En = new[] {
                    "I can see you...",
                    "You're not alone...",
                    "Why are you alone...",
                    "Don't turn around..."
                },
                Voiced = 0f, Garble = 0.5f,
                CutChance = 0, CutMin = 0.7f, CutMax = 0.9f,
                After = After.Footsteps
            });
            _scenarios.Add(new Scenario
            {
                Name = "Static", MinMeter = 15, Weight = 2,
                En = new[] { "sh... kr... there... ts... sh... no... kr" },
                CaptionEn = "[unintelligible]",
                Voiced = 0.3f, Garble = 0.85f,
                CutChance = 0, CutMin = 0.7f, CutMax = 0.9f,
                After = After.None
            });
        }

        /// <summary>
        /// The caption object survives Cleanup, which only hides it, so it is destroyed here.
        /// </summary>
        private void OnDestroy()
        {
            Cleanup();
            if (_captionGo != null)
                UnityEngine.Object.Destroy(_captionGo);
        }

        // ---- triggering ----

        // Rolls a random radio scenario once per second for a player who is
        // alone, respecting the radio's own cooldown.
        public void AutoTick(float meter, bool isAlone, PlayerControllerB local)
        {
            if (!Plugin.RadioEnabled.Value || !Plugin.RadioAuto.Value)
                return;
            if (IsRunning || local == null || !isAlone)
                return;
            if (Time.unscaledTime < _startAfter)
                return;
            if (meter < Plugin.RadioMinParanoia.Value)
                return;
            if (Time.unscaledTime - _lastEnd < Plugin.RadioCooldown.Value)
                return;
            if (Time.unscaledTime < _nextRoll)
                return;
            _nextRoll = Time.unscaledTime + 1f; // roll once per second
            // With a chance of 0.05 and a meter of 50, the factor is Lerp(0.5, 2, 0.5) = 1.25, so
            // p = 0.0625 per one-second roll; a meter of 100 doubles the base chance.
            float p = Plugin.RadioChance.Value
                * Mathf.Lerp(0.5f, 2f, Mathf.Clamp01(meter / 100f));
            if (UnityEngine.Random.value > p)
                return;
            // The walkie check runs only after the roll succeeds, so inventory is not scanned
            // every frame.
            bool walkie = HasPoweredWalkie(local);
            if (Plugin.RadioRequireWalkie.Value && !walkie)
                return;
            var sc = Choose(meter);
            if (sc == null)
                return;
            Begin(local, sc, $"auto: meter {meter:F0}", walkie, false);
        }

        // Director event: a radio transmission outside the radio's own
        // cooldown and roll. Returns true if one was started.
        public bool TryAuto(float meter, bool isAlone, PlayerControllerB local)
        {
            if (!Plugin.RadioEnabled.Value || !Plugin.RadioAuto.Value)
                return false;
            if (IsRunning || local == null || !isAlone)
                return false;
            if (Time.unscaledTime < _startAfter)
                return false;
            if (meter < Plugin.RadioMinParanoia.Value)
                return false;
            bool walkie = HasPoweredWalkie(local);
            if (Plugin.RadioRequireWalkie.Value && !walkie)
                return false;
            var sc = Choose(meter);
            if (sc == null)
                return false;
            Begin(local, sc, $"director: meter {meter:F0}", walkie, false);
            // Run yields once before doing any work, so once Begin has stored _routine this
            // reports true.
            return IsRunning;
        }

        public bool TestNext(PlayerControllerB local, out string name, out string error)
        {
            name = null;
            error = null;
            if (!Plugin.RadioEnabled.Value)
            { error = "disabled in config"; return false; }
            if (IsRunning)
            { error = "already running"; return false; }
            if (local == null || local.isPlayerDead)
            { error = "no active player"; return false; }

            for (int i = 0; i < _scenarios.Count; i++)
            {
                // The loop runs at most Count times, so each scenario is visited once before the
                // method gives up. Tests ignore MinMeter, being alone, the start delay, the
                // cooldown and the walkie requirement.
                _testIndex = (_testIndex + 1) % _scenarios.Count;
                var sc = _scenarios[_testIndex];
                if (IsDisabled(sc.Name))
                    continue;
                name = sc.Name;
                Begin(local, sc, "manual test", HasPoweredWalkie(local), true);
                return true;
            }
            error = "all scenarios are disabled in config";
            return false;
        }

        public void Abort()
        {
            // Stopping the coroutine here is paired with clearing _routine and stamping _lastEnd,
            // the same work Run's finally block does, so the cooldown also applies after an abort.
            if (_routine != null)
            {
                StopCoroutine(_routine);
                _routine = null;
                _lastEnd = Time.unscaledTime;
            }
            Cleanup();
        }

        // ---- logic ----

        private static bool IsDisabled(string name)
        {
            // The setting is a '|'-separated list compared trimmed and case-insensitively, so
            // "whisper | Static" disables Whisper and Static.
            string list = Plugin.RadioDisabled.Value;
            if (string.IsNullOrEmpty(list))
                return false;
            string[] parts = list.Split('|');
            for (int i = 0; i < parts.Length; i++)
                if (string.Equals(parts[i].Trim(), name, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        private Scenario Choose(float meter)
        {
            var cand = new List<Scenario>();
            for (int i = 0; i < _scenarios.Count; i++)
            {
                var sc = _scenarios[i];
                if (meter >= sc.MinMeter && !IsDisabled(sc.Name))
                    cand.Add(sc);
            }
            // The previous scenario is removed only when an alternative exists, so a lone
            // candidate may play twice in a row.
            if (cand.Count > 1)
                cand.RemoveAll(x => x.Name == _lastName);
            if (cand.Count == 0)
                return null;

            float total = 0f;
            for (int i = 0; i < cand.Count; i++)
                total += cand[i].Weight;
            // Weighted pick example at meter 30 with nothing removed: HelpMe 3, WhereAreYou 3 and
            // Static 2 give a total of 8. A random value of 0.5 gives pick 4, which becomes 1
            // after HelpMe and -2 after WhereAreYou, so WhereAreYou is returned.
            float pick = UnityEngine.Random.value * total;
            for (int i = 0; i < cand.Count; i++)
            {
                pick -= cand[i].Weight;
                if (pick <= 0f)
                    return cand[i];
            }
            // Reached only when rounding leaves pick just above zero after the last subtraction.
            return cand[cand.Count - 1];
        }

        private static bool HasPoweredWalkie(PlayerControllerB local)
        {
            try
            {
                var items = local.ItemSlots;
                if (items == null)
                    return false;
                for (int i = 0; i < items.Length; i++)
                {
                    var it = items[i];
                    // Items are matched by runtime type name, so any item class with that exact
                    // name counts.
                    if (it == null || it.GetType().Name != "WalkieTalkie")
                        continue;
                    // isBeingUsed == "power on" for walkie-talkies.
                    if (GameReflection.GetBool(it, "isBeingUsed", true))
                        return true;
                }
            }
            catch { /* no walkie for sure */ }
            // Any exception during the scan is treated as having no powered walkie.
            return false;
        }

        /// <summary>
        /// Attributes the line to a random other player who is controlled and alive, or to "???"
        /// when there is none or the lookup throws.
        /// </summary>
        private static string SpeakerName(PlayerControllerB local)
        {
            try
            {
                var som = StartOfRound.Instance;
                if (som == null || som.allPlayerScripts == null)
                    return "???";
                var names = new List<string>();
                for (int i = 0; i < som.allPlayerScripts.Length; i++)
                {
                    var p = som.allPlayerScripts[i];
                    if (p == null || p == local || !p.isPlayerControlled || p.isPlayerDead)
                        continue;
                    if (!string.IsNullOrEmpty(p.playerUsername))
                        names.Add(p.playerUsername);
                }
                if (names.Count > 0)
                    return names[UnityEngine.Random.Range(0, names.Count)];
            }
            catch { }
            return "???";
        }

        private void Begin(PlayerControllerB local, Scenario sc, string reason,
            bool walkie, bool test)
        {
            // Phrases are picked in English; the voice is always synthesized
            // from English text.
            string[] arr = sc.En;
            int idx = UnityEngine.Random.Range(0, arr.Length);
            string text = arr[idx];
            string caption = sc.CaptionEn ?? text;

            _lastName = sc.Name;
            // Shown to the caller as a status string; the suffix tells a tester that the no-walkie
            // playback path was used.
            LastInfo = sc.Name + (walkie ? "" : " (no powered walkie: played in your head)");
            Plugin.Log?.LogInfo($"FakeRadio ({reason}): {sc.Name}, , line {idx}.");
            _routine = StartCoroutine(Run(local, sc, text, caption, walkie));
        }

        private System.Collections.IEnumerator Run(PlayerControllerB local,
            Scenario sc, string text, string caption, bool walkie)
        {
            // This first yield also ensures that, if synthesis fails and Run ends, its finally
            // block runs only after Begin has stored _routine. Otherwise the stored handle would
            // never be cleared and IsRunning would stay true.
            yield return null; // spread the synthesis cost out of the frame

            try
            {
                // A cut of 0 means no cut; for HelpMe, 85% of calls get a cut somewhere between
                // 55% and 85% of the line.
                float cut = UnityEngine.Random.value < sc.CutChance
                    ? UnityEngine.Random.Range(sc.CutMin, sc.CutMax) : 0f;
                // f0 comes from one of two bands with even odds, 105–135 or 175–215; near-unvoiced
                // scenarios such as Whisper use 110–150 instead.
                float f0 = UnityEngine.Random.value < 0.5f
                    ? UnityEngine.Random.Range(105f, 135f)
                    : UnityEngine.Random.Range(175f, 215f);
                if (sc.Voiced < 0.1f)
                    f0 = UnityEngine.Random.Range(110f, 150f);

                _result = Synthesize(text, f0,
                    UnityEngine.Random.Range(0.9f, 1.05f),
                    sc.Voiced, sc.Garble, cut);
                // yield break inside try still runs the finally block, so a failed synthesis
                // releases state and starts the cooldown.
                if (_result == null)
                    yield break;

                string speaker = SpeakerName(local);
                string shown = caption;
                if (_result.Cut && sc.CaptionEn == null)
                {
                    // For a 40-character caption cut at 0.7, 28 characters are kept (never fewer
                    // than 3), trailing spaces, periods and commas are trimmed and a dash is
                    // appended.
                    int n = Mathf.Clamp(
                        Mathf.RoundToInt(caption.Length * cut),
                        3, caption.Length);
                    shown = caption.Substring(0, n).TrimEnd(' ', '.', ',') + "—";
                }

                CreateSource(local, _result.Clip, walkie);

                float start = Time.time;
                bool lostShown = false;
                // Uses scaled Time.time here, while the cooldown and start delay use unscaled
                // time. The extra 0.15 s lets the clip's tail finish before the hold phase begins.
                while (Time.time - start < _result.Length + 0.15f)
                {
                    if (!StillValid(local))
                        yield break;
                    FollowPlayer(local, walkie);
                    float elapsed = Time.time - start;
                    if (Plugin.RadioSubtitles.Value && elapsed >= _result.SpeechStart)
                    {
                        // With SpeechSeconds 2 and 1 s past SpeechStart, frac is 0.5, so a
                        // 30-character line shows 15 characters. The 0.3 s floor keeps the divisor
                        // above zero.
                        float frac = Mathf.Clamp01(
                            (elapsed - _result.SpeechStart)
                            / Mathf.Max(0.3f, _result.SpeechSeconds));
                        int reveal = Mathf.CeilToInt(shown.Length * frac);
                        // The signal-lost marker appears 0.1 s after speech ends, and only for cut
                        // calls; lostShown remembers it for the hold time.
                        bool lost = _result.Cut
                            && elapsed > _result.SpeechStart + _result.SpeechSeconds + 0.1f;
                        if (lost)
                            lostShown = true;
                        ShowCaption(speaker,
                            shown.Substring(0, Mathf.Clamp(reveal, 0, shown.Length)), lost);
                    }
                    yield return null;
                }

                // Let the caption linger a moment; cut calls linger shorter.
                float hold = 0f;
                float holdFor = lostShown ? 1.6f : 1.8f;
                while (hold < holdFor)
                {
                    if (!StillValid(local))
                        yield break;
                    hold += Time.deltaTime;
                    yield return null;
                }
                HideCaption();

                if (sc.After != After.None)
                {
                    float wait = UnityEngine.Random.Range(1.2f, 2.8f);
                    while (wait > 0f)
                    {
                        if (!StillValid(local))
                            yield break;
                        wait -= Time.deltaTime;
                        yield return null;
                    }

                    if (sc.After == After.Footsteps)
                    {
                        // The footsteps start behind the camera, flattened onto the ground plane.
                        // If the camera looks almost straight up or down, the body's backward
                        // direction is used instead. A random turn of up to 40 degrees either way
                        // keeps the side uneven.
                        var cam = local.gameplayCamera.transform;
                        Vector3 back = -cam.forward;
                        back.y = 0f;
                        if (back.sqrMagnitude < 0.01f)
                            back = -local.transform.forward;
                        back.Normalize();
                        back = Quaternion.Euler(0f, UnityEngine.Random.Range(-40f, 40f), 0f) * back;
                        AudioClip last = null;
                        for (int step = 0; step < 5; step++)
                        {
                            if (!StillValid(local))
                                yield break;
                            // step / 4 runs from 0 to 1, so the five steps land at 16, 14.25,
                            // 12.5, 10.75 and 9 units away, approaching the player.
                            Vector3 pos = local.transform.position
                                + back * Mathf.Lerp(16f, 9f, step / 4f)
                                + Vector3.up * 0.2f;
                            // The first step always plays; later ones stop as soon as the player
                            // turns toward the next position.
                            if (step > 0 && TestSounds.IsLookingAt(cam, pos, 35f))
                                break; // it walks only while you don't look
                            AudioClip clip = null;
                            var pick = SoundBank.Pick("step", true, null, last);
                            if (pick != null) clip = pick.Clip;
                            last = clip;
                            // When the sound bank has no step clip, the bang-free TestSounds.Thud
                            // clip plays in its place.
                            TestSounds.Play3D(
                                clip != null ? clip : TestSounds.Thud, pos,
                                0.5f * Plugin.RadioVolume.Value,
                                UnityEngine.Random.Range(0.9f, 1.05f),
                                1500f, 40f);
                            float gap = 0f;
                            while (gap < 0.62f) // ~100 BPM
                            {
                                if (!StillValid(local))
                                    yield break;
                                gap += Time.deltaTime;
                                yield return null;
                            }
                        }
                    }
                    else if (sc.After == After.Thud)
                    {
                        Vector3 dir = Quaternion.Euler(
                            0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
                        // The bang is placed in a random direction, 16–26 units away and one unit
                        // up.
                        Vector3 pos = local.transform.position
                            + dir * UnityEngine.Random.Range(16f, 26f) + Vector3.up;
                        TestSounds.Play3D(TestSounds.Bang, pos,
                            0.7f * Plugin.RadioVolume.Value,
                            UnityEngine.Random.Range(0.8f, 0.95f), 500f, 45f);
                    }
                }
            }
            finally
            {
                Cleanup();
                // Stamped on every exit, including early ones, so AutoTick's cooldown always
                // counts from the real end.
                _lastEnd = Time.unscaledTime;
                _routine = null;
                Plugin.Log?.LogInfo("FakeRadio: transmission finished.");
            }
        }

        private static RadioVoice.Result Synthesize(string text, float f0,
            float speed, float voiced, float garble, float cutAt)
        {
            try
            {
                // Each call uses a fresh random seed from 1 up to int.MaxValue, and any exception
                // becomes a logged warning with a null result.
                return RadioVoice.Synthesize(text, f0, speed, voiced,
                    garble, cutAt, UnityEngine.Random.Range(1, int.MaxValue));
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning(
                    "FakeRadio: could not synthesize the transmission: " + ex);
                return null;
            }
        }

        /// <summary>
        /// Ends the transmission when the mod or radio is switched off, when the player is gone,
        /// dead or has no camera, or during the ship phase. A missing StartOfRound counts as still
        /// valid.
        /// </summary>
        private static bool StillValid(PlayerControllerB local)
        {
            if (!Plugin.Enabled.Value || !Plugin.RadioEnabled.Value)
                return false;
            if (local == null || local.isPlayerDead || local.gameplayCamera == null)
                return false;
            var som = StartOfRound.Instance;
            return som == null || !som.inShipPhase;
        }

        // ---- audio ----

        private void CreateSource(PlayerControllerB local, AudioClip clip, bool walkie)
        {
            _soundGo = new GameObject("ParanoiaRadioSound");
            _source = _soundGo.AddComponent<AudioSource>();
            _source.clip = clip;
            // The two volume settings multiply and are clamped, so 0.8 × 1.5 = 1.2 plays at 1.
            _source.volume = Mathf.Clamp01(Plugin.RadioVolume.Value * Plugin.Volume.Value);
            _source.playOnAwake = false;
            _source.loop = false;
            // Doppler is off because the object is moved with the camera every frame, and that
            // motion would otherwise bend the pitch.
            _source.dopplerLevel = 0f;
            if (walkie)
            {
                // Heard through the walkie: in the air but coming from your right.
                _source.spatialBlend = 0.45f;
                _source.rolloffMode = AudioRolloffMode.Linear;
                _source.minDistance = 1f;
                _source.maxDistance = 12f;
            }
            else
            {
                _source.spatialBlend = 0f; // in your head
            }
            FollowPlayer(local, walkie);
            _source.Play();
        }

        private void FollowPlayer(PlayerControllerB local, bool walkie)
        {
            if (_soundGo == null || local == null || local.gameplayCamera == null)
                return;
            var cam = local.gameplayCamera.transform;
            // Run calls this every frame, so the source stays at the same spot relative to the
            // view as the player moves.
            _soundGo.transform.position = cam.position
                + cam.right * 0.3f - cam.up * 0.4f; // low, to the right
        }

        private void Cleanup()
        {
            if (_soundGo != null)
                UnityEngine.Object.Destroy(_soundGo);
            // The clip is created per transmission by synthesis, so it is destroyed here along
            // with the object to avoid leaking audio memory.
            if (_result != null && _result.Clip != null)
                UnityEngine.Object.Destroy(_result.Clip);
            _soundGo = null;
            _source = null;
            _result = null;
            HideCaption();
        }

        // ---- own caption (TMP, screen overlay) ----

        private static TMP_FontAsset FindFont()
        {
            // Reuse the game's font (the UI already renders it): a font
            // without the glyphs shows up as "<0001>" tofu.
            try
            {
                var hud = HUDManager.Instance;
                if (hud != null)
                {
                    // Tries the tips panel body, then its header, then the TextMeshPro default; an
                    // exception yields null, and the text then keeps its default font.
                    if (GameReflection.Get(hud, "tipsPanelBody") is TextMeshProUGUI t
                        && t.font != null)
                        return t.font;
                    if (GameReflection.Get(hud, "tipsPanelHeader") is TextMeshProUGUI h
                        && h.font != null)
                        return h.font;
                }
                return TMP_Settings.defaultFontAsset;
            }
            catch { return null; }
        }

        /// <summary>
        /// ASCII characters are assumed present; the first non-ASCII character missing from the
        /// font returns false, and an exception counts as renderable.
        /// </summary>
        private static bool CanRender(string text, TMP_FontAsset font)
        {
            if (font == null)
                return true; // nothing to check against, stay safe
            try
            {
                for (int i = 0; i < text.Length; i++)
                {
                    char ch = text[i];
                    if (ch < 128)
                        continue;
                    if (!font.HasCharacter(ch, false, false))
                        return false;
                }
            }
            catch { return true; }
            return true;
        }

        private void EnsureCaption()
        {
            // Rebuilds the whole overlay if the text component was lost while the root object
            // remained.
            if (_captionGo != null && _captionText != null)
                return;
            if (_captionGo != null)
                UnityEngine.Object.Destroy(_captionGo);
            _captionGo = new GameObject("ParanoiaRadioCaption");
            // HideAndDontSave keeps the overlay out of the hierarchy and out of saved scenes.
            _captionGo.hideFlags = HideFlags.HideAndDontSave;

            var canvas = _captionGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 150;

            var go = new GameObject("Text");
            go.hideFlags = HideFlags.HideAndDontSave;
            go.transform.SetParent(_captionGo.transform, false);
            _captionText = go.AddComponent<TextMeshProUGUI>();
            var font = FindFont();
            if (font != null)
                _captionText.font = font;
            _captionText.alignment = TextAlignmentOptions.Center;
            // At 1080 pixels high this gives 34.56, and the size is clamped to 18–42 on very small
            // or very large screens.
            _captionText.fontSize = Mathf.Clamp(Screen.height * 0.032f, 18f, 42f);
            _captionText.color = new Color(0.86f, 1f, 0.9f, 1f);
            _captionText.raycastTarget = false;
            try
            {
                _captionText.outlineWidth = 0.22f;
                _captionText.outlineColor = new Color32(0, 0, 0, 255);
            }
            catch { /* some TMP version */ }

            var rt = _captionText.rectTransform;
            // Stretches the text across a band spanning 12% to 88% of the screen width and 10% to
            // 20% of its height, with zero offsets.
            rt.anchorMin = new Vector2(0.12f, 0.10f);
            rt.anchorMax = new Vector2(0.88f, 0.20f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
        }

        private void ShowCaption(string speaker, string body, bool signalLost)
        {
            try
            {
                EnsureCaption();
                if (_captionGo == null || _captionText == null)
                    return;
                if (!_captionGo.activeSelf)
                    _captionGo.SetActive(true);

                string tag = "RADIO";
                string lost = "[SIGNAL LOST]";
                // Rich-text colour tags make the speaker label green and the signal-lost notice
                // dark red on a second line.
                _captionText.text = $"<color=#6fcf8a>[{tag}] {speaker}:</color> {body}"
                    + (signalLost ? $"\n<color=#a04040>{lost}</color>" : "");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("FakeRadio: subtitles failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Only deactivates the overlay, so later captions reuse it without rebuilding.
        /// </summary>
        private void HideCaption()
        {
            if (_captionGo != null && _captionGo.activeSelf)
                _captionGo.SetActive(false);
        }
    }
}
