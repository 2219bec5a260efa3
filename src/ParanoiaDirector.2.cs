/*
 * Keeps a 0–100 paranoia meter for the local player and decides when the scare components may
 * fire. Awake attaches five scare components to the same GameObject. Each Update first reads the
 * hotkeys. If the mod is disabled or muted, it aborts every running scare and drains the meter.
 * Otherwise Tick moves the meter based on isolation, location, time of day, ship doors and the
 * fear sources, and AutoEvents then offers the components a chance to start, one scare at a time.
 * Timers use unscaled time, while meter changes are scaled by Time.deltaTime.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ParanoiaMod
{
    public class ParanoiaDirector : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake with no check for an existing instance, so the most recently awakened
        /// director is the one exposed.
        /// </summary>
        public static ParanoiaDirector Instance { get; private set; }

        /// <summary>
        /// Every write clamps with Mathf.Min(100) or Mathf.Max(0), so the value stays within 0–100.
        /// </summary>
        public float Meter { get; private set; }
        public bool IsAlone { get; private set; }

        private bool _muted;
        /// <summary>
        /// Starts true so that the first tick outside the ship phase is treated as a new round and
        /// calls RedLightEvent.OnNewRound.
        /// </summary>
        private bool _inOrbit = true;
        /// <summary>
        /// Human-readable label shown by the meter hotkey and the periodic log; it is not read by
        /// any logic.
        /// </summary>
        private string _state = "init";
        /// <summary>
        /// Infinity means no other living, controlled player was found; the displays print it as
        /// "none".
        /// </summary>
        private float _nearestOther = float.PositiveInfinity;
        private float _nextLogTime;
        private readonly FearSources _fear = new FearSources();
        private RedLightEvent _redLight;
        private PhantomSounds _phantom;
        private TerminalHaunt _terminalHaunt;
        private DoorGaslight _doors;
        private FakeRadio _radio;
        /// <summary>
        /// Starting far in the past lets the EventGapSeconds check in AutoEvents pass on the first
        /// eligible frame. For example, with a 30 s gap at unscaledTime 5, 5 − (−99999) ≥ 30.
        /// </summary>
        private float _lastBusy = -99999f;   // last time any scare was on
        /// <summary>
        /// Ensures the result of reading the ship-door field is logged only once per director.
        /// </summary>
        private bool _shipDoorsLogged;
        private Coroutine _testRoutine;

        /// <summary>
        /// All five components live on this GameObject, so they are destroyed along with it and
        /// share its lifetime.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            _redLight = gameObject.AddComponent<RedLightEvent>();
            _phantom = gameObject.AddComponent<PhantomSounds>();
            _terminalHaunt = gameObject.AddComponent<TerminalHaunt>();
            _doors = gameObject.AddComponent<DoorGaslight>();
            _radio = gameObject.AddComponent<FakeRadio>();
        }

        private void Update()
        {
            // Hotkeys run before the enabled check so the kill switch can still turn effects back
            // on while muted.
            HandleHotkeys();

            float dt = Time.deltaTime;
            // When disabled or muted, nothing new is evaluated: running scares are aborted each
            // frame and IsAlone is forced to false.
            if (!Plugin.Enabled.Value || _muted)
            {
                _state = _muted ? "muted (kill switch)" : "disabled in config";
                if (_redLight != null && _redLight.IsRunning) _redLight.Abort();
                if (_phantom != null && _phantom.IsRunning) _phantom.Abort();
                if (_terminalHaunt != null && _terminalHaunt.IsRunning) _terminalHaunt.Abort();
                if (_doors != null && _doors.IsRunning) _doors.Abort();
                if (_radio != null && _radio.IsRunning) _radio.Abort();
                IsAlone = false;
                // Drains at three times the normal rate; with FallPerSecond 5, the meter drops 15
                // per second.
                Fall(dt * 3f);
                return;
            }

            // If Tick or AutoEvents throws, the error is logged, the meter decays at the normal
            // rate, and logging still runs this frame.
            try
            {
                Tick(dt);
                AutoEvents();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Tick failed: {ex}");
                Fall(dt);
            }

            LogIfNeeded();
        }

        /// <summary>
        /// Each call picks exactly one branch that sets _state and the base rise or fall. Only the
        /// outdoor and facility branches and the near-players branch go on to add the FearSources
        /// lump and its ongoing rates; the early returns skip them.
        /// </summary>
        private void Tick(float dt)
        {
            GameNetworkManager gm = GameNetworkManager.Instance;
            GameNetcodeStuff.PlayerControllerB local = gm != null ? gm.localPlayerController : null;
            StartOfRound round = StartOfRound.Instance;

            // Only a missing player or round, or a dead player, marks the director as back in
            // orbit. A player who is alive but not controlled leaves _inOrbit unchanged, so no new
            // round is signalled on return.
            if (local == null || round == null || !local.isPlayerControlled || local.isPlayerDead)
            {
                if (local == null || round == null || local.isPlayerDead) _inOrbit = true;
                _state = "no active player";
                IsAlone = false;
                _nearestOther = float.PositiveInfinity;
                // Clears accumulated fear state so it does not carry over once the player is back
                // in play.
                _fear.Reset();
                Fall(dt * 3f);
                return;
            }

            // In the ship between days: no paranoia
            if (round.inShipPhase)
            {
                _inOrbit = true;
                _state = "ship phase";
                IsAlone = false;
                _nearestOther = float.PositiveInfinity;
                _fear.Reset();
                Fall(dt * 3f);
                return;
            }

            // First tick after leaving orbit starts a new round
            if (_inOrbit)
            {
                _inOrbit = false;
                if (_redLight != null) _redLight.OnNewRound();
            }

            // The result is cached for the displays. If no other player qualifies, it is infinity,
            // which always counts as alone.
            _nearestOther = NearestOtherPlayerDistance(local, round);
            // Strictly greater: with AloneDistance 20, a player exactly 20 m away still counts as
            // company, while one 20.1 m away does not.
            IsAlone = _nearestOther > Plugin.AloneDistance.Value;

            // Inside the ship things are calm... unless you stay there alone with the doors open
            if (local.isInHangarShipRoom)
            {
                // Calms the fear sources every frame spent in the ship, whether or not the meter
                // rises.
                _fear.Calm();
                float danger = FearSources.OutdoorDanger();
                bool doorsClosed = ShipDoorsClosed(round);
                // All four conditions must hold for the meter to rise inside the ship. A
                // ShipOpenDoorRise of 0 turns this feature off.
                if (IsAlone && !doorsClosed && danger > 0.001f && Plugin.ShipOpenDoorRise.Value > 0f)
                {
                    // Example: RisePerSecond 2, danger 0.5, ShipOpenDoorRise 0.5, dt 1 gives +0.5.
                    // Unlike the other branches, this return skips Fall and the fear-source
                    // additions below.
                    Meter = Mathf.Min(100f, Meter + Plugin.RisePerSecond.Value
                        * danger * Plugin.ShipOpenDoorRise.Value * dt);
                    _state = "inside ship, doors open (" + (danger >= 0.99f ? "night" : "evening " + (danger * 100f).ToString("F0") + "%") + ")";
                    return;
                }
                // A door field that cannot be read counts as closed here, so that case is labelled
                // as doors closed.
                _state = doorsClosed ? "inside ship (doors closed, safe)" : "inside ship (safe)";
                Fall(dt);
                return;
            }

            if (IsAlone)
            {
                float rise = Plugin.RisePerSecond.Value;
                // Inside the facility the time of day is ignored; with RisePerSecond 2 and
                // FactoryMultiplier 1.5, the meter rises 3 per second.
                if (local.isInsideFactory)
                {
                    rise *= Plugin.FactoryMultiplier.Value;
                    Meter = Mathf.Min(100f, Meter + rise * dt);
                    _state = "alone, inside facility";
                }
                else
                {
                    float danger = FearSources.OutdoorDanger();
                    // Danger at or below 0.001 counts as daytime. The meter then falls at
                    // OutdoorDayFall times the base rate instead of rising.
                    if (danger <= 0.001f)
                    {
                        Fall(dt * Plugin.OutdoorDayFall.Value);
                        _state = "alone, outside (daytime, safe)";
                    }
                    else
                    {
                        // The rise scales linearly with danger: RisePerSecond 2 at danger 0.25
                        // gives 0.5 per second. Danger of 0.99 or more is labelled as night.
                        Meter = Mathf.Min(100f, Meter + rise * danger * dt);
                        _state = danger >= 0.99f ? "alone, outside (night)" : "alone, outside (evening " + (danger * 100f).ToString("F0") + "%)";
                    }
                }
            }
            else
            {
                _state = "near other players";
                Fall(dt);
            }

            // The returned amount is added as a single lump without scaling by dt here, unlike the
            // continuous rates on the next lines.
            float fearAdded = _fear.Update(local, round, dt);
            if (fearAdded > 0f) Meter = Mathf.Min(100f, Meter + fearAdded);

            // AfterRate only counts while alone. Example: monster 1 + corpse 0.5 + after 2 while
            // alone = 3.5 per second, times dt.
            float rate = _fear.MonsterRate + _fear.CorpseRate + (IsAlone ? _fear.AfterRate : 0f);
            if (rate > 0f) Meter = Mathf.Min(100f, Meter + rate * dt);
        }

        /// <summary>True when the ship's hangar doors are closed. If the field cannot be read,
        /// the ship counts as closed and stays a safe zone.</summary>
        private bool ShipDoorsClosed(StartOfRound round)
        {
            object raw = GameReflection.Get(round, "hangarDoorsClosed");
            // Here "closed" only means the reflected value was a bool. The actual door state is
            // decided on the return line.
            bool closed = raw is bool;
            if (!_shipDoorsLogged)
            {
                _shipDoorsLogged = true;
                Plugin.Log.LogInfo("Ship doors: StartOfRound.hangarDoorsClosed "
                    + (closed ? "= " + raw : "not found, the ship stays a safe zone"));
            }
            // If the value was not a bool, the method returns true, keeping the ship a safe zone;
            // otherwise it returns the field's value.
            return !closed || (bool)raw;
        }

        private static float NearestOtherPlayerDistance(GameNetcodeStuff.PlayerControllerB local, StartOfRound round)
        {
            float best = float.PositiveInfinity;
            GameNetcodeStuff.PlayerControllerB[] all = round.allPlayerScripts;
            if (all == null) return best;

            Vector3 myPos = local.transform.position;
            for (int i = 0; i < all.Length; i++)
            {
                GameNetcodeStuff.PlayerControllerB p = all[i];
                if (p == null || p == local) continue;
                if (!p.isPlayerControlled || p.isPlayerDead) continue;

                float d = Vector3.Distance(myPos, p.transform.position);
                if (d < best) best = d;
            }
            return best;
        }

        /// <summary>
        /// The parameter is already scaled time; callers multiply dt to speed up the drain, e.g.
        /// Fall(dt * 3f).
        /// </summary>
        private void Fall(float dt)
        {
            Meter = Mathf.Max(0f, Meter - Plugin.FallPerSecond.Value * dt);
        }

        /// <summary>
        /// Keyboard.current is null when there is no keyboard, so no hotkeys work in that case. The
        /// kill switch is always checked; every other key requires TestKeysEnabled.
        /// </summary>
        private void HandleHotkeys()
        {
            Keyboard kb = Keyboard.current;
            if (kb == null) return;

            if (KeyPressed(kb, Plugin.KillSwitchKey.Value))
            {
                // The mute flag is a toggle held only in this field, so it resets when the
                // director is recreated.
                _muted = !_muted;
                Plugin.Log.LogInfo($"Kill switch: effects are now {(_muted ? "OFF" : "ON")}");
                Tip("Paranoia", _muted ? "Effects OFF" : "Effects ON");
            }

            if (!Plugin.TestKeysEnabled.Value) return;

            if (KeyPressed(kb, Plugin.ShowMeterKey.Value))
            {
                // Uses F0 for a compact on-screen readout; the periodic log uses F1 for the same
                // distance.
                string nearest = float.IsInfinity(_nearestOther) ? "none" : _nearestOther.ToString("F0") + "m";
                string watchInfo = _terminalHaunt != null ? _terminalHaunt.Watch.ToString("F0") : "-";
                string shipInfo = _terminalHaunt != null ? _terminalHaunt.Aboard.ToString("F0") : "-";
                string doorsInfo = _doors != null
                    ? _doors.KnownDoors.ToString() + " (frame-only " + _doors.KnownPassages.ToString() + ")"
                    : "-";
                string fearInfo = string.IsNullOrEmpty(_fear.Summary) ? "-" : _fear.Summary;
                Tip("Paranoia", $"Meter {Meter:F0}/100 | {_state} | nearest player: {nearest} | fear: {fearInfo} | bodies seen: {_fear.BodiesSeen} | terminal tension: {watchInfo} | ship-alone: {shipInfo} | doors: {doorsInfo}");
            }

            if (KeyPressed(kb, Plugin.DumpClipsKey.Value))
            {
                ClipDumper.Dump();
                Tip("Paranoia", "Audio clip list saved to BepInEx/config");
            }

            if (KeyPressed(kb, Plugin.TestBeepKey.Value))
            {
                TestSounds.Play2D(TestSounds.Beep, Plugin.Volume.Value, 1f);
                Plugin.Log.LogInfo("Test beep played.");
            }

            if (KeyPressed(kb, Plugin.TestFootstepsKey.Value))
            {
                StartFootstepsTest();
            }

            if (KeyPressed(kb, Plugin.TestRedLightKey.Value))
            {
                StartRedLightTest();
            }

            if (KeyPressed(kb, Plugin.TestTerminalKey.Value))
            {
                StartTerminalTest();
            }

            if (KeyPressed(kb, Plugin.TestDoorKey.Value))
            {
                StartDoorTest();
            }

            if (KeyPressed(kb, Plugin.TestRadioKey.Value))
            {
                StartRadioTest();
            }

            if (KeyPressed(kb, Plugin.TestEventKey.Value))
            {
                StartNextPhantomTest();
            }

            if (_phantom != null && KeyPressed(kb, Plugin.AuditionKey.Value))
            {
                _phantom.AuditionNext();
            }

            if (_phantom != null && KeyPressed(kb, Plugin.BanClipKey.Value))
            {
                _phantom.BanAudition();
            }
        }

        /// <summary>
        /// Key.None means the key is unbound. Indexing a key the device cannot map may throw, and
        /// that is treated as not pressed.
        /// </summary>
        internal static bool KeyPressed(Keyboard kb, Key key)
        {
            if (kb == null || key == Key.None) return false;
            try { return kb[key].wasPressedThisFrame; }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Requires a live player with a gameplay camera. It shows the sound name on success, or
        /// the component's reason, or a default text if the reason is null.
        /// </summary>
        private void StartNextPhantomTest()
        {
            GameNetworkManager gm = GameNetworkManager.Instance;
            GameNetcodeStuff.PlayerControllerB local = gm != null ? gm.localPlayerController : null;
            if (_phantom == null || local == null || local.isPlayerDead || local.gameplayCamera == null)
            {
                Plugin.Log.LogWarning("Sound test: no active player (join a game first).");
                return;
            }

            string name; string reason;
            if (_phantom.TestNext(local, out name, out reason))
            {
                Tip("Paranoia", "Sound: " + name);
                return;
            }

            Tip("Paranoia", "Sound test: " + (reason ?? "nothing available"));
        }

        private void StartRedLightTest()
        {
            GameNetworkManager gm = GameNetworkManager.Instance;
            GameNetcodeStuff.PlayerControllerB local = gm != null ? gm.localPlayerController : null;
            if (_redLight == null || local == null || local.isPlayerDead || local.gameplayCamera == null)
            {
                Plugin.Log.LogWarning("Red light test: no active player (join a game first).");
                return;
            }

            // Pressing the test key while a red light runs stops it instead of starting another,
            // so the key works as a toggle.
            if (_redLight.IsRunning)
            {
                _redLight.Abort();
                Tip("Paranoia", "Red light stopped");
                return;
            }

            Keyboard kb = Keyboard.current;
            // Shift is read at the moment the test key is pressed, so holding Shift with the key
            // requests the avenger variant.
            bool wantAvenger = kb != null
                && (kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed);

            string reason;
            if (!_redLight.TryStart(wantAvenger ? "manual test + avenger" : "manual test", local, out reason, wantAvenger))
            {
                Plugin.Log.LogInfo("Red light test not started: " + reason);
                Tip("Paranoia", "Red light: " + reason);
                return;
            }

            // A plain successful start shows no tip. With Shift, the tip depends on AvengerEnabled
            // even though the start already succeeded.
            if (wantAvenger)
                Tip("Paranoia", Plugin.AvengerEnabled.Value
                    ? "Red light + Bloody Avenger"
                    : "Avenger is disabled in config");
        }

        private void StartDoorTest()
        {
            GameNetworkManager gm = GameNetworkManager.Instance;
            GameNetcodeStuff.PlayerControllerB local = gm != null ? gm.localPlayerController : null;
            if (_doors == null || local == null || local.isPlayerDead || local.gameplayCamera == null)
            {
                Plugin.Log.LogWarning("Door test: no active player (join a game first).");
                return;
            }

            if (_doors.IsRunning)
            {
                _doors.Abort();
                Tip("Paranoia", "Door is back");
                return;
            }

            Keyboard kb = Keyboard.current;
            // Holding Shift requests the frame-only variant, which DoorGaslight counts separately
            // as KnownPassages.
            bool wantFrameOnly = kb != null
                && (kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed);

            string reason;
            if (_doors.TryStart(wantFrameOnly ? "manual test (frame only)" : "manual test",
                local, out reason, wantFrameOnly))
            {
                Tip("Paranoia", "Door vanishes: " + _doors.LastDoorName);
                return;
            }

            Plugin.Log.LogInfo("Door test not started: " + reason);
            Tip("Paranoia", "Doors: " + reason);
        }

        private void StartRadioTest()
        {
            GameNetworkManager gm = GameNetworkManager.Instance;
            GameNetcodeStuff.PlayerControllerB local = gm != null ? gm.localPlayerController : null;
            if (_radio == null || local == null || local.isPlayerDead || local.gameplayCamera == null)
            {
                Plugin.Log.LogWarning("Radio test: no active player (join a game first).");
                return;
            }

            if (_radio.IsRunning)
            {
                _radio.Abort();
                Tip("Paranoia", "Radio stopped");
                return;
            }

            string info;
            string reason;
            // On success only the component's LastInfo is logged and no tip is shown; the info out
            // value is not read.
            if (_radio.TestNext(local, out info, out reason))
            {
                Plugin.Log.LogInfo("Radio test: " + _radio.LastInfo);
                return;
            }

            Plugin.Log.LogInfo("Radio test not started: " + reason);
            Tip("Paranoia", "Radio: " + reason);
        }

        private void StartTerminalTest()
        {
            GameNetworkManager gm = GameNetworkManager.Instance;
            GameNetcodeStuff.PlayerControllerB local = gm != null ? gm.localPlayerController : null;
            if (_terminalHaunt == null || local == null || local.isPlayerDead || local.gameplayCamera == null)
            {
                Plugin.Log.LogWarning("Terminal test: no active player (join a game first).");
                return;
            }

            if (_terminalHaunt.IsRunning)
            {
                _terminalHaunt.Abort();
                Tip("Paranoia", "Terminal haunt stopped");
                return;
            }

            string reason;
            // A successful start shows no tip; only a failure reports its reason to the log and
            // the HUD.
            if (!_terminalHaunt.TryStart("manual test", local, out reason))
            {
                Plugin.Log.LogInfo("Terminal test not started: " + reason);
                Tip("Paranoia", "Terminal: " + reason);
            }
        }

        /// <summary>True while any scare is alive.</summary>
        private bool AnyActive()
        {
            if (_redLight != null && _redLight.IsRunning) return true;
            if (_phantom != null && _phantom.IsRunning) return true;
            if (_terminalHaunt != null && _terminalHaunt.IsRunning) return true;
            if (_doors != null && _doors.IsRunning) return true;
            if (_radio != null && _radio.IsRunning) return true;
            return false;
        }

        /// <summary>
        /// Runs after Tick each enabled frame and needs a live, controlled player outside the ship
        /// phase. Ambient and terminal ticks run almost every frame. Full scares wait until nothing
        /// is running, the gap since the last busy frame has elapsed, and fear is not blocking.
        /// </summary>
        private void AutoEvents()
        {
            GameNetworkManager gm = GameNetworkManager.Instance;
            GameNetcodeStuff.PlayerControllerB local = gm != null ? gm.localPlayerController : null;
            StartOfRound round = StartOfRound.Instance;
            if (_redLight == null || local == null || round == null) return;
            if (!local.isPlayerControlled || local.isPlayerDead) return;
            if (round.inShipPhase) return;

            // One scare at a time: everything yields to what's already playing
            bool anyActive = AnyActive();
            // Refreshed on every frame that a scare runs, so EventGapSeconds counts from when the
            // last scare ended, not when it started.
            if (anyActive) _lastBusy = Time.unscaledTime;
            bool hauntActive = _terminalHaunt != null && _terminalHaunt.IsRunning;
            bool fearBlocks = Plugin.FearBlocksEvents.Value && _fear.EventsBlocked;

            // Ambient phantom sounds keep ticking while other scares play; they only receive a
            // busy flag. They are held back only by fear blocking.
            if (_phantom != null && !fearBlocks)
                _phantom.AmbientTick(Meter, IsAlone, local, anyActive || hauntActive);

            // The terminal haunt's own tick ignores the gap and fear blocking. It is skipped only
            // while a red light or phantom event is running.
            if (_terminalHaunt != null && !_redLight.IsRunning
                && (_phantom == null || !_phantom.IsRunning))
                _terminalHaunt.AutoTick(Meter, IsAlone, local);

            // Inside the ship only phantom sounds may start: no red light, doors or radio.
            if (local.isInHangarShipRoom)
            {
                // In the ship, only a phantom event can start, and it needs the same idle, gap and
                // fear conditions as the outdoor chain.
                if (_phantom != null && !hauntActive && !anyActive && !fearBlocks
                    && Time.unscaledTime - _lastBusy >= Plugin.EventGapSeconds.Value)
                    _phantom.AutoTick(Meter, IsAlone, local);
                return;
            }

            if (hauntActive || anyActive) return;
            if (Time.unscaledTime - _lastBusy < Plugin.EventGapSeconds.Value) return;
            if (fearBlocks) return;   // fear scene: the world stays real for a while

            // Fixed priority order: red light, phantom, doors, radio. The AnyActive check after
            // each tick means at most one of them starts per frame.
            _redLight.AutoTick(Meter, IsAlone, local);
            if (AnyActive()) return;
            if (_phantom != null) _phantom.AutoTick(Meter, IsAlone, local);
            if (AnyActive()) return;
            if (_doors != null) _doors.AutoTick(Meter, IsAlone, local);
            if (AnyActive()) return;
            if (_radio != null) _radio.AutoTick(Meter, IsAlone, local);
        }

        private void StartFootstepsTest()
        {
            GameNetworkManager gm = GameNetworkManager.Instance;
            GameNetcodeStuff.PlayerControllerB local = gm != null ? gm.localPlayerController : null;
            if (local == null || local.isPlayerDead || local.gameplayCamera == null)
            {
                Plugin.Log.LogWarning("Footsteps test: no active player (join a game first).");
                return;
            }

            Plugin.Log.LogInfo("Footsteps test started.");
            string why = null;
            // why starts as null because the short-circuit skips TestEvent when _phantom is null,
            // leaving the default text.
            if (_phantom == null || !_phantom.TestEvent("FootstepsBehind", local, out why))
                Tip("Paranoia", "Footsteps: " + (why ?? "not available"));
        }

        /// <summary>
        /// Needs LogMeter enabled. Timing uses unscaled time so that pausing or slow motion does
        /// not delay it.
        /// </summary>
        private void LogIfNeeded()
        {
            if (!Plugin.LogMeter.Value) return;
            if (Time.unscaledTime < _nextLogTime) return;

            // The interval has a one-second floor: LogInterval 0.2 still logs once per second.
            _nextLogTime = Time.unscaledTime + Mathf.Max(1f, Plugin.LogInterval.Value);

            string nearest = float.IsInfinity(_nearestOther) ? "none" : _nearestOther.ToString("F1") + "m";
            string fearText = string.IsNullOrEmpty(_fear.Summary) ? "" : " | fear: " + _fear.Summary;
            Plugin.Log.LogInfo($"meter={Meter:F1} | alone={IsAlone} | nearest={nearest} | {_state}{fearText}");
        }

        /// <summary>
        /// Does nothing when no HUDManager exists. Errors from DisplayTip are logged as warnings
        /// rather than thrown, so hotkey handling continues.
        /// </summary>
        internal static void Tip(string header, string body)
        {
            try
            {
                if (HUDManager.Instance != null)
                    HUDManager.Instance.DisplayTip(header, body, false, false, "LC_Tip1");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not show HUD tip: " + ex.Message);
            }
        }
    }
}
