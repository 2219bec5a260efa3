/*
 * Runs a timed red flashlight event and keeps hidden blood sprites that can only be seen during
 * it. Update polls twice a second. Once the local player has been inside the facility for three
 * seconds, BuildMap plants marks at spots taken from AI nodes and the navmesh, one spot per frame;
 * these marks stay until the ship phase or a new seed and level key clears them. TryStart pauses
 * that build, and Run then steps BuildMarks frame by frame to add marks near the player. During
 * the run Run tints and flickers the player's spotlights, switches facility lights off and fades
 * each mark in while it sits inside the flashlight cone with a clear line of sight. Both builders
 * share the mark list, the reserved-area list and the last-decal fields, and Cleanup puts every
 * tinted light and blackout animator back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Logging;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;

namespace ParanoiaMod
{
    /// <summary>The red flashlight event: the flashlight turns red, the facility lights go out,
    /// and blood marks planted around the facility show up in the beam. Marks planted before
    /// the event stay hidden on the walls when it ends and belong to the facility of that day.</summary>
    public class RedLightEvent : MonoBehaviour
    {
        /// <summary>
        /// Used for three things: the reveal sound (Text plays at full volume, Decal at 0.4, Print
        /// plays none), the chance that a mark wakes for an event, and a 10% tone boost for Text.
        /// </summary>
        private enum MarkKind { Decal, Print, Text }

        /// <summary>
        /// One planted sprite with its reveal state. It survives between events, and
        /// BeginEventMarks resets its per-event fields at each start.
        /// </summary>
        private class Mark
        {
            public GameObject Object;
            public SpriteRenderer Sprite;
            public MarkKind Kind;
            public Vector3 Center;
            public Vector3 Normal;
            /// <summary>
            /// Eased from 0 toward the cone target each frame in UpdateMarks; multiplied into the
            /// sprite alpha.
            /// </summary>
            public float Visible;
            /// <summary>
            /// Time (scaled) of the next line-of-sight test; Clear holds the result of the last
            /// test until then.
            /// </summary>
            public float NextCheck;
            /// <summary>
            /// Random offset in 0..2π so marks don't shimmer in step.
            /// </summary>
            public float Phase;
            public bool Clear;
            /// <summary>
            /// Set the first time the mark is revealed in an event, so its sound plays at most once
            /// per event.
            /// </summary>
            public bool Announced;
            /// <summary>
            /// Mirrors whether the renderer is enabled, so an already hidden mark isn't disabled
            /// again every frame.
            /// </summary>
            public bool Shown;
            public float MaxAlpha = 0.9f;
            /// <summary>
            /// Rerolled by BeginEventMarks; an inactive mark is skipped entirely by UpdateMarks for
            /// that event.
            /// </summary>
            public bool Active = true;
            /// <summary>
            /// Brightness factor from how centred and how near the mark is; 0.5 until the mark is
            /// first seen clearly.
            /// </summary>
            public float Lit = 0.5f;
        }

        /// <summary>
        /// A circular area already used by a mark or trail. IsCrowded tests new spots against it so
        /// marks don't pile on each other.
        /// </summary>
        private struct Taken
        {
            public Vector3 Position;
            public float Radius;
        }

        /// <summary>
        /// Strong red with a trace of green and blue. ApplyLights blends each flashlight's colour
        /// toward it.
        /// </summary>
        private static readonly Color Red = new Color(1f, 0.04f, 0.03f);

        /// <summary>
        /// All planted marks, from both the map build and event builds. Their GameObjects are
        /// destroyed only by ClearMap.
        /// </summary>
        private readonly List<Mark> _marks = new List<Mark>();
        private readonly List<Taken> _taken = new List<Taken>();
        /// <summary>
        /// Spotlights currently found on the player. The two dictionaries hold each light's colour
        /// and intensity from the moment it was first found, and are used to restore it.
        /// </summary>
        private readonly List<Light> _lights = new List<Light>();
        private readonly Dictionary<Light, Color> _origColor = new Dictionary<Light, Color>();
        private readonly Dictionary<Light, float> _origIntensity = new Dictionary<Light, float>();
        /// <summary>
        /// Light animators with a bool "on" parameter that the blackout drives. _poweredWas holds
        /// each one's value before the event so it can be restored.
        /// </summary>
        private readonly List<Animator> _powered = new List<Animator>();
        private readonly Dictionary<Animator, bool> _poweredWas = new Dictionary<Animator, bool>();
        /// <summary>
        /// Fallback plain Light components under the dungeon root, disabled directly during the
        /// blackout.
        /// </summary>
        private readonly List<Light> _blackoutLights = new List<Light>();

        private RedLightAudio _audio;
        private BloodAvenger _avenger;
        /// <summary>
        /// Hands the avenger request from TryStart to Run, which reads and clears it on its first
        /// step.
        /// </summary>
        private bool _wantAvenger;
        /// <summary>
        /// 0 = none, 1 = plain event, 2 = event with avenger. OnNewRound can only raise it;
        /// AutoTick clears it after an automatic start succeeds.
        /// </summary>
        private int _plan;
        private Coroutine _routine;
        /// <summary>
        /// Real time the last event ended, or load time. Used for the automatic cooldown.
        /// </summary>
        private float _lastEnd;
        private float _nextAutoRoll;
        private float _nextLightRefresh;
        /// <summary>
        /// Increasing sortingOrder so a later mark draws over an earlier one it overlaps. Reset by
        /// ClearMap.
        /// </summary>
        private int _sortCounter;
        private bool _blackoutOn;

        private Coroutine _mapRoutine;
        /// <summary>
        /// Seed/level key of the current planted map; int.MinValue means none. _mapFailedKey stops
        /// retries on a layout that gave too few spots.
        /// </summary>
        private int _mapKey = int.MinValue;
        private int _mapFailedKey = int.MinValue;
        private bool _mapReady;
        /// <summary>
        /// Switched on after five strict-filter spots found no surface while the map was still
        /// empty. Populate then accepts surfaces whose renderer sits on a parent.
        /// </summary>
        private bool _mapRelaxed;
        private bool _mapErrorLogged;
        private int _mapStrictFails;
        /// <summary>
        /// Next seed to populate. It is kept across PauseMap, so a build interrupted by an event
        /// resumes where it stopped.
        /// </summary>
        private int _mapIndex;
        private int _mapTexts;
        /// <summary>
        /// Spots since the last placed text. A text is tried on every spot once this reaches 4.
        /// </summary>
        private int _sinceText;
        private float _nextMapCheck;
        /// <summary>
        /// Real time the player entered the facility; -1 while outside or on the ship.
        /// </summary>
        private float _insideSince = -1f;
        private List<Vector3> _mapSeeds;
        /// <summary>
        /// Surface filter used by the footprint and drop trails. Whichever builder is running sets
        /// it.
        /// </summary>
        private bool _relaxedSurfaces;
        /// <summary>
        /// Written by each successful PlaceDecal so a hand print can get a slide smear beneath it.
        /// </summary>
        private Vector3 _lastPoint;
        private Vector3 _lastNormal;
        private float _lastSize;

        /// <summary>
        /// True from a successful TryStart until Run's finally block or Abort clears _routine.
        /// </summary>
        public bool IsRunning { get { return _routine != null; } }

        private void Awake()
        {
            // Starting the cooldown clock at load means the first automatic event also has to wait
            // out RedLightCooldown.
            _lastEnd = Time.unscaledTime;
        }

        private void Start()
        {
            StartCoroutine(WarmupLater());
        }

        private void OnDestroy()
        {
            // ClearMap destroys the planted mark objects and stops any map build. Cleanup then
            // restores lights, animators and audio.
            ClearMap();
            Cleanup();
        }

        /// <summary>Sounds and sprites are prepared quietly a few seconds after loading,
        /// so the first red light event does not stutter.</summary>
        private IEnumerator WarmupLater()
        {
            yield return new WaitForSecondsRealtime(8f);
            // Each warmup has its own try, so a failure in one still lets the next run.
            try { RedLightAudio.Prewarm(); } catch (Exception e) { Plugin.Log.LogWarning("Red light audio warmup failed: " + e.Message); }
            try { BloodAvenger.Prewarm(); } catch (Exception e) { Plugin.Log.LogWarning("Blood avenger warmup failed: " + e.Message); }
            // Receives the configured messages as parsed by ParseMessages.
            yield return StartCoroutine(BloodSprites.Warmup(ParseMessages()));
        }

        /// <summary>Called after the blood meter has been ticked, once per frame.</summary>
        public void AutoTick(float meter, bool isAlone, PlayerControllerB local)
        {
            // The cheap flag checks come first. Everything after the timer runs at most once per
            // real second.
            if (!Plugin.RedLightEnabled.Value || !Plugin.RedLightAuto.Value || IsRunning) return;
            if (_plan == 0) return;
            if (Time.unscaledTime < _nextAutoRoll) return;
            // The timer moves on before the meter, alone and cooldown checks. So with a chance of
            // 0.1, an eligible player gets about one start per ten seconds on average.
            _nextAutoRoll = Time.unscaledTime + 1f;
            if (meter < Plugin.RedLightMinMeter.Value) return;
            if (!isAlone) return;
            if (local == null || !local.isInsideFactory) return;
            if (Time.unscaledTime - _lastEnd < Plugin.RedLightCooldown.Value) return;
            if (UnityEngine.Random.value > Plugin.RedLightChance.Value) return;

            // The avenger is used only if the plan asked for it and the avenger is still enabled
            // at start time.
            bool withAvenger = _plan == 2 && Plugin.AvengerEnabled.Value;
            string reason = "auto: meter " + meter.ToString("F0") + ", alone, inside facility, planned " + (withAvenger ? "with avenger" : "plain");
            string error;
            // Only a successful start uses up the plan. A refused start, for example with the
            // flashlight off, leaves it for a later roll.
            if (TryStart(reason, local, out error, withAvenger)) _plan = 0;
        }

        /// <summary>Called once at each new day: decides whether this day gets the red light
        /// event at all and whether it will bring the Bloody Avenger. The rest only waits: the
        /// meter climbing and a quiet moment alone inside the facility.</summary>
        public void OnNewRound()
        {
            // 0 unless the per-round chance hits; a second independent roll then picks 2 (avenger)
            // over 1.
            int roll = 0;
            if (Plugin.RedLightEnabled.Value && Plugin.RedLightAuto.Value
                && UnityEngine.Random.value < Plugin.RedLightChancePerRound.Value)
            {
                roll = Plugin.AvengerEnabled.Value && UnityEngine.Random.value < Plugin.AvengerChance.Value ? 2 : 1;
            }
            int old = _plan;
            // An unused plan carries over and can only be upgraded. Old 1 with roll 2 gives 2; old
            // 2 with roll 1 or 0 stays 2.
            if (roll > _plan) _plan = roll;
            Plugin.Log.LogInfo("Red light plan for this day: " + PlanName(_plan) + (old != 0 ? " (carried over from an earlier day: " + PlanName(old) + ")" : ""));
        }

        private static string PlanName(int plan)
        {
            return plan == 2 ? "event with avenger" : plan == 1 ? "plain event" : "none";
        }

        /// <summary>
        /// Returns false with a short player-facing reason in error, or starts Run and returns
        /// true. withAvenger only counts if the avenger is enabled in config.
        /// </summary>
        public bool TryStart(string reason, PlayerControllerB local, out string error, bool withAvenger = false)
        {
            error = null;
            if (!Plugin.RedLightEnabled.Value) { error = "disabled in config"; return false; }
            if (IsRunning) { error = "already running"; return false; }
            if (local == null || local.gameplayCamera == null) { error = "no active player"; return false; }
            if (!local.isInsideFactory) { error = "go inside the facility first"; return false; }

            // Fills _lights and records their original colours. This has to happen before
            // AnyLightOn, which reads those records.
            RefreshLights(local);
            if (!AnyLightOn())
            {
                // Nothing has been tinted yet, but the records made by RefreshLights are cleared
                // so the next attempt starts fresh.
                Cleanup();
                error = "turn your flashlight on first";
                return false;
            }

            // Stops the map coroutine so it and the event don't add marks at the same time.
            // MapWatch won't restart it while IsRunning is true.
            PauseMap();
            _wantAvenger = withAvenger && Plugin.AvengerEnabled.Value;
            _routine = StartCoroutine(Run(local, reason));
            return true;
        }

        public void Abort()
        {
            // The cooldown stamp happens only when an event was running. Cleanup runs either way.
            if (_routine != null)
            {
                StopCoroutine(_routine);
                _routine = null;
                _lastEnd = Time.unscaledTime;
            }
            Cleanup();
        }

        private IEnumerator Run(PlayerControllerB local, string reason)
        {
            // Min/Max keep the range valid even if the config values are swapped: min 40 and max
            // 25 gives a roll in 25..40.
            float minD = Mathf.Min(Plugin.RedLightMinDuration.Value, Plugin.RedLightMaxDuration.Value);
            float maxD = Mathf.Max(Plugin.RedLightMinDuration.Value, Plugin.RedLightMaxDuration.Value);
            float duration = UnityEngine.Random.Range(minD, maxD);
            // The request is copied and cleared at once, so a later TryStart without the avenger
            // isn't affected.
            bool withAvenger = _wantAvenger;
            _wantAvenger = false;
            if (withAvenger)
            {
                float aMin = Mathf.Min(Plugin.AvengerMinSeconds.Value, Plugin.AvengerMaxSeconds.Value);
                float aMax = Mathf.Max(Plugin.AvengerMinSeconds.Value, Plugin.AvengerMaxSeconds.Value);
                // With the avenger the duration comes from the avenger range instead, but never
                // below 20 s.
                duration = Mathf.Max(20f, UnityEngine.Random.Range(aMin, aMax));
            }
            // Waits one frame before changing anything.
            yield return null;

            Plugin.Log.LogInfo("Red light event started (" + reason + "), duration " + duration.ToString("F0") + "s" + (withAvenger ? ", with the Bloody Avenger." : "."));
            bool natural = false;
            Transform cam = null;
            // A fresh audio object per event. The finally block gives it the natural-end flag and
            // drops it.
            _audio = new RedLightAudio();
            try
            {
                cam = local.gameplayCamera.transform;
                _audio.Begin(local);
                PrepareBlackout();
                bool powerOutAnnounced = false;
                BeginEventMarks();
                // BuildMarks is not started as its own coroutine. It is stepped by hand, one
                // MoveNext per frame in the loop below, so it stops with the event and its
                // exceptions are caught here without ending the event.
                IEnumerator build = BuildMarks(local, cam);
                bool building = true;
                float t = 0f;
                float noLight = 0f;
                bool avengerTried = false;
                bool shortened = false;
                _nextLightRefresh = 0f;

                // The loop ends early on death, round end, leaving the facility or too long
                // without light. natural is true only if t reached duration.
                while (t < duration)
                {
                    if (local == null || local.isPlayerDead || local.gameplayCamera == null) break;
                    StartOfRound round = StartOfRound.Instance;
                    if (round == null || round.inShipPhase)
                    {
                        Plugin.Log.LogInfo("Red light event: round ended, stopping.");
                        break;
                    }
                    if (!local.isInsideFactory)
                    {
                        Plugin.Log.LogInfo("Red light event: the player left the facility, stopping at once.");
                        break;
                    }

                    // t advances with scaled frame time, while the light refresh and cooldown use
                    // unscaled time.
                    float dt = Time.deltaTime;
                    t += dt;

                    if (building)
                    {
                        try
                        {
                            building = build.MoveNext();
                        }
                        catch (Exception e)
                        {
                            // A failing builder stops adding marks, but the event goes on with the
                            // marks already placed.
                            building = false;
                            Plugin.Log.LogError("Red light: placing marks failed: " + e);
                        }
                    }

                    if (Time.unscaledTime >= _nextLightRefresh)
                    {
                        // Re-scans every 0.25 s so switching, dropping or swapping the flashlight
                        // is picked up. Lights that are gone get their own look back inside
                        // RefreshLights.
                        _nextLightRefresh = Time.unscaledTime + 0.25f;
                        RefreshLights(local);
                    }
                    bool flashOn = AnyLightOn();
                    // Counts seconds of continuous darkness and resets as soon as any light is on.
                    noLight = flashOn ? 0f : noLight + dt;
                    // Grace before ending: 2 s normally, 14 s while an avenger exists.
                    float graceLimit = _avenger != null ? 14f : 2f;
                    if (noLight > graceLimit)
                    {
                        Plugin.Log.LogInfo("Red light event: flashlight was off for " + graceLimit.ToString("F0") + "s, ending early.");
                        break;
                    }

                    float flicker = Flicker(t, duration);

                    if (withAvenger)
                    {
                        // The spawn is tried once only, no earlier than 3 s in, and only with a
                        // light on.
                        if (_avenger == null && !avengerTried && t >= 3f && flashOn)
                        {
                            avengerTried = true;
                            _avenger = new BloodAvenger();
                            string why;
                            if (!_avenger.TrySpawn(local, cam, out why))
                            {
                                Plugin.Log.LogInfo("Blood avenger not spawned: " + why);
                                ParanoiaDirector.Tip("Paranoia", "Avenger: " + why);
                                _avenger.Dispose();
                                _avenger = null;
                                // After a failed spawn the event switches to a plain-event length,
                                // but lasts at least 6 s more. At t = 3.2, a roll of 25 gives 25;
                                // a roll of 5 gives 9.2.
                                duration = Mathf.Max(t + 6f, UnityEngine.Random.Range(minD, maxD));
                            }
                        }
                        if (_avenger != null)
                        {
                            _avenger.Tick(dt, local, cam, t, duration, flicker, flashOn);
                            if (_avenger.Finished && !shortened)
                            {
                                shortened = true;
                                // When the avenger finishes, the event ends within 3.5 s.
                                // shortened makes this happen once, and Min never lengthens an
                                // event.
                                duration = Mathf.Min(duration, t + 3.5f);
                            }
                        }
                    }

                    // The avenger can scale the red light through LightFactor. Without one the
                    // factor is 1.
                    float lightFactor = _avenger != null ? _avenger.LightFactor : 1f;
                    // Ramps in over the first 1.2 s and out over the last 1.5 s. With duration 30:
                    // t = 0.6 gives 0.5, and t = 29.4 gives 0.4.
                    float fade = Mathf.Clamp01(t / 1.2f) * Mathf.Clamp01((duration - t) / 1.5f);
                    // master is 0 whenever no light is on, so every mark fades out with the
                    // flashlight.
                    float master = flashOn ? fade * lightFactor : 0f;
                    bool dark = !PowerOn(t, duration);
                    // The power-out sound plays once per event, at the first switch to dark, and
                    // only if there are animators or lights to turn off.
                    if (dark && !_blackoutOn && !powerOutAnnounced && _powered.Count + _blackoutLights.Count > 0)
                    {
                        powerOutAnnounced = true;
                        if (_audio != null) _audio.OnPowerOut();
                    }
                    SetBlackout(dark);
                    // The colour blend follows fade even with the flashlight off. Intensity is
                    // multiplied by flicker scaled by the avenger factor.
                    ApplyLights(fade, flicker * lightFactor);
                    UpdateMarks(cam, master, dt);
                    if (_audio != null) _audio.Tick(t, duration, master, flicker, local, cam);
                    yield return null;
                }
                // A break leaves t below duration, so only a full run counts as natural.
                natural = t >= duration;
            }
            finally
            {
                // Runs however the loop ends: the audio gets its ending, lights and marks are
                // restored, and the cooldown stamp is set.
                if (_audio != null)
                {
                    _audio.Finish(natural, local, cam);
                    _audio = null;
                }
                Cleanup();
                _lastEnd = Time.unscaledTime;
                _routine = null;
                Plugin.Log.LogInfo("Red light event finished.");
            }
        }

        /// <summary>
        /// Returns an intensity multiplier. Within 1.5 s of the start or end it is fast noise
        /// switching between 1 and 0.15. Otherwise it is slower noise that dips briefly to 0.35.
        /// </summary>
        private static float Flicker(float t, float duration)
        {
            if (Mathf.Min(t, duration - t) < 1.5f)
            {
                return Mathf.PerlinNoise(t * 25f, 0.3f) > 0.35f ? 1f : 0.15f;
            }
            return Mathf.PerlinNoise(t * 4f, 7.1f) > 0.12f ? 1f : 0.35f;
        }

        private static void AddUnique(List<Light> list, Light light)
        {
            if (light != null && !list.Contains(light)) list.Add(light);
        }

        /// <summary>
        /// Collects every spotlight under the player, inactive ones included, plus the bulb fields
        /// and child spotlights of a held object whose type name contains "Flashlight". AddUnique
        /// keeps each light once.
        /// </summary>
        private void RefreshLights(PlayerControllerB local)
        {
            List<Light> found = new List<Light>();
            Light[] all = local.GetComponentsInChildren<Light>(true);
            for (int i = 0; i < all.Length; i++)
            {
                if (all[i] != null && all[i].type == LightType.Spot) AddUnique(found, all[i]);
            }
            Component obj = GameReflection.Get(local, "currentlyHeldObjectServer") as Component;
            if (obj != null && obj.GetType().Name.IndexOf("Flashlight", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                AddUnique(found, GameReflection.Get(obj, "flashlightBulb") as Light);
                AddUnique(found, GameReflection.Get(obj, "flashlightBulbGlow") as Light);
                Light[] inObj = obj.GetComponentsInChildren<Light>(true);
                for (int i = 0; i < inObj.Length; i++)
                {
                    if (inObj[i] != null && inObj[i].type == LightType.Spot) AddUnique(found, inObj[i]);
                }
            }

            // Lights that are not in use any more: give them back their original look.
            List<Light> dropped = new List<Light>();
            // The dropped lights are collected first because _origColor can't be changed while it
            // is being enumerated.
            foreach (KeyValuePair<Light, Color> kv in _origColor)
            {
                if (!found.Contains(kv.Key)) dropped.Add(kv.Key);
            }
            for (int i = 0; i < dropped.Count; i++)
            {
                Light light = dropped[i];
                // A destroyed light can't be restored, but its entries are still removed below.
                if (light != null)
                {
                    light.color = _origColor[light];
                    float intensity;
                    if (_origIntensity.TryGetValue(light, out intensity)) light.intensity = intensity;
                }
                _origColor.Remove(light);
                _origIntensity.Remove(light);
            }

            _lights.Clear();
            for (int i = 0; i < found.Count; i++)
            {
                Light light = found[i];
                _lights.Add(light);
                // The original is recorded only the first time a light is seen, so a colour
                // already tinted by ApplyLights is never stored as the original.
                if (!_origColor.ContainsKey(light))
                {
                    _origColor[light] = light.color;
                    _origIntensity[light] = light.intensity;
                }
            }
        }

        /// <summary>
        /// Judges each light by its recorded original intensity, not its current one, because
        /// ApplyLights may have flickered it down. A light counts as on when it is enabled, active
        /// in the hierarchy and above 0.01.
        /// </summary>
        private bool AnyLightOn()
        {
            for (int i = 0; i < _lights.Count; i++)
            {
                Light light = _lights[i];
                if (light == null) continue;
                float orig;
                if (!_origIntensity.TryGetValue(light, out orig)) orig = light.intensity;
                if (light.enabled && light.gameObject.activeInHierarchy && orig > 0.01f) return true;
            }
            return false;
        }

        /// <summary>
        /// master 0 leaves a light at its original look; master 1 makes it full red at its original
        /// intensity times flicker. With origI 2 and flicker 0.35: master 1 gives 0.7, master 0.5
        /// gives 1.35.
        /// </summary>
        private void ApplyLights(float master, float flicker)
        {
            for (int i = 0; i < _lights.Count; i++)
            {
                Light light = _lights[i];
                if (light == null) continue;
                Color origC;
                float origI;
                // Lights without a recorded original are left alone.
                if (!_origColor.TryGetValue(light, out origC) || !_origIntensity.TryGetValue(light, out origI)) continue;
                light.color = Color.Lerp(origC, Red, master);
                light.intensity = Mathf.Lerp(origI, origI * flicker, master);
            }
        }

        private void Update()
        {
            // The map watcher runs at most twice per real second.
            if (Time.unscaledTime < _nextMapCheck) return;
            _nextMapCheck = Time.unscaledTime + 0.5f;
            try
            {
                MapWatch();
            }
            catch (Exception e)
            {
                // Only the first failure is logged, so a broken watcher doesn't flood the log
                // every half second.
                if (!_mapErrorLogged) Plugin.Log.LogError("Red light map watcher failed: " + e);
                _mapErrorLogged = true;
            }
        }

        private void MapWatch()
        {
            GameNetworkManager net = GameNetworkManager.Instance;
            PlayerControllerB local = net != null ? net.localPlayerController : null;
            StartOfRound round = StartOfRound.Instance;
            if (round == null || local == null) return;

            if (round.inShipPhase)
            {
                // On the ship the inside timer resets, and the map is cleared unless an event is
                // running. The key resets so the next landing counts as a new map.
                _insideSince = -1f;
                if (!IsRunning && (_marks.Count > 0 || _mapSeeds != null)) ClearMap();
                _mapKey = int.MinValue;
                return;
            }

            // Combines the map seed and level ID into one key. For example, seed 100 on level 3
            // gives 3103.
            int key = GameReflection.GetInt(round, "randomMapSeed", 0) * 31 + GameReflection.GetInt(round, "currentLevelID", 0);
            if (key != _mapKey)
            {
                // A new map during an event is handled on a later check, once the event has ended.
                if (IsRunning) return;
                ClearMap();
                // Only now does the new key become current, after the old marks are gone.
                _mapKey = key;
            }

            if (!Plugin.RedLightEnabled.Value || !Plugin.RedLightMap.Value) return;
            // No new build while a map is finished, a build is running, an event is running or
            // this key already failed.
            if (_mapReady || _mapRoutine != null || IsRunning) return;
            if (_mapFailedKey == key) return;
            if (local.isPlayerDead || !local.isPlayerControlled) return;
            if (!local.isInsideFactory) { _insideSince = -1f; return; }
            if (_insideSince < 0f) _insideSince = Time.unscaledTime;
            // The player must stay inside for 3 s; leaving resets the timer.
            if (Time.unscaledTime - _insideSince < 3f) return;

            _mapRoutine = StartCoroutine(BuildMap(key));
        }

        /// <summary>Stops building the map when the event is about to start: the seeds that
        /// have not been checked yet are done later, from where it stopped.</summary>
        private void PauseMap()
        {
            if (_mapRoutine != null)
            {
                // _mapIndex and _mapSeeds are left untouched so a later BuildMap resumes from
                // them.
                StopCoroutine(_mapRoutine);
                _mapRoutine = null;
            }
        }

        /// <summary>
        /// Destroys every mark and resets all map progress, so the next BuildMap collects new
        /// seeds.
        /// </summary>
        private void ClearMap()
        {
            PauseMap();
            for (int i = 0; i < _marks.Count; i++)
            {
                if (_marks[i].Object != null) Destroy(_marks[i].Object);
            }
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
            // The failure record is cleared as well, so a layout that failed can be tried again
            // after a clear.
            _mapFailedKey = int.MinValue;
        }

        /// <summary>The map is planted in small steps, one spot per frame, once the player has
        /// been inside for a moment, so nothing freezes. It belongs to the facility of that day
        /// and is renewed only when a new facility is generated.</summary>
        private IEnumerator BuildMap(int key)
        {
            // Waits one frame before the heavy seed collection.
            yield return null;

            int mask = SurfaceMask();
            float density = Mathf.Clamp(Plugin.RedLightDensity.Value, 0.2f, 3f);

            // Seeds are collected only when none exist for this map. A resume after PauseMap keeps
            // both seeds and index.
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

            // With fewer than 6 spots the key is marked failed, so MapWatch doesn't retry this
            // layout.
            if (_mapSeeds.Count < 6)
            {
                Plugin.Log.LogWarning("Red light map: facility layout not found, blood will only appear around you during the event.");
                _mapFailedKey = key;
                _mapRoutine = null;
                yield break;
            }

            string[] messages = ParseMessages();
            while (_mapIndex < _mapSeeds.Count)
            {
                StartOfRound round = StartOfRound.Instance;
                // Stops when the round ends or the map changes. Clearing _mapRoutine lets MapWatch
                // start a new build.
                if (round == null || round.inShipPhase || key != _mapKey)
                {
                    _mapRoutine = null;
                    yield break;
                }
                // One spot per frame. SafePopulate catches errors so one bad spot doesn't end the
                // build.
                SafePopulate(_mapIndex, mask, density, messages);
                _mapIndex++;
                yield return null;
            }

            // Set only after every seed has been handled. MapWatch then starts no further build
            // for this key.
            _mapReady = true;
            _mapRoutine = null;
            Plugin.Log.LogInfo("Red light map ready: " + _marks.Count + " hidden marks, " + _mapTexts + " of them texts. They appear only during the red flashlight event.");
        }

        private string SafeCollectSeeds(List<Vector3> result, float density)
        {
            try
            {
                return CollectSeeds(result, density);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Red light map: collecting spots failed: " + e);
                return "error";
            }
        }

        private static GameObject[] FindNodes()
        {
            // RoundManager's inside-node list is used when it has at least 8 entries. Otherwise
            // nodes are looked up by tag.
            GameObject[] nodes = GameReflection.Get(RoundManager.Instance, "insideAINodes") as GameObject[];
            if (nodes != null && nodes.Length >= 8) return nodes;
            try
            {
                nodes = GameObject.FindGameObjectsWithTag("AINode");
            }
            catch
            {
                nodes = null;
            }
            return nodes;
        }

        private static bool TooClose(List<Vector3> list, Vector3 p, float minSqr)
        {
            for (int i = 0; i < list.Count; i++)
            {
                if ((list[i] - p).sqrMagnitude < minSqr) return true;
            }
            return false;
        }

        /// <summary>
        /// In-place Fisher–Yates shuffle. The int Range upper bound is exclusive, so j runs from 0
        /// to i.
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

        private string CollectSeeds(List<Vector3> result, float density)
        {
            GameObject[] nodes = FindNodes();
            // Fewer than 8 nodes gives no seeds, and BuildMap then records the failure.
            if (nodes == null || nodes.Length < 8) return "no AI nodes found";
            List<Vector3> raw = new List<Vector3>(nodes.Length);
            for (int i = 0; i < nodes.Length; i++)
            {
                if (nodes[i] != null && nodes[i].activeInHierarchy) raw.Add(nodes[i].transform.position);
            }
            if (raw.Count < 8) return "too few AI nodes";

            // With density 1: spacing 7 m and target 110. With density 3: spacing about 4.04 m and
            // target 330. With density 0.2: spacing clamps to 14 m and 22 rises to 30.
            float spacing = Mathf.Clamp(7f / Mathf.Sqrt(density), 4f, 14f);
            float minSqr = spacing * spacing;
            int target = Mathf.Clamp(Mathf.RoundToInt(110f * density), 30, 400);

            // Shuffling first changes which nodes win the spacing test on every build.
            Shuffle(raw);
            for (int i = 0; i < raw.Count && result.Count < target; i++)
            {
                if (!TooClose(result, raw[i], minSqr)) result.Add(raw[i]);
            }
            int fromNodes = result.Count;

            // Fill in between the nodes so that the map can reach dead ends as well.
            if (result.Count < target)
            {
                // A box around all active nodes, grown by 6 m in size, bounds the random navmesh
                // guesses.
                Bounds box = new Bounds(raw[0], Vector3.zero);
                for (int i = 1; i < raw.Count; i++) box.Encapsulate(raw[i]);
                box.Expand(6f);
                // Up to 600 guesses, each snapped to the navmesh within 3 m. A guess is kept only
                // if it passes the spacing test and lies within 12 m (144 = 12²) of some node.
                for (int attempts = 0; attempts < 600 && result.Count < target; attempts++)
                {
                    Vector3 guess = new Vector3(
                        UnityEngine.Random.Range(box.min.x, box.max.x),
                        UnityEngine.Random.Range(box.min.y, box.max.y),
                        UnityEngine.Random.Range(box.min.z, box.max.z));
                    NavMeshHit hit;
                    if (!NavMesh.SamplePosition(guess, out hit, 3f, NavMesh.AllAreas)) continue;
                    if (TooClose(result, hit.position, minSqr)) continue;
                    bool near = false;
                    for (int i = 0; i < raw.Count; i++)
                    {
                        if ((raw[i] - hit.position).sqrMagnitude < 144f) { near = true; break; }
                    }
                    if (near) result.Add(hit.position);
                }
            }

            // Shuffled again so the build doesn't plant spots in node order.
            Shuffle(result);
            return fromNodes + " from AI nodes, " + (result.Count - fromNodes) + " from the navmesh, spacing " + spacing.ToString("F1") + " m";
        }

        private void SafePopulate(int index, int mask, float density, string[] messages)
        {
            try
            {
                Populate(index, mask, density, messages);
            }
            catch (Exception e)
            {
                if (!_mapErrorLogged) Plugin.Log.LogError("Red light map: placing marks at a spot failed: " + e);
                _mapErrorLogged = true;
            }
        }

        private void Populate(int index, int mask, float density, string[] messages)
        {
            Vector3 seed = _mapSeeds[index];
            // Surfaces are searched from eye height, 1.5 m above the spot.
            Vector3 eye = seed + Vector3.up * 1.5f;
            float floorY = seed.y;
            _relaxedSurfaces = _mapRelaxed;

            List<RaycastHit> walls = new List<RaycastHit>();
            List<RaycastHit> floors = new List<RaycastHit>();
            CollectSurfaces(eye, floorY, mask, walls, floors, !_mapRelaxed);
            // Strict misses are counted only while the map has no marks at all. The counter is not
            // reset until ClearMap, so the fifth such spot switches to relaxed.
            if (!_mapRelaxed && walls.Count == 0 && floors.Count == 0 && _marks.Count == 0)
            {
                _mapStrictFails++;
                if (_mapStrictFails >= 5)
                {
                    _mapRelaxed = true;
                    Plugin.Log.LogInfo("Red light map: strict surface filter found nothing, using relaxed filter.");
                }
            }

            // 2 to 4 marks scaled by density. A failed placement gets one more random roll, which
            // may pick a different kind.
            int many = Count(2, 4, density);
            for (int i = 0; i < many; i++)
            {
                // A lead of -0.7 lowers each minimum distance; a wall splatter may then sit from
                // 1.8 m. The maximum reach here is 18–21 m.
                if (!PlaceRandom(walls, floors, eye, mask, -0.7f))
                {
                    PlaceRandom(walls, floors, eye, mask, -0.7f);
                }
            }

            // About a third of spots also get a footprint trail toward a neighbour.
            if (UnityEngine.Random.value < 0.35f) TrailToNeighbor(index, mask);

            _sinceText++;
            // The counter keeps rising while texts fail, so every following spot with walls tries
            // again until one succeeds.
            if (_sinceText >= 4 && walls.Count > 0)
            {
                if (PlaceText(walls, eye, mask, floorY, messages[UnityEngine.Random.Range(0, messages.Length)]))
                {
                    _sinceText = 0;
                    _mapTexts++;
                }
            }
        }

        /// <summary>Lays footprints on the floor from one spot toward a nearby one, so the
        /// player can reach a hidden mark by following a trail.</summary>
        private void TrailToNeighbor(int index, int mask)
        {
            // Chooses uniformly among seeds 4 m to 16 m away (16 = 4², 256 = 16²). Each qualifying
            // seed replaces the choice with chance 1/seen.
            Vector3 from = _mapSeeds[index];
            int best = -1;
            int seen = 0;
            for (int j = 0; j < _mapSeeds.Count; j++)
            {
                if (j == index) continue;
                float dist = (_mapSeeds[j] - from).sqrMagnitude;
                if (dist < 16f || dist > 16f * 16f) continue;
                // Pick one of the nearby seeds at random.
                seen++;
                if (UnityEngine.Random.Range(0, seen) == 0) best = j;
            }
            if (best < 0) return;
            Vector3 dir = _mapSeeds[best] - from;
            dir.y = 0f;
            // Seeds almost straight above or below each other give no usable walking direction.
            if (dir.sqrMagnitude < 1f) return;
            dir.Normalize();

            RaycastHit start;
            // The trail start must be a flat, rendered, non-actor floor within 2.5 m below a point
            // 1 m above the seed.
            if (!Physics.Raycast(from + Vector3.up * 1f, Vector3.down, out start, 2.5f, mask, QueryTriggerInteraction.Ignore)) return;
            if (start.normal.y < 0.92f || IsActor(start.collider) || !IsRenderedSurface(start.collider, _relaxedSurfaces)) return;
            if (IsCrowded(start.point, 1.2f)) return;

            PlaceFootTrailAt(start, dir, mask);
        }

        private void BeginEventMarks()
        {
            for (int i = 0; i < _marks.Count; i++)
            {
                Mark m = _marks[i];
                // Some of the marks sleep through this event: every run is a little different.
                float chance = m.Kind == MarkKind.Text ? 0.85f : 0.7f;
                // Texts wake with chance 0.85 and other marks with 0.7. The reveal state below
                // starts fresh for each event.
                m.Active = UnityEngine.Random.value < chance;
                m.Visible = 0f;
                m.Announced = false;
                m.NextCheck = 0f;
                m.Lit = 0.5f;
            }
        }

        /// <summary>
        /// Hides renderers without destroying anything, so planted marks survive for later events.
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

        private static int Count(int min, int max, float density)
        {
            // Draws a whole number from min to max inclusive, scales it by density and rounds.
            // Count(2, 4, 0.7) with a draw of 4 gives 2.8, which rounds to 3.
            return Mathf.Max(0, Mathf.RoundToInt(UnityEngine.Random.Range(min, max + 1) * density));
        }

        /// <summary>Adds marks around the player during the event: the more marks are already
        /// planted within reach, the fewer are added.</summary>
        private IEnumerator BuildMarks(PlayerControllerB local, Transform cam)
        {
            // Starts with the strict filter; the relaxed fallback below may switch it.
            _relaxedSurfaces = false;
            int mask = SurfaceMask();
            Vector3 eye = cam.position;
            float floorY = local.transform.position.y;
            float density = Mathf.Clamp(Plugin.RedLightDensity.Value, 0.2f, 3f);

            // Counts existing marks within 12 m of the camera.
            int near = 0; // marks already planted around you
            for (int i = 0; i < _marks.Count; i++)
            {
                if (_marks[i].Object != null && (_marks[i].Center - eye).sqrMagnitude < 12f * 12f) near++;
            }
            // Six marks nearby gives quota 0.5 and halves density. Eleven gives about 0.083, below
            // 0.15, so nothing is added.
            float quota = Mathf.Clamp01(1f - near / 12f);
            if (quota < 0.15f)
            {
                Plugin.Log.LogInfo("Red light: " + near + " marks already around you, nothing to add.");
                yield break;
            }
            density *= quota;

            int before = _marks.Count;
            List<RaycastHit> walls = new List<RaycastHit>();
            List<RaycastHit> floors = new List<RaycastHit>();
            CollectSurfaces(eye, floorY, mask, walls, floors, true);
            // The strict filter (renderer on the surface itself) may find too little:
            // retry with the relaxed filter.
            if (walls.Count < 4 || floors.Count < 4)
            {
                // The relaxed retry runs when either list has fewer than 4 hits. Both lists are
                // rebuilt from scratch.
                walls.Clear();
                floors.Clear();
                CollectSurfaces(eye, floorY, mask, walls, floors, false);
                _relaxedSurfaces = true;
                Plugin.Log.LogInfo("Red light: strict surface filter found too little, using relaxed filter.");
            }
            Plugin.Log.LogInfo("Red light: found " + walls.Count + " wall and " + floors.Count + " floor surfaces around you.");
            // Each yield ends this frame's MoveNext in Run, so the ray casting and placement are
            // spread over frames.
            yield return null;

            string[] messages = ParseMessages();

            // Texts first, so that the other marks cannot take the whole wall.
            int texts = Count(2, 3, density);
            // Each text gets its own frame because PlaceText can run many FitRect grids.
            for (int i = 0; i < texts; i++)
            {
                PlaceText(walls, eye, mask, floorY, messages[UnityEngine.Random.Range(0, messages.Length)]);
                yield return null;
            }

            // Wall marks stay 1.5–2 m to 11–12 m from the eye.
            int wallSplats = Count(3, 5, density);
            for (int i = 0; i < wallSplats; i++)
                PlaceDecal(walls, eye, mask, BloodKind.Splatter, 0.7f, 1.4f, true, 0.95f, 1.5f, 12f);

            yield return null;
            int walls2 = Count(1, 2, density);
            for (int i = 0; i < walls2; i++)
                PlaceDecal(walls, eye, mask, BloodKind.Spray, 1.0f, 1.8f, true, 0.90f, 2.0f, 12f);

            yield return null;
            int hands = Count(2, 4, density);
            for (int i = 0; i < hands; i++)
            {
                // A hand print gets a slide smear below it 55% of the time. The smear uses the
                // position PlaceDecal just stored.
                if (PlaceDecal(walls, eye, mask, BloodKind.Hand, 0.36f, 0.52f, true, 0.95f, 1.5f, 11f))
                {
                    if (UnityEngine.Random.value < 0.55f) PlaceSlide(_lastPoint, _lastNormal, _lastSize, mask);
                }
            }

            yield return null;
            int wallDrips = Count(1, 3, density);
            for (int i = 0; i < wallDrips; i++) PlaceDecal(walls, eye, mask, BloodKind.Drips, 0.8f, 1.5f, true, 0.90f, 1.5f, 11f);

            yield return null;
            int floor1 = Count(2, 3, density);
            for (int i = 0; i < floor1; i++)
                PlaceDecal(floors, eye, mask, BloodKind.Splatter, 0.6f, 1.1f, false, 0.95f, 2.0f, 11f);

            yield return null;
            int floor2 = Count(1, 2, density);
            for (int i = 0; i < floor2; i++) PlaceDecal(floors, eye, mask, BloodKind.Pool, 0.7f, 1.3f, false, 0.95f, 2.0f, 11f);

            yield return null;
            int dragCount = Count(1, 2, density);
            for (int i = 0; i < dragCount; i++) PlaceDrag(floors, eye, mask);

            yield return null;
            int footCount = Count(1, 2, density);
            for (int i = 0; i < footCount; i++)
            {
                PlaceFootTrail(floors, eye, mask);
                yield return null;
            }

            int dropCount = Count(1, 2, density);
            for (int i = 0; i < dropCount; i++)
            {
                PlaceDropTrail(floors, eye, mask);
                yield return null;
            }

            // The difference in count includes every print and drop of the trails.
            Plugin.Log.LogInfo("Red light: added " + (_marks.Count - before) + " marks around you (" + near + " were already there).");
        }

        private bool PlaceRandom(List<RaycastHit> walls, List<RaycastHit> floors, Vector3 eye, int mask, float lead)
        {
            int before = _marks.Count;
            // One roll picks the kind: 20% wall splatter, 8% spray, 12% hand, 10% drips, 12% floor
            // splatter, 6% pool, 7% drag, 13% footprints and 12% drops.
            float roll = UnityEngine.Random.value;
            if (roll < 0.20f) PlaceDecal(walls, eye, mask, BloodKind.Splatter, 0.7f, 1.4f, true, 0.95f, 2.5f + lead, 21f);
            else if (roll < 0.28f) PlaceDecal(walls, eye, mask, BloodKind.Spray, 1.0f, 1.8f, true, 0.90f, 2.5f + lead, 21f);
            else if (roll < 0.40f)
            {
                if (PlaceDecal(walls, eye, mask, BloodKind.Hand, 0.36f, 0.52f, true, 0.95f, 2.0f + lead, 18f) && UnityEngine.Random.value < 0.55f)
                    PlaceSlide(_lastPoint, _lastNormal, _lastSize, mask);
            }
            else if (roll < 0.50f) PlaceDecal(walls, eye, mask, BloodKind.Drips, 0.8f, 1.5f, true, 0.90f, 2.5f + lead, 21f);
            else if (roll < 0.62f) PlaceDecal(floors, eye, mask, BloodKind.Splatter, 0.6f, 1.1f, false, 0.95f, 2.5f + lead, 19f);
            else if (roll < 0.68f) PlaceDecal(floors, eye, mask, BloodKind.Pool, 0.7f, 1.3f, false, 0.95f, 2.5f + lead, 19f);
            else if (roll < 0.75f) PlaceDrag(floors, eye, mask, 3f + lead, 18f);
            else if (roll < 0.88f) PlaceFootTrail(floors, eye, mask, 3f + lead, 18f);
            else PlaceDropTrail(floors, eye, mask, 2.5f + lead, 18f);
            // Success means the mark list grew, so a trail counts if it placed even one print.
            return _marks.Count > before;
        }

        private void PrepareBlackout()
        {
            // Lists are emptied even when blackout is off in config, so SetBlackout then has
            // nothing to change.
            _powered.Clear();
            _poweredWas.Clear();
            _blackoutLights.Clear();
            _blackoutOn = false;
            if (!Plugin.RedLightBlackout.Value) return;

            RoundManager round = RoundManager.Instance;
            if (round == null) return;

            // The cache is keyed by controller, so each controller's parameters are scanned once.
            Dictionary<RuntimeAnimatorController, bool> cache = new Dictionary<RuntimeAnimatorController, bool>();
            System.Collections.IEnumerable animators = GameReflection.Get(round, "allPoweredLightsAnimators") as System.Collections.IEnumerable;
            if (animators != null)
            {
                foreach (object o in animators)
                {
                    Animator animator = o as Animator;
                    if (animator == null || !animator.isActiveAndEnabled) continue;
                    // Duplicate animators in the game list are taken once.
                    if (_poweredWas.ContainsKey(animator)) continue;
                    if (!HasOnParameter(animator, cache)) continue;
                    _powered.Add(animator);
                    // Records the current "on" value so the end of the blackout returns the
                    // animator to it.
                    _poweredWas[animator] = animator.GetBool("on");
                }
            }

            // Fewer than 5 animators adds a plain-light fallback under the dungeon root. Any
            // animators already found are still used.
            if (_powered.Count < 5)
            {
                GameObject genRoot = GameReflection.Get(GameReflection.Get(GameReflection.Get(round, "dungeonGenerator"), "Generator"), "Root") as GameObject;
                if (genRoot != null)
                {
                    Light[] lights = genRoot.GetComponentsInChildren<Light>(false);
                    for (int i = 0; i < lights.Length; i++)
                    {
                        Light light = lights[i];
                        // Skips disabled lights, directional lights and those at 0.01 intensity or
                        // below.
                        if (light == null || !light.enabled || light.type == LightType.Directional || light.intensity <= 0.01f) continue;
                        _blackoutLights.Add(light);
                    }
                }
            }

            Plugin.Log.LogInfo("Red light: blackout prepared, " + _powered.Count + " light animators and " + _blackoutLights.Count + " plain lights.");
        }

        private static bool HasOnParameter(Animator animator, Dictionary<RuntimeAnimatorController, bool> cache)
        {
            RuntimeAnimatorController ctrl = animator.runtimeAnimatorController;
            if (ctrl == null) return false;
            bool result;
            if (cache.TryGetValue(ctrl, out result)) return result;
            result = false;
            AnimatorControllerParameter[] parameters = animator.parameters;
            for (int i = 0; i < parameters.Length; i++)
            {
                // Only a bool parameter named exactly "on" counts. A false result is cached too.
                if (parameters[i].type == AnimatorControllerParameterType.Bool && parameters[i].name == "on") result = true;
            }
            cache[ctrl] = result;
            return result;
        }

        /// <summary>The lights stay on for a moment, flicker, go out, and come back in short
        /// flickers at the end of the event.</summary>
        private static bool PowerOn(float t, float duration)
        {
            // On for 0.9 s, then noisy flicker until 2.4 s, then dark until the last 1.8 s, where
            // it flickers back. With duration 30 it stays dark from 2.4 s to 28.2 s.
            if (t < 0.9f) return true;
            if (t < 2.4f) return Mathf.PerlinNoise(t * 16f, 9.7f) > 0.55f;
            if (duration - t > 1.8f) return false;
            return Mathf.PerlinNoise(t * 16f, 4.2f) > 0.5f;
        }

        private void SetBlackout(bool dark)
        {
            // Acts only on a change, so calling it every frame costs nothing while the state
            // holds.
            if (dark == _blackoutOn) return;
            _blackoutOn = dark;
            for (int i = 0; i < _powered.Count; i++)
            {
                Animator animator = _powered[i];
                if (animator == null || !animator.isActiveAndEnabled) continue;
                bool normal;
                // An animator without a record is switched back to on.
                if (!_poweredWas.TryGetValue(animator, out normal)) normal = true;
                animator.SetBool("on", dark ? false : normal);
            }
            for (int i = 0; i < _blackoutLights.Count; i++)
            {
                // Plain lights are simply re-enabled at the end of the blackout.
                if (_blackoutLights[i] != null) _blackoutLights[i].enabled = !dark;
            }
        }

        private static void CollectSurfaces(Vector3 eye, float floorY, int mask, List<RaycastHit> walls, List<RaycastHit> floors, bool requireRenderer)
        {
            // Walls: rays close to the horizontal.
            for (int attempts = 0; attempts < 100; attempts++)
            {
                // 100 wall rays. A positive Euler X pitch tilts forward downward, so these run
                // from 12° up to 22° down, reaching 14 m.
                float yaw = UnityEngine.Random.Range(0f, 360f);
                float pitch = UnityEngine.Random.Range(-12f, 22f);
                Vector3 dir = Quaternion.Euler(pitch, yaw, 0f) * Vector3.forward;
                RaycastHit hit;
                if (!Physics.Raycast(eye, dir, out hit, 14f, mask, QueryTriggerInteraction.Ignore)) continue;
                if (IsActor(hit.collider) || !IsRenderedSurface(hit.collider, !requireRenderer)) continue;
                // Walls need a nearly vertical normal, with |y| below 0.25, and a hit at least 0.3
                // m above the floor height.
                if (Mathf.Abs(hit.normal.y) >= 0.25f) continue;
                if (hit.point.y <= floorY + 0.3f) continue;
                walls.Add(hit);
            }
            // Floors: rays pointing downward.
            for (int attempts = 0; attempts < 100; attempts++)
            {
                float yaw = UnityEngine.Random.Range(0f, 360f);
                // 100 floor rays pitched 7°–38° downward, reaching 15 m. Hits need normal.y above
                // 0.92, roughly within 23° of flat.
                float pitch = UnityEngine.Random.Range(7f, 38f);
                Vector3 dir = Quaternion.Euler(pitch, yaw, 0f) * Vector3.forward;
                RaycastHit hit;
                if (!Physics.Raycast(eye, dir, out hit, 15f, mask, QueryTriggerInteraction.Ignore)) continue;
                if (IsActor(hit.collider) || !IsRenderedSurface(hit.collider, !requireRenderer)) continue;
                if (hit.normal.y <= 0.92f) continue;
                floors.Add(hit);
            }
        }

        /// <summary>Checks that a mark fits flat against the surface: first against bumps and
        /// edges (a cheap way to tell the edge of the decal from a flat surface), then that the
        /// surface in front is at the same distance (a poster pasted on top of a wall has its
        /// own depth, so the decal would end up in the middle of the air).</summary>
        /// <param name="minPass">Least share of the checks that have to see the surface: walls
        /// sometimes find a hole or a mesh border with their extreme rays.</param>
        /// <param name="tolerance">Allowed difference in distance: floors may move with slopes.</param>
        private static bool FitRect(Vector3 point, Vector3 normal, Quaternion rot, float halfW, float halfH, int mask, float minPass, float tolerance)
        {
            Vector3 right = rot * Vector3.right;
            Vector3 up = rot * Vector3.up;
            // Samples sit about 0.18 m apart, with 3 to 9 per axis. halfW 0.3 and halfH 0.1 give a
            // 5×3 grid of 15 samples; at minPass 0.86, 13 must pass, so 2 fails are allowed.
            int gridX = Mathf.Clamp(Mathf.CeilToInt(halfW * 2f / 0.18f) + 1, 3, 9);
            int gridY = Mathf.Clamp(Mathf.CeilToInt(halfH * 2f / 0.18f) + 1, 3, 9);
            int total = gridX * gridY;
            int allowedFails = total - Mathf.CeilToInt(total * minPass);
            int fails = 0;
            for (int iy = 0; iy < gridY; iy++)
            {
                float v = Mathf.Lerp(-1f, 1f, iy / (float)(gridY - 1));
                for (int ix = 0; ix < gridX; ix++)
                {
                    float u = Mathf.Lerp(-1f, 1f, ix / (float)(gridX - 1));
                    // Each sample starts 0.3 m out from the surface and casts back 0.6 m.
                    Vector3 p = point + right * (u * halfW) + up * (v * halfH) + normal * 0.3f;
                    RaycastHit hit;
                    // A sample passes if the hit normal is within about 16° (dot above 0.96), the
                    // distance is 0.3 m within tolerance, and the surface is rendered under the
                    // loose filter.
                    bool good = Physics.Raycast(p, -normal, out hit, 0.6f, mask, QueryTriggerInteraction.Ignore)
                        && Vector3.Dot(hit.normal, normal) > 0.96f
                        && Mathf.Abs(hit.distance - 0.3f) < tolerance
                        && IsRenderedSurface(hit.collider, true);
                    if (!good)
                    {
                        fails++;
                        // Returns as soon as the allowed failures are exceeded, without casting
                        // the remaining samples.
                        if (fails > allowedFails) return false;
                    }
                }
            }
            return true;
        }

        /// <summary>The decal follows the real surface when it is in front, so a bump does not
        /// leave it floating in the air.</summary>
        private static Vector3 Snap(Vector3 point, Vector3 normal, int mask)
        {
            RaycastHit hit;
            // Without a hit within 0.3 m either side of the point, the original point is kept.
            if (Physics.Raycast(point + normal * 0.3f, -normal, out hit, 0.6f, mask, QueryTriggerInteraction.Ignore)) return hit.point;
            return point;
        }

        private static Vector2 Extent(BloodKind kind)
        {
            // The width and height proportions of each sprite kind. They are multiplied by the
            // chosen size to get the half extents that FitRect tests.
            switch (kind)
            {
                case BloodKind.Splatter: return new Vector2(0.32f, 0.32f);
                case BloodKind.Spray: return new Vector2(0.42f, 0.28f);
                case BloodKind.Hand: return new Vector2(0.22f, 0.32f);
                case BloodKind.Smear: return new Vector2(0.42f, 0.14f);
                case BloodKind.Drips: return new Vector2(0.38f, 0.42f);
                case BloodKind.Pool: return new Vector2(0.34f, 0.34f);
                case BloodKind.Drop: return new Vector2(0.4f, 0.1f);
                default: return new Vector2(0.12f, 0.34f);
            }
        }

        private bool IsCrowded(Vector3 point, float radius)
        {
            for (int i = 0; i < _taken.Count; i++)
            {
                // A spot is crowded when it is closer than a reserved radius plus 0.8 of the new
                // radius.
                if (Vector3.Distance(_taken[i].Position, point) < _taken[i].Radius + radius * 0.8f) return true;
            }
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
                // Starts at a random index and wraps around, so every surface can still be tried
                // but the first candidate varies.
                int start = UnityEngine.Random.Range(0, pool.Count);
                for (int i = 0; i < pool.Count; i++)
                {
                    RaycastHit hit = pool[(start + i) % pool.Count];
                    float dist = Vector3.Distance(eye, hit.point);
                    if (dist < minDist || dist > maxDist) continue;
                    if (IsCrowded(hit.point, radius)) continue;
                    result = hit;
                    return true;
                }
            }
            // On failure result is a default hit, which callers don't use.
            result = new RaycastHit();
            return false;
        }

        private bool PlaceDecal(List<RaycastHit> pool, Vector3 eye, int mask, BloodKind kind,
            float minSize, float maxSize, bool wall, float maxAlpha, float minDist, float maxDist)
        {
            // The pool is walked from a random start, like PickFrom. A new size is drawn for each
            // candidate.
            if (pool.Count == 0) return false;
            Vector2 proportion = Extent(kind);
            int start = UnityEngine.Random.Range(0, pool.Count);
            for (int k = 0; k < pool.Count; k++)
            {
                RaycastHit hit = pool[(start + k) % pool.Count];
                float dist = Vector3.Distance(eye, hit.point);
                if (dist < minDist || dist > maxDist) continue;
                float size = UnityEngine.Random.Range(minSize, maxSize);
                if (IsCrowded(hit.point, size * 0.45f)) continue;

                // Walls keep the sprite's up at world up. Floors get a random up direction in the
                // surface plane.
                Vector3 plane = wall ? Vector3.up : RandomOnPlane(hit.normal);
                float angle;
                if (!wall) angle = UnityEngine.Random.Range(0f, 360f);
                else if (kind == BloodKind.Spray) angle = UnityEngine.Random.Range(-60f, 60f);
                else angle = UnityEngine.Random.Range(-14f, 14f);

                // Forward into the surface makes the sprite face outward. The extra Z angle tilts
                // it: any angle on floors, ±60° for spray and ±14° for other wall marks.
                Quaternion rot = Quaternion.LookRotation(-hit.normal, plane) * Quaternion.Euler(0f, 0f, angle);
                bool flip = UnityEngine.Random.value < 0.5f;
                // If the whole decal does not fit, it is scaled down a little, up to twice,
                // before trying the next surface.
                for (float shrink = 1f; shrink > 0.5f; shrink -= 0.2f)
                {
                    // Tries 1.0, 0.8 and 0.6 of the drawn size before moving on to the next
                    // surface.
                    float halfSize = size * shrink;
                    if (!FitRect(hit.point, hit.normal, rot, halfSize * proportion.x, halfSize * proportion.y, mask, 0.86f, 0.05f)) continue;
                    AddSprite(BloodSprites.Get(kind), Snap(hit.point, hit.normal, mask), hit.normal, rot,
                        new Vector2(flip ? -halfSize : halfSize, halfSize), maxAlpha, MarkKind.Decal);
                    // Reserves 0.45 of the final size, which is less than the crowding test used
                    // with the unshrunk size.
                    Reserve(hit.point, halfSize * 0.45f);
                    _lastPoint = hit.point;
                    _lastNormal = hit.normal;
                    _lastSize = halfSize;
                    return true;
                }
            }
            return false;
        }

        private bool PlaceAligned(Vector3 point, Vector3 normal, Vector3 direction, BloodKind kind, float size, float maxAlpha, int mask, MarkKind markKind)
        {
            // A direction nearly perpendicular to the surface leaves too short a projection, and
            // the mark is refused.
            Vector3 axis = Vector3.ProjectOnPlane(direction, normal);
            if (axis.sqrMagnitude < 0.01f) return false;
            axis.Normalize();
            // With up = cross(-normal, axis), the sprite's right vector lands on axis, so the long
            // side of the kind runs along the direction.
            Quaternion rot = Quaternion.LookRotation(-normal, Vector3.Cross(-normal, axis));
            Vector2 proportion = Extent(kind);
            bool flip = UnityEngine.Random.value < 0.5f;
            for (float shrink = 1f; shrink > 0.5f; shrink -= 0.2f)
            {
                float halfSize = size * shrink;
                if (!FitRect(point, normal, rot, halfSize * proportion.x, halfSize * proportion.y, mask, 0.8f, 0.05f)) continue;
                AddSprite(BloodSprites.Get(kind), Snap(point, normal, mask), normal, rot,
                    new Vector2(halfSize, flip ? -halfSize : halfSize), maxAlpha, markKind);
                return true;
            }
            return false;
        }

        /// <summary>The long smear under a hand that has run down the wall.</summary>
        private void PlaceSlide(Vector3 from, Vector3 normal, float handSize, int mask)
        {
            // The centre drops by the smear's half length (0.42 of its length) plus a little for
            // the hand. With length 1 and hand size 0.45 that is 0.465 m below the hand.
            float length = UnityEngine.Random.Range(0.6f, 1.1f);
            Vector3 start = from + Vector3.down * (length * 0.42f + handSize * 0.1f);
            PlaceAligned(start, normal, Vector3.down, BloodKind.Smear, length, 0.85f, mask, MarkKind.Decal);
        }

        private void PlaceDrag(List<RaycastHit> floors, Vector3 eye, int mask, float minDist = 3f, float maxDist = 11f)
        {
            RaycastHit start;
            if (!PickFrom(floors, eye, minDist, maxDist, 1.2f, out start)) return;
            // A random horizontal direction 1.4–2.6 m long. The area is reserved only if the smear
            // fit.
            Vector3 dir = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
            float size = UnityEngine.Random.Range(1.4f, 2.6f);
            if (PlaceAligned(start.point, start.normal, dir, BloodKind.Smear, size, 0.9f, mask, MarkKind.Decal)) Reserve(start.point, size * 0.4f);
        }

        /// <summary>Footsteps: left and right prints leading somewhere, getting fainter.</summary>
        private void PlaceFootTrail(List<RaycastHit> floors, Vector3 eye, int mask, float minDist = 3f, float maxDist = 11f)
        {
            RaycastHit start;
            if (!PickFrom(floors, eye, minDist, maxDist, 1.2f, out start)) return;
            Vector3 dir = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
            PlaceFootTrailAt(start, dir, mask);
        }

        private void PlaceFootTrailAt(RaycastHit start, Vector3 dir, int mask)
        {
            // 7 to 11 steps, one of two footprint variants, starting on a random side.
            int steps = UnityEngine.Random.Range(7, 12);
            int foot = UnityEngine.Random.Range(0, 2);
            bool left = UnityEngine.Random.value < 0.5f;
            Vector3 pos = start.point;
            Vector3 prev = start.point;
            int placed = 0;
            for (int i = 0; i < steps; i++)
            {
                // Prints sit 0.11 m either side of the walking line. Strides are 0.62 m, and the
                // heading drifts up to 9° per step.
                Vector3 side = Vector3.Cross(Vector3.up, dir);
                Vector3 footPos = pos + side * (left ? -0.11f : 0.11f);
                // Never walk through a wall: that would be a floating trail.
                if (i > 0 && Physics.Linecast(prev + Vector3.up * 0.6f, footPos + Vector3.up * 0.6f, mask, QueryTriggerInteraction.Ignore)) break;
                // prev advances even when the print is skipped, so the wall test always runs from
                // the last step.
                prev = footPos;
                RaycastHit hit;
                if (Physics.Raycast(footPos + Vector3.up * 1f, Vector3.down, out hit, 2.5f, mask, QueryTriggerInteraction.Ignore)
                    && hit.normal.y > 0.92f && IsRenderedSurface(hit.collider, _relaxedSurfaces) && !IsActor(hit.collider))
                {
                    Vector3 forward = Vector3.ProjectOnPlane(dir, hit.normal).normalized;
                    Quaternion rot = Quaternion.LookRotation(-hit.normal, forward) * Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(-7f, 7f));
                    if (FitRect(hit.point, hit.normal, rot, 0.06f, 0.13f, mask, 0.8f, 0.05f))
                    {
                        // Fades linearly from 1 to 0.35 across the trail. With 9 steps, step 4
                        // gives 0.675, so an alpha cap of about 0.61.
                        float fade = Mathf.Lerp(1f, 0.35f, i / (float)(steps - 1));
                        BloodKind kind = left ? BloodKind.FootLeft : BloodKind.FootRight;
                        AddSprite(BloodSprites.GetVariant(kind, foot), hit.point, hit.normal, rot, new Vector2(0.37f, 0.37f), 0.9f * fade, MarkKind.Print);
                        placed++;
                    }
                }
                left = !left;
                pos += dir * 0.62f;
                dir = Quaternion.Euler(0f, UnityEngine.Random.Range(-9f, 9f), 0f) * dir;
            }
            // The whole trail reserves 1.5 m around its start, and only if at least one print was
            // placed.
            if (placed > 0) Reserve(start.point, 1.5f);
        }

        /// <summary>Blood drops leading away from a wound.</summary>
        private void PlaceDropTrail(List<RaycastHit> floors, Vector3 eye, int mask, float minDist = 2.5f, float maxDist = 11f)
        {
            RaycastHit start;
            if (!PickFrom(floors, eye, minDist, maxDist, 0.8f, out start)) return;
            Vector3 dir = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
            // 5 to 8 drops, shrinking from 0.55 to 0.25, spaced 0.4–0.75 m apart, with the heading
            // drifting up to 10°. The trail stops at the first spot that isn't flat rendered
            // floor.
            int count = UnityEngine.Random.Range(5, 9);
            Vector3 pos = start.point;
            int placed = 0;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit;
                if (!Physics.Raycast(pos + Vector3.up * 1f, Vector3.down, out hit, 2.5f, mask, QueryTriggerInteraction.Ignore)) break;
                if (hit.normal.y < 0.92f || !IsRenderedSurface(hit.collider, _relaxedSurfaces) || IsActor(hit.collider)) break;
                float size = Mathf.Lerp(0.55f, 0.25f, i / (float)(count - 1));
                if (PlaceAligned(hit.point, hit.normal, dir, BloodKind.Drop, size, 0.9f, mask, MarkKind.Print)) placed++;
                pos += dir * UnityEngine.Random.Range(0.4f, 0.75f);
                dir = Quaternion.Euler(0f, UnityEngine.Random.Range(-10f, 10f), 0f) * dir;
            }
            if (placed > 0) Reserve(start.point, 1.0f);
        }

        private bool PlaceText(List<RaycastHit> walls, Vector3 eye, int mask, float floorY, string message)
        {
            if (walls.Count == 0) return false;
            int start = UnityEngine.Random.Range(0, walls.Count);
            int tried = 0;
            // Walks the walls from a random start. At most 14 in-range, uncrowded candidates go
            // through the costly fit tests.
            for (int k = 0; k < walls.Count && tried < 14; k++)
            {
                RaycastHit hit = walls[(start + k) % walls.Count];
                float dist = Vector3.Distance(eye, hit.point);
                if (dist < 2.2f || dist > 11f) continue;
                if (IsCrowded(hit.point, 0.9f)) continue;
                tried++;

                int variant = UnityEngine.Random.Range(0, 2);
                float aspect, w, h;
                Sprite sprite = BloodSprites.GetText(message, variant, out aspect, out w, out h);
                // Writing has to be readable: big enough, but never covering half the wall.
                // A tall text gets a smaller target.
                float target = UnityEngine.Random.Range(0.32f, 0.50f);
                if (h > w * 1.5f) target *= 0.75f;
                // aspect × scale is the width used below, so the second term caps it at 2.6 m.
                // With aspect 3, w 1 and target 0.4: scale 0.4, halfW ≈ 0.59.
                float baseScale = Mathf.Min(target / w, 2.6f / aspect);

                Vector3 normal = hit.normal;
                Quaternion rot = Quaternion.LookRotation(-normal, Vector3.up) * Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(-5f, 5f));
                Vector3 right = rot * Vector3.right;
                Vector3 plane = rot * Vector3.up;
                float height = UnityEngine.Random.Range(1.0f, 1.9f);
                // Keeps the hit's horizontal position but moves it to 1.0–1.9 m above the floor
                // height.
                Vector3 basePoint = hit.point + Vector3.up * (floorY + height - hit.point.y);

                // If the text does not fit, it is tried smaller and shifted sideways.
                float[] dupScale = { 1.0f, 0.75f, 0.55f };
                // Nine tries in all: three scales, each at centre, half a width right and half a
                // width left.
                float[] dupSide = { 0f, 0.5f, -0.5f };
                for (int dup = 0; dup < dupScale.Length; dup++)
                {
                    float scale = baseScale * dupScale[dup];
                    float halfW = aspect * scale * 0.49f;
                    float halfH = h * scale * 0.50f;
                    for (int b = 0; b < dupSide.Length; b++)
                    {
                        Vector3 p = basePoint + right * (dupSide[b] * halfW);
                        // Strict check: writing is the easiest thing to spot floating in the
                        // air. The strip below the text is checked as well.
                        if (!FitRect(p, normal, rot, halfW, halfH, mask, 0.97f, 0.045f)) continue;
                        // The strip checked is 0.28 m tall, starting right at the text's bottom
                        // edge, and 70% of it must pass.
                        if (!FitRect(p - plane * (halfH + 0.14f), normal, rot, halfW * 0.85f, 0.14f, mask, 0.7f, 0.06f)) continue;
                        AddSprite(sprite, Snap(p, normal, mask), normal, rot, new Vector2(scale, scale), 1f, MarkKind.Text);
                        // Reserves a radius of half the text width around its centre.
                        Reserve(p, halfW);
                        return true;
                    }
                }
            }
            return false;
        }

        private void AddSprite(Sprite sprite, Vector3 point, Vector3 normal, Quaternion rot, Vector2 scale, float maxAlpha, MarkKind kind)
        {
            GameObject go = new GameObject("ParanoiaMark");
            // Lifted 1.4 cm along the normal so the sprite does not share depth with the surface.
            go.transform.position = point + normal * 0.014f;
            go.transform.rotation = rot;
            go.transform.localScale = new Vector3(scale.x, scale.y, 1f);
            SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = sprite;
            // Created transparent and disabled; only UpdateMarks reveals it.
            sr.color = new Color(1f, 1f, 1f, 0f);
            sr.sortingOrder = _sortCounter++;
            sr.enabled = false;
            _marks.Add(new Mark { Object = go, Sprite = sr, Kind = kind, Center = point, Normal = normal, MaxAlpha = maxAlpha, Phase = UnityEngine.Random.value * 6.2832f });
        }

        private void UpdateMarks(Transform cam, float master, float dt)
        {
            // The config angle, clamped to 10°–80°, is used as the cone's half angle.
            float halfCone = Mathf.Clamp(Plugin.RedLightCone.Value, 10f, 80f) * Mathf.Deg2Rad;
            float cosCone = Mathf.Cos(halfCone);
            int mask = SurfaceMask();
            Vector3 camPos = cam.position;
            Vector3 fwd = cam.forward;
            float boost = Mathf.Clamp(Plugin.RedLightBrightness.Value, 0.2f, 3f);

            for (int i = 0; i < _marks.Count; i++)
            {
                Mark m = _marks[i];
                if (m.Object == null || !m.Active) continue;
                Vector3 delta = m.Center - camPos;
                float dist = delta.sqrMagnitude;
                float target = 0f;

                // Only marks between 0.3 m and 14 m away can get a target above zero.
                if (dist < 14f * 14f && dist > 0.3f * 0.3f)
                {
                    float d = Mathf.Sqrt(dist);
                    float dot = Vector3.Dot(fwd, delta / d);
                    if (dot > cosCone)
                    {
                        if (Time.time >= m.NextCheck)
                        {
                            // The line of sight is rechecked every 0.2–0.3 s, with the random part
                            // staggering marks. The ray ends 15 cm in front of the mark so its own
                            // surface does not block it.
                            m.NextCheck = Time.time + 0.2f + UnityEngine.Random.value * 0.1f;
                            m.Clear = !Physics.Linecast(camPos, m.Center + m.Normal * 0.15f, mask, QueryTriggerInteraction.Ignore);
                        }
                        if (m.Clear)
                        {
                            // inCone ramps from 0 to 1 over the 0.1 of cosine just inside the cone
                            // edge. atRange falls from 1 at 10 m to 0 at 14 m, so d = 12 gives
                            // 0.5.
                            float inCone = Mathf.Clamp01((dot - cosCone) / 0.1f);
                            float atRange = 1f - Mathf.Clamp01((d - 10f) / 4f);
                            target = inCone * atRange;
                            float centered = Mathf.Clamp01((dot - cosCone) / Mathf.Max(0.01f, 1f - cosCone));
                            // 0.65 at the cone edge up to 1 at its centre, multiplied by 1 up
                            // close falling to 0.8 at 14 m.
                            m.Lit = Mathf.Lerp(0.65f, 1.0f, centered) * Mathf.Lerp(1.0f, 0.8f, d / 14f);
                        }
                    }
                }

                // Fully faded marks with no target are skipped fast, and their renderer is
                // switched off once.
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
                // Rises at 7 per second, about 0.14 s to full, and falls at 4 per second.
                m.Visible = Mathf.MoveTowards(m.Visible, target, dt * (target > m.Visible ? 7f : 4f));

                // The reveal sound needs a half-visible mark and a strong master. Prints call no
                // sound.
                if (!m.Announced && m.Visible > 0.45f && master > 0.5f)
                {
                    m.Announced = true;
                    if (_audio != null)
                    {
                        if (m.Kind == MarkKind.Text) _audio.OnReveal(1f);
                        else if (m.Kind == MarkKind.Decal) _audio.OnReveal(0.4f);
                    }
                }

                // A slow shimmer between 0.88 and 1.
                float slow = 0.94f + 0.06f * Mathf.Sin(Time.time * 7f + m.Phase);
                // With Visible 1, master 1 and MaxAlpha 0.9, alpha is 0.99 times the shimmer.
                float alpha = Mathf.Clamp01(m.Visible * master * Mathf.Min(1f, m.MaxAlpha * 1.1f) * slow);
                // Lit 1 with brightness 1 gives tone 0.9; texts get 0.99. Lit 0.5 gives 0.71.
                float tone = Mathf.Clamp01(Mathf.Lerp(0.52f, 0.9f, m.Lit) * boost * (m.Kind == MarkKind.Text ? 1.1f : 1f));
                if (m.Sprite != null)
                {
                    bool show = alpha > 0.003f;
                    m.Sprite.enabled = show;
                    m.Shown = show;
                    m.Sprite.color = new Color(tone, tone, tone, alpha);
                }
            }
        }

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
            // Marks are hidden, not destroyed, so the planted map survives the event.
            HideMarks();
            // Must run before the lists below are cleared, because SetBlackout restores from them.
            SetBlackout(false);
            _powered.Clear();
            _poweredWas.Clear();
            _blackoutLights.Clear();
            // Puts every recorded light back to its original colour and intensity, then forgets
            // them.
            foreach (KeyValuePair<Light, Color> kv in _origColor)
            {
                if (kv.Key != null) kv.Key.color = kv.Value;
            }
            foreach (KeyValuePair<Light, float> kv in _origIntensity)
            {
                if (kv.Key != null) kv.Key.intensity = kv.Value;
            }
            _origColor.Clear();
            _origIntensity.Clear();
            _lights.Clear();
        }

        private static int SurfaceMask()
        {
            int mask = LayerMask.GetMask("Default", "Room", "Colliders", "MiscLevelGeometry", "Terrain", "DecalStickableSurface", "Railing");
            // If none of the named layers exists, the mask falls back to all layers.
            return mask == 0 ? ~0 : mask;
        }

        private static bool IsActor(Collider c)
        {
            // A missing collider counts as an actor, so it is rejected everywhere.
            if (c == null) return true;
            return c.GetComponentInParent<PlayerControllerB>() != null
                || c.GetComponentInParent<EnemyAI>() != null
                || c.GetComponentInParent<GrabbableObject>() != null;
        }

        private static bool IsRenderedSurface(Collider c, bool loose)
        {
            if (c == null) return false;
            string type = c.GetType().Name;
            // Terrain always counts and railings never do.
            if (type == "TerrainCollider") return true;
            if (LayerMask.LayerToName(c.gameObject.layer) == "Railing") return false;
            Renderer own = c.GetComponent<Renderer>();
            // An enabled renderer on the collider itself counts unless DoorGaslight marks it as an
            // effect.
            if (own != null && own.enabled && !DoorGaslight.IsEffect(own)) return true;
            Renderer parent = c.GetComponentInParent<Renderer>();
            if (parent == null || !parent.enabled || DoorGaslight.IsEffect(parent)) return false;
            // A renderer found only on a parent counts under the loose filter, or for a
            // MeshCollider.
            return loose || c is MeshCollider;
        }

        private static Vector3 RandomOnPlane(Vector3 normal)
        {
            Vector3 v = Vector3.ProjectOnPlane(UnityEngine.Random.insideUnitSphere, normal);
            // When the random vector lies almost along the normal, world forward projected onto
            // the plane is used instead.
            if (v.sqrMagnitude < 0.01f) v = Vector3.ProjectOnPlane(Vector3.forward, normal);
            return v.normalized;
        }

        private static string[] ParseMessages()
        {
            string raw = Plugin.RedLightMessages.Value ?? string.Empty;
            // Messages are separated by '|' and each is trimmed. A setting with no entries falls
            // back to one built-in line.
            string[] parts = raw.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++) parts[i] = parts[i].Trim();
            if (parts.Length == 0) return new[] { "TURN AROUND" };
            return parts;
        }
    }
}
