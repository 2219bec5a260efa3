/*
 * Runs the red flashlight event on the local client and keeps the hidden blood marks it reveals.
 * Update polls MapWatch twice a second; once the player has been inside the facility for three
 * seconds on a new map key, BuildMap thins the AI nodes (topped up from the navmesh) into spots
 * and places hidden sprites around one spot per frame into _marks, reserving room in _taken. A run
 * starts through TryStart, called directly or through the daily plan in AutoTick, TryAuto and
 * StartPlanned; it pauses the map pass, tints the flashlight through FlashlightRig and hands
 * control to the Run coroutine. Run adds more marks near the player, cuts facility power, fades in
 * marks inside the lit cone, drives the audio and the optional BloodAvenger, and throttles state
 * to remote clients through SendState. Its finally block sends the end message and calls Cleanup,
 * which restores lights and hides marks, while ClearMap destroys them on a new map key or in the
 * ship phase.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using GameNetcodeStuff;

namespace ParanoiaMod
{
    /// <summary>
    /// Run state (_routine, _rig, _audio, _avenger and the blackout lists) lasts for one run and is
    /// torn down by Cleanup; map state (_mapSeeds, _marks, _taken and the counters) lasts for one
    /// map key and is reset only by ClearMap, so marks placed during an event stay on the map for
    /// later events.
    /// </summary>
    public class RedLightEvent : MonoBehaviour
    {
        /// <summary>
        /// Created fresh by TryStart for each run and disposed in Cleanup; it is null whenever no
        /// run is going, which Run checks before reading PlayerLightOn or ticking it.
        /// </summary>
        private FlashlightRig _rig;

        // (kind, presence, flicker, dark). Kind 0 ends the event, 1 is a running frame.
        internal static Action<byte, float, float, bool> SendState;

        /// <summary>
        /// Earliest unscaled time at which an unchanged state may be sent again; each send sets it
        /// half a second ahead.
        /// </summary>
        private float _nextSend;
        private bool _sentDark;
        /// <summary>
        /// Last values handed to SendState. Starting at -1, the recorded flicker differs by at
        /// least 1 from any flicker Run produces, so the first send after load always counts as a
        /// change.
        /// </summary>
        private float _sentFlicker = -1f;

        /// <summary>
        /// Throttles remote updates: an unchanged state (same dark flag, flicker within 0.35) goes
        /// out at most every 0.5 s as a refresh, and a changed one is held until 0.125 s after the
        /// previous send. Example: a send at 10.0 sets _nextSend to 10.5; a dark change at 10.05 is
        /// held because 10.05 &lt; 10.125, and goes out on the first frame at or after 10.125.
        /// force skips both checks, as for the end message.
        /// </summary>
        private void Broadcast(byte kind, float presence, float flicker, bool dark, bool force)
        {
            // With no subscriber nothing is recorded either, so the throttle fields change only
            // when a send is attempted.
            if (SendState == null) return;
            if (!force && Time.unscaledTime < _nextSend && dark == _sentDark && Mathf.Abs(flicker - _sentFlicker) < 0.35f)
                return;
            // Even a changed state waits a little before it is sent.
            if (!force && Time.unscaledTime < _nextSend - 0.375f) return;
            _nextSend = Time.unscaledTime + 0.5f;
            _sentDark = dark;
            _sentFlicker = flicker;
            // The throttle fields are set before the call, so a state whose send throws still
            // counts as sent; the exception is logged and the run continues.
            try { SendState(kind, presence, flicker, dark); }
            catch (Exception e) { Plugin.Log.LogWarning("Red light: send state failed: " + e.Message); }
        }

        // === Manual start ===

        public bool IsRunning => _routine != null;

        /// <summary>
        /// _lastEnd starts at wake-up, so the automatic cooldown in AutoTick also counts from the
        /// moment the component appears, not only from the end of a run.
        /// </summary>
        private void Awake()
        {
            _lastEnd = Time.unscaledTime;
        }

        private void Start()
        {
            StartCoroutine(WarmupLater());
        }

        /// <summary>
        /// ClearMap stops the map pass and destroys every mark object; Cleanup then restores cut
        /// lights and disposes the rig, audio and avenger.
        /// </summary>
        private void OnDestroy()
        {
            ClearMap();
            Cleanup();
        }

        /// <summary>
        /// Each warmup sits in its own try block, so a failure in one is logged and the next still
        /// runs; the sprite warmup is awaited as a nested coroutine with the current message list.
        /// </summary>
        private IEnumerator WarmupLater()
        {
            // Let the level and the audio device settle before touching the decoder.
            yield return new WaitForSecondsRealtime(8f);
            try { RedLightAudio.Prewarm(); }
            catch (Exception e) { Plugin.Log.LogWarning("Red light audio warmup failed: " + e.Message); }
            try { BloodAvenger.Prewarm(); }
            catch (Exception e) { Plugin.Log.LogWarning("Blood avenger warmup failed: " + e.Message); }
            // Prepare the blood sprites and the message texts ahead of the first event.
            yield return StartCoroutine(BloodSprites.Warmup(ParseMessages()));
        }

        /// <summary>
        /// The config, running and plan checks come first, then the roll timer limits the remaining
        /// checks and the chance roll to once per unscaled second. Example: with RedLightChance
        /// 0.05 and every condition met, each second has about a 5 % chance of starting the planned
        /// event.
        /// </summary>
        public void AutoTick(float meter, bool isAlone, PlayerControllerB local)
        {
            if (!Plugin.RedLightEnabled.Value || !Plugin.RedLightAuto.Value) return;
            if (IsRunning) return;
            if (_plan == 0) return;
            if (Time.unscaledTime < _nextAutoRoll) return;
            // Set before the meter, alone, facility and cooldown checks, so a failed check also
            // waits a full second before the next try.
            _nextAutoRoll = Time.unscaledTime + 1f;

            if (meter < Plugin.RedLightMinMeter.Value) return;
            if (!isAlone) return;
            if (local == null || !local.isInsideFactory) return;
            // _lastEnd is set in Awake, Abort and at the end of Run, so the cooldown counts from
            // whichever came last.
            if (Time.unscaledTime - _lastEnd < Plugin.RedLightCooldown.Value) return;
            if (UnityEngine.Random.value > Plugin.RedLightChance.Value) return;

            StartPlanned(meter, local);
        }

        // Same checks as the local roll. -1 follows the local plan, anything else is the given plan.
        public bool TryAuto(float meter, bool isAlone, PlayerControllerB local, int plan = -1)
        {
            // Unlike AutoTick there is no roll timer, cooldown or chance roll here; the caller
            // decides when, and the result tells whether the event started.
            if (!Plugin.RedLightEnabled.Value || !Plugin.RedLightAuto.Value) return false;
            if (IsRunning) return false;
            if ((plan < 0 ? _plan : plan) == 0) return false;   // nothing planned for the day
            if (meter < Plugin.RedLightMinMeter.Value) return false;
            if (!isAlone) return false;
            if (local == null || !local.isInsideFactory) return false;
            return StartPlanned(meter, local, plan);
        }

        // 0 nothing, 1 plain, 2 with the Bloody Avenger.
        public int Plan => _plan;

        /// <summary>
        /// Drops any planned event, including one carried over from earlier days.
        /// </summary>
        public void ClearPlan() { _plan = 0; }

        // plan: -1 follows the local state, anything else is the host's word.
        private bool StartPlanned(float meter, PlayerControllerB local, int plan = -1)
        {
            // A negative plan means the local _plan is used and spent on success; an explicit plan
            // starts the event without touching _plan.
            bool applyMine = plan < 0;
            // The avenger needs plan 2 and AvengerEnabled at start time; with plan 2 but the
            // avenger disabled the event still runs plain.
            bool withAvenger = (applyMine ? _plan : plan) == 2 && Plugin.AvengerEnabled.Value;
            // TryStart's error text is discarded here; only the success flag reaches the callers.
            if (TryStart("auto: meter " + meter.ToString("F0") + ", alone, inside facility, planned " +
                         (withAvenger ? "with avenger" : "plain") + (applyMine ? "" : " (host's plan)"), local, out _, withAvenger))
            {
                if (applyMine) _plan = 0;   // spend the daily roll only when the event really happened
                return true;
            }
            return false;
        }

        /// <summary>
        /// Rolls the day's plan: RedLightChancePerRound first decides whether there is an event at
        /// all, then AvengerChance picks between plain (1) and with the avenger (2); with the event
        /// or auto mode off the roll is 0.
        /// </summary>
        public void OnNewRound()
        {
            int plan = 0;
            if (Plugin.RedLightEnabled.Value && Plugin.RedLightAuto.Value &&
                UnityEngine.Random.value < Plugin.RedLightChancePerRound.Value)
            {
                plan = Plugin.AvengerEnabled.Value && UnityEngine.Random.value < Plugin.AvengerChance.Value
                    ? 2 : 1;
            }
            // One event per day, and an earlier day's unused plan stays.
            int prev = _plan;
            // The larger plan wins. Example: a carried 1 and a new roll of 2 give 2; a carried 2
            // and a new roll of 1 or 0 keep 2; a carried 0 and a new 0 stay 0.
            if (plan > _plan) _plan = plan;
            Plugin.Log.LogInfo("Red light plan for this day: " + PlanName(_plan) + (prev != 0 ? " (carried over from an earlier day: " + PlanName(prev) + ")" : ""));
        }

        private static string PlanName(int plan)
        {
            switch (plan)
            {
                case 2: return "event with avenger";
                case 1: return "plain event";
                default: return "none";
            }
        }

        /// <summary>
        /// Checks run in this order and each failure fills error with a short text for the caller;
        /// the flashlight check comes after the rig is built and Begin is called, because
        /// PlayerLightOn is read from the rig. On success IsRunning is already true when this
        /// returns.
        /// </summary>
        public bool TryStart(string reason, PlayerControllerB local, out string error, bool withAvenger = false)
        {
            error = null;
            if (!Plugin.RedLightEnabled.Value) { error = "disabled in config"; return false; }
            if (IsRunning) { error = "already running"; return false; }
            if (local == null || local.gameplayCamera == null) { error = "no active player"; return false; }
            if (!local.isInsideFactory) { error = "go inside the facility first"; return false; }

            _rig = new FlashlightRig(local, Red);
            _rig.Begin();
            if (!_rig.PlayerLightOn)
            {
                // Cleanup disposes the rig just created and clears the rest, so a refused start
                // leaves no run state behind.
                Cleanup();
                error = "turn your flashlight on first";
                return false;
            }
            // Stops the map pass without clearing it; _mapSeeds and _mapIndex are kept, so
            // MapWatch restarts BuildMap where it left off once the run ends.
            PauseMap();
            // Run copies and clears this flag; Unity runs a coroutine up to its first yield inside
            // StartCoroutine, so Run reads it within this very call.
            _wantAvenger = withAvenger && Plugin.AvengerEnabled.Value;
            // _routine is assigned once StartCoroutine returns, so IsRunning is true right after
            // TryStart succeeds.
            _routine = StartCoroutine(Run(local, reason));
            return true;
        }

        /// <summary>
        /// Records _lastEnd for the cooldown and calls Cleanup for lights, marks and disposables.
        /// With nothing running, Cleanup only hides marks and clears lists that are already empty.
        /// </summary>
        public void Abort()
        {
            if (_routine != null)
            {
                StopCoroutine(_routine);
                _routine = null;
                _lastEnd = Time.unscaledTime;
                // Remote clients learn of the end from this message.
                Broadcast(0, 0f, 0f, false, true);
            }
            Cleanup();
        }

        /// <summary>
        /// Each loop pass is one frame: check the stop conditions, step mark placement, track the
        /// flashlight, maybe spawn and tick the avenger, then compute presence, flicker and power
        /// and hand them to blackout, rig, remote clients, marks and audio in that order. duration
        /// can change mid-run: it falls back when the avenger fails to spawn and shrinks when the
        /// avenger finishes.
        /// </summary>
        private IEnumerator Run(PlayerControllerB local, string reason)
        {
            // Min and max are sorted, so swapped config values still work. Example: 30 and 20 give
            // a random length between 20 and 30 s.
            float minD = Mathf.Min(Plugin.RedLightMinDuration.Value, Plugin.RedLightMaxDuration.Value);
            float maxD = Mathf.Max(Plugin.RedLightMinDuration.Value, Plugin.RedLightMaxDuration.Value);
            float duration = UnityEngine.Random.Range(minD, maxD);
            // The flag is consumed at once so a later run does not inherit it.
            bool withAvenger = _wantAvenger;
            _wantAvenger = false;
            if (withAvenger)
            {
                // With the avenger the run lasts as long as the pursuit.
                float aMin = Mathf.Min(Plugin.AvengerMinSeconds.Value, Plugin.AvengerMaxSeconds.Value);
                float aMax = Mathf.Max(Plugin.AvengerMinSeconds.Value, Plugin.AvengerMaxSeconds.Value);
                // Example: avenger seconds 10 to 15 give 20 s, because a pursuit run lasts at
                // least 20 s; 40 to 60 give a value in that range.
                duration = Mathf.Max(20f, UnityEngine.Random.Range(aMin, aMax));
            }

            yield return null; // start on the next frame
            Plugin.Log.LogInfo("Red light event started (" + reason + "), duration " + duration.ToString("F0") + "s" +
                               (withAvenger ? ", with the Bloody Avenger." : "."));

            // Set after the loop to whether t reached duration, and handed to
            // RedLightAudio.Finish.
            bool natural = false;
            Transform cam = null;
            _audio = new RedLightAudio();
            try
            {
                cam = local.gameplayCamera.transform;
                _audio.Begin(local);
                // Lights are collected once per run, before the loop; power is first cut later,
                // when PowerOn turns false.
                PrepareBlackout();
                bool powerOutAnnounced = false;
                // Rolls which existing marks may show in this run; marks BuildMarks adds
                // afterwards keep the Mark default Active = true.
                BeginEventMarks();

                // The placement iterator is stepped by hand, one MoveNext per frame, so its work
                // stops with this loop and its exceptions are caught here instead of ending the
                // run.
                IEnumerator build = BuildMarks(local, cam);
                bool building = true;
                float t = 0f;
                float noLight = 0f;
                bool avengerTried = false;
                bool shortened = false;
                while (t < duration)
                {
                    // Each stop condition breaks out to the finally block, which ends the run the
                    // same way as a natural finish.
                    if (local == null || local.isPlayerDead || local.gameplayCamera == null) break;
                    StartOfRound round = StartOfRound.Instance;
                    if (round == null || round.inShipPhase)
                    {
                        Plugin.Log.LogInfo("Red light event: round ended, stopping.");
                        break;
                    }
                    // Leaving the facility ends the event at once.
                    if (!local.isInsideFactory)
                    {
                        Plugin.Log.LogInfo("Red light event: the player left the facility, stopping at once.");
                        break;
                    }
                    // t advances by scaled frame time, while the cooldown and throttle clocks use
                    // unscaled time.
                    float dt = Time.deltaTime;
                    t += dt;

                    if (building)
                    {
                        try { building = build.MoveNext(); }
                        catch (Exception e) { building = false; Plugin.Log.LogError("Red light: placing marks failed: " + e); }
                    }

                    bool playerLightOn = _rig != null && _rig.PlayerLightOn;
                    // noLight counts consecutive seconds with the flashlight off and resets on any
                    // lit frame.
                    noLight = playerLightOn ? 0f : noLight + dt;
                    // While an avenger exists the player may stay dark for up to 14 s; otherwise 2
                    // s ends the run.
                    float gaslightLimit = _avenger != null ? 14f : 2f;
                    if (noLight > gaslightLimit)
                    {
                        Plugin.Log.LogInfo("Red light event: flashlight was off for " + gaslightLimit.ToString("F0") + "s, ending early.");
                        break;
                    }

                    float flick = Flicker(t, duration);

                    if (withAvenger)
                    {
                        // One spawn attempt per run, three seconds in and only while the
                        // flashlight is on; avengerTried stays set even when the spawn fails.
                        if (_avenger == null && !avengerTried && t >= 3f && playerLightOn)
                        {
                            // One attempt per run.
                            avengerTried = true;
                            _avenger = new BloodAvenger();
                            string spawnError;
                            // On failure the avenger is disposed and the run length falls back to
                            // the plain range, but at least 6 s beyond now. Example: t 3.2 and a
                            // rolled 5 give 9.2 s.
                            if (!_avenger.TrySpawn(local, cam, out spawnError))
                            {
                                Plugin.Log.LogInfo("Blood avenger not spawned: " + spawnError);
                                ParanoiaDirector.Tip("Paranoia", "Avenger: " + spawnError);
                                _avenger.Dispose();
                                _avenger = null;
                                // No pursuit: fall back to a normal run length.
                                duration = Mathf.Max(t + 6f, UnityEngine.Random.Range(minD, maxD));
                            }
                        }
                        if (_avenger != null)
                        {
                            _avenger.Tick(dt, local, cam, t, duration, flick, playerLightOn);
                            // Once the pursuit reports Finished, the run ends within 3.5 s,
                            // applied only once. Example: at t 40 with duration 60 the new
                            // duration is 43.5; with duration 42 it stays 42.
                            if (_avenger.Finished && !shortened)
                            {
                                shortened = true;
                                duration = Mathf.Min(duration, t + 3.5f);
                            }
                        }
                    }

                    // The avenger's LightFactor scales both the beam flicker and how visible the
                    // marks are.
                    float factor = _avenger != null ? _avenger.LightFactor : 1f;
                    // presence ramps up over the first 1.2 s and down over the last 1.5 s.
                    // Example: duration 30 gives 0.5 at t 0.6, 1 in the middle and 0.5 at t 29.25.
                    float presence = Mathf.Clamp01(t / 1.2f) * Mathf.Clamp01((duration - t) / 1.5f);
                    // With the flashlight off the marks fade out even though the event continues.
                    float visibility = playerLightOn ? presence * factor : 0f;
                    bool dark = !PowerOn(t, duration);
                    // Low sickly tone the moment the power is cut; no tone otherwise
                    if (dark && !_blackoutOn && !powerOutAnnounced && _powered.Count + _blackoutLights.Count > 0)
                    {
                        // Fires at most once per run, on the frame power first drops and only when
                        // there are lights to cut; _blackoutOn is still false at this point
                        // because SetBlackout runs just after.
                        powerOutAnnounced = true;
                        if (_audio != null) _audio.OnPowerOut();
                    }
                    // SetBlackout returns early when the state is unchanged, so calling it every
                    // frame only touches the lights on a change.
                    SetBlackout(dark);
                    if (_rig != null) _rig.Tick(presence, flick * factor);
                    // Remote clients learn the state from these messages.
                    Broadcast(1, presence, flick * factor, dark, false);
                    // visibility is the master fade: zero with the light off, so every mark fades
                    // out.
                    UpdateMarks(cam, visibility, dt);
                    if (_audio != null) _audio.Tick(t, duration, visibility, flick, local, cam);
                    yield return null;
                }
                natural = t >= duration;
            }
            finally
            {
                // Remote clients learn of the end from this message.
                Broadcast(0, 0f, 0f, false, true);
                // Finish is called before Cleanup and _audio is nulled afterwards, so Cleanup does
                // not also dispose it.
                if (_audio != null)
                {
                    _audio.Finish(natural, local, cam);
                    _audio = null;
                }
                Cleanup();
                // _lastEnd starts the AutoTick cooldown and clearing _routine ends IsRunning,
                // which lets MapWatch resume the map pass.
                _lastEnd = Time.unscaledTime;
                _routine = null;
                Plugin.Log.LogInfo("Red light event finished.");
            }
        }

        // Ragged flicker while the light comes on and goes off, rare dips in between.
        private static float Flicker(float t, float duration)
        {
            // Within 1.5 s of either end the fast noise switches between full and 0.15, giving a
            // ragged start and finish; in between a slower noise gives 1 with dips to 0.35.
            // Example: with duration 30, t 0.5 and t 29 both take the ragged branch.
            if (Mathf.Min(t, duration - t) < 1.5f)
                return Mathf.PerlinNoise(t * 25f, 0.3f) > 0.35f ? 1f : 0.15f;
            return Mathf.PerlinNoise(t * 4f, 7.1f) > 0.12f ? 1f : 0.35f;
        }

        // Key of the day the map marks belong to.
        private int _mapKey = int.MinValue;
        /// <summary>
        /// Map key whose spot collection came up short; MapWatch skips BuildMap for that key until
        /// ClearMap resets it.
        /// </summary>
        private int _mapFailedKey = int.MinValue;
        /// <summary>
        /// Unscaled time the player was first seen inside during the current stay, or -1 while
        /// outside or in the ship.
        /// </summary>
        private float _insideSince = -1f;

        /// <summary>
        /// The map watcher runs at most every 0.5 s; its exceptions are logged only once, through
        /// the same _mapErrorLogged flag SafePopulate uses.
        /// </summary>
        private void Update()
        {
            if (Time.unscaledTime < _nextMapCheck) return;
            _nextMapCheck = Time.unscaledTime + 0.5f;
            try { MapWatch(); }
            catch (Exception e)
            {
                if (!_mapErrorLogged)
                    Plugin.Log.LogError("Red light map watcher failed: " + e);
                _mapErrorLogged = true;
            }
        }

        /// <summary>
        /// Decides when the hidden map is wiped and when it is built: wiped in the ship or on a new
        /// map key, built after three seconds inside. key mixes the map seed and level id, e.g.
        /// seed 1000 on level 3 gives 31003.
        /// </summary>
        private void MapWatch()
        {
            GameNetworkManager net = GameNetworkManager.Instance;
            PlayerControllerB local = net != null ? net.localPlayerController : null;
            StartOfRound round = StartOfRound.Instance;
            if (round == null || local == null) return;

            if (round.inShipPhase)
            {
                _insideSince = -1f;
                // A running event keeps its marks; the map is cleared on a later check once the
                // run is over.
                if (!IsRunning && (_marks.Count != 0 || _mapSeeds != null)) ClearMap();
                // Resetting the key makes the next landing count as a new map even if seed and
                // level repeat.
                _mapKey = int.MinValue;
                return;
            }

            int key = GameReflection.GetInt(round, "randomMapSeed", 0) * 31 + GameReflection.GetInt(round, "currentLevelID", 0);
            if (key != _mapKey)
            {
                if (IsRunning) return;        // a seed change mid-game (scene load) is not a new day
                // After a run ends, the first check still sees the changed key and clears the map
                // then.
                ClearMap();
                _mapKey = key;
            }

            if (!Plugin.RedLightEnabled.Value || !Plugin.RedLightMap.Value) return;
            // Nothing to start once the map is built, while BuildMap is already going, or during a
            // run.
            if (_mapReady || _mapRoutine != null || IsRunning) return;
            if (_mapFailedKey == key) return;
            // A dead or uncontrolled player neither starts the build nor resets the inside timer.
            if (local.isPlayerDead || !local.isPlayerControlled) return;

            if (!local.isInsideFactory)
            {
                _insideSince = -1f;
                return;
            }
            // Three seconds of continuous inside time are needed; leaving the facility restarts
            // the wait.
            if (_insideSince < 0f) _insideSince = Time.unscaledTime;
            if (Time.unscaledTime - _insideSince < 3f) return;   // the layout is generated just before landing

            _mapRoutine ??= StartCoroutine(BuildMap(key));
        }

        /// <summary>
        /// Stops BuildMap but keeps its progress, so the next BuildMap resumes at _mapIndex.
        /// </summary>
        private void PauseMap()
        {
            if (_mapRoutine != null)
            {
                StopCoroutine(_mapRoutine);
                _mapRoutine = null;
            }
        }

        /// <summary>
        /// Full reset for a new map: stops the pass, destroys every mark object, forgets
        /// reservations, spots and counters, and clears the failed key so the next map is tried.
        /// </summary>
        private void ClearMap()
        {
            PauseMap();
            for (int i = 0; i < _marks.Count; i++)
                if (_marks[i].Object != null) Destroy(_marks[i].Object);
            _marks.Clear();
            _taken.Clear();
            _sortCounter = 0;
            _mapSeeds = null;
            _mapIndex = 0;
            _mapReady = false;
            _mapTexts = 0;
            _sinceText = 0;
            _mapRelaxed = false;
            _mapStrictFails = 0;
            _mapFailedKey = int.MinValue;
        }

        // One seed per frame; the marks stay hidden until an event.
        private IEnumerator BuildMap(int key)
        {
            // The build begins one frame after MapWatch starts it.
            yield return null;
            int mask = SurfaceMask();
            float density = Mathf.Clamp(Plugin.RedLightDensity.Value, 0.2f, 3f);
            // Spots are collected only once per map; a pass resumed after PauseMap finds _mapSeeds
            // set and goes straight to placement.
            if (_mapSeeds == null)
            {
                _mapSeeds = new List<Vector3>();
                _mapIndex = 0;
                _mapTexts = 0;
                _sinceText = 0;
                string how = SafeCollectSeeds(_mapSeeds, density);
                Plugin.Log.LogInfo("Red light map: " + _mapSeeds.Count + " spots (" + how + ").");
                yield return null;
            }

            // Below six spots the map is given up for this key; the short list stays in _mapSeeds
            // until ClearMap.
            if (_mapSeeds.Count < 6)
            {
                Plugin.Log.LogWarning("Red light map: facility layout not found, blood will only appear around you during the event.");
                _mapFailedKey = key;
                _mapRoutine = null;
                yield break;
            }

            string[] messages = ParseMessages();
            // One spot per frame; the pass quits early if the round ends or the key changes,
            // leaving _mapReady false.
            while (_mapIndex < _mapSeeds.Count)
            {
                StartOfRound round = StartOfRound.Instance;
                if (round == null || round.inShipPhase || key != _mapKey) { _mapRoutine = null; yield break; }
                SafePopulate(_mapIndex, mask, density, messages);
                _mapIndex++;
                yield return null;
            }

            _mapReady = true;
            _mapRoutine = null;
            Plugin.Log.LogInfo("Red light map ready: " + _marks.Count + " hidden marks, " + _mapTexts + " of them texts. They appear only during the red flashlight event.");
        }

        // The AI nodes double as a layout skeleton: blood spread over this set lands on real floor.
        private string SafeCollectSeeds(List<Vector3> result, float density)
        {
            // An exception may leave result partly filled; BuildMap still applies its six-spot
            // minimum to whatever is there.
            try { return CollectSeeds(result, density); }
            catch (Exception e) { Plugin.Log.LogError("Red light map: collecting spots failed: " + e); return "error"; }
        }

        /// <summary>
        /// Prefers the RoundManager's insideAINodes read by reflection when it has at least eight
        /// entries; otherwise searches the scene by the AINode tag, and an exception there, such as
        /// an undefined tag, yields null.
        /// </summary>
        private static GameObject[] FindNodes()
        {
            GameObject[] roundNodes = GameReflection.Get(RoundManager.Instance, "insideAINodes") as GameObject[];
            if (roundNodes != null && roundNodes.Length >= 8) return roundNodes;
            GameObject[] tagged;
            try { tagged = GameObject.FindGameObjectsWithTag("AINode"); }
            catch { tagged = null; }
            return tagged;
        }

        /// <summary>
        /// Linear scan with squared distances, so no square roots; the list is the growing result,
        /// checked once per candidate.
        /// </summary>
        private static bool TooClose(List<Vector3> list, Vector3 p, float minSqr)
        {
            for (int i = 0; i < list.Count; i++)
                if ((list[i] - p).sqrMagnitude < minSqr) return true;
            return false;
        }

        /// <summary>
        /// Fisher–Yates shuffle; the int form of Random.Range excludes its upper bound, hence i + 1
        /// so j can equal i.
        /// </summary>
        private static void Shuffle(List<Vector3> list)
        {
            for (int i = list.Count - 1; i > 0; i--)
            {
                int j = UnityEngine.Random.Range(0, i + 1);
                Vector3 tmp = list[i];
                list[i] = list[j];
                list[j] = tmp;
            }
        }

        /// <summary>
        /// Greedy thinning of shuffled node positions to spots at least spacing apart, then topping
        /// up from the navmesh near the nodes. Example: density 1 gives spacing 7 m and target 110;
        /// density 3 gives 4.04 m and 330; density 0.2 gives 15.65 clamped to 14 m and 22 raised to
        /// 30.
        /// </summary>
        private string CollectSeeds(List<Vector3> result, float density)
        {
            GameObject[] tagged = FindNodes();
            if (tagged == null || tagged.Length < 8) return "no AI nodes found";

            var nodes = new List<Vector3>(tagged.Length);
            for (int i = 0; i < tagged.Length; i++)
            {
                // Only nodes active in the hierarchy count.
                if (tagged[i] != null && tagged[i].activeInHierarchy)
                    nodes.Add(tagged[i].transform.position);
            }
            if (nodes.Count < 8) return "too few AI nodes";

            float spacing = Mathf.Clamp(7f / Mathf.Sqrt(density), 4f, 14f);
            float minSqr = spacing * spacing;
            int target = Mathf.Clamp(Mathf.RoundToInt(110f * density), 30, 400);

            // Shuffling first keeps the greedy pass from favouring the start of the node array.
            Shuffle(nodes);
            for (int i = 0; i < nodes.Count && result.Count < target; i++)
                if (!TooClose(result, nodes[i], minSqr)) result.Add(nodes[i]);

            // Too few nodes for the target: fill the gaps between them from the navmesh.
            int fromNodes = result.Count;
            if (result.Count < target)
            {
                // The box spans all node positions; Expand adds 6 m to its size, 3 m on each side.
                Bounds b = new Bounds(nodes[0], Vector3.zero);
                for (int i = 1; i < nodes.Count; i++) b.Encapsulate(nodes[i]);
                b.Expand(6f);

                int attempts = 0;
                // At most 600 random samples, so a small or patchy navmesh cannot keep the loop
                // going.
                while (result.Count < target && attempts < 600)
                {
                    attempts++;
                    Vector3 candidate = new Vector3(
                        UnityEngine.Random.Range(b.min.x, b.max.x),
                        UnityEngine.Random.Range(b.min.y, b.max.y),
                        UnityEngine.Random.Range(b.min.z, b.max.z));
                    // Candidates snap to the nearest navmesh point within 3 m; misses and points
                    // too close to an existing spot are dropped.
                    if (!NavMesh.SamplePosition(candidate, out NavMeshHit hit, 3f, NavMesh.AllAreas)) continue;
                    if (TooClose(result, hit.position, minSqr)) continue;
                    bool nearNode = false;
                    for (int i = 0; i < nodes.Count; i++)
                        if ((nodes[i] - hit.position).sqrMagnitude < 144f) { nearNode = true; break; }
                    if (nearNode) result.Add(hit.position);
                }
            }

            // The final shuffle mixes node and navmesh spots, so BuildMap's per-frame pass spreads
            // over the map instead of finishing one source first.
            Shuffle(result);
            return fromNodes + " from AI nodes, " + (result.Count - fromNodes) + " from the navmesh, spacing " + spacing.ToString("F1") + " m";
        }

        // An error at one spot is logged once and the pass goes on.
        private void SafePopulate(int index, int mask, float density, string[] messages)
        {
            // An error at one spot is swallowed and the pass moves on; only the first error of the
            // component's life is logged.
            try { Populate(index, mask, density, messages); }
            catch (Exception e)
            {
                if (!_mapErrorLogged) Plugin.Log.LogError("Red light map: placing marks at a spot failed: " + e);
                _mapErrorLogged = true;
            }
        }

        /// <summary>
        /// Places marks around one spot from a viewpoint 1.5 m above it: collect surfaces, place a
        /// few random groups, sometimes a footprint trail, and at most one text. _mapRelaxed and
        /// _mapStrictFails carry the filter choice from spot to spot.
        /// </summary>
        private void Populate(int index, int mask, float density, string[] messages)
        {
            Vector3 seed = _mapSeeds[index];
            Vector3 eye = seed + Vector3.up * 1.5f;
            float floorY = seed.y;
            // _relaxedSurfaces is read by TrailToNeighbor and the trail helpers through
            // IsRenderedSurface, so it is set to this spot's filter before they run.
            _relaxedSurfaces = _mapRelaxed;

            var walls = new List<RaycastHit>();
            var floors = new List<RaycastHit>();
            // Strict first; five bare spots before any mark switch the pass to the relaxed filter.
            CollectSurfaces(eye, floorY, mask, walls, floors, requireRenderer: !_mapRelaxed);
            // Strict misses count only while no mark exists yet; once relaxed, the pass stays
            // relaxed until ClearMap. Example: five bare spots in a row at the start switch the
            // sixth onward to the relaxed filter.
            if (!_mapRelaxed && walls.Count == 0 && floors.Count == 0 && _marks.Count == 0)
            {
                _mapStrictFails++;
                if (_mapStrictFails >= 5)
                {
                    _mapRelaxed = true;
                    Plugin.Log.LogInfo("Red light map: strict surface filter found nothing, using relaxed filter.");
                }
            }

            // Example: density 1 gives 2 to 4 groups; density 0.2 gives 0 for a roll of 2 and 1
            // for a roll of 3 or 4.
            int groups = Count(2, 4, density);
            // A group that adds nothing gets one retry. The lead of -0.7 moves each minimum
            // distance 0.7 m closer, e.g. 2.5 - 0.7 = 1.8 m for wall splatters.
            for (int g = 0; g < groups; g++)
                if (!PlaceRandom(walls, floors, eye, mask, -0.7f)) PlaceRandom(walls, floors, eye, mask, -0.7f);

            // Now and then a footprint trail toward a neighbouring spot.
            if (UnityEngine.Random.value < 0.35f) TrailToNeighbor(index, mask);

            // At most one text every fourth spot.
            _sinceText++;
            // _sinceText keeps rising when no text fits, so every following spot tries again until
            // one succeeds.
            if (_sinceText >= 4 && walls.Count > 0 && PlaceText(walls, eye, mask, floorY, messages[UnityEngine.Random.Range(0, messages.Length)]))
            {
                _sinceText = 0;
                _mapTexts++;
            }
        }

        // Picks one spot 4 to 16 m away at random and walks toward it.
        private void TrailToNeighbor(int index, int mask)
        {
            // Reservoir sampling: the k-th spot between 4 and 16 m away (16 and 256 squared)
            // replaces the pick with chance 1/k, so each qualifying spot is equally likely.
            Vector3 from = _mapSeeds[index];
            int pick = -1;
            int seen = 0;
            for (int i = 0; i < _mapSeeds.Count; i++)
            {
                if (i == index) continue;
                float sqr = (_mapSeeds[i] - from).sqrMagnitude;
                if (sqr < 16f || sqr > 256f) continue;
                seen++;
                if (UnityEngine.Random.Range(0, seen) == 0) pick = i;
            }
            if (pick < 0) return;

            Vector3 dir = _mapSeeds[pick] - from;
            dir.y = 0f;
            // Only the horizontal direction counts; a neighbour almost straight above or below is
            // skipped.
            if (dir.sqrMagnitude < 1f) return;
            dir.Normalize();

            // The trail starts where a downward ray from 1 m above the spot meets a flat,
            // rendered, non-actor floor that is not crowded.
            if (!Physics.Raycast(from + Vector3.up * 1f, Vector3.down, out RaycastHit hit, 2.5f, mask, QueryTriggerInteraction.Ignore)) return;
            if (hit.normal.y < 0.92f || IsActor(hit.collider) || !IsRenderedSurface(hit.collider, _relaxedSurfaces)) return;
            if (IsCrowded(hit.point, 1.2f)) return;
            PlaceFootTrailAt(hit, dir, mask);
        }

        private static int Count(int min, int max, float density)
        {
            // The int overload of Random.Range excludes the upper bound, hence max + 1; the roll
            // is then scaled by density and rounded. Example: Count(2, 4, 1.5) rolls 2 to 4 and
            // gives 3, 4 or 6.
            return Mathf.Max(0, Mathf.RoundToInt(UnityEngine.Random.Range(min, max + 1) * density));
        }

        // sortingOrder breaks the tie when marks overlap: every new mark gets a higher one,
        // so the newer one ends up on top instead of z-fighting.
        private int _sortCounter;

        // Marks around the player at the start of the event, a few kinds per frame; fewer where
        // the map already put some.
        private IEnumerator BuildMarks(PlayerControllerB local, Transform cam)
        {
            // Each run starts from the strict filter; the relaxed switch below sets the flag for
            // the rest of this placement.
            _relaxedSurfaces = false;
            int mask = SurfaceMask();
            Vector3 eye = cam.position;
            float floorY = local.transform.position.y;
            float density = Mathf.Clamp(Plugin.RedLightDensity.Value, 0.2f, 3f);

            // Counts every mark object within 12 m, whether active in this run or not, and scales
            // density down by it. Example: 6 nearby marks give saturation 0.5 and half the
            // density; 11 give 0.08, below 0.15, so nothing is added.
            int near = 0;
            for (int i = 0; i < _marks.Count; i++)
                if (_marks[i].Object != null && (_marks[i].Center - eye).sqrMagnitude < 12f * 12f) near++;
            float saturation = Mathf.Clamp01(1f - near / 12f);
            if (saturation < 0.15f)
            {
                Plugin.Log.LogInfo("Red light: " + near + " marks already around you, nothing to add.");
                yield break;
            }
            density *= saturation;
            int before = _marks.Count;

            var walls = new List<RaycastHit>();
            var floors = new List<RaycastHit>();
            CollectSurfaces(eye, floorY, mask, walls, floors, requireRenderer: true);
            // Fewer than four walls or four floors under the strict filter redo both lists with
            // the relaxed one.
            if (walls.Count < 4 || floors.Count < 4)
            {
                walls.Clear(); floors.Clear();
                CollectSurfaces(eye, floorY, mask, walls, floors, requireRenderer: false);
                _relaxedSurfaces = true;
                Plugin.Log.LogInfo("Red light: strict surface filter found too little, using relaxed filter.");
            }
            Plugin.Log.LogInfo("Red light: found " + walls.Count + " wall and " + floors.Count + " floor surfaces around you.");
            yield return null;

            // Text first
            string[] messages = ParseMessages();
            // Texts go first, one per frame, so they claim free walls before the decals reserve
            // space.
            int texts = Count(2, 3, density);
            for (int i = 0; i < texts; i++)
            {
                PlaceText(walls, eye, mask, floorY, messages[UnityEngine.Random.Range(0, messages.Length)]);
                yield return null;
            }

            // PlaceDecal arguments: size range, wall or floor orientation, maximum alpha, then the
            // distance window from the eye in metres. Each kind gets its own frame.
            int n = Count(3, 5, density);
            for (int i = 0; i < n; i++)
                PlaceDecal(walls, eye, mask, BloodKind.Splatter, 0.7f, 1.4f, true, 0.95f, 1.5f, 12f);
            yield return null;

            n = Count(1, 2, density);
            for (int i = 0; i < n; i++)
                PlaceDecal(walls, eye, mask, BloodKind.Spray, 1.0f, 1.8f, true, 0.90f, 2.0f, 12f);
            yield return null;

            n = Count(2, 4, density);
            for (int i = 0; i < n; i++)
                if (PlaceDecal(walls, eye, mask, BloodKind.Hand, 0.36f, 0.52f, true, 0.95f, 1.5f, 11f) && UnityEngine.Random.value < 0.55f)
                    PlaceSlide(_lastPoint, _lastNormal, _lastSize, mask);
            yield return null;

            n = Count(1, 3, density);
            for (int i = 0; i < n; i++)
                PlaceDecal(walls, eye, mask, BloodKind.Drips, 0.8f, 1.5f, true, 0.90f, 1.5f, 11f);
            yield return null;

            n = Count(1, 2, density);
            for (int i = 0; i < n; i++)
                PlaceDecal(walls, eye, mask, BloodKind.Claw, 0.55f, 0.85f, true, 0.95f, 1.5f, 11f);
            yield return null;

            n = Count(2, 3, density);
            for (int i = 0; i < n; i++)
                PlaceDecal(floors, eye, mask, BloodKind.Splatter, 0.6f, 1.1f, false, 0.95f, 2.0f, 11f);
            yield return null;

            n = Count(1, 2, density);
            for (int i = 0; i < n; i++)
                PlaceDecal(floors, eye, mask, BloodKind.Pool, 0.7f, 1.3f, false, 0.95f, 2.0f, 11f);
            yield return null;

            n = Count(1, 2, density);
            for (int i = 0; i < n; i++)
                PlaceDrag(floors, eye, mask);
            yield return null;

            // Each trail takes its own frame, since each one casts many rays and fits many
            // rectangles.
            n = Count(1, 2, density);
            for (int i = 0; i < n; i++)
            {
                PlaceFootTrail(floors, eye, mask);
                yield return null;
            }

            n = Count(1, 2, density);
            for (int i = 0; i < n; i++)
            {
                PlaceDropTrail(floors, eye, mask);
                yield return null;
            }

            Plugin.Log.LogInfo("Red light: added " + (_marks.Count - before) + " marks around you (" + near + " were already there).");
        }

        // === Placement ===

        // One random entry of the mix, for the map pass.
        private bool PlaceRandom(List<RaycastHit> walls, List<RaycastHit> floors, Vector3 eye, int mask, float lead)
        {
            // Returns whether anything was added, judged by the mark count. Roll shares: wall claw
            // 7 %, wall splatter 13 %, spray 8 %, hand 12 %, drips 10 %, floor splatter 12 %, pool
            // 6 %, drag 7 %, footprints 13 %, drop trail 12 %. Windows reach 18 to 21 m, wider
            // than the 11 to 12 m used around the player.
            int before = _marks.Count;
            float roll = UnityEngine.Random.value;
            if (roll < 0.07f)
            {
                PlaceDecal(walls, eye, mask, BloodKind.Claw, 0.55f, 0.85f, true, 0.95f, 2.5f + lead, 21f);
            }
            else if (roll < 0.20f)
            {
                PlaceDecal(walls, eye, mask, BloodKind.Splatter, 0.7f, 1.4f, true, 0.95f, 2.5f + lead, 21f);
            }
            else if (roll < 0.28f)
            {
                PlaceDecal(walls, eye, mask, BloodKind.Spray, 1.0f, 1.8f, true, 0.90f, 2.5f + lead, 21f);
            }
            else if (roll < 0.40f)
            {
                if (PlaceDecal(walls, eye, mask, BloodKind.Hand, 0.36f, 0.52f, true, 0.95f, 2f + lead, 18f) && UnityEngine.Random.value < 0.55f)
                    PlaceSlide(_lastPoint, _lastNormal, _lastSize, mask);
            }
            else if (roll < 0.50f)
            {
                PlaceDecal(walls, eye, mask, BloodKind.Drips, 0.8f, 1.5f, true, 0.90f, 2.5f + lead, 21f);
            }
            else if (roll < 0.62f)
            {
                PlaceDecal(floors, eye, mask, BloodKind.Splatter, 0.6f, 1.1f, false, 0.95f, 2.5f + lead, 19f);
            }
            else if (roll < 0.68f)
            {
                PlaceDecal(floors, eye, mask, BloodKind.Pool, 0.7f, 1.3f, false, 0.95f, 2.5f + lead, 19f);
            }
            else if (roll < 0.75f)
            {
                PlaceDrag(floors, eye, mask, 3f + lead, 18f);
            }
            else if (roll < 0.88f)
            {
                PlaceFootTrail(floors, eye, mask, 3f + lead, 18f);
            }
            else
            {
                PlaceDropTrail(floors, eye, mask, 2.5f + lead, 18f);
            }
            return _marks.Count > before;
        }

        // Each event shows a random subset of the marks, texts more often.
        private void BeginEventMarks()
        {
            for (int i = 0; i < _marks.Count; i++)
            {
                Mark m = _marks[i];
                // Texts show in 85 % of runs, other marks in 70 %; fade, announce and lighting
                // state are reset, and NextCheck 0 forces a sight test on the first frame in the
                // cone.
                float chance = m.Kind == MarkKind.Text ? 0.85f : 0.7f;
                m.Active = UnityEngine.Random.value < chance;
                m.Visible = 0f;
                m.Announced = false;
                m.NextCheck = 0f;
                m.Lit = 0.5f;
            }
        }

        /// <summary>
        /// Hides without destroying, so the marks remain for later runs on the same map.
        /// </summary>
        private void HideMarks()
        {
            for (int i = 0; i < _marks.Count; i++)
            {
                Mark m = _marks[i];
                m.Visible = 0f;
                m.Shown = false;
                if (m.Sprite != null) m.Sprite.enabled = false;
            }
        }

        // === Lights out ===

        // The power drops out in ragged steps after a moment and comes back the same way near the end.
        private static bool PowerOn(float t, float duration)
        {
            if (t < 0.9f) return true;                // nothing changes while the camera is still on it
            if (t < 2.4f) return Mathf.PerlinNoise(t * 16f, 9.7f) > 0.55f;   // lights out in ragged steps
            // Power stays off until 1.8 s before the end. Example: duration 30 gives steady dark
            // from t 2.4 to 28.2, with ragged switching before and after.
            if (duration - t > 1.8f) return false;
            return Mathf.PerlinNoise(t * 16f, 4.2f) > 0.5f;                  // comes back just as ragged
        }

        /// <summary>
        /// Blackout state last applied; SetBlackout compares against it to act only on changes, and
        /// Run reads it to detect the first cut.
        /// </summary>
        private bool _blackoutOn;

        /// <summary>
        /// Turning dark sets every collected animator's on parameter false and disables the plain
        /// lights; turning back restores the recorded state, treating an animator missing from
        /// _poweredWas as on. Inactive or destroyed animators are skipped.
        /// </summary>
        private void SetBlackout(bool dark)
        {
            if (dark == _blackoutOn) return;
            _blackoutOn = dark;

            for (int i = 0; i < _powered.Count; i++)
            {
                Animator ani = _powered[i];
                if (ani == null || !ani.isActiveAndEnabled) continue;
                bool was;
                if (!_poweredWas.TryGetValue(ani, out was)) was = true;
                ani.SetBool("on", dark ? false : was);
            }
            for (int i = 0; i < _blackoutLights.Count; i++)
            {
                // Only lights that were enabled at PrepareBlackout are in the list, so re-enabling
                // returns them to their earlier state.
                if (_blackoutLights[i] != null) _blackoutLights[i].enabled = !dark;
            }
        }

        // Only lights that really have an 'on' parameter, which HasOnParameter proves.
        private readonly List<Animator> _powered = new List<Animator>();
        /// <summary>
        /// The on value of each animator at PrepareBlackout, used to restore it and to skip
        /// duplicates while collecting.
        /// </summary>
        private readonly Dictionary<Animator, bool> _poweredWas = new Dictionary<Animator, bool>();
        private readonly List<Light> _blackoutLights = new List<Light>();

        /// <summary>
        /// Runs once at the start of each run. With RedLightBlackout off both lists stay empty,
        /// SetBlackout has nothing to switch, and the power-out tone does not play because it needs
        /// at least one light.
        /// </summary>
        private void PrepareBlackout()
        {
            _powered.Clear();
            _poweredWas.Clear();
            _blackoutLights.Clear();
            _blackoutOn = false;
            if (!Plugin.RedLightBlackout.Value) return;

            RoundManager rm = RoundManager.Instance;
            if (rm == null) return;

            // Parameter lookups are cached per controller, so animators sharing a controller are
            // checked once.
            var cache = new Dictionary<RuntimeAnimatorController, bool>();
            var animators = GameReflection.Get(rm, "allPoweredLightsAnimators") as System.Collections.IEnumerable;
            if (animators != null)
            {
                foreach (var m in animators)
                {
                    Animator ani = m as Animator;
                    if (ani == null || !ani.isActiveAndEnabled || _poweredWas.ContainsKey(ani)) continue;
                    if (!HasOnParameter(ani, cache)) continue;
                    _powered.Add(ani);
                    _poweredWas[ani] = ani.GetBool("on");
                }
            }
            // Below five usable animators the plain Light components under the generated interior
            // are added as well; the animators found are still switched.
            if (_powered.Count < 5)
            {
                // Few animated lights: switch off the plain lights under the generated interior instead.
                GameObject root = GameReflection.Get(GameReflection.Get(GameReflection.Get(rm, "dungeonGenerator"), "Generator"), "Root") as GameObject;
                if (root != null)
                {
                    Light[] all = root.GetComponentsInChildren<Light>(false);
                    for (int i = 0; i < all.Length; i++)
                    {
                        Light l = all[i];
                        // Skips disabled, directional and near-zero lights.
                        if (l == null || !l.enabled || l.type == LightType.Directional || l.intensity <= 0.01f) continue;
                        _blackoutLights.Add(l);
                    }
                }
            }
            Plugin.Log.LogInfo("Red light: blackout prepared, " + _powered.Count + " light animators and " + _blackoutLights.Count + " plain lights.");
        }

        /// <summary>
        /// True when the controller has a bool parameter named on; the answer is cached per
        /// controller. A missing controller gives false and is not cached.
        /// </summary>
        private static bool HasOnParameter(Animator animator, Dictionary<RuntimeAnimatorController, bool> cache)
        {
            RuntimeAnimatorController controller = animator.runtimeAnimatorController;
            if (controller == null) return false;
            bool known;
            if (cache.TryGetValue(controller, out known)) return known;
            known = false;
            AnimatorControllerParameter[] pars = animator.parameters;
            for (int i = 0; i < pars.Length; i++)
            {
                if (pars[i].type == AnimatorControllerParameterType.Bool && pars[i].name == "on")
                    known = true;
            }
            cache[controller] = known;
            return known;
        }

        /// <summary>
        /// Casts random rays from eye and sorts the hits into walls and floors; requireRenderer is
        /// passed inverted as IsRenderedSurface's loose flag.
        /// </summary>
        private static void CollectSurfaces(Vector3 eye, float floorY, int mask,
            List<RaycastHit> walls, List<RaycastHit> floors, bool requireRenderer)
        {
            // Wall rays: 100 random headings pitched from 12° above to 22° below the horizon
            // (positive Euler x tilts down), up to 14 m.
            for (int i = 0; i < 100; i++)
            {
                // Rays from slightly above to somewhat below the horizon find the walls.
                float azimuth = UnityEngine.Random.Range(0f, 360f);
                Vector3 dir = Quaternion.Euler(UnityEngine.Random.Range(-12f, 22f), azimuth, 0f) * Vector3.forward;
                if (!Physics.Raycast(eye, dir, out RaycastHit hit, 14f, mask, QueryTriggerInteraction.Ignore)) continue;
                if (IsActor(hit.collider) || !IsRenderedSurface(hit.collider, !requireRenderer)) continue;
                // A wall has a nearly horizontal normal and a hit at least 0.3 m above floorY.
                if (Mathf.Abs(hit.normal.y) >= 0.25f) continue;
                if (hit.point.y <= floorY + 0.3f) continue;         // too low on the wall
                walls.Add(hit);
            }
            for (int i = 0; i < 100; i++)
            {
                float azimuth = UnityEngine.Random.Range(0f, 360f);
                // Floor rays: 100 headings pitched 7° to 38° downward, up to 15 m; a floor needs a
                // normal with y above 0.92.
                Vector3 dir = Quaternion.Euler(UnityEngine.Random.Range(7f, 38f), azimuth, 0f) * Vector3.forward;
                if (!Physics.Raycast(eye, dir, out RaycastHit hit, 15f, mask, QueryTriggerInteraction.Ignore)) continue;
                if (IsActor(hit.collider) || !IsRenderedSurface(hit.collider, !requireRenderer)) continue;
                if (hit.normal.y <= 0.92f) continue;
                floors.Add(hit);
            }
        }

        // Probes a grid over the rectangle: the rim must sit flat on the surface, the inside may
        // miss a few.
        private static bool FitRect(Vector3 point, Vector3 normal, Quaternion rot, float halfW, float halfH,
            int mask, float minPass, float tolerance)
        {
            Vector3 right = rot * Vector3.right;
            Vector3 up = rot * Vector3.up;
            // The grid has about 0.18 m spacing and 3 to 9 probes per side. Example: halfW 0.4 and
            // halfH 0.13 give 6 by 3 probes; with minPass 0.86, ceil(18 × 0.86) = 16 must pass, so
            // 2 inner misses are allowed.
            int cols = Mathf.Clamp(Mathf.CeilToInt(halfW * 2f / 0.18f) + 1, 3, 9);
            int rows = Mathf.Clamp(Mathf.CeilToInt(halfH * 2f / 0.18f) + 1, 3, 9);
            int allowedBad = cols * rows - Mathf.CeilToInt(cols * rows * minPass);
            int bad = 0;

            for (int ri = 0; ri < rows; ri++)
            {
                float v = Mathf.Lerp(-1f, 1f, ri / (float)(rows - 1));
                for (int ci = 0; ci < cols; ci++)
                {
                    float u = Mathf.Lerp(-1f, 1f, ci / (float)(cols - 1));
                    // Each probe starts 0.3 m in front of the plane and looks 0.6 m back; a pass
                    // needs a rendered hit within about 16° of the normal (dot above 0.96) and
                    // within tolerance of the expected 0.3 m distance.
                    Vector3 start = point + right * (u * halfW) + up * (v * halfH) + normal * 0.3f;
                    if (Physics.Raycast(start, -normal, out RaycastHit prb, 0.6f, mask, QueryTriggerInteraction.Ignore)
                        && Vector3.Dot(prb.normal, normal) > 0.96f
                        && Mathf.Abs(prb.distance - 0.3f) < tolerance
                        && IsRenderedSurface(prb.collider, true))
                        continue;

                    // Any rim miss fails at once, so an edge cannot hang over a corner or gap;
                    // inner misses count against allowedBad.
                    if (ri == 0 || ri == rows - 1 || ci == 0 || ci == cols - 1) return false;
                    if (++bad > allowedBad) return false;
                }
            }
            return true;
        }

        // Nudge onto the surface.
        private static Vector3 Snap(Vector3 point, Vector3 normal, int mask)
        {
            // Re-casts onto the surface from 0.3 m out along the normal; with no hit the point is
            // kept.
            if (Physics.Raycast(point + normal * 0.3f, -normal, out RaycastHit hit, 0.6f, mask, QueryTriggerInteraction.Ignore))
                return hit.point;
            return point;
        }

        // Half-extents of each blob per unit of size.
        private static Vector2 Extent(BloodKind kind)
        {
            // Half-width and half-height per unit of sprite scale, used to size FitRect. Example:
            // a Splatter at size 1.2 needs a 0.48 by 0.48 m half rectangle. Kinds not listed use
            // the default.
            switch (kind)
            {
                case BloodKind.Splatter: return new Vector2(0.40f, 0.40f);
                case BloodKind.Spray: return new Vector2(0.42f, 0.42f);
                case BloodKind.Hand: return new Vector2(0.18f, 0.30f);
                case BloodKind.Smear: return new Vector2(0.42f, 0.16f);
                case BloodKind.Drips: return new Vector2(0.34f, 0.42f);
                case BloodKind.Pool: return new Vector2(0.42f, 0.38f);
                case BloodKind.Drop: return new Vector2(0.28f, 0.28f);
                case BloodKind.Claw: return new Vector2(0.18f, 0.34f);
                default: return new Vector2(0.18f, 0.32f);
            }
        }

        /// <summary>
        /// Circles already claimed by marks. Only ClearMap empties it, so marks from earlier runs
        /// on the same map keep their space.
        /// </summary>
        private readonly List<Taken> _taken = new List<Taken>();

        private bool IsCrowded(Vector3 point, float radius)
        {
            // Crowded when the distance is below the stored radius plus 80 % of the new one.
            // Example: a 0.5 m reservation and a 0.5 m request 0.8 m apart count as crowded, since
            // 0.8 < 0.9.
            for (int i = 0; i < _taken.Count; i++)
                if (Vector3.Distance(_taken[i].Position, point) < _taken[i].Radius + radius * 0.8f) return true;
            return false;
        }

        private void Reserve(Vector3 point, float radius)
        {
            _taken.Add(new Taken { Position = point, Radius = radius });
        }

        private bool PickFrom(List<RaycastHit> pool, Vector3 eye, float minDist, float maxDist, float radius, out RaycastHit result)
        {
            if (pool.Count > 0)
            {
                // Scans from a random start and wraps, returning the first hit inside the distance
                // window that is not crowded.
                int start = UnityEngine.Random.Range(0, pool.Count);
                for (int i = 0; i < pool.Count; i++)
                {
                    RaycastHit c = pool[(start + i) % pool.Count];
                    float d = Vector3.Distance(eye, c.point);
                    if (d < minDist || d > maxDist) continue;
                    if (IsCrowded(c.point, radius)) continue;
                    result = c;
                    return true;
                }
            }
            result = default;
            return false;
        }

        // Walls take upright prints (fingers up); floors take them flat with a random heading.
        private bool PlaceDecal(List<RaycastHit> pool, Vector3 eye, int mask,
            BloodKind kind, float minSize, float maxSize, bool wall, float maxAlpha, float minDist, float maxDist)
        {
            if (pool.Count == 0) return false;
            Vector2 ext = Extent(kind);
            int start = UnityEngine.Random.Range(0, pool.Count);
            for (int i = 0; i < pool.Count; i++)
            {
                RaycastHit candidate = pool[(start + i) % pool.Count];
                float d = Vector3.Distance(eye, candidate.point);
                if (d < minDist || d > maxDist) continue;
                // Size is rolled per candidate; crowding is checked against 45 % of it, the same
                // share Reserve records.
                float size = UnityEngine.Random.Range(minSize, maxSize);
                if (IsCrowded(candidate.point, size * 0.45f)) continue;

                // Walls keep world up with a small tilt, or up to ±60° for sprays; floors get a
                // random in-plane up and a full turn.
                Vector3 up = wall ? Vector3.up : RandomOnPlane(candidate.normal);
                float turn = wall
                    ? (kind == BloodKind.Spray ? UnityEngine.Random.Range(-60f, 60f) : UnityEngine.Random.Range(-14f, 14f))
                    : UnityEngine.Random.Range(0f, 360f);
                // LookRotation with -normal points the sprite's forward into the surface.
                Quaternion rot = Quaternion.LookRotation(-candidate.normal, up) * Quaternion.Euler(0f, 0f, turn);

                bool flip = UnityEngine.Random.value < 0.5f;
                // Tries 100 %, 80 % and 60 % of the size; the next step, about 40 %, ends the
                // loop.
                for (float f = 1f; f > 0.5f; f -= 0.2f)
                {
                    float s = size * f;
                    if (FitRect(candidate.point, candidate.normal, rot, s * ext.x, s * ext.y, mask, 0.86f, 0.05f))
                    {
                        // A negative x scale mirrors about half the decals.
                        AddSprite(BloodSprites.Get(kind), Snap(candidate.point, candidate.normal, mask), candidate.normal, rot,
                                  new Vector2(flip ? -s : s, s), maxAlpha, MarkKind.Decal);
                        Reserve(candidate.point, s * 0.45f);
                        _lastPoint = candidate.point;
                        _lastNormal = candidate.normal;
                        _lastSize = s;
                        return true;
                    }
                }
            }
            return false;
        }

        // A stroke with one clear end: the blob's long axis lies along `direction`.
        private bool PlaceAligned(Vector3 point, Vector3 normal, Vector3 direction,
            BloodKind kind, float size, float maxAlpha, int mask, MarkKind markKind)
        {
            // direction is flattened onto the surface; one almost along the normal gives no
            // stroke.
            Vector3 along = Vector3.ProjectOnPlane(direction, normal);
            if (along.sqrMagnitude < 0.01f) return false;
            along.Normalize();
            // The up vector Cross(-normal, along) makes the sprite's x axis point along the
            // stroke, the long axis for Smear (0.42 by 0.16). The mirror below is on y, across the
            // stroke, so the direction is kept.
            Quaternion rot = Quaternion.LookRotation(-normal, Vector3.Cross(-normal, along));
            Vector2 ext = Extent(kind);
            bool flip = UnityEngine.Random.value < 0.5f;
            for (float f = 1f; f > 0.5f; f -= 0.2f)
            {
                float s = size * f;
                // Strokes accept 80 % coverage, looser than the 86 % for decals.
                if (FitRect(point, normal, rot, s * ext.x, s * ext.y, mask, 0.80f, 0.05f))
                {
                    AddSprite(BloodSprites.Get(kind), Snap(point, normal, mask), normal, rot,
                              new Vector2(s, flip ? -s : s), maxAlpha, markKind);
                    return true;
                }
            }
            return false;
        }

        private void PlaceSlide(Vector3 from, Vector3 normal, float handSize, int mask)
        {
            // The smear's centre sits below the print by 42 % of its length plus 10 % of the hand
            // size, so its upper end lands just below the print's centre. Example: length 1 and
            // hand size 0.45 put it 0.465 m down.
            float len = UnityEngine.Random.Range(0.6f, 1.1f);
            // A smear running down from the hand print.
            Vector3 end = from + Vector3.down * (len * 0.42f + handSize * 0.1f);
            PlaceAligned(end, normal, Vector3.down, BloodKind.Smear, len, 0.85f, mask, MarkKind.Decal);
        }

        private void PlaceDrag(List<RaycastHit> floors, Vector3 eye, int mask, float minDist = 3f, float maxDist = 11f)
        {
            // Reserves len × 0.4 around the start only when the stroke fits.
            if (!PickFrom(floors, eye, minDist, maxDist, 1.2f, out RaycastHit start)) return;
            Vector3 dir = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
            float len = UnityEngine.Random.Range(1.4f, 2.6f);
            if (PlaceAligned(start.point, start.normal, dir, BloodKind.Smear, len, 0.9f, mask, MarkKind.Decal))
                Reserve(start.point, len * 0.4f);
        }

        // Alternating left and right prints with tiny turns.
        private void PlaceFootTrail(List<RaycastHit> floors, Vector3 eye, int mask, float minDist = 3f, float maxDist = 11f)
        {
            if (!PickFrom(floors, eye, minDist, maxDist, 1.2f, out RaycastHit start)) return;
            Vector3 dir = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
            PlaceFootTrailAt(start, dir, mask);
        }

        private void PlaceFootTrailAt(RaycastHit start, Vector3 dir, int mask)
        {
            // 7 to 11 prints, 0.62 m apart, alternating 0.11 m to either side of the heading; one
            // print variant is used for the whole trail.
            int steps = UnityEngine.Random.Range(7, 12);
            int variant = UnityEngine.Random.Range(0, 2);
            bool flip = UnityEngine.Random.value < 0.5f;
            Vector3 cursor = start.point;
            Vector3 last = start.point;
            int placed = 0;
            for (int i = 0; i < steps; i++)
            {
                Vector3 lateral = Vector3.Cross(Vector3.up, dir);
                Vector3 spot = cursor + lateral * (flip ? -0.11f : 0.11f);
                // A wall or obstacle between the previous print and this one at 0.6 m height ends
                // the trail.
                if (i > 0 && Physics.Linecast(last + Vector3.up * 0.6f, spot + Vector3.up * 0.6f, mask, QueryTriggerInteraction.Ignore))
                    break;
                last = spot;

                if (Physics.Raycast(spot + Vector3.up * 1f, Vector3.down, out RaycastHit hit, 2.5f, mask, QueryTriggerInteraction.Ignore)
                    && hit.normal.y > 0.92f && IsRenderedSurface(hit.collider, _relaxedSurfaces) && !IsActor(hit.collider))
                {
                    // The print's up points along the walk, with a ±7° twist.
                    Vector3 along = Vector3.ProjectOnPlane(dir, hit.normal).normalized;
                    Quaternion rot = Quaternion.LookRotation(-hit.normal, along) * Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(-7f, 7f));
                    if (FitRect(hit.point, hit.normal, rot, 0.06f, 0.13f, mask, 0.8f, 0.05f))
                    {
                        // Prints fade from full to 35 %. Example: 9 steps give 0.675 at the fifth
                        // print and 0.35 at the last.
                        float fade = Mathf.Lerp(1f, 0.35f, i / (float)(steps - 1));
                        BloodKind kind = flip ? BloodKind.FootLeft : BloodKind.FootRight;
                        AddSprite(BloodSprites.GetVariant(kind, variant), hit.point, hit.normal, rot,
                                  new Vector2(0.37f, 0.37f), 0.9f * fade, MarkKind.Print);
                        placed++;
                    }
                }

                // The foot flips even when a print is skipped, so left and right keep alternating
                // along the path.
                flip = !flip;
                cursor += dir * 0.62f;
                // The heading drifts up to 9° per step.
                dir = Quaternion.Euler(0f, UnityEngine.Random.Range(-9f, 9f), 0f) * dir;
            }
            // Only the start gets one 1.5 m reservation; the prints are not reserved one by one.
            if (placed > 0) Reserve(start.point, 1.5f);
        }

        // Blood falling from something still held: drops shrinking along a wavering line.
        private void PlaceDropTrail(List<RaycastHit> floors, Vector3 eye, int mask, float minDist = 2.5f, float maxDist = 11f)
        {
            // Drops start 2.5 to 11 m away by default and need only a 0.8 m free radius.
            if (!PickFrom(floors, eye, minDist, maxDist, 0.8f, out RaycastHit start)) return;
            Vector3 dir = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
            int steps = UnityEngine.Random.Range(5, 9);
            Vector3 cursor = start.point;
            int placed = 0;
            for (int i = 0; i < steps; i++)
            {
                // The first step off flat, rendered floor ends the trail.
                if (!Physics.Raycast(cursor + Vector3.up * 1f, Vector3.down, out RaycastHit hit, 2.5f, mask, QueryTriggerInteraction.Ignore)
                    || hit.normal.y < 0.92f || !IsRenderedSurface(hit.collider, _relaxedSurfaces) || IsActor(hit.collider))
                    break;
                // Drops shrink from 0.55 to 0.25 along the trail, spaced 0.4 to 0.75 m apart, with
                // the heading drifting up to 10° per step.
                float size = Mathf.Lerp(0.55f, 0.25f, i / (float)(steps - 1));
                if (PlaceAligned(hit.point, hit.normal, dir, BloodKind.Drop, size, 0.9f, mask, MarkKind.Print)) placed++;
                cursor += dir * UnityEngine.Random.Range(0.4f, 0.75f);
                dir = Quaternion.Euler(0f, UnityEngine.Random.Range(-10f, 10f), 0f) * dir;
            }
            if (placed > 0) Reserve(start.point, 1f);
        }

        // === Text ===

        // Text goes on a flat wall at head height, as big as fits.
        private bool PlaceText(List<RaycastHit> walls, Vector3 eye, int mask, float floorY, string message)
        {
            if (walls.Count == 0) return false;
            int start = UnityEngine.Random.Range(0, walls.Count);
            int tried = 0;
            // At most 14 candidates that pass the distance and crowding checks are tried, each
            // with its own GetText call.
            for (int i = 0; i < walls.Count && tried < 14; i++)
            {
                RaycastHit candidate = walls[(start + i) % walls.Count];
                float d = Vector3.Distance(eye, candidate.point);
                if (d < 2.2f || d > 11f) continue;
                if (IsCrowded(candidate.point, 0.9f)) continue;
                tried++;

                int shoulder = UnityEngine.Random.Range(0, 2);
                // GetText returns the sprite's shape: width is aspect × scale, height ratio ×
                // scale, and one line lineRatio × scale, as the sizing below uses them.
                Sprite sprite = BloodSprites.GetText(message, shoulder, out float aspect, out float lineRatio, out float ratio);
                // 0.32-0.5 m per line, smaller when the text runs taller than its line, and at most 2.6 m wide.
                float requested = UnityEngine.Random.Range(0.32f, 0.5f);
                if (ratio > lineRatio * 1.5f) requested *= 0.75f;
                // Example: requested 0.4, lineRatio 0.2 and aspect 2 give min(2, 1.3) = 1.3, so
                // the width cap wins and the text is 2.6 m wide.
                float unit = Mathf.Min(requested / lineRatio, 2.6f / aspect);

                Vector3 normal = candidate.normal;
                // Upright with up to 5° of tilt.
                Quaternion rot = Quaternion.LookRotation(-normal, Vector3.up) * Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(-5f, 5f));
                Vector3 right = rot * Vector3.right;
                Vector3 up = rot * Vector3.up;
                // The wall point moves straight up or down so the text centre sits 1 to 1.9 m
                // above floorY.
                Vector3 origin = candidate.point + Vector3.up * (floorY + UnityEngine.Random.Range(1f, 1.9f) - candidate.point.y);
                // Largest first: the words shrink to 75 % and then 55 % of the size whenever
                // the bigger size does not fit.
                float[] attempts = { 1f, 0.75f, 0.55f };
                // Each size also tries a shift of half a text width to the right and to the left.
                float[] shifts = { 0f, 0.5f, -0.5f };
                for (int a = 0; a < attempts.Length; a++)
                {
                    float scale = unit * attempts[a];
                    float halfW = aspect * scale * 0.49f;
                    float halfH = ratio * scale * 0.5f;
                    for (int s = 0; s < shifts.Length; s++)
                    {
                        Vector3 spot = origin + right * (shifts[s] * halfW);
                        // The text itself must sit almost fully flat (97 %), and a 0.28 m strip
                        // under it at 85 % of its width must mostly be wall too (70 %), so the
                        // text does not end right at an edge.
                        if (FitRect(spot, normal, rot, halfW, halfH, mask, 0.97f, 0.045f)
                            && FitRect(spot - up * (halfH + 0.14f), normal, rot, halfW * 0.85f, 0.14f, mask, 0.7f, 0.06f))
                        {
                            AddSprite(sprite, Snap(spot, normal, mask), normal, rot, new Vector2(scale, scale), 1f, MarkKind.Text);
                            // Reserves half the text width as the radius.
                            Reserve(spot, halfW);
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        // === Rendering ===

        private readonly List<Mark> _marks = new List<Mark>();

        /// <summary>
        /// Builds a hidden sprite 14 mm off the surface, fully transparent and disabled until
        /// UpdateMarks reveals it. sortingOrder rises with each mark so newer ones draw on top;
        /// Phase spreads the pulse over a full sine period.
        /// </summary>
        private void AddSprite(Sprite sprite, Vector3 point, Vector3 normal, Quaternion rot, Vector2 scale, float maxAlpha, MarkKind kind)
        {
            var go = new GameObject("ParanoiaMark");
            go.transform.position = point + normal * 0.014f;
            go.transform.rotation = rot;
            go.transform.localScale = new Vector3(scale.x, scale.y, 1f);
            SpriteRenderer renderer = go.AddComponent<SpriteRenderer>();
            renderer.sprite = sprite;
            renderer.color = new Color(1f, 1f, 1f, 0f);
            renderer.sortingOrder = _sortCounter++;
            renderer.enabled = false;
            _marks.Add(new Mark
            {
                Object = go,
                Sprite = renderer,
                Kind = kind,
                Center = point,
                Normal = normal,
                MaxAlpha = maxAlpha,
                Phase = UnityEngine.Random.value * 6.2832f
            });
        }

        // Marks fade in where the red cone finds them with a clear line of sight.
        private void UpdateMarks(Transform cam, float master, float dt)
        {
            // The cone angle is clamped to 10°–80° and compared as a cosine. Example: 30° gives
            // 0.866.
            float cosCone = Mathf.Cos(Mathf.Clamp(Plugin.RedLightCone.Value, 10f, 80f) * Mathf.Deg2Rad);
            int mask = SurfaceMask();
            Vector3 eye = cam.position;
            Vector3 forward = cam.forward;
            float brightness = Mathf.Clamp(Plugin.RedLightBrightness.Value, 0.2f, 3f);
            for (int i = 0; i < _marks.Count; i++)
            {
                Mark m = _marks[i];
                if (m.Object == null || !m.Active) continue;

                Vector3 to = m.Center - eye;
                float sqr = to.sqrMagnitude;
                float target = 0f;
                // Only marks between 0.3 m and 14 m away (0.09 and 196 squared) can light up.
                if (sqr < 196f && sqr > 0.09f)
                {
                    float dist = Mathf.Sqrt(sqr);
                    float dot = Vector3.Dot(forward, to / dist);
                    if (dot > cosCone)
                    {
                        // Line of sight is retested every 0.2 to 0.3 s per mark, staggered
                        // randomly; Clear holds the last result in between.
                        if (Time.time >= m.NextCheck)
                        {
                            m.NextCheck = Time.time + 0.2f + UnityEngine.Random.value * 0.1f;
                            // The ray aims 0.15 m off the mark's surface so the mark's own wall
                            // does not block it.
                            m.Clear = !Physics.Linecast(eye, m.Center + m.Normal * 0.15f, mask, QueryTriggerInteraction.Ignore);
                        }
                        if (m.Clear)
                        {
                            // edge fades in over 0.1 of cosine past the cone edge and range fades
                            // out from 10 to 14 m. Example: cone cosine 0.866 and dot 0.9 give
                            // edge 0.34; at 12 m range is 0.5.
                            float edge = Mathf.Clamp01((dot - cosCone) / 0.1f);
                            float range = 1f - Mathf.Clamp01((dist - 10f) / 4f);
                            target = edge * range;
                            float centered = Mathf.Clamp01((dot - cosCone) / Mathf.Max(0.01f, 1f - cosCone));
                            // Lit runs from 0.65 at the cone edge to 1 at its centre, times 1 up
                            // close down to 0.8 at 14 m; it keeps its last value once the mark
                            // leaves the beam.
                            m.Lit = Mathf.Lerp(0.65f, 1f, centered) * Mathf.Lerp(1f, 0.8f, dist / 14f);
                        }
                    }
                }

                // A mark out of the beam and fully faded is disabled and skipped.
                if (target <= 0f && m.Visible <= 0.001f)
                {
                    m.Visible = 0f;
                    if (m.Shown)
                    {
                        m.Shown = false;
                        if (m.Sprite != null) m.Sprite.enabled = false;
                    }
                    continue;
                }

                // Fades in at 7 per second and out at 4, so a full fade takes about 0.14 s in and
                // 0.25 s out.
                m.Visible = Mathf.MoveTowards(m.Visible, target, dt * (target > m.Visible ? 7f : 4f));
                // Each mark sounds at most once per run and only while the event is more than half
                // faded in; texts sound at full strength, decals at 0.4, prints not at all.
                if (!m.Announced && m.Visible > 0.45f && master > 0.5f)
                {
                    m.Announced = true;
                    if (_audio != null)
                    {
                        if (m.Kind == MarkKind.Text) _audio.OnReveal(1f);
                        else if (m.Kind == MarkKind.Decal) _audio.OnReveal(0.4f);
                    }
                }

                // The pulse swings between 0.88 and 1, each mark on its own phase.
                float pulse = 0.94f + 0.06f * Mathf.Sin(Time.time * 7f + m.Phase);
                float alpha = Mathf.Clamp01(m.Visible * master * Mathf.Min(1f, m.MaxAlpha * 1.1f) * pulse);
                // The colour is a grey multiplier on the sprite: texts are brightest, prints
                // darkest, and RedLightBrightness scales all of them, clamped to 1.
                float shade = m.Kind == MarkKind.Text ? Mathf.Lerp(0.52f, 0.9f, m.Lit) * 1.1f
                    : m.Kind == MarkKind.Print ? Mathf.Lerp(0.34f, 0.58f, m.Lit)
                    : Mathf.Lerp(0.4f, 0.68f, m.Lit);
                shade = Mathf.Clamp01(shade * brightness);
                if (m.Sprite != null)
                {
                    bool show = alpha > 0.003f;
                    m.Sprite.enabled = show;
                    m.Shown = show;
                    m.Sprite.color = new Color(shade, shade, shade, alpha);
                }
            }
        }

        /// <summary>
        /// Order matters: SetBlackout(false) runs while _powered, _poweredWas and _blackoutLights
        /// still hold the lights, and only then are the lists cleared.
        /// </summary>
        private void Cleanup()
        {
            if (_audio != null)
            {
                _audio.Dispose();
                _audio = null;
            }
            if (_avenger != null)
            {
                _avenger.Dispose();
                _avenger = null;
            }
            _wantAvenger = false;
            HideMarks();
            SetBlackout(false);
            _powered.Clear();
            _poweredWas.Clear();
            _blackoutLights.Clear();
            if (_rig != null)
            {
                _rig.Dispose();
                _rig = null;
            }
        }

        private static int SurfaceMask()
        {
            int mask = LayerMask.GetMask("Default", "Room", "Colliders", "MiscLevelGeometry", "Terrain", "DecalStickableSurface", "Railing");
            // GetMask returns 0 when none of the named layers exist; -1 then hits every layer.
            return mask == 0 ? -1 : mask;
        }

        // Players, enemies and items never carry marks.
        private static bool IsActor(Collider c)
        {
            // A null collider counts as an actor, so it is rejected as a surface.
            if (c == null) return true;
            return c.GetComponentInParent<PlayerControllerB>() != null
                || c.GetComponentInParent<EnemyAI>() != null
                || c.GetComponentInParent<GrabbableObject>() != null;
        }

        /// <summary>
        /// A hit counts as a surface when it is a terrain (matched by type name), has its own
        /// enabled renderer that is not a DoorGaslight effect, or sits under such a parent renderer
        /// and is a MeshCollider; loose drops the MeshCollider demand. Colliders on the Railing
        /// layer are refused.
        /// </summary>
        private static bool IsRenderedSurface(Collider c, bool loose)
        {
            if (c == null) return false;
            if (c.GetType().Name == "TerrainCollider") return true;
            if (LayerMask.LayerToName(c.gameObject.layer) == "Railing") return false;
            Renderer own = c.GetComponent<Renderer>();
            if (own != null && own.enabled && !DoorGaslight.IsEffect(own)) return true;
            Renderer parent = c.GetComponentInParent<Renderer>();
            if (parent == null || !parent.enabled || DoorGaslight.IsEffect(parent)) return false;
            return loose || c is MeshCollider;
        }

        private static Vector3 RandomOnPlane(Vector3 normal)
        {
            Vector3 v = Vector3.ProjectOnPlane(UnityEngine.Random.insideUnitSphere, normal);
            // A random vector nearly parallel to the normal falls back to the projected forward
            // axis.
            if (v.sqrMagnitude < 0.01f) v = Vector3.ProjectOnPlane(Vector3.forward, normal);
            return v.normalized;
        }

        private static string[] ParseMessages()
        {
            // Messages are split on '|', trimmed, and empty entries dropped; with none left the
            // fallback text is returned, so callers index the array without a length check.
            // Example: 'A | B||' gives A and B.
            string[] messages = (Plugin.RedLightMessages.Value ?? string.Empty).Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < messages.Length; i++)
                messages[i] = messages[i].Trim();
            if (messages.Length == 0) return new[] { "TURN AROUND" };
            return messages;
        }

        /// <summary>
        /// Spots for the current map; null until BuildMap collects them.
        /// </summary>
        private List<Vector3> _mapSeeds;
        /// <summary>
        /// Filter mode passed to IsRenderedSurface by the trail helpers; set per spot in Populate
        /// and per run in BuildMarks.
        /// </summary>
        private bool _relaxedSurfaces;
        // The map watcher runs twice a second.
        private float _nextMapCheck;
        /// <summary>
        /// Set by the first logged error from Update or SafePopulate and not reset, so only that
        /// first error is logged.
        /// </summary>
        private bool _mapErrorLogged;
        /// <summary>
        /// Last placed decal, written by PlaceDecal and read right after by PlaceSlide.
        /// </summary>
        private Vector3 _lastPoint;
        private Vector3 _lastNormal;
        private float _lastSize;
        /// <summary>
        /// Strict-filter spots that found no surfaces while the map had no marks; five switch the
        /// pass to relaxed.
        /// </summary>
        private int _mapStrictFails;
        /// <summary>
        /// Next spot to populate; kept across PauseMap.
        /// </summary>
        private int _mapIndex;
        /// <summary>
        /// Texts placed on this map, and spots since the last one.
        /// </summary>
        private int _mapTexts, _sinceText;

        private static readonly Color Red = new Color(1f, 0.04f, 0.03f, 1f);

        /// <summary>
        /// Unscaled time of the last run end, or of Awake; the AutoTick cooldown counts from it.
        /// </summary>
        private float _lastEnd;
        /// <summary>
        /// AutoTick's once-per-second gate.
        /// </summary>
        private float _nextAutoRoll;
        private bool _mapRelaxed;
        /// <summary>
        /// True after a full pass; MapWatch builds nothing more until ClearMap.
        /// </summary>
        private bool _mapReady;
        private Coroutine _mapRoutine;
        /// <summary>
        /// Set by TryStart and consumed on Run's first step.
        /// </summary>
        private bool _wantAvenger;
        private int _plan;   // this day's choice: 0 nothing, 1 plain event, 2 with the avenger
        private RedLightAudio _audio;
        private BloodAvenger _avenger;
        /// <summary>
        /// Set by TryStart and cleared when the run ends or is aborted; IsRunning reads it.
        /// </summary>
        private Coroutine _routine;

        /// <summary>
        /// Per-mark state: placement data set once by AddSprite, and per-run state reset by
        /// BeginEventMarks. Visible is the 0–1 fade, Clear the cached sight test, Shown mirrors the
        /// renderer's enabled flag, Announced the single reveal sound, and Active whether the mark
        /// may show in this run.
        /// </summary>
        private class Mark
        {
            public GameObject Object;
            public SpriteRenderer Sprite;
            public MarkKind Kind;
            public Vector3 Center;
            public Vector3 Normal;
            public float Visible;
            public float NextCheck;
            public float Phase;
            public bool Clear;
            public bool Announced;
            public bool Shown;
            public float MaxAlpha = 0.9f;
            public bool Active = true;
            public float Lit = 0.5f;
        }

        /// <summary>
        /// Sets the reveal sound and shading: Text sounds loudest and is brightest, Print is silent
        /// and darkest.
        /// </summary>
        private enum MarkKind
        {
            Decal = 0,
            Print = 1,
            Text = 2,
        }

        /// <summary>
        /// A claimed circle on the map; IsCrowded tests new marks against these.
        /// </summary>
        private struct Taken
        {
            public Vector3 Position;
            public float Radius;
        }
    }
}
