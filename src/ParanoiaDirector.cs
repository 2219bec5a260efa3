/*
 * Tracks a 0–100 fear meter for the local player each frame and decides when the effect components
 * added in Awake may start creepy events. Update reads hotkeys first, then either aborts every
 * running effect (disabled or kill switch) or runs Tick, AutoEvents and NetTick in that order, so
 * scheduling always sees this frame's Meter and IsAlone. Tick moves the meter from distance to
 * other players, place, time of day and what FearSources reports. AutoEvents either ticks the
 * components directly or feeds an EventDirector timer that picks a tier. In multiplayer, NetTick
 * sends a DirectorReport from the client or lets the host decide for everyone. Shared state such
 * as _lastBusy, _state and _nearestOther ties these steps together.
 */
using BepInEx.Configuration;
using GameNetcodeStuff;
using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ParanoiaMod
{
    /// <summary>
    /// MonoBehaviour on the local player. Updates the Paranoia Meter every
    /// frame and fires random creepy events while the player is alone.
    /// </summary>
    public class ParanoiaDirector : MonoBehaviour
    {
        /// <summary>
        /// Set by Awake to the most recently woken director; nothing shown here clears it.
        /// </summary>
        public static ParanoiaDirector Instance { get; private set; }

        /// <summary>
        /// Kept within 0..100: every rise goes through Mathf.Min(100f, …) and every drop goes
        /// through Fall, which clamps at 0.
        /// </summary>
        public float Meter { get; private set; }
        /// <summary>
        /// True when the nearest other living player is farther than AloneDistance, including when
        /// there is no other player, because the distance is then infinity. Forced false while
        /// disabled, with no active player, or in ship phase.
        /// </summary>
        public bool IsAlone { get; private set; }
        // More than Director.IsolationDistance from every other living player.
        public bool IsIsolated => _nearestOther > Plugin.DirectorIsolationDistance.Value;

        /// <summary>
        /// Toggled by the kill switch key. While it is set, Update aborts every effect and the
        /// meter falls three times as fast. Incoming red-light messages and network world events
        /// are also ignored.
        /// </summary>
        private bool _muted; // kill switch

        /// <summary>
        /// Reports sightings and ongoing fear rates. Reset whenever there is no active player or
        /// the round is in ship phase.
        /// </summary>
        private readonly FearSources _fear = new FearSources();
        /// <summary>
        /// Global event timer. Reset on the first in-round frame after orbit, and consumed only
        /// when a tier actually starts.
        /// </summary>
        private readonly EventDirector _director = new EventDirector();
        private readonly DirectorNet _net = new DirectorNet();
        /// <summary>
        /// Network suffix for the meter log. Cleared and rebuilt on every NetTick.
        /// </summary>
        private string _netText = "";
        private RedLightEvent _redLight;
        private PhantomSounds _phantom;
        private TerminalHaunt _terminalHaunt;
        private DoorGaslight _doors;
        private FakeRadio _radio;
        private WorldEvents _world;
        private RedLightRemote _redRemote;
        /// <summary>
        /// Id of the next world event the test key plays. Cycles 1 through 11.
        /// </summary>
        private int _worldTestNext = 1;
        /// <summary>
        /// Unscaled time before which DirectorEvents will not try a pending tier again. Limits
        /// attempts to one per second.
        /// </summary>
        private float _nextDirectorTry;
        /// <summary>
        /// Last unscaled time an event was seen running or a world event started. The event gap is
        /// measured from here. It starts far in the past so the first gap check passes at once.
        /// </summary>
        private float _lastBusy = -99999f;
        private float _nextLogTime;

        /// <summary>
        /// Starts true so the first in-round frame is treated as a new round and resets the red
        /// light and the director.
        /// </summary>
        private bool _inOrbit = true;
        /// <summary>
        /// Human-readable state shown by the meter hotkey and in the log. Rewritten by every branch
        /// of Update and Tick.
        /// </summary>
        private string _state = "init";
        /// <summary>
        /// Infinity means no other controlled, living player was found, or there is no active
        /// round.
        /// </summary>
        private float _nearestOther = float.PositiveInfinity;

        /// <summary>
        /// The hangar-door lookup result is logged only once per director.
        /// </summary>
        private bool _shipDoorsLogged;
        private Coroutine _testRoutine;

        /// <summary>
        /// Adds every effect component to this same GameObject, so they live and die with the
        /// director. It then routes DirectorNet callbacks and the red light's outgoing state into
        /// this class.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            _redLight = gameObject.AddComponent<RedLightEvent>();
            _phantom = gameObject.AddComponent<PhantomSounds>();
            _terminalHaunt = gameObject.AddComponent<TerminalHaunt>();
            _doors = gameObject.AddComponent<DoorGaslight>();
            _radio = gameObject.AddComponent<FakeRadio>();
            _world = gameObject.AddComponent<WorldEvents>();
            _redRemote = gameObject.AddComponent<RedLightRemote>();
            // A start request from the host reports back whether an event actually started here,
            // through StartTierLocal's busy check.
            _net.StartRequested = (tier, plan, team) => HandleNetRequest(tier, plan, team);
            _net.WorldRequested = (id, victim) => HandleWorld(id, victim);
            // Remote red-light messages can arrive at any time, so the enabled and mute checks are
            // made when each message is received.
            _net.RedReceived = (victim, kind, presence, flicker, dark) =>
            {
                if (Plugin.Enabled.Value && !_muted) _redRemote.OnMessage(victim, kind, presence, flicker, dark);
            };
            // Static hook: every local red-light state change is forwarded over the network. A
            // later director's Awake would replace it.
            RedLightEvent.SendState = (kind, presence, flicker, dark) => _net.SendRed(kind, presence, flicker, dark);
        }

        private void Update()
        {
            // Runs before the disabled check, so the kill switch can still be toggled back on
            // while effects are muted.
            HandleHotkeys();

            float dt = Time.deltaTime;
            // While disabled or muted, every running effect is stopped each frame, not only once,
            // so nothing can keep playing.
            if (!Plugin.Enabled.Value || _muted)
            {
                _state = _muted ? "muted (kill switch)" : "disabled in config";
                if (_redLight != null && _redLight.IsRunning) _redLight.Abort();
                if (_phantom != null && _phantom.IsRunning) _phantom.Abort();
                if (_terminalHaunt != null && _terminalHaunt.IsRunning) _terminalHaunt.Abort();
                if (_doors != null && _doors.IsRunning) _doors.Abort();
                if (_radio != null && _radio.IsRunning) _radio.Abort();
                if (_world != null && _world.IsRunning) _world.Abort();
                if (_redRemote != null && _redRemote.IsRunning) _redRemote.Abort();
                IsAlone = false;
                // Triple fall rate. For example, with FallPerSecond 5 the meter drops 15 per
                // second, so 100 empties in about 6.7 seconds.
                Fall(dt * 3f);
                return;
            }

            // An exception in Tick skips AutoEvents and NetTick for this frame as well. The meter
            // then falls at the normal rate instead of rising.
            try
            {
                Tick(dt);
                AutoEvents();
                NetTick(dt);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Tick failed: {ex}");
                Fall(dt);
            }

            // Reached after a failed tick too, but not from the disabled branch, which returns
            // early.
            LogIfNeeded();
        }

        private void Tick(float dt)
        {
            GameNetworkManager networkManager = GameNetworkManager.Instance;
            PlayerControllerB local = networkManager != null ? networkManager.localPlayerController : null;
            StartOfRound round = StartOfRound.Instance;

            // A player who is alive but not currently controlled leaves _inOrbit unchanged. Only a
            // missing player, a missing round or death marks a new round to come.
            if (local == null || round == null || !local.isPlayerControlled || local.isPlayerDead)
            {
                if (local == null || round == null || local.isPlayerDead) _inOrbit = true;
                _state = "no active player";
                IsAlone = false;
                _nearestOther = float.PositiveInfinity;
                _fear.Reset();
                Fall(dt * 3f);
                return;
            }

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

            // First in-round frame after orbit or death: the red light gets its per-round reset
            // and the director timer starts again from zero.
            if (_inOrbit)
            {
                _inOrbit = false;
                if (_redLight != null) _redLight.OnNewRound();
                _director.Reset();
            }

            _nearestOther = NearestOtherPlayerDistance(local, round);
            // For example, with AloneDistance 20, a nearest player at 25 m makes the player alone,
            // and one at 15 m does not.
            IsAlone = _nearestOther > Plugin.AloneDistance.Value;

            // The ship is the safe room: no climbing, and no nearness jump from other
            // players standing there. One exception: with the doors OPEN (outside cold
            // getting in) the ship counts as outdoors.
            if (local.isInHangarShipRoom)
            {
                // In the ship, fear from sightings is calmed every frame. The return below also
                // skips the sighting gain and ongoing rates, so nothing seen from inside the ship
                // raises the meter.
                _fear.Calm();
                float outdoor = FearSources.OutdoorDanger();
                bool doorsClosed = ShipDoorsClosed(round);
                // All four conditions must hold for the meter to rise in the ship. For example,
                // RisePerSecond 2, outdoor 0.5 and ShipOpenDoorRise 0.5 give a rise of 0.5 per
                // second.
                if (IsAlone && !doorsClosed && outdoor > 0.001f && Plugin.ShipOpenDoorRise.Value > 0f)
                {
                    Meter = Mathf.Min(100f, Meter + Plugin.RisePerSecond.Value * outdoor * Plugin.ShipOpenDoorRise.Value * dt);
                    // Values of 0.99 and above read as night; anything lower is shown as a whole
                    // percent, such as "evening 40%".
                    _state = "inside ship, doors open (" + (outdoor >= 0.99f ? "night" : "evening " + (outdoor * 100f).ToString("F0") + "%") + ")";
                }
                else
                {
                    _state = doorsClosed ? "inside ship (doors closed, safe)" : "inside ship (safe)";
                    Fall(dt);
                }
                return;
            }

            if (IsAlone)
            {
                float rise = Plugin.RisePerSecond.Value;
                if (local.isInsideFactory)
                {
                    // Inside the facility the rise ignores time of day. For example, RisePerSecond
                    // 2 with FactoryMultiplier 1.5 gives 3 per second.
                    rise *= Plugin.FactoryMultiplier.Value;
                    Meter = Mathf.Min(100f, Meter + rise * dt);
                    _state = "alone, inside facility";
                }
                else
                {
                    float danger = FearSources.OutdoorDanger();
                    // Outdoors with practically no danger, the meter falls at OutdoorDayFall times
                    // the normal fall rate instead of holding steady.
                    if (danger <= 0.001f)
                    {
                        Fall(dt * Plugin.OutdoorDayFall.Value);
                        _state = "alone, outside (daytime, safe)";
                    }
                    else
                    {
                        // The outdoor rise scales with danger. For example, rise 2 at danger 0.25
                        // adds 0.5 per second.
                        Meter = Mathf.Min(100f, Meter + rise * danger * dt);
                        _state = danger >= 0.99f ? "alone, outside (night)" : "alone, outside (evening " + (danger * 100f).ToString("F0") + "%)";
                    }
                }
            }
            else
            {
                // Company always drains the meter at the normal rate, but the sighting and corpse
                // terms below can still push it up.
                _state = "near other players";
                Fall(dt);
            }

            // Things the player can SEE add fear: a monster in view, a body
            // on the ground. Works whether or not anyone else is nearby.
            float gain = _fear.Update(local, round, dt);
            // The sighting gain is a one-off amount added directly, not multiplied by dt.
            if (gain > 0f) Meter = Mathf.Min(100f, Meter + gain);

            // Ongoing fear: monster and corpse rates always, the after-effect only while alone.
            float passive = _fear.MonsterRate + _fear.CorpseRate + (IsAlone ? _fear.AfterRate : 0f);
            // These are rates, so they are multiplied by dt. For example, a combined 4 per second
            // over a 0.02 s frame adds 0.08.
            if (passive > 0f) Meter = Mathf.Min(100f, Meter + passive * dt);
        }

        // The ship's outer doors (StartOfRound.hangarDoorsClosed). true while reflection fails, so the ship stays a safe zone then.
        private bool ShipDoorsClosed(StartOfRound round)
        {
            // Anything other than a bool, including null from a failed lookup, counts as unknown.
            object value = GameReflection.Get(round, "hangarDoorsClosed");
            bool known = value is bool;
            if (!_shipDoorsLogged)
            {
                _shipDoorsLogged = true;
                Plugin.Log.LogInfo("Ship doors: StartOfRound.hangarDoorsClosed " +
                    (known ? "= " + value : "not found, the ship stays a safe zone"));
            }
            // Unknown is treated as closed, so an open-door rise can only happen when the field
            // reads false.
            return !known || (bool)value;
        }

        /// <summary>
        /// Straight-line distance, vertical included, to the closest other player who is controlled
        /// and alive. Returns infinity when the array is missing or no such player exists.
        /// </summary>
        private static float NearestOtherPlayerDistance(PlayerControllerB local, StartOfRound round)
        {
            float nearest = float.PositiveInfinity;
            PlayerControllerB[] players = round.allPlayerScripts;
            if (players == null) return nearest;

            Vector3 myPos = local.transform.position;
            for (int i = 0; i < players.Length; i++)
            {
                PlayerControllerB other = players[i];
                if (other == null || other == local || !other.isPlayerControlled || other.isPlayerDead)
                    continue;
                float distance = Vector3.Distance(myPos, other.transform.position);
                if (distance < nearest) nearest = distance;
            }
            return nearest;
        }

        private void Fall(float dt)
        {
            // dt may already be scaled by callers, for example three times or by OutdoorDayFall.
            // The result never drops below zero.
            Meter = Mathf.Max(0f, Meter - Plugin.FallPerSecond.Value * dt);
        }

        // ------------------------------------------------------------------ hotkeys

        private void HandleHotkeys()
        {
            Keyboard kb = Keyboard.current;
            if (kb == null) return;

            // The kill switch is checked before the test-key gate, so it works even with test keys
            // off.
            if (KeyPressed(kb, Plugin.KillSwitchKey.Value))
            {
                _muted = !_muted;
                Plugin.Log.LogInfo("Kill switch: effects are now " + (_muted ? "OFF" : "ON"));
                Tip("Paranoia", _muted ? "Effects OFF" : "Effects ON");
            }

            // Dev combo: unlocks/locks the test keys in-game.
            if (Plugin.DevComboKey.Value != Key.None &&
                kb.ctrlKey.isPressed && kb.shiftKey.isPressed && kb.altKey.isPressed &&
                KeyPressed(kb, Plugin.DevComboKey.Value))
            {
                Plugin.DevUnlocked = !Plugin.DevUnlocked;
                // The reported state comes from Plugin.TestKeysActive, not directly from the flag
                // just flipped.
                Plugin.Log.LogInfo("Dev combo: test keys are now " + (Plugin.TestKeysActive ? "ON" : "OFF") +
                    (Plugin.DevUnlocked ? " (unlocked in game)" : ""));
                Tip("Paranoia", Plugin.TestKeysActive ? "Test keys ON" : "Test keys OFF");
                return;
            }

            // Every key below needs test keys to be active.
            if (!Plugin.TestKeysActive) return;

            if (KeyPressed(kb, Plugin.ShowMeterKey.Value))
            {
                // Infinity, meaning no other player, is shown as "none" instead of a number.
                string nearest = float.IsInfinity(_nearestOther) ? "none" : _nearestOther.ToString("F0") + "m";
                string watch = _terminalHaunt != null ? _terminalHaunt.Watch.ToString("F0") : "-";
                string aboard = _terminalHaunt != null ? _terminalHaunt.Aboard.ToString("F0") : "-";
                string doorsInfo = _doors != null ? _doors.KnownDoors + " (frame-only " + _doors.KnownPassages + ")" : "-";
                string fear = string.IsNullOrEmpty(_fear.Summary) ? "-" : _fear.Summary;
                // Shows the full state on the HUD in one tip. Dashes stand in for components that
                // are missing or values that are empty.
                Tip("Paranoia", $"Meter {Meter:F0}/100 | {_state} | nearest player: {nearest} | fear: {fear} | bodies seen: {_fear.BodiesSeen} | terminal tension: {watch} | ship-alone: {aboard} | doors: {doorsInfo}");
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
                StartFootstepsTest();

            if (KeyPressed(kb, Plugin.TestRedLightKey.Value))
                StartRedLightTest();

            if (KeyPressed(kb, Plugin.TestTerminalKey.Value))
                StartTerminalTest();

            if (KeyPressed(kb, Plugin.TestDoorKey.Value))
                StartDoorTest();

            if (KeyPressed(kb, Plugin.TestRadioKey.Value))
                StartRadioTest();

            if (KeyPressed(kb, Plugin.TestWorldEventKey.Value))
                StartWorldTest();

            if (KeyPressed(kb, Plugin.TestEventKey.Value))
                StartNextPhantomTest();

            // Audition the next phantom clip.
            if (_phantom != null && KeyPressed(kb, Plugin.AuditionKey.Value))
                _phantom.AuditionNext();
            // Ban the clip under audition.
            if (_phantom != null && KeyPressed(kb, Plugin.BanClipKey.Value))
                _phantom.BanAudition();
        }

        /// <summary>
        /// Key.None means unbound. Indexing a key the keyboard cannot provide may throw, and that
        /// is reported as not pressed.
        /// </summary>
        internal static bool KeyPressed(Keyboard kb, Key key)
        {
            if (kb == null || key == Key.None) return false;
            try { return kb[key].wasPressedThisFrame; }
            catch (Exception) { return false; }
        }

        // Test key: plays the next phantom sound, one per press.
        private void StartNextPhantomTest()
        {
            GameNetworkManager nm = GameNetworkManager.Instance;
            PlayerControllerB local = nm != null ? nm.localPlayerController : null;
            // Every test key needs a live local player with a gameplay camera before it calls into
            // a component.
            if (_phantom == null || local == null || local.isPlayerDead || local.gameplayCamera == null)
            {
                Plugin.Log.LogWarning("Sound test: no active player (join a game first).");
                return;
            }
            // On success the clip name is shown. On failure the out text explains why, with a
            // fixed message when it is null.
            if (_phantom.TestNext(local, out string name, out string left))
            {
                Tip("Paranoia", "Sound: " + name);
            }
            else
            {
                Tip("Paranoia", "Sound test: " + (left ?? "nothing available"));
            }
        }

        // Test key: starts the red light; press again to stop it.
        // Hold a Shift key when pressing it to also bring the Bloody Avenger.
        private void StartRedLightTest()
        {
            GameNetworkManager nm = GameNetworkManager.Instance;
            PlayerControllerB local = nm != null ? nm.localPlayerController : null;
            if (_redLight == null || local == null || local.isPlayerDead || local.gameplayCamera == null)
            {
                Plugin.Log.LogWarning("Red light test: no active player (join a game first).");
                return;
            }
            // A second press while the red light runs stops it instead of starting another.
            if (_redLight.IsRunning)
            {
                _redLight.Abort();
                Tip("Paranoia", "Red light stopped");
                return;
            }
            Keyboard kb = Keyboard.current;
            // Shift is read at the moment of the press. Either Shift key asks for the avenger as
            // well.
            bool withAvenger = kb != null && (kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed);
            if (_redLight.TryStart(withAvenger ? "manual test + avenger" : "manual test", local, out string reason, withAvenger))
            {
                // A plain successful start shows no tip. Only the avenger variant reports, and it
                // says when the config has the avenger disabled.
                if (withAvenger)
                    Tip("Paranoia", Plugin.AvengerEnabled.Value ? "Red light + Bloody Avenger" : "Avenger is disabled in config");
            }
            else
            {
                Plugin.Log.LogInfo("Red light test not started: " + reason);
                Tip("Paranoia", "Red light: " + reason);
            }
        }

        // Test key: a nearby door vanishes; press again to bring it back.
        // Hold a Shift key when pressing it to hide only the door frame.
        private void StartDoorTest()
        {
            GameNetworkManager nm = GameNetworkManager.Instance;
            PlayerControllerB local = nm != null ? nm.localPlayerController : null;
            if (_doors == null || local == null || local.isPlayerDead || local.gameplayCamera == null)
            {
                Plugin.Log.LogWarning("Door test: no active player (join a game first).");
                return;
            }
            // A second press while a door is hidden aborts the event, which is what brings the
            // door back.
            if (_doors.IsRunning)
            {
                _doors.Abort();
                Tip("Paranoia", "Door is back");
                return;
            }
            Keyboard kb = Keyboard.current;
            // Shift switches to hiding only the frame. The chosen mode is also put into the start
            // reason.
            bool frameOnly = kb != null && (kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed);
            if (_doors.TryStart(frameOnly ? "manual test (frame only)" : "manual test", local, out string reason, frameOnly))
            {
                Tip("Paranoia", "Door vanishes: " + _doors.LastDoorName);
            }
            else
            {
                Plugin.Log.LogInfo("Door test not started: " + reason);
                Tip("Paranoia", "Doors: " + reason);
            }
        }

        // Test key: the fake radio plays its next test; press again while it runs to stop it.
        private void StartRadioTest()
        {
            GameNetworkManager nm = GameNetworkManager.Instance;
            PlayerControllerB local = nm != null ? nm.localPlayerController : null;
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
            // Success is only logged with the component's last info. On failure, the out text
            // "left" is what the player sees.
            if (_radio.TestNext(local, out string reason, out string left))
            {
                Plugin.Log.LogInfo("Radio test: " + _radio.LastInfo);
            }
            else
            {
                Plugin.Log.LogInfo("Radio test not started: " + left);
                Tip("Paranoia", "Radio: " + left);
            }
        }

        // Test key: starts the terminal haunt; press again to stop it.
        private void StartTerminalTest()
        {
            GameNetworkManager nm = GameNetworkManager.Instance;
            PlayerControllerB local = nm != null ? nm.localPlayerController : null;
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
            // A successful start shows no tip; only failures explain themselves.
            if (!_terminalHaunt.TryStart("manual test", local, out string reason))
            {
                Plugin.Log.LogInfo("Terminal test not started: " + reason);
                Tip("Paranoia", "Terminal: " + reason);
            }
        }

        // ------------------------------------------------------------------ auto events

        private bool AnyActive()
        {
            // True if any of the seven components reports running. A missing component counts as
            // idle.
            return (_redLight != null && _redLight.IsRunning) ||
                   (_phantom != null && _phantom.IsRunning) ||
                   (_terminalHaunt != null && _terminalHaunt.IsRunning) ||
                   (_doors != null && _doors.IsRunning) ||
                   (_radio != null && _radio.IsRunning) ||
                   (_world != null && _world.IsRunning) ||
                   (_redRemote != null && _redRemote.IsRunning);
        }

        // While alone with a rising meter, game events fire at random.
        // Never while another event is running.
        private void AutoEvents()
        {
            GameNetworkManager nm = GameNetworkManager.Instance;
            PlayerControllerB local = nm != null ? nm.localPlayerController : null;
            StartOfRound round = StartOfRound.Instance;
            // Nothing is scheduled without the red light component, a local player and a round.
            if (_redLight == null || local == null || round == null) return;
            // Not in a round yet: ship phase, orbit, menu, or still loading.
            if (!local.isPlayerControlled || local.isPlayerDead) return;
            if (round.inShipPhase) return;

            bool active = AnyActive();
            // While anything runs, _lastBusy moves forward every frame, so the event gap counts
            // from the moment the last event ended.
            if (active) _lastBusy = Time.unscaledTime;
            bool hauntBusy = _terminalHaunt != null && _terminalHaunt.IsRunning;
            // Fear reported by FearSources can hold back events, but only when FearBlocksEvents is
            // enabled.
            bool fearBlocks = Plugin.FearBlocksEvents.Value && _fear.EventsBlocked;

            // Ambient phantom sounds run even with company around.
            if (_phantom != null && !fearBlocks)
                _phantom.AmbientTick(Meter, IsAlone, local, active || hauntBusy);

            // The terminal haunt ticks on its own while no red light or phantom event runs.
            if (_terminalHaunt != null && !_redLight.IsRunning && (_phantom == null || !_phantom.IsRunning))
                _terminalHaunt.AutoTick(Meter, IsAlone, local);

            // With the global timer, single-player uses DirectorEvents. In multiplayer, only ship
            // sounds run here and NetTick owns scheduling.
            if (Plugin.DirectorUseGlobalTimer.Value)
            {
                if (_net.Mode == DirectorNet.NetMode.Offline) DirectorEvents(local, active, hauntBusy, fearBlocks);
                else ShipSounds(local, active, hauntBusy, fearBlocks);
                return;
            }

            // In the ship only the phantom sounds may run.
            // Everything else stays outdoors or in the facility.
            if (local.isInHangarShipRoom)
            {
                if (_phantom != null && !hauntBusy && !active && !fearBlocks && Time.unscaledTime - _lastBusy >= Plugin.EventGapSeconds.Value)
                    _phantom.AutoTick(Meter, IsAlone, local);
                return;
            }

            if (active || hauntBusy) return;
            if (Time.unscaledTime - _lastBusy < Plugin.EventGapSeconds.Value) return;
            if (fearBlocks) return;

            // Priority chain: red light, phantom, doors, radio. Each gets a turn only if nothing
            // started before it, so at most one event begins per frame.
            _redLight.AutoTick(Meter, IsAlone, local);
            if (AnyActive()) return;
            if (_phantom != null) _phantom.AutoTick(Meter, IsAlone, local);
            if (AnyActive()) return;
            if (_doors != null) _doors.AutoTick(Meter, IsAlone, local);
            if (AnyActive()) return;
            if (_radio != null) _radio.AutoTick(Meter, IsAlone, local);
        }

        // Global-timer scheduling: the director's timer grows while the player is exposed; a pending tier starts when nothing else runs.
        private void DirectorEvents(PlayerControllerB local, bool active, bool hauntBusy, bool realDanger)
        {
            // Timer growth rate: 1 in the facility, the outdoor danger value outside, and 0 in the
            // ship or while anything runs. For example, danger 0.4 makes the timer grow at 0.4.
            float rate = 0f;
            if (!active && !hauntBusy && !local.isInHangarShipRoom)
                rate = local.isInsideFactory ? 1f : FearSources.OutdoorDanger();

            _director.Tick(Time.deltaTime, rate);

            // In the ship, the timer has still been ticked, at rate 0, but no tier is tried.
            if (ShipSounds(local, active, hauntBusy, realDanger)) return;
            if (_director.Pending == 0) return;
            // realDanger carries the fear-block flag from AutoEvents.
            if (hauntBusy || active || realDanger) return;
            if (Time.unscaledTime - _lastBusy < Plugin.EventGapSeconds.Value) return;
            if (Time.unscaledTime < _nextDirectorTry) return;
            // The throttle is set before the victim pick and the start, so a failed attempt waits
            // one second before trying again.
            _nextDirectorTry = Time.unscaledTime + 1f;

            // Only the picked victim plays the event.
            if (_director.PickVictim(local) != local) return;

            int tier = _director.Pending;
            bool team = !IsIsolated;
            // The tier is consumed only when something actually started. Otherwise it stays
            // pending and is retried after the throttle.
            if (StartTier(tier, local, team: team))
            {
                Plugin.Log.LogInfo($"Director: {EventDirector.TierName(tier)}{(team ? " team" : " alone")} event started (victim meter {Meter:F0}).");
                _director.Consume();
            }
        }

        // Inside the ship only the phantom sounds tick; returns true while the player is in the ship.
        private bool ShipSounds(PlayerControllerB local, bool active, bool hauntBusy, bool realDanger)
        {
            // Returns true in the ship even when no sound started, so callers stop there.
            if (!local.isInHangarShipRoom) return false;
            if (_phantom != null && !hauntBusy && !active && !realDanger &&
                Time.unscaledTime - _lastBusy >= Plugin.EventGapSeconds.Value)
                _phantom.AutoTick(Meter, IsAlone, local);
            return true;
        }

        // The local state reported to the network scheduler.
        private DirectorReport BuildReport()
        {
            GameNetworkManager nm = GameNetworkManager.Instance;
            PlayerControllerB local = nm != null ? nm.localPlayerController : null;
            StartOfRound round = StartOfRound.Instance;
            // "Playing" means a live, controlled player in a round outside ship phase. Every
            // report field is neutral when this is false.
            bool playing = local != null && round != null && local.isPlayerControlled && !local.isPlayerDead && !round.inShipPhase;
            bool active = AnyActive();
            bool hauntBusy = _terminalHaunt != null && _terminalHaunt.IsRunning;
            bool inShip = playing && local.isInHangarShipRoom;
            return new DirectorReport
            {
                Meter = Meter,
                Alone = playing && IsAlone,
                Isolated = playing && IsIsolated,
                Running = active,
                Growth = playing && !active && !hauntBusy && !inShip
                    ? (local.isInsideFactory ? 1f : FearSources.OutdoorDanger())
                    : 0f,
                Busy = !playing || active || hauntBusy || inShip ||
                       (Plugin.FearBlocksEvents.Value && _fear.EventsBlocked) ||
                       Time.unscaledTime - _lastBusy < Plugin.EventGapSeconds.Value
            };
        }

        // Host/client mechanics for multiplayer scheduling. None outside of multiplayer.
        private void NetTick(float dt)
        {
            // Polled every frame even when the global timer is off, so the world and red-light
            // callbacks wired in Awake can still fire.
            _net.Poll();
            _netText = "";
            if (!Plugin.DirectorUseGlobalTimer.Value || _net.Mode == DirectorNet.NetMode.Offline) return;

            DirectorReport report = BuildReport();
            if (_net.Mode == DirectorNet.NetMode.Client)
            {
                // A client only reports its state; start requests come back through
                // StartRequested.
                _net.ClientUpdate(report);
                _netText = " | net: client (host decides)";
                return;
            }
            // The host plays too: it starts events locally and decides for the clients.
            _net.HostUpdate(dt, report, _director, _redLight != null ? _redLight.Plan : 0,
                (tier, plan, team) => StartTierLocal(tier, plan, team),
                (tier, plan) =>
                {
                    Plugin.Log.LogInfo($"Director net: {EventDirector.TierName(tier)} event started on a client.");
                    // After a client starts a tier-3 event with a plan, the host clears its own
                    // red-light plan.
                    if (tier == 3 && plan > 0 && _redLight != null) _redLight.ClearPlan();
                },
                out string text);
            _netText = " | net: host, " + text;
        }

        // The host asked this machine to start an event.
        private bool HandleNetRequest(int tier, int plan, bool team)
        {
            return StartTierLocal(tier, plan, team);
        }

        // Starts a tier on the local player unless something keeps this machine busy.
        private bool StartTierLocal(int tier, int plan, bool team)
        {
            // A fresh report is built, so a host request is refused during the event gap, fear
            // block, ship or a running event. The false result goes back to the network code.
            if (BuildReport().Busy) return false;
            GameNetworkManager nm = GameNetworkManager.Instance;
            PlayerControllerB local = nm != null ? nm.localPlayerController : null;
            if (local == null) return false;
            return StartTier(tier, local, plan, team);
        }

        // A world event arrived from the network; skipped while another event runs here.
        private void HandleWorld(int id, bool victim)
        {
            GameNetworkManager nm = GameNetworkManager.Instance;
            PlayerControllerB local = nm != null ? nm.localPlayerController : null;
            if (local == null || local.isPlayerDead || !Plugin.Enabled.Value || _muted) return;
            if (AnyActive())
            {
                Plugin.Log.LogInfo($"World event {WorldEvents.Name(id)} skipped: another event is running here.");
                return;
            }
            // _lastBusy moves only when the world event really played, which starts a new event
            // gap.
            if (_world.Play(id, victim, local)) _lastBusy = Time.unscaledTime;
        }

        // Test key: each press runs the next world event on the player (on the host, global ones go to everyone).
        private void StartWorldTest()
        {
            GameNetworkManager nm = GameNetworkManager.Instance;
            PlayerControllerB local = nm != null ? nm.localPlayerController : null;
            if (local == null || local.isPlayerDead)
            {
                Tip("Paranoia", "World events: join a game first");
                return;
            }
            int id = _worldTestNext;
            // Advances even if the event below fails. For example, id 11 is followed by 1.
            _worldTestNext = id >= 11 ? 1 : id + 1;
            Tip("Paranoia", "Test: " + WorldEvents.Name(id) + (IsIsolated ? " | you are alone" : " | you are in a team"));

            // Any running world event is stopped first, so each press starts cleanly.
            if (_world.IsRunning) _world.Abort();

            // Host: global events are broadcast to everyone in the game.
            if (WorldEvents.IsGlobal(id) && _net.Mode == DirectorNet.NetMode.Host)
            {
                _net.BroadcastWorld(id, Unity.Netcode.NetworkManager.Singleton.LocalClientId);
                return;
            }

            // Testing is raised only around this one Play call.
            _world.Testing = true;
            bool ok = _world.Play(id, true, local);
            _world.Testing = false;
            if (!ok) Tip("Paranoia", WorldEvents.Name(id) + ": not possible here (no closed door ahead / outside the facility / no floor behind)");
        }

        // The director just collected a tier: the most fitting event for the local victim plays.
        // In a team only world events play. Below tier 3 a world event is tried first (tier 2: 65%, tier 1: 50%).
        // Tier 3: at meter >= 70 a scare (35% before the red light, otherwise after it), then the red light.
        // Tier 2 and up: doors, then radio; the phantom sounds are the last fallback.
        private bool StartTier(int tier, PlayerControllerB local, int redPlan = -1, bool team = false)
        {
            // In a team the tier is ignored. Team-order world events are tried in turn, and the
            // first one that plays wins.
            if (team)
            {
                if (_world == null) return false;
                foreach (int id in WorldEvents.LocalOrder(true)) if (_world.Play(id, true, local)) return true;
                return false;
            }

            if (tier < 3 && _world != null)
            {
                // For example, tier 2 with a roll of 0.6 tries the world events, because 0.6 is
                // below 0.65, while tier 1 with the same roll skips them.
                float pick = UnityEngine.Random.value;
                if (pick < (tier >= 2 ? 0.65f : 0.5f))
                {
                    foreach (int id in WorldEvents.LocalOrder(false)) if (_world.Play(id, true, local)) return true;
                }
            }

            // The scare roll is made once. It decides whether event 11 comes before the red light
            // or only after the red light fails to start.
            bool scare = tier >= 3 && Meter >= 70f && UnityEngine.Random.value < 0.35f;
            if (scare && _world != null && _world.Play(11, true, local)) return true;

            // redPlan is -1 for director-driven starts and the host's plan for network starts.
            if (tier >= 3 && _redLight != null && _redLight.TryAuto(Meter, IsAlone, local, redPlan)) return true;

            if (tier >= 3 && !scare && Meter >= 70f && _world != null && _world.Play(11, true, local))
                return true;

            // Smaller events as fallback when nothing bigger started.
            if (tier >= 2)
            {
                if (_doors != null && _doors.TryAuto(Meter, IsAlone, local)) return true;
                if (_radio != null && _radio.TryAuto(Meter, IsAlone, local)) return true;
            }

            // The phantom sounds are the last resort for every tier. Their result decides whether
            // the director consumes the tier.
            if (_phantom != null) return _phantom.TryAuto(Meter, IsAlone, local);
            return false;
        }

        // Test key: plays the footsteps-behind event and says so when it is not available.
        private void StartFootstepsTest()
        {
            GameNetworkManager nm = GameNetworkManager.Instance;
            PlayerControllerB local = nm != null ? nm.localPlayerController : null;
            if (local == null || local.isPlayerDead || local.gameplayCamera == null)
            {
                Plugin.Log.LogWarning("Footsteps test: no active player (join a game first).");
                return;
            }
            Plugin.Log.LogInfo("Footsteps test started.");
            string reason = null;
            // A missing phantom component and a failure without a reason both show "not
            // available".
            if (_phantom == null || !_phantom.TestEvent("FootstepsBehind", local, out reason))
                Tip("Paranoia", "Footsteps: " + (reason ?? "not available"));
        }

        // ------------------------------------------------------------------ log

        private void LogIfNeeded()
        {
            if (!Plugin.LogMeter.Value) return;
            if (Time.unscaledTime < _nextLogTime) return;
            // The interval is never below one second. For example, LogInterval 0.2 still logs once
            // per second.
            _nextLogTime = Time.unscaledTime + Mathf.Max(1f, Plugin.LogInterval.Value);

            string nearest = float.IsInfinity(_nearestOther) ? "none" : _nearestOther.ToString("F1") + "m";
            string fearInfo = string.IsNullOrEmpty(_fear.Summary) ? "" : " | fear: " + _fear.Summary;
            // A client logs only its network text, because the host owns the timer. Otherwise the
            // global timer and any pending tier are shown.
            string plannerInfo = !Plugin.DirectorUseGlobalTimer.Value ? ""
                : _net.Mode == DirectorNet.NetMode.Client ? _netText
                : $" | global={_director.Global:F1}" +
                  (_director.Pending != 0 ? " pending=" + EventDirector.TierName(_director.Pending) : "") +
                  _netText;
            Plugin.Log.LogInfo($"meter={Meter:F1} | alone={IsAlone} | isolated={IsIsolated} | nearest={nearest} | {_state}{plannerInfo}{fearInfo}");
        }

        /// <summary>
        /// With no HUD nothing is shown. Any exception from the HUD becomes a warning, so a tip can
        /// never break the caller.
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
