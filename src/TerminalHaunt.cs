/*
 * Stages scripted scares around the ship terminal for the local player, started by AutoTick each
 * frame or by direct TryStart calls. AutoTick raises two tension meters, rolls about once per real
 * second and hands off to TryStart. TryStart runs one of two coroutines: Run shows the on-screen
 * message when the player is at the terminal, and RunAmbient plays sounds or the emergency alert
 * elsewhere on the ship. Only one coroutine runs at a time, tracked by _routine, and each of them
 * ends in Cleanup. Update keeps the blackout and the door lock going after the coroutine that
 * started them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace ParanoiaMod
{
    /// <summary>
    /// After a while alone at the ship terminal the screen shows a red message, sometimes with
    /// a trick: when the text says to turn around and you look away sharply after leaving the
    /// terminal, footsteps or a breath sound right behind you. Away from the terminal it makes
    /// sounds by itself or raises an emergency alert. Set Terminal Volume to 0 to mute it.
    /// </summary>
    public class TerminalHaunt : MonoBehaviour
    {
        /// <summary>
        /// Pool of symbols used for the garble-in, stray typewriter characters, corrupted letters
        /// and the fade-out noise.
        /// </summary>
        const string GlitchChars = "#@%&?/<>01=+*";
        /// <summary>
        /// Shared red used for the overlay text, the alert sign, its bars and the terminal light.
        /// </summary>
        static readonly Color Red = new Color(1f, 0.1f, 0.08f, 1f);

        /// <summary>
        /// Cached terminal, refilled by GetTerminal no more than once every 2 seconds (real time)
        /// while it is missing.
        /// </summary>
        Terminal _terminal;
        /// <summary>
        /// Earliest unscaled time at which GetTerminal may search the scene again; TryStart zeroes
        /// it to force an immediate search.
        /// </summary>
        float _nextFind;
        /// <summary>
        /// Handle of the Run or RunAmbient coroutine; non-null means a haunt is in progress, which
        /// is what IsRunning reports.
        /// </summary>
        Coroutine _routine;

        /// <summary>
        /// Root of the message overlay built by BuildOverlay; destroying it removes the panel,
        /// header and message together.
        /// </summary>
        GameObject _ghost;
        Image _panel;
        TextMeshProUGUI _text;
        TextMeshProUGUI _header;
        /// <summary>
        /// Terminal light read from the terminal by reflection, with its original color and
        /// intensity saved below so every effect can put it back.
        /// </summary>
        Light _terminalLight;
        Color _lightColor;
        /// <summary>
        /// Set once the original light values are captured; SaveTerminalLight will not overwrite
        /// them until Cleanup clears this flag, so a light that is already red is never saved as
        /// the original.
        /// </summary>
        bool _lightSaved;
        float _lightIntensity;

        // Auto-trigger state, written by AutoTick.
        public bool IsRunning { get { return _routine != null; } }
        /// <summary>
        /// Tension at the terminal, from 0 to 100, raised while the player sits there alone and
        /// decayed otherwise.
        /// </summary>
        public float Watch { get; private set; }
        /// <summary>
        /// Tension aboard the ship, from 0 to 100, raised while the player is alone in the ship
        /// room and decayed otherwise.
        /// </summary>
        public float Aboard { get; private set; }
        /// <summary>
        /// Seconds since the player last used the terminal; ambient haunts wait until this reaches
        /// 6.
        /// </summary>
        float _sinceTerminal;
        /// <summary>
        /// Unscaled time the last haunt of either kind ended, used for the terminal cooldown and
        /// the 25-second gap before an ambient one.
        /// </summary>
        float _lastEnd;
        float _lastAmbient;
        /// <summary>
        /// Next unscaled time AutoTick may roll, which limits the dice to one roll per real second.
        /// </summary>
        float _nextRoll;
        /// <summary>
        /// Set when an ambient sound sequence is cut short, so RunAmbient's finally destroys the
        /// sounds it started instead of letting them play out.
        /// </summary>
        bool _cutSounds;
        /// <summary>
        /// Set in OnDestroy so ReleaseCanvas switches the canvas off at once instead of starting a
        /// coroutine on a dying component.
        /// </summary>
        bool _destroyed;

        // Emergency-alert ship overlay.
        GameObject _sign;
        /// <summary>
        /// Parts of the WARNING sign on the terminal's own canvas; AnimateAlertSign recolors them
        /// each frame and HideAlertSign nulls them.
        /// </summary>
        TextMeshProUGUI _signText;
        TextMeshProUGUI _signHeader;
        /// <summary>
        /// Floating world-space WARNING, used only when the terminal canvas is missing or renders
        /// as a screen overlay.
        /// </summary>
        GameObject _signWorld;
        TextMeshPro _signWorldText;
        /// <summary>
        /// The terminal canvas, remembered only if BuildAlertSign had to switch it on, so
        /// ReleaseCanvas knows to switch it off again.
        /// </summary>
        Canvas _forcedCanvas;
        /// <summary>
        /// Live ship-light controller while a blackout runs; null means no blackout to drive.
        /// </summary>
        ShipPower _ship;
        /// <summary>
        /// Active door lock; while it is non-null, Update calls Hold on it every frame.
        /// </summary>
        ShipDoorLock _doorLock;

        // Ship dark phase after the emergency alert.
        const float MaxDarkSeconds = 150f;
        /// <summary>
        /// Blackout phases in order: flicker off, stay dark while at the terminal, wait the
        /// configured delay, flicker back. None means no blackout.
        /// </summary>
        enum ShipDark { None, Out, Dark, Wait, Back }
        ShipDark _dark = ShipDark.None;
        /// <summary>
        /// Time spent in the current blackout phase, reset on each phase change.
        /// </summary>
        float _darkTime;
        float _darkTotal;
        /// <summary>
        /// How long the player has been away from the terminal without a break; reset to zero on
        /// any frame at the terminal.
        /// </summary>
        float _outsideFor;
        /// <summary>
        /// Randomized wait for the Wait phase, chosen when Dark ends.
        /// </summary>
        float _darkDelay;
        /// <summary>
        /// Whether the alert began in orbit; if so, being in orbit does not end the blackout early.
        /// </summary>
        bool _darkFromOrbit;

        void Awake()
        {
            // Both cooldown clocks start at creation, so no haunt can fire straight after load.
            _lastEnd = Time.unscaledTime;
            _lastAmbient = Time.unscaledTime;
        }

        void Start()
        {
            // Audio warm-up is deferred to a coroutine so it starts 12 real seconds after Start
            // rather than during it.
            StartCoroutine(WarmLater());
        }

        void OnDestroy()
        {
            // Must be set before Cleanup, because Cleanup reaches ReleaseCanvas, which checks this
            // flag to decide between a coroutine and an immediate switch-off.
            _destroyed = true;
            // Ambient sounds are destroyed first, then the overlays, light, blackout and doors are
            // put back.
            StopAmbient();
            Cleanup();
        }

        IEnumerator WarmLater()
        {
            // Realtime wait, so the delay is unaffected by the game's time scale.
            yield return new WaitForSecondsRealtime(12f);
            yield return StartCoroutine(TerminalAudio.WarmAll());
        }

        /// <summary>Advances the tension meters and rolls for a haunt about once per second.</summary>
        public void AutoTick(float meter, bool isAlone, PlayerControllerB local)
        {
            // Nothing advances without a local player; the meters keep their values until one is
            // back.
            if (local == null)
            {
                return;
            }
            // With the haunt or its auto mode off, both meters are zeroed so they start fresh when
            // it is turned back on.
            if (!Plugin.TerminalEnabled.Value || !Plugin.TerminalAuto.Value)
            {
                Watch = 0f;
                Aboard = 0f;
                return;
            }
            // Meters use scaled deltaTime, while the roll timer and cooldowns below use
            // unscaledTime.
            float dt = Time.deltaTime;
            bool aboard = local.isInHangarShipRoom;
            // The terminal only counts while aboard, so a reflective read that is stuck true away
            // from the ship cannot raise Watch.
            bool using_ = aboard && UsingTerminal(local);

            if (using_ && isAlone)
            {
                // Rises by TerminalRise per second. For example, at a rise of 2, a player alone at
                // the terminal goes from 0 to the cap of 100 in 50 seconds.
                Watch = Mathf.Min(100f, Watch + Plugin.TerminalRise.Value * dt);
            }
            else
            {
                // Decays at 1.5 per second, so a full meter of 100 drains in about 67 seconds.
                Watch = Mathf.Max(0f, Watch - 1.5f * dt);
            }
            if (aboard && isAlone)
            {
                Aboard = Mathf.Min(100f, Aboard + Plugin.TerminalAmbientRise.Value * dt);
            }
            else
            {
                // Decays at 1.2 per second, so a full meter of 100 drains in about 83 seconds.
                Aboard = Mathf.Max(0f, Aboard - 1.2f * dt);
            }
            // Using the terminal resets the counter; every other frame adds to it, aboard or not.
            _sinceTerminal = using_ ? 0f : _sinceTerminal + dt;

            // The meters still update above even when no roll can happen, so tension keeps
            // building during a haunt or off the ship.
            if (IsRunning || !aboard || !isAlone)
            {
                return;
            }
            if (Time.unscaledTime < _nextRoll)
            {
                return;
            }
            // Next roll one real second later, whether or not this roll ends up starting anything.
            _nextRoll = Time.unscaledTime + 1f;

            if (using_)
            {
                // At the terminal: the full message scene (overlay, turn-around trap).
                float watch = Mathf.Max(Watch, meter);
                if (watch < Plugin.TerminalMinTension.Value)
                {
                    return;
                }
                if (Time.unscaledTime - _lastEnd < Plugin.TerminalCooldown.Value)
                {
                    return;
                }
                // Chance per roll scales from half to double the configured base as tension goes
                // from 0 to 100. For example, a base of 0.02 at tension 50 gives 0.02 × 1.25 =
                // 0.025.
                float chance = Plugin.TerminalChance.Value * Mathf.Lerp(0.5f, 2f, watch / 100f);
                if (Random.value > chance)
                {
                    return;
                }
                // The out error is ignored; a failed start simply waits for the next roll.
                TryStart("auto: tension " + watch.ToString("F0") + ", alone at the terminal", local, out _);
                return;
            }

            // Wandering the ship: from real tension you can hear the terminal by itself now and
            // then, hoping to get you back there. Less likely while you are looking at it.
            if (!Plugin.TerminalAmbientEnabled.Value)
            {
                return;
            }
            // Nothing plays within 6 seconds of leaving the terminal, so the ambient scare cannot
            // tail straight after using it.
            if (_sinceTerminal < 6f)
            {
                return;
            }
            // Same idea as at the terminal: the higher of the ship meter and the caller's meter.
            float ambient = Mathf.Max(Aboard, meter);
            if (ambient < Plugin.TerminalAmbientMinTension.Value)
            {
                return;
            }
            if (Time.unscaledTime - _lastAmbient < Plugin.TerminalAmbientCooldown.Value)
            {
                return;
            }
            // Fixed 25-second gap after any haunt ends, on top of the ambient cooldown above.
            if (Time.unscaledTime - _lastEnd < 25f)
            {
                return;
            }
            // Same 0.5× to 2× scaling as at the terminal, applied to the ambient base chance.
            float achance = Plugin.TerminalAmbientChance.Value * Mathf.Lerp(0.5f, 2f, ambient / 100f);
            Terminal t = GetTerminal();
            if (t != null && local.gameplayCamera != null
                && TestSounds.IsLookingAt(local.gameplayCamera.transform, t.transform.position, 35f))
            {
                // While the terminal is within 35 degrees of the view, the chance is cut to a
                // quarter. For example, 0.04 becomes 0.01.
                achance *= 0.25f;
            }
            if (Random.value > achance)
            {
                return;
            }
            string reason = "auto: alone on the ship, tension " + ambient.ToString("F0");
            TryStart(reason, local, out _);
        }

        /// <summary>Starts the haunt if the player is on the ship and nothing is running.</summary>
        public bool TryStart(string reason, PlayerControllerB local, out string error)
        {
            // Failure reasons come back through error and the method returns false; on success
            // error stays null and a coroutine has been stored in _routine.
            error = null;
            if (!Plugin.TerminalEnabled.Value)
            {
                error = "disabled in config";
                return false;
            }
            if (IsRunning)
            {
                error = "already running";
                return false;
            }
            if (local == null || local.gameplayCamera == null)
            {
                error = "no active player";
                return false;
            }
            // Re-find the terminal right away if it was lost.
            if (_terminal == null)
            {
                // Zeroing the throttle lets GetTerminal search this frame instead of waiting out
                // the 2-second gap.
                _nextFind = 0f;
            }
            Terminal terminal = GetTerminal();
            if (terminal == null)
            {
                error = "terminal not found (are you on the ship?)";
                return false;
            }
            // The terminal check comes before the ship-room check, so sitting at the terminal
            // always gets the full scene.
            if (UsingTerminal(local))
            {
                // The full scene: message, overlay, and the turn-around trap.
                _routine = StartCoroutine(Run(local, terminal, reason));
                return true;
            }
            // Away from the terminal, only players inside the ship room can get the ambient
            // version.
            if (!local.isInHangarShipRoom)
            {
                error = "go inside the ship first (to test the screen text, sit at the terminal)";
                return false;
            }
            // Somewhere on the ship: the terminal brings you back with sound only, no overlay,
            // or, sometimes, an emergency alert on the screen.
            _routine = StartCoroutine(RunAmbient(local, terminal, reason));
            return true;
        }

        public void Abort()
        {
            // Only a running haunt resets _lastEnd, so calling Abort while idle does not restart
            // the cooldowns.
            if (_routine != null)
            {
                StopCoroutine(_routine);
                _routine = null;
                _lastEnd = Time.unscaledTime;
            }
            // Does the same resets as the coroutines' finally blocks: ambient sounds stopped,
            // overlays, sign, light, blackout and doors put back.
            StopAmbient();
            Cleanup();
        }

        Terminal GetTerminal()
        {
            // While the terminal is missing, the scene is searched at most once every 2 real
            // seconds; once found, the cached one is returned with no search.
            if (_terminal == null && Time.unscaledTime >= _nextFind)
            {
                _nextFind = Time.unscaledTime + 2f;
                _terminal = Object.FindObjectOfType<Terminal>();
            }
            return _terminal;
        }

        bool UsingTerminal(PlayerControllerB local)
        {
            // The player's own terminal-menu flag is preferred whenever it can be read as a bool.
            object inMenu = GameReflection.Get(local, "inTerminalMenu");
            if (inMenu is bool)
            {
                return (bool)inMenu;
            }
            // Fallback when that flag cannot be read: the terminal reports being in use and this
            // player is within 4 metres of it.
            Terminal terminal = GetTerminal();
            if (terminal == null)
            {
                return false;
            }
            return GameReflection.GetBool(terminal, "terminalInUse", false)
                && Vector3.Distance(local.transform.position, terminal.transform.position) < 4f;
        }

        static TMP_InputField GetInput(Terminal terminal)
        {
            // The terminal's screen text field, read by reflection; null if it is not a
            // TMP_InputField.
            TMP_InputField input = GameReflection.Get(terminal, "screenText") as TMP_InputField;
            return input;
        }

        /// <summary>
        /// Turns a '|'-separated config string into trimmed entries. For example, "RUN | | HIDE"
        /// gives ["RUN", "", "HIDE"]: the blank middle entry is not empty until it is trimmed.
        /// </summary>
        static string[] Split(string raw)
        {
            if (string.IsNullOrEmpty(raw))
            {
                return new string[0];
            }
            string[] parts = raw.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                parts[i] = parts[i].Trim();
            }
            return parts;
        }

        /// <summary>
        /// Checks every non-ASCII character against a font, including fallback fonts. A null
        /// font, or an error while checking, passes.
        /// </summary>
        static bool CanRender(string text, TMP_FontAsset font)
        {
            if (font == null)
            {
                return true;
            }
            try
            {
                for (int i = 0; i < text.Length; i++)
                {
                    char c = text[i];
                    // ASCII characters are not checked; only codes of 128 and above are looked up.
                    if (c < 128)
                    {
                        continue;
                    }
                    if (!font.HasCharacter(c, false, false))
                    {
                        return false;
                    }
                }
            }
            catch
            {
                // Any exception while checking counts as renderable rather than dropping the
                // message.
                return true;
            }
            return true;
        }

        /// <summary>
        /// Picks a message, uppercases it, and drops any that uses characters the terminal font
        /// does not have.
        /// </summary>
        static string ChooseMessage(bool turnAround, TMP_FontAsset font)
        {
            string[] list = Split(turnAround
                ? Plugin.TerminalTurnMessages.Value
                : Plugin.TerminalOtherMessages.Value);
            List<string> usable = new List<string>();
            foreach (string raw in list)
            {
                // Skips entries that were only spaces, which Split leaves as empty strings after
                // trimming.
                if (raw.Length == 0)
                {
                    continue;
                }
                // Uppercased before the font check, so the check covers the exact characters that
                // will be drawn.
                string text = raw.ToUpperInvariant();
                if (CanRender(text, font))
                {
                    usable.Add(text);
                }
            }
            if (usable.Count == 0)
            {
                // Built-in message used when the config gives no entries or none can be drawn in
                // the font.
                usable.Add(turnAround ? "TURN AROUND" : "RUN");
            }
            return usable[Random.Range(0, usable.Count)];
        }

        IEnumerator Run(PlayerControllerB local, Terminal terminal, string reason, string header = "UNSCHEDULED TRANSMISSION")
        {
            // Waits a frame before the scene, so it begins on the frame after TryStart.
            yield return null;
            try
            {
                IEnumerator scene = MessageScene(local, terminal, reason, header);
                // The scene is stepped by hand rather than started as its own coroutine, so this
                // one handle covers it and the finally below runs when it ends.
                while (scene.MoveNext())
                {
                    yield return scene.Current;
                }
            }
            finally
            {
                // On every exit, early or normal, the overlay and effects are removed, the
                // cooldown restarts and IsRunning becomes false.
                Cleanup();
                _lastEnd = Time.unscaledTime;
                _routine = null;
                Plugin.Log.LogInfo("Terminal haunt finished.");
            }
        }

        /// <summary>
        /// The whole screen scene: header, garble-in, typewriter, a message on screen, and the
        /// turn-around trap. Shared by the at-the-terminal haunt and the emergency alert, so the
        /// message can follow the flashing alert instead of coming first.
        /// </summary>
        IEnumerator MessageScene(PlayerControllerB local, Terminal terminal, string reason, string header)
        {
            // The trap is decided before the message so the right list is used: turn-around
            // messages with the trap, other messages without it.
            bool turnAround = Random.value < Plugin.TerminalTurnChance.Value;
            TMP_InputField input = GetInput(terminal);
            // The terminal's own font is used both for drawing and for filtering messages, and is
            // null if the screen text cannot be found.
            TMP_FontAsset font = (input != null && input.textComponent != null) ? input.textComponent.font : null;
            string message = ChooseMessage(turnAround, font);

            try
            {
                // Without a canvas or parent to draw on, the scene ends before any sound plays.
                if (!BuildOverlay(terminal, input, font))
                {
                    Plugin.Log.LogWarning("Terminal haunt: could not find the terminal screen to draw on, skipping.");
                    yield break;
                }
                Plugin.Log.LogInfo("Terminal haunt started (" + reason + "): \"" + message
                    + "\", turn-around trap: " + turnAround);

                // Power cut and the message garbles onto the screen.
                PlayCrackle(0.55f, 0.75f);
                float t = 0f;
                while (t < 0.55f)
                {
                    // Each phase checks this every frame and stops if the player dies or loses the
                    // camera; the finally hides the overlay.
                    if (Lost(local))
                    {
                        yield break;
                    }
                    t += Time.deltaTime;
                    string noise = Garble(Random.Range(6, 14));
                    SetFrame(noise, header, Flick(t, 0.3f), Mathf.Clamp01(t / 0.3f));
                    SetLight(Mathf.Clamp01(t / 0.4f));
                    yield return null;
                }

                // Typewriter reveal.
                float typed = 0f;
                int shown = 0;
                while (shown < message.Length)
                {
                    if (Lost(local))
                    {
                        yield break;
                    }
                    // Reveals 15 characters per second. For example, a 30-character message is
                    // fully typed after 2 seconds.
                    typed += Time.deltaTime * 15f;
                    shown = Mathf.Min(message.Length, Mathf.FloorToInt(typed));
                    string partial = message.Substring(0, shown);
                    // Until the last character is shown, about 30 percent of frames add one stray
                    // glitch symbol at the cursor.
                    if (shown < message.Length && Random.value < 0.3f)
                    {
                        partial += GlitchChars[Random.Range(0, GlitchChars.Length)];
                    }
                    SetFrame(partial, header, 1f, 1f);
                    yield return null;
                }

                // Let it sit there with a few glitches; with the trap, two heartbeats.
                float hold = Random.Range(2.6f, 3.6f);
                float h = 0f;
                float nextGlitch = 0.6f;
                bool beat1 = false;
                bool beat2 = false;
                string display = message;
                while (h < hold)
                {
                    if (Lost(local))
                    {
                        yield break;
                    }
                    h += Time.deltaTime;
                    // With the trap, the first heartbeat plays on the first hold frame and the
                    // second after 1.1 seconds.
                    if (turnAround && !beat1)
                    {
                        beat1 = true;
                        PlayHeartbeat();
                    }
                    else if (turnAround && !beat2 && h > 1.1f)
                    {
                        beat2 = true;
                        PlayHeartbeat();
                    }
                    if (h >= nextGlitch)
                    {
                        // Glitches come every 0.5 to 1.2 seconds and corrupt one or two letters;
                        // spaces are left alone.
                        nextGlitch = h + Random.Range(0.5f, 1.2f);
                        display = Corrupt(message, Random.Range(1, 3));
                        PlayCrackle(0.3f, Random.Range(0.9f, 1.3f));
                    }
                    else if (display != message && h > nextGlitch - 0.35f)
                    {
                        display = message;
                    }
                    SetFrame(display, header, Flick(h, 0.18f), 1f);
                    yield return null;
                }

                // Fade out.
                float fade = 0f;
                PlayCrackle(0.45f, 0.65f);
                while (fade < 0.5f)
                {
                    if (Lost(local))
                    {
                        yield break;
                    }
                    fade += Time.deltaTime;
                    // Alpha falls linearly from 1 to 0 over 0.5 seconds; it dims the text, the
                    // black panel and the red on the light together.
                    float a = 1f - Mathf.Clamp01(fade / 0.5f);
                    // The header is blanked and the message is replaced with garble at half its
                    // length, with at least 2 symbols.
                    SetFrame(Garble(Mathf.Max(2, message.Length / 2)), "", Flick(fade, 0.4f) * a, a);
                    SetLight(a);
                    yield return null;
                }
                // The overlay is gone before the trap starts, so it cannot sit on screen during
                // the watch.
                HideOverlay();

                // The catch: it comes from behind you. Checked after the screen, on purpose, so
                // the message is never hard to see.
                if (turnAround)
                {
                    IEnumerator watch = WatchForTurn(local);
                    while (watch.MoveNext())
                    {
                        yield return watch.Current;
                    }
                }
            }
            finally
            {
                // Hides the overlay on any exit, including the early yield breaks above; this also
                // puts the light back.
                HideOverlay();
            }
        }

        static bool Lost(PlayerControllerB local)
        {
            // True when the scene can no longer go on for this player: no player, a dead one, or
            // no gameplay camera.
            return local == null || local.isPlayerDead || local.gameplayCamera == null;
        }

        static float Flick(float t, float strength)
        {
            // Perlin noise, rather than a random value per frame, gives smooth runs of dim frames.
            // A higher strength means more time at alpha 0.25; 0 means no flicker at all.
            return Mathf.PerlinNoise(t * 14f, 5.1f) < strength ? 0.25f : 1f;
        }

        static string Garble(int length)
        {
            // Each character is drawn independently from GlitchChars, so repeats are possible.
            char[] chars = new char[length];
            for (int i = 0; i < length; i++)
            {
                chars[i] = GlitchChars[Random.Range(0, GlitchChars.Length)];
            }
            return new string(chars);
        }

        static string Corrupt(string message, int count)
        {
            char[] chars = message.ToCharArray();
            for (int i = 0; i < count; i++)
            {
                // Indexes are drawn with replacement, so both draws can land on the same letter,
                // and a draw that lands on a space changes nothing.
                int index = Random.Range(0, chars.Length);
                if (chars[index] != ' ')
                {
                    chars[index] = GlitchChars[Random.Range(0, GlitchChars.Length)];
                }
            }
            return new string(chars);
        }

        /// <summary>
        /// Only if you look away quickly and clearly: the first 0.4s after leaving the terminal
        /// set the starting direction, then within the next 4s a turn of at least 100 degrees
        /// with a peak speed of 200 degrees per second counts. Staying at the terminal does nothing.
        /// </summary>
        IEnumerator WatchForTurn(PlayerControllerB local)
        {
            // Watches for up to 14 seconds in total, measured from when the screen has faded, not
            // from when the player leaves the terminal.
            float t = 0f;
            bool wasInTerminal = true;
            float sinceExit = 0f;
            float maxSpeed = 0f;
            Vector3 baseline = Vector3.forward;
            Vector3 last = Vector3.forward;
            while (t < 14f)
            {
                if (Lost(local))
                {
                    yield break;
                }
                float dt = Time.deltaTime;
                t += dt;
                Vector3 flat = Vector3.ProjectOnPlane(local.gameplayCamera.transform.forward, Vector3.up);
                // Looking almost straight up or down leaves no usable horizontal direction; such
                // frames are skipped rather than measured.
                bool hasFlat = flat.sqrMagnitude > 0.01f;
                if (hasFlat)
                {
                    flat.Normalize();
                }
                bool inTerminal = UsingTerminal(local);
                if (inTerminal)
                {
                    wasInTerminal = true;
                }
                else
                {
                    // Each time the player leaves the terminal, the timer and peak speed start
                    // over, so sitting back down and standing up again gives a fresh try.
                    if (wasInTerminal)
                    {
                        wasInTerminal = false;
                        sinceExit = 0f;
                        maxSpeed = 0f;
                    }
                    sinceExit += dt;
                    if (hasFlat)
                    {
                        // For the first 0.4 seconds after leaving, the baseline follows the view,
                        // so the direction the player settles into is the reference.
                        if (sinceExit < 0.4f)
                        {
                            baseline = flat;
                            last = flat;
                        }
                        else if (sinceExit < 4.4f)
                        {
                            // Turn speed is the change in angle since the last frame divided by
                            // the frame time. For example, 10 degrees in a 0.02-second frame is
                            // 500 degrees per second.
                            float speed = Vector3.Angle(last, flat) / Mathf.Max(0.001f, dt);
                            last = flat;
                            if (speed > maxSpeed)
                            {
                                maxSpeed = speed;
                            }
                            float angle = Vector3.Angle(baseline, flat);
                            // Both limits must hold: the total turn from the baseline, and the
                            // fastest single frame reached so far in this window.
                            if (angle >= 100f && maxSpeed >= 200f)
                            {
                                Plugin.Log.LogInfo("Terminal haunt: sharp turn detected ("
                                    + angle.ToString("F0") + " deg, peak " + maxSpeed.ToString("F0") + " deg/s), sound behind.");
                                // A short random pause, so the sound lands just after the turn and
                                // not on the same frame.
                                yield return new WaitForSeconds(Random.Range(0.25f, 0.5f));
                                IEnumerator sound = BehindSound(local);
                                while (sound.MoveNext())
                                {
                                    yield return sound.Current;
                                }
                                // Fires at most once per scene.
                                yield break;
                            }
                        }
                    }
                }
                yield return null;
            }
        }

        /// <summary>
        /// The payoff, right behind your shoulder: either two footsteps closing in behind you,
        /// or a breath just behind your head (a thud if no breath is loaded).
        /// </summary>
        IEnumerator BehindSound(PlayerControllerB local)
        {
            if (Lost(local))
            {
                yield break;
            }
            Transform cam = local.gameplayCamera.transform;
            // Behind means opposite the flat view direction; if the camera points straight up or
            // down, the back of the player's body is used instead.
            Vector3 behind = -Vector3.ProjectOnPlane(cam.forward, Vector3.up);
            if (behind.sqrMagnitude < 0.01f)
            {
                behind = -local.transform.forward;
            }
            behind.Normalize();
            // Skews the direction up to 20 degrees either way, so the source is not always dead
            // centre behind.
            behind = Quaternion.AngleAxis(Random.Range(-20f, 20f), Vector3.up) * behind;
            // Volume is 0.7 scaled by the terminal volume, clamped to 1.
            float volume = Mathf.Clamp01(0.7f * Plugin.TerminalVolume.Value);

            // 60 percent of the time footsteps play; otherwise a breath, or a thud when no breath
            // clip is available.
            if (Random.value < 0.6f)
            {
                // Uses the thud when no step clip is available for the player.
                AudioClip step = SoundBank.PlayerStep(local, null);
                if (step == null)
                {
                    step = TestSounds.Thud;
                }
                Vector3 origin = local.transform.position + Vector3.up * 0.1f;
                Plugin.Log.LogInfo("Terminal haunt: metal steps behind.");
                // The first step plays 2.6 metres behind at foot height and the second, 0.65
                // seconds later, at 1.5 metres, so the steps seem to close in.
                TestSounds.Play3D(step, origin + behind * 2.6f, volume, 0.85f, 0f, 18f);
                yield return new WaitForSeconds(0.65f);
                if (Lost(local))
                {
                    yield break;
                }
                AudioClip step2 = SoundBank.PlayerStep(local, step);
                if (step2 == null)
                {
                    step2 = step;
                }
                // Foot position is read again because the player may have moved during the pause.
                origin = local.transform.position + Vector3.up * 0.1f;
                TestSounds.Play3D(step2, origin + behind * 1.5f, volume, 0.8f, 0f, 18f);
            }
            else
            {
                // No steps: a breath right behind your head, or a thud if there is none.
                SoundBank.Entry breath = SoundBank.Pick("breath", true);
                // At head height, 1.4 metres up and 1.1 metres behind.
                Vector3 origin = local.transform.position + Vector3.up * 1.4f + behind * 1.1f;
                if (breath != null && breath.Clip != null)
                {
                    Plugin.Log.LogInfo("Terminal haunt: breath behind (" + breath.Key + ").");
                    TestSounds.Play3D(breath.Clip, origin, volume, Random.Range(0.8f, 0.95f), 0f, 15f);
                }
                else
                {
                    TestSounds.Play3D(TestSounds.Thud, origin, volume, 0.7f, 0f, 15f);
                }
            }
        }

        static float Vol2D(float x)
        {
            // Scales by both the terminal volume and the global volume, clamped to 0–1. For
            // example, 0.5 × 0.8 × 1 gives 0.4.
            return Mathf.Clamp01(x * Plugin.TerminalVolume.Value * Plugin.Volume.Value);
        }

        static void PlayCrackle(float volume, float pitch)
        {
            // A terminal volume of 0 or less mutes this sound entirely, not just through its
            // volume.
            if (Plugin.TerminalVolume.Value <= 0f)
            {
                return;
            }
            TestSounds.Play2D(RedLightAudio.Crackle, Vol2D(volume), pitch);
        }

        static void PlayHeartbeat()
        {
            if (Plugin.TerminalVolume.Value <= 0f)
            {
                return;
            }
            TestSounds.Play2D(TestSounds.Heartbeat, Vol2D(0.5f), 0.9f);
        }

        // ------------------------------------------------------------------
        // Emergency alert: ambient sounds from the ship terminal, sometimes with the screen.
        // ------------------------------------------------------------------

        bool Interrupted(PlayerControllerB local)
        {
            // Ends the knock and typing sounds once the player dies, leaves the ship room or sits
            // down at the terminal.
            return Lost(local) || !local.isInHangarShipRoom || UsingTerminal(local);
        }

        IEnumerator RunAmbient(PlayerControllerB local, Terminal terminal, string reason)
        {
            // Like Run, this begins on the frame after TryStart.
            yield return null;
            // Cleared at the start of each run so a cut from an earlier run does not affect this
            // one.
            _cutSounds = false;
            try
            {
                // A missing alert clip is only logged; the sequences go on and PlayAt skips null
                // clips.
                if (TerminalAudio.Alert == null)
                {
                    Plugin.Log.LogWarning("Terminal audio: could not create clips.");
                }
                // Saves the original light before any flicker or red blink changes it.
                SaveTerminalLight(terminal);
                // A reason beginning with "manual" always takes the alert path and, inside
                // AlertSequence, always cuts the lights.
                bool manual = reason != null && reason.StartsWith("manual");
                IEnumerator en;
                if (manual || Random.value < Plugin.TerminalAlertShare.Value)
                {
                    Plugin.Log.LogInfo("Terminal haunt (emergency alert, " + reason + ")");
                    // The whole alert runs, then the message comes once, on its own at the end.
                    en = AlertSequence(local, terminal, manual);
                    // The alert is stepped without the Interrupted check, because walking up to
                    // the terminal is what the alert waits for.
                    while (en.MoveNext())
                    {
                        yield return en.Current;
                    }
                }
                else
                {
                    Vector3 pos = terminal.transform.position + Vector3.up * 1f;
                    bool typing = Random.value < 0.5f;
                    Plugin.Log.LogInfo("Terminal haunt (sounds from the terminal, " + reason + "): "
                        + (typing ? "ghost typing" : "knocks"));
                    // Typing or knocking, 50/50, played from one metre above the terminal.
                    en = typing ? TypingSequence(pos) : KnockSequence(pos);
                    while (true)
                    {
                        // Checked before each step of the sequence, so sitting down at the
                        // terminal or leaving the room cuts the sounds straight away.
                        if (Interrupted(local))
                        {
                            _cutSounds = true;
                            yield break;
                        }
                        if (!en.MoveNext())
                        {
                            break;
                        }
                        // Passes the inner sequence's waits, such as WaitForSeconds, up to Unity
                        // unchanged.
                        yield return en.Current;
                    }
                }
            }
            finally
            {
                if (_cutSounds)
                {
                    // Only a cut run destroys its sounds; a finished run lets them play out.
                    StopAmbient();
                }
                // The list is emptied either way, so a later StopAmbient will not touch these
                // sound objects.
                _ambientOwned.Clear();
                // Releases the doors and ends any blackout too, so an alert that ended early or by
                // time-out does not leave the doors locked.
                Cleanup();
                _lastEnd = Time.unscaledTime;
                // Both cooldown clocks restart when an ambient haunt ends.
                _lastAmbient = Time.unscaledTime;
                _routine = null;
                Plugin.Log.LogInfo("Terminal haunt (sounds) finished.");
            }
        }

        /// <summary>Typing what it knows, then the terminal's refusal.</summary>
        IEnumerator TypingSequence(Vector3 position)
        {
            PlayAt(TerminalAudio.Typing, position, 0.6f, 1f, 0f);
            // Waits for the whole typing clip, then 1.3 seconds of silence before the error sound.
            yield return new WaitForSeconds(TerminalAudio.Typing.length);
            yield return new WaitForSeconds(1.3f);
            PlayAt(TerminalAudio.Error, position, 0.7f, 1f, 0f);
            IEnumerator flicker = FlickerLight(1.1f);
            // The flicker only ever yields null, so stepping it by hand just takes one frame per
            // step.
            while (flicker.MoveNext())
            {
                yield return null;
            }
            yield return new WaitForSeconds(0.5f);
        }

        /// <summary>Heavy knocking from inside, then a breath from the terminal.</summary>
        IEnumerator KnockSequence(Vector3 position)
        {
            // Three knocks with random pitch, each followed by 0.8 to 1.4 seconds of quiet.
            for (int i = 0; i < 3; i++)
            {
                PlayAt(TerminalAudio.Knock, position, 0.8f, Random.Range(0.85f, 1.05f), 0f);
                yield return new WaitForSeconds(Random.Range(0.8f, 1.4f));
            }
            SoundBank.Entry breath = SoundBank.Pick("breath", true);
            if (breath != null && breath.Clip != null)
            {
                Plugin.Log.LogInfo("Terminal haunt: breath from the terminal (" + breath.Key + ").");
                // Muffled by a 1100 Hz low-pass and slowed to pitch 0.75.
                PlayAt(breath.Clip, position, 0.55f, 0.75f, 1100f);
                // At pitch 0.75 the clip plays 1/0.75 times longer, so the wait is stretched to
                // match, capped at 4 seconds. For example, a 2-second breath waits about 2.67
                // seconds.
                yield return new WaitForSeconds(Mathf.Min(4f, breath.Clip.length / 0.75f));
            }
            else
            {
                yield return new WaitForSeconds(0.5f);
            }
        }

        /// <summary>The terminal light flickering red for a moment.</summary>
        IEnumerator FlickerLight(float seconds)
        {
            float t = 0f;
            while (t < seconds)
            {
                t += Time.deltaTime;
                if (_terminalLight != null && _lightSaved)
                {
                    // Perlin noise above 0.35 is an on frame, red at 1.5 times the saved
                    // intensity; off frames keep the saved color at 5 percent.
                    bool on = Mathf.PerlinNoise(t * 18f, 2.2f) > 0.35f;
                    _terminalLight.color = on ? Red : _lightColor;
                    _terminalLight.intensity = on ? _lightIntensity * 1.5f : _lightIntensity * 0.05f;
                }
                yield return null;
            }
            // Puts the saved color and intensity back when the flicker ends.
            RestoreTerminalLight();
        }

        void PlayAt(AudioClip clip, Vector3 position, float volume, float pitch, float lowPassHz)
        {
            // Skips null clips and a muted terminal volume; nothing is recorded then.
            if (clip == null || Plugin.TerminalVolume.Value <= 0f)
            {
                return;
            }
            AudioSource source = TestSounds.Play3D(clip, position,
                Mathf.Clamp01(volume * Plugin.TerminalVolume.Value), pitch, lowPassHz, 28f);
            if (source != null)
            {
                // Records the sound's object so StopAmbient can destroy it if the sequence is cut.
                _ambientOwned.Add(source.gameObject);
            }
        }

        /// <summary>
        /// Sound objects started through PlayAt during the current ambient run or alert, including
        /// the door lockdown sound.
        /// </summary>
        readonly List<GameObject> _ambientOwned = new List<GameObject>();

        void StopAmbient()
        {
            for (int i = 0; i < _ambientOwned.Count; i++)
            {
                if (_ambientOwned[i] != null)
                {
                    // Entries already destroyed are skipped by the null check.
                    Object.Destroy(_ambientOwned[i]);
                }
            }
            _ambientOwned.Clear();
        }

        // ------------------------------------------------------------------
        // Red WARNING sign on the ship terminal for the emergency alert.
        // ------------------------------------------------------------------

        readonly List<Image> _signBars = new List<Image>();

        static bool InOrbit()
        {
            StartOfRound start = StartOfRound.Instance;
            // In orbit means the round reports the ship phase; with no round instance this is
            // false.
            return start != null && start.inShipPhase;
        }

        // ------------------------------------------------------------------
        // Ship power and doors, driven from Update so they outlast the
        // coroutine that started them.
        // ------------------------------------------------------------------

        void Update()
        {
            // Runs from Update rather than the coroutine, so the lights come back even after the
            // haunt coroutine has finished.
            if (_dark != ShipDark.None)
            {
                TickBlackout();
            }
            if (_doorLock != null)
            {
                // Called every frame for as long as the lock is held.
                _doorLock.Hold();
            }
        }

        void BeginDoorLock()
        {
            if (!Plugin.TerminalAlertLockDoors.Value)
            {
                return;
            }
            // Releases any earlier lock without sound before taking a new one.
            EndDoorLock(false);
            ShipDoorLock doors = new ShipDoorLock();
            // Prepare and then Close both have to succeed; otherwise the alert goes on with open
            // doors and only a warning is logged.
            if (!doors.Prepare())
            {
                Plugin.Log.LogWarning("Terminal alert: could not lock the ship doors (" + doors.Description + ").");
                return;
            }
            doors.Close();
            if (!doors.Active)
            {
                Plugin.Log.LogWarning("Terminal alert: could not close the ship doors (" + doors.Description + ").");
                return;
            }
            // Stored only after a successful close, so Update never holds a lock that failed.
            _doorLock = doors;
            Plugin.Log.LogInfo("Terminal alert: ship doors locked, via " + doors.Description + ".");
            // Lockdown sound at full volume, 1.5 metres above the door position.
            PlayAt(TerminalAudio.Lockdown, doors.Position + Vector3.up * 1.5f, 1f, 1f, 0f);
        }

        void EndDoorLock(bool withSound)
        {
            if (_doorLock == null)
            {
                return;
            }
            ShipDoorLock doors = _doorLock;
            // Cleared before Release, so Update stops calling Hold from this point.
            _doorLock = null;
            doors.Release();
            Plugin.Log.LogInfo("Terminal alert: ship doors released.");
            if (withSound)
            {
                // The release sound is quieter and lower than the lock sound.
                PlayAt(TerminalAudio.Lockdown, doors.Position + Vector3.up * 1.5f, 0.6f, 0.8f, 0f);
            }
        }

        // Flicker-off: bursts separated by dark frames, everything out by ~0.9s.
        // BackLevel is the reverse, everything on by ~1.1s.
        static float OutLevel(float f)
        {
            // The on-threshold rises from 0.3 to 0.75 over 0.9 seconds, so on frames grow rarer as
            // the lights die. Returns only 1 or 0.
            float strength = Mathf.Clamp01(f / 0.9f);
            return Mathf.PerlinNoise(f * 20f, 7.7f) > Mathf.Lerp(0.3f, 0.75f, strength) ? 1f : 0f;
        }

        static float BackLevel(float f)
        {
            // The on-threshold falls from 0.8 to 0.2 over 1.1 seconds, so on frames grow more
            // common as the lights return.
            float strength = Mathf.Clamp01(f / 1.1f);
            return Mathf.PerlinNoise(f * 20f, 3.3f) > Mathf.Lerp(0.8f, 0.2f, strength) ? 1f : 0f;
        }

        /// <summary>Power bang plus a strong crackle as the lights go.</summary>
        static void PowerOutSound()
        {
            // Muted entirely when the terminal volume is 0 or less.
            if (Plugin.TerminalVolume.Value <= 0f)
            {
                return;
            }
            TestSounds.Play2D(TestSounds.Bang, Vol2D(0.45f), 0.55f);
            PlayCrackle(0.5f, 0.6f);
        }

        /// <summary>
        /// Takes the ship's own light fixtures. They stay off while you are at the terminal, at
        /// most 150s, then come back after the configured delay once you have been away from the
        /// terminal for 0.35s. If the ship leaves for orbit meanwhile they come back at once.
        /// Returns false if there is nothing to switch, in which case the alert runs without
        /// the blackout.
        /// </summary>
        bool BeginBlackout(bool startedInOrbit)
        {
            // Any earlier blackout is restored first, so only one ShipPower is ever live.
            EndBlackout();
            _ship = new ShipPower();
            // The terminal light is passed in as well.
            if (!_ship.Prepare(_terminalLight))
            {
                Plugin.Log.LogWarning("Terminal alert: could not find the ship lights (" + _ship.Description
                    + "), no outage this time.");
                _ship = null;
                return false;
            }
            Plugin.Log.LogInfo("Terminal alert: ship lights go out, via " + _ship.Description + ".");
            // Starts in the Out phase with all timers zeroed; Update then drives the phases
            // through TickBlackout.
            _dark = ShipDark.Out;
            _darkTime = 0f;
            _darkTotal = 0f;
            _outsideFor = 0f;
            _darkFromOrbit = startedInOrbit;
            PowerOutSound();
            return true;
        }

        void TickBlackout()
        {
            GameNetworkManager mgr = GameNetworkManager.Instance;
            PlayerControllerB local = mgr != null ? mgr.localPlayerController : null;
            // No lights to drive or no living player: stop and restore.
            if (_ship == null || Lost(local))
            {
                // Restores the lights if there is no controller or the local player is gone or
                // dead.
                EndBlackout();
                return;
            }
            // Leaving for orbit during a blackout that began on the ground brings the lights back
            // at once.
            if (!_darkFromOrbit && InOrbit())
            {
                Plugin.Log.LogInfo("Terminal alert: the ship left for orbit, lights back at once.");
                EndBlackout();
                return;
            }
            float dt = Time.deltaTime;
            _darkTime += dt;
            // _darkTotal is never reset between phases, so the 150-second cap counts from the
            // moment the lights began to go.
            _darkTotal += dt;
            if (UsingTerminal(local))
            {
                _outsideFor = 0f;
            }
            else
            {
                _outsideFor += dt;
            }
            switch (_dark)
            {
                case ShipDark.Out:
                    _ship.SetLevel(OutLevel(_darkTime));
                    // After 0.9 seconds the flicker is forced fully off and Dark begins.
                    if (_darkTime >= 0.9f)
                    {
                        _ship.SetLevel(0f);
                        _dark = ShipDark.Dark;
                        _darkTime = 0f;
                    }
                    break;
                case ShipDark.Dark:
                    _ship.SetLevel(0f);
                    // Dark ends once the player has been away from the terminal for 0.35 seconds,
                    // or when the cap is reached.
                    if (_outsideFor >= 0.35f || _darkTotal >= MaxDarkSeconds)
                    {
                        // A negative delay counts as 0, then it is scaled by a random 0.75 to
                        // 1.35. For example, a 4-second setting gives 3 to 5.4 seconds.
                        _darkDelay = Mathf.Max(0f, Plugin.TerminalAlertLightsDelay.Value)
                            * Random.Range(0.75f, 1.35f);
                        _dark = ShipDark.Wait;
                        _darkTime = 0f;
                        Plugin.Log.LogInfo(_outsideFor >= 0.35f
                            ? "Terminal alert: you left the terminal, the lights come back in " + _darkDelay.ToString("F1") + " s."
                            : "Terminal alert: dark for " + MaxDarkSeconds.ToString("F0")
                                + " s, the lights come back in " + _darkDelay.ToString("F1") + " s.");
                    }
                    break;
                case ShipDark.Wait:
                    // Level 0 is set every frame of the wait, not just once.
                    _ship.SetLevel(0f);
                    if (_darkTime >= _darkDelay)
                    {
                        _dark = ShipDark.Back;
                        _darkTime = 0f;
                    }
                    break;
                case ShipDark.Back:
                    _ship.SetLevel(BackLevel(_darkTime));
                    // After the 1.1-second flicker back, EndBlackout restores the lights fully and
                    // sets the phase to None.
                    if (_darkTime >= 1.1f)
                    {
                        Plugin.Log.LogInfo("Terminal alert: ship lights are back.");
                        EndBlackout();
                    }
                    break;
            }
        }

        void EndBlackout()
        {
            if (_ship != null)
            {
                // Restore is left to ShipPower; this method only drops the controller and the
                // phase.
                _ship.Restore();
                _ship = null;
            }
            // The phase is cleared even without a controller, so Update stops calling
            // TickBlackout.
            _dark = ShipDark.None;
        }

        /// <summary>
        /// The emergency alert: the doors lock and the terminal sounds and flashes until someone
        /// walks up to it or time runs out. At the terminal the ship lights may cut out and the
        /// message comes on screen; a moment after the alert ends the doors open again.
        /// </summary>
        IEnumerator AlertSequence(PlayerControllerB local, Terminal terminal, bool manual)
        {
            // The alert lasts at least 15 seconds, whatever the config says.
            float maxSeconds = Mathf.Max(15f, Plugin.TerminalAlertSeconds.Value);
            Vector3 position = terminal.transform.position + Vector3.up * 1f;
            // The blackout is decided up front, before the player reaches the terminal.
            bool lightsOut = manual || Random.value < Plugin.TerminalAlertLights.Value;
            BuildAlertSign(terminal);
            BeginDoorLock();
            float t = 0f;
            float nextAlert = 0f;
            int alerts = 0;
            bool entered = false;
            // Whether the ship was already in orbit at the start; if so, being in orbit is not
            // treated as a reason to stop.
            bool startedInOrbit = InOrbit();
            string stopReason = null;
            while (t < maxSeconds)
            {
                // Stop reasons are checked in order, and only the first that applies is logged.
                if (Lost(local))
                {
                    stopReason = "player lost";
                }
                else if (!local.isInHangarShipRoom)
                {
                    stopReason = "you left the ship room";
                }
                else if (!startedInOrbit && InOrbit())
                {
                    stopReason = "the ship left for orbit";
                }
                if (stopReason != null)
                {
                    Plugin.Log.LogInfo("Terminal alert ended early: " + stopReason + ".");
                    break;
                }
                // Reaching the terminal ends the loop; the message scene comes afterwards.
                if (UsingTerminal(local))
                {
                    entered = true;
                    Plugin.Log.LogInfo("Terminal alert: you entered the terminal after " + t.ToString("F1") + " s.");
                    break;
                }
                t += Time.deltaTime;
                if (t >= nextAlert)
                {
                    alerts++;
                    // The first alerts are near their loudest, then a little quieter for the rest of the wait.
                    float volume = alerts <= 4 ? Mathf.Lerp(1f, 0.85f, (alerts - 1) / 3f) : 0.7f;
                    PlayAt(TerminalAudio.Alert, position, volume, 1f, 0f);
                    float length = TerminalAudio.Alert != null ? TerminalAudio.Alert.length : 3.4f;
                    // The first three alerts are spaced by the clip length plus 0.9 seconds (4.3
                    // seconds with the 3.4-second fallback length); after the fourth, every 9
                    // seconds.
                    nextAlert = t + (alerts < 4 ? length + 0.9f : 9f);
                }
                AnimateAlertSign(t, local);
                yield return null;
            }
            if (!entered && stopReason == null)
            {
                Plugin.Log.LogInfo("Terminal alert: nobody came for " + maxSeconds.ToString("F0") + " s, the signal fades.");
            }
            // At the terminal: the lights may go out, then the screen shows the message.
            HideAlertSign();
            if (entered && !Lost(local))
            {
                if (lightsOut)
                {
                    // The return value is ignored; without ship lights the message still plays.
                    BeginBlackout(startedInOrbit);
                }
                if (Plugin.TerminalAlertMessage.Value)
                {
                    IEnumerator message = MessageScene(local, terminal, "emergency message", "EMERGENCY TRANSMISSION");
                    while (message.MoveNext())
                    {
                        yield return message.Current;
                    }
                }
                // Stay until the ship lights are back.
                while (_dark != ShipDark.None && !Lost(local))
                {
                    yield return null;
                }
            }
            else if (t >= maxSeconds && !Lost(local))
            {
                // Nobody came: one brief "radio gone" cut instead of a silent fade.
                PlayAt(TerminalAudio.Error, position, 0.5f, 1f, 0f);
                yield return new WaitForSeconds(0.9f);
            }

            // "Don't leave the ship yet." The doors open again a moment after the alert ends.
            if (_doorLock != null && stopReason == null && !Lost(local))
            {
                yield return new WaitForSeconds(Random.Range(1.5f, 3f));
                EndDoorLock(true);
            }
        }

        /// <summary>Blinks the sign and the terminal light red on a 0.9s cycle.</summary>
        void AnimateAlertSign(float t, PlayerControllerB local)
        {
            // Switches the canvas we turned on back on each frame if it gets switched off during
            // the alert.
            if (_forcedCanvas != null && !_forcedCanvas.gameObject.activeSelf)
            {
                _forcedCanvas.gameObject.SetActive(true);
            }
            // Each 0.9-second cycle is on for 0.58 seconds at full alpha and off for 0.32 seconds
            // at alpha 0.08.
            bool phase = Mathf.Repeat(t, 0.9f) < 0.58f;
            Color color = new Color(Red.r, Red.g, Red.b, phase ? 1f : 0.08f);
            if (_signText != null)
            {
                _signText.color = color;
                // A faint twitch on the "on" phase, so it feels wrong without becoming unreadable.
                _signText.rectTransform.anchoredPosition = (phase && Random.value < 0.1f)
                    ? new Vector2(Random.Range(-5f, 5f), Random.Range(-3f, 3f))
                    : Vector2.zero;
            }
            if (_signHeader != null)
            {
                // The header never falls below alpha 0.3, so it stays readable in the off phase.
                _signHeader.color = new Color(Red.r, Red.g, Red.b, Mathf.Max(0.3f, phase ? 1f : 0.08f));
            }
            for (int i = 0; i < _signBars.Count; i++)
            {
                if (_signBars[i] != null)
                {
                    _signBars[i].color = color;
                }
            }
            if (_signWorld != null && _signWorldText != null)
            {
                _signWorldText.color = color;
                if (local != null && local.gameplayCamera != null)
                {
                    Vector3 dir = _signWorld.transform.position - local.gameplayCamera.transform.position;
                    if (dir.sqrMagnitude > 0.01f)
                    {
                        // Turns the floating sign every frame along the line from the camera to
                        // the sign, so it faces the player.
                        _signWorld.transform.rotation = Quaternion.LookRotation(dir);
                    }
                }
            }
            // Keep the ship's own terminal light red too.
            if (_terminalLight != null && _lightSaved)
            {
                _terminalLight.color = Red;
                // In the red blink the terminal light swings between 1.8 and 0.3 times its saved
                // intensity.
                _terminalLight.intensity = _lightIntensity * (phase ? 1.8f : 0.3f);
            }
        }

        void BuildAlertSign(Terminal terminal)
        {
            // Any earlier sign is removed first, which also releases a canvas switched on before.
            HideAlertSign();
            try
            {
                Canvas tcan = GameReflection.Get(terminal, "terminalUIScreen") as Canvas;
                // Only a canvas that renders in the world or through a camera is used; a
                // screen-overlay canvas would cover the player's whole view.
                bool usable = tcan != null && tcan.renderMode != RenderMode.ScreenSpaceOverlay;
                TMP_InputField input = GetInput(terminal);
                TMP_FontAsset font = (input != null && input.textComponent != null) ? input.textComponent.font : null;
                if (usable)
                {
                    if (!tcan.gameObject.activeSelf)
                    {
                        tcan.gameObject.SetActive(true);
                        // Only a canvas this class switched on is remembered, so ReleaseCanvas
                        // never switches off one that was already on.
                        _forcedCanvas = tcan;
                    }
                    // Sign text is sized from the terminal's own font size, at least 8, or 24 if
                    // it cannot be read.
                    float baseSize = (input != null && input.textComponent != null) ? Mathf.Max(8f, input.textComponent.fontSize) : 24f;
                    _sign = MakeChild("ParanoiaTerminalAlert", tcan.transform, Vector2.zero, Vector2.one);
                    // Drawn as the last child so it sits on top of the terminal's own screen
                    // content.
                    _sign.transform.SetAsLastSibling();
                    GameObject panel = MakeChild("Panel", _sign.transform, new Vector2(0.06f, 0.08f), new Vector2(0.94f, 0.92f));
                    Image panelImage = panel.AddComponent<Image>();
                    panelImage.color = new Color(0f, 0f, 0f, 0.94f);
                    panelImage.raycastTarget = false;
                    // Four thin red bars frame the black panel, matching its edges at 0.06–0.94
                    // across and 0.08–0.92 up.
                    AddSignBar(_sign.transform, "Top", 0.06f, 0.895f, 0.94f, 0.92f);
                    AddSignBar(_sign.transform, "Bottom", 0.06f, 0.08f, 0.94f, 0.105f);
                    AddSignBar(_sign.transform, "Left", 0.06f, 0.08f, 0.075f, 0.92f);
                    AddSignBar(_sign.transform, "Right", 0.925f, 0.08f, 0.94f, 0.92f);
                    _signText = MakeText("Warning", _sign.transform, new Vector2(0.1f, 0.36f), new Vector2(0.9f, 0.82f), font, baseSize, true);
                    _signText.text = "WARNING";
                    _signText.color = Red;
                    _signHeader = MakeText("Header", _sign.transform, new Vector2(0.1f, 0.14f), new Vector2(0.9f, 0.33f), font, baseSize, false);
                    _signHeader.text = "EMERGENCY MESSAGE";
                    _signHeader.color = Red;
                    Plugin.Log.LogInfo("Terminal alert: WARNING sign drawn on the terminal screen"
                        + (_forcedCanvas != null ? " (screen canvas was off, switched on for the alert)." : "."));
                }
                else
                {
                    // No terminal canvas, or a screen overlay one: put a free floating WARNING
                    // just above the terminal instead.
                    Vector3 pos = terminal.transform.position + Vector3.up * 1.7f;
                    Renderer[] rends = terminal.GetComponentsInChildren<Renderer>();
                    if (rends != null && rends.Length > 0)
                    {
                        // Combines the bounds of all the terminal's renderers; the sign floats
                        // 0.35 metres above the top, centred. Without renderers it stays 1.7
                        // metres above the terminal's position.
                        Bounds b = rends[0].bounds;
                        for (int i = 1; i < rends.Length; i++)
                        {
                            b.Encapsulate(rends[i].bounds);
                        }
                        pos = new Vector3(b.center.x, b.max.y + 0.35f, b.center.z);
                    }
                    _signWorld = new GameObject("ParanoiaAlertSign");
                    _signWorld.transform.position = pos;
                    TextMeshPro tmp = _signWorld.AddComponent<TextMeshPro>();
                    if (font != null)
                    {
                        tmp.font = font;
                    }
                    tmp.text = "WARNING";
                    tmp.fontSize = 2.2f;
                    tmp.fontStyle = FontStyles.Bold;
                    tmp.alignment = TextAlignmentOptions.Center;
                    tmp.enableWordWrapping = false;
                    tmp.color = Red;
                    _signWorldText = tmp;
                    Plugin.Log.LogInfo("Terminal alert: the terminal screen canvas is not usable, the WARNING text floats above the terminal instead.");
                }
            }
            catch (Exception e)
            {
                // A failure while drawing only skips the sign; the alert sound and door lock go
                // on.
                Plugin.Log.LogWarning("Terminal alert: could not draw the sign: " + e.Message);
            }
        }

        void AddSignBar(Transform parent, string name, float x0, float y0, float x1, float y1)
        {
            GameObject bar = MakeChild(name, parent, new Vector2(x0, y0), new Vector2(x1, y1));
            Image image = bar.AddComponent<Image>();
            image.color = Red;
            image.raycastTarget = false;
            // Kept so AnimateAlertSign can blink every bar together.
            _signBars.Add(image);
        }

        void HideAlertSign()
        {
            if (_sign != null)
            {
                Object.Destroy(_sign);
            }
            if (_signWorld != null)
            {
                Object.Destroy(_signWorld);
            }
            _sign = null;
            _signText = null;
            _signHeader = null;
            // The bars are children of _sign and go with it, so only the list needs clearing.
            _signBars.Clear();
            _signWorld = null;
            _signWorldText = null;
            // Puts the light back from the red blink, then releases a canvas this class switched
            // on.
            RestoreTerminalLight();
            ReleaseCanvas();
        }

        void ReleaseCanvas()
        {
            Canvas canvas = _forcedCanvas;
            // Cleared first, so a second call does nothing.
            _forcedCanvas = null;
            if (canvas == null)
            {
                return;
            }
            // A disabled or destroyed component cannot run the delayed release, so the canvas is
            // switched off at once instead.
            if (!_destroyed && isActiveAndEnabled)
            {
                StartCoroutine(ReleaseCanvasLater(canvas));
            }
            else
            {
                canvas.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Switches the canvas we turned on back off a few frames later, and leaves it alone
        /// if you are standing at the terminal again.
        /// </summary>
        IEnumerator ReleaseCanvasLater(Canvas canvas)
        {
            // Three frames' wait; the canvas may have been destroyed in the meantime.
            yield return null;
            yield return null;
            yield return null;
            if (canvas == null)
            {
                yield break;
            }
            GameNetworkManager mgr = GameNetworkManager.Instance;
            PlayerControllerB local = mgr != null ? mgr.localPlayerController : null;
            // A player back at the terminal keeps the canvas on, since they are using that screen.
            if (local != null && UsingTerminal(local))
            {
                yield break;
            }
            canvas.gameObject.SetActive(false);
        }

        static GameObject MakeChild(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax)
        {
            // Stretches between the given anchor fractions with zero offsets, so the rectangle is
            // exactly that fraction of its parent. For example, anchors 0.06–0.94 fill the middle
            // 88 percent of the width.
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)go.transform;
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            return go;
        }

        static TextMeshProUGUI MakeText(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax,
            TMP_FontAsset font, float baseSize, bool big)
        {
            GameObject go = MakeChild(name, parent, anchorMin, anchorMax);
            TextMeshProUGUI text = go.AddComponent<TextMeshProUGUI>();
            if (font != null)
            {
                text.font = font;
            }
            text.alignment = TextAlignmentOptions.Center;
            text.color = Red;
            text.raycastTarget = false;
            // Rich text is off, so angle brackets in the message or glitch symbols are shown as
            // typed.
            text.richText = false;
            // Never stretch the glyph shapes across the box: wrap instead.
            text.enableWordWrapping = true;
            text.overflowMode = TextOverflowModes.Overflow;
            if (big)
            {
                // The message itself works at any length: wrap, then grow to fill the box,
                // up to three times the terminal's own size.
                text.enableAutoSizing = true;
                text.fontSizeMin = baseSize;
                text.fontSizeMax = baseSize * 3f;
                text.fontStyle = FontStyles.Bold;
            }
            else
            {
                // Small text is fixed at 80 percent of the base size.
                text.fontSize = baseSize * 0.8f;
            }
            return text;
        }

        /// <summary>
        /// Lays an overlay over the ship terminal screen: a black panel with a red header and
        /// message. Uses the terminal's screen canvas, or else the input field's canvas or parent.
        /// </summary>
        bool BuildOverlay(Terminal terminal, TMP_InputField input, TMP_FontAsset font)
        {
            HideOverlay();
            // Parent choice in order: the terminal's screen canvas, then the nearest canvas above
            // the input field, then the input field's own parent.
            Canvas canvas = GameReflection.Get(terminal, "terminalUIScreen") as Canvas;
            Transform parent = canvas != null ? canvas.transform : null;
            if (parent == null && input != null)
            {
                Canvas found = input.GetComponentInParent<Canvas>();
                parent = found != null ? found.transform : input.transform.parent;
            }
            if (parent == null)
            {
                return false;
            }

            float baseSize = 24f;
            if (input != null && input.textComponent != null)
            {
                // At least 8, so a tiny terminal font still gives readable text; the big message
                // can grow up to 3 times this.
                baseSize = Mathf.Max(8f, input.textComponent.fontSize);
            }

            _ghost = MakeChild("ParanoiaTerminalGhost", parent, Vector2.zero, Vector2.one);
            _ghost.transform.SetAsLastSibling();

            GameObject panel = MakeChild("Panel", _ghost.transform, new Vector2(0.04f, 0.16f), new Vector2(0.96f, 0.84f));
            _panel = panel.AddComponent<Image>();
            // Starts fully transparent; SetFrame brings the panel up to 0.92 alpha as the scene
            // goes on.
            _panel.color = new Color(0f, 0f, 0f, 0f);
            _panel.raycastTarget = false;

            _header = MakeText("Header", _ghost.transform, new Vector2(0.08f, 0.66f), new Vector2(0.92f, 0.8f), font, baseSize, false);
            _text = MakeText("Message", _ghost.transform, new Vector2(0.08f, 0.24f), new Vector2(0.92f, 0.64f), font, baseSize, true);

            // Saves the light only if it is not already saved, so during an alert the original
            // color from RunAmbient is kept.
            SaveTerminalLight(terminal);
            return true;
        }

        void SetFrame(string message, string header, float alpha, float panelAlpha)
        {
            if (_text != null)
            {
                _text.text = message;
                // Alpha here comes from Flick or the fade, so dim frames dim both text lines
                // together.
                _text.color = new Color(Red.r, Red.g, Red.b, alpha);
            }
            if (_header != null)
            {
                _header.text = header;
                // Header red is slightly darker than the message red and is drawn at 80 percent of
                // its alpha.
                _header.color = new Color(0.8f, 0.1f, 0.08f, alpha * 0.8f);
            }
            if (_panel != null)
            {
                // The panel alpha is separate from the text alpha, so text can flicker over a
                // steady black panel.
                _panel.color = new Color(0f, 0f, 0f, 0.92f * panelAlpha);
            }
        }

        void SetLight(float amount)
        {
            if (_terminalLight != null && _lightSaved)
            {
                // Only the color is blended; the intensity stays as it is.
                _terminalLight.color = Color.Lerp(_lightColor, Red, amount);
            }
        }

        void HideOverlay()
        {
            if (_ghost != null)
            {
                Object.Destroy(_ghost);
            }
            _ghost = null;
            _panel = null;
            _text = null;
            _header = null;
            RestoreTerminalLight();
        }

        void SaveTerminalLight(Terminal terminal)
        {
            // The first save wins until Cleanup clears the flag.
            if (_lightSaved)
            {
                return;
            }
            _terminalLight = GameReflection.Get(terminal, "terminalLight") as Light;
            if (_terminalLight != null)
            {
                _lightColor = _terminalLight.color;
                _lightIntensity = _terminalLight.intensity;
                _lightSaved = true;
            }
        }

        void RestoreTerminalLight()
        {
            if (_terminalLight != null && _lightSaved)
            {
                // A missing light or no saved values leave the light untouched.
                _terminalLight.color = _lightColor;
                _terminalLight.intensity = _lightIntensity;
            }
        }

        void Cleanup()
        {
            // Order matters: the sign and overlay restore the light through the saved values
            // before those are forgotten below.
            HideOverlay();
            HideAlertSign();
            EndBlackout();
            EndDoorLock(false);
            // Forgetting the light last means the next haunt reads it fresh from the terminal.
            _lightSaved = false;
            _terminalLight = null;
        }
    }
}
