/*
 * Runs one unsettling event at a time for the local player, as a coroutine that Play starts after
 * checking the event can happen here. Some of those checks also plan the event, storing a spot, a
 * light source or a teammate in fields that the routine reads later. Wrap steps each routine and
 * ends with RestoreLights, which puts back faded lights, hidden renderers, copied objects and a
 * running door wave. Fades work through shared state: base intensities are stored, and LateUpdate
 * rescales them by _dim while _dimming is set. PickGlobal and LocalOrder choose event ids,
 * avoiding the last one played.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;

namespace ParanoiaMod
{
    /// <summary>
    /// World events: things that happen in the world itself, without a ghost in front of you. Global ones
    /// come with a victim variant (stronger for the victim, faint for everyone else); local ones play for you alone.
    /// </summary>
    internal sealed class WorldEvents : MonoBehaviour
    {
        /// <summary>
        /// Ids run 1 to 11 with no gaps, so Count is also the highest id. Name, Play and IsGlobal
        /// switch on these values, and anything else falls to their default branches.
        /// </summary>
        public const int Blink = 1, Heartbeat = 2, Knock = 3, FakeHud = 4, Breath = 5, Groan = 6, LightsChain = 7, ForeignLight = 8, ItemMoved = 9, Gulp = 10, FriendBody = 11;
        public const int Count = 11;

        /// <summary>
        /// When set, PlanFriendBody accepts any living teammate at any distance, and with nobody
        /// else around it still succeeds so the body wears your own suit.
        /// </summary>
        public bool Testing;
        /// <summary>
        /// The wrapped coroutine of the event in progress. While it is non-null Play refuses to
        /// start another event; Wrap's finally and Abort set it back to null.
        /// </summary>
        private Coroutine _routine;

        public bool IsRunning => _routine != null;

        // Set by Wrap's finally, so Play can tell a routine that finished inside StartCoroutine.
        private bool _wrapDone;

        /// <summary>
        /// Label for log lines only; an unknown id gives "event N".
        /// </summary>
        public static string Name(int id) => id switch
        {
            Blink => "blink (global)",
            Heartbeat => "heartbeat (global, victim variant)",
            Knock => "knock (local, alone)",
            FakeHud => "fake HUD (local, in a team)",
            Breath => "breath (global, victim variant)",
            Groan => "groan (global, victim variant)",
            LightsChain => "lights go out one by one (local, alone)",
            ForeignLight => "someone's light around the corner (local, alone)",
            ItemMoved => "item moved (local, in a team)",
            Gulp => "gulp (global, victim variant)",
            FriendBody => "friend's body (heavy, alone)",
            _ => "event " + id,
        };

        /// <summary>
        /// Draws from the five global ids, redrawing until the result differs from the previous
        /// pick, so two calls in a row never return the same event. _lastGlobal starts at 0, which
        /// matches no id, so the first draw is accepted at once.
        /// </summary>
        public static int PickGlobal()
        {
            int r;
            do { r = Globals[UnityEngine.Random.Range(0, Globals.Length)]; }
            while (r == _lastGlobal);
            _lastGlobal = r;
            return r;
        }

        /// <summary>
        /// Alone the candidates are Knock, LightsChain and ForeignLight; in a team they are FakeHud
        /// and ItemMoved. The caller gets the list shuffled and can try the ids in order until Play
        /// accepts one.
        /// </summary>
        public static List<int> LocalOrder(bool team)
        {
            var ids = new List<int>();
            if (!team) { ids.Add(Knock); ids.Add(LightsChain); ids.Add(ForeignLight); }
            else ids.AddRange(new[] { FakeHud, ItemMoved });
            // Fisher-Yates shuffle. Random.Range with ints excludes its maximum, so i + 1 lets j
            // land on i itself, which keeps every order equally likely.
            for (int i = ids.Count - 1; i > 0; i--)
            {
                int j = UnityEngine.Random.Range(0, i + 1);
                int t = ids[i]; ids[i] = ids[j]; ids[j] = t;
            }
            // Moves a repeat of the last local event to the back. Example: alone, last local was
            // Knock, shuffle gives [Knock, ForeignLight, LightsChain]; the result is
            // [ForeignLight, LightsChain, Knock].
            if (ids.Count > 1 && ids[0] == _lastLocal) { ids.RemoveAt(0); ids.Add(_lastLocal); }
            return ids;
        }

        /// <summary>
        /// Only local ids are remembered here. Global repeats are tracked by PickGlobal when it
        /// draws, not when the event plays.
        /// </summary>
        public static void Played(int id) { if (!IsGlobal(id)) _lastLocal = id; }

        /// <summary>
        /// The same five ids as Globals: the events with a victim variant. Played skips them, and
        /// Play's log adds the victim part only for them.
        /// </summary>
        public static bool IsGlobal(int id) => id == Blink || id == Heartbeat || id == Breath || id == Groan || id == Gulp;

        /// <summary>Starts the event on a fresh coroutine.</summary>
        public bool Play(int id, bool victim, PlayerControllerB local)
        {
            // A missing or dead player gets nothing, and only one event runs at a time on this
            // component.
            if (local == null || local.isPlayerDead || IsRunning) return false;
            // Calling an iterator method runs none of its body, so the checks below can still
            // refuse the event before anything in the routine has happened.
            IEnumerator routine = id switch
            {
                Blink => BlinkRoutine(local),
                Heartbeat => HeartbeatRoutine(victim),
                Knock => KnockRoutine(local),
                FakeHud => FakeHudRoutine(),
                Breath => BreathRoutine(local, victim),
                Groan => GroanRoutine(local, victim),
                LightsChain => LightsChainRoutine(local),
                ForeignLight => ForeignLightRoutine(local),
                ItemMoved => ItemMovedRoutine(local),
                Gulp => GulpRoutine(local, victim),
                FriendBody => FriendBodyRoutine(local),
                _ => null,
            };
            if (routine == null) return false;

            // preconditions: an event that cannot happen here is just not played
            if (id == LightsChain && (!local.isInsideFactory || ChainLamps(local).Count < 3)) return false;
            // PlanForeignLight fills _fgSource, _fgFrom, _fgWall and _fgAway, and
            // ForeignLightRoutine uses them directly, so the plan has to succeed here first.
            if (id == ForeignLight && (!local.isInsideFactory || !PlanForeignLight(local))) return false;
            // ItemMovedRoutine and KnockRoutine search again when they start; these calls only
            // test that a target exists right now.
            if (id == ItemMoved && FindItemToMove(local) == null) return false;
            if (id == Knock && FindKnockDoor(local) == null) return false;
            // PlanFriendBody leaves _bodyOf and _bodyAt for SpawnBody and FriendBodyRoutine.
            if (id == FriendBody && !PlanFriendBody(local)) return false;
            if (id == Blink && !local.isInsideFactory)
            { Plugin.Log.LogInfo($"World event {Name(id)}: you are outside the facility, nothing to see."); return false; }

            // Recorded only after every check has passed, so a refused local event does not count
            // as the last one for LocalOrder.
            Played(id);
            Plugin.Log.LogInfo($"World event: {Name(id)}" + (IsGlobal(id) ? (victim ? ", you are the victim" : ", you are not the victim") : "") + ".");
            // Wrap runs RestoreLights and clears _routine in a finally, so a routine that ends
            // normally, by yield break or by throwing leaves no faded lights or copied objects
            // behind.
            // A routine that ends before its first yield has already run Wrap's finally here, so
            // its handle is kept only while it is still running.
            _wrapDone = false;
            Coroutine started = StartCoroutine(Wrap(routine));
            if (!_wrapDone) _routine = started;
            return true;
        }

        /// <summary>Stops the running event and puts everything back.</summary>
        public void Abort()
        {
            // RestoreLights is called here directly. Each of its steps checks its own field, so
            // running it again after Wrap's cleanup changes nothing more.
            if (_routine != null) StopCoroutine(_routine);
            _routine = null;
            RestoreLights();
        }

        private IEnumerator Wrap(IEnumerator inner)
        {
            // Steps the inner routine by hand instead of yielding it whole, so the finally belongs
            // to this iterator and runs when the inner one finishes or throws.
            try { while (inner.MoveNext()) yield return inner.Current; }
            finally { RestoreLights(); _routine = null; _wrapDone = true; }
        }

        // ------------------------------------------------------------------ blink
        private IEnumerator BlinkRoutine(PlayerControllerB local)
        {
            // CollectLights must run first: CollectDimLights reads the _anims and _lights it
            // fills.
            CollectLights();
            CollectDimLights();
            Plugin.Log.LogInfo($"Blink: {_anims.Count} light animators, {_lights.Count} plain lights, {_dimLights.Count} lights to fade.");

            // the lights fade down, then go out
            _dimming = true;
            // Fade over 1.4 s with _dim = 1 - p squared, slow at first and steep at the end. At t
            // = 0.7 s, p = 0.5 and _dim = 0.75; LateUpdate applies it to every collected light.
            for (float t = 0, d = 1.4f; t < d; t += Time.deltaTime)
            {
                float p = t / d; _dim = 1f - p * p;
                yield return null;
            }
            _dim = 0f;
            // Animators are switched off and plain lights disabled. _dimming stays on, so when
            // they are turned back on they start at the low _dim values set below, not at full
            // strength.
            SetLights(false);
            // The dark phase lasts as many seconds as the WorldBlinkSeconds setting holds.
            yield return new WaitForSeconds(Plugin.WorldBlinkSeconds.Value);

            // the light comes back with a few flicks first
            SetLights(true);
            // Four flicks at 35%, 5%, 60% and 15% strength, each held 0.06 to 0.14 s, then a 1.3 s
            // ramp from 20% to full.
            foreach (float f in new[] { 0.35f, 0.05f, 0.6f, 0.15f })
            {
                _dim = f; yield return new WaitForSeconds(UnityEngine.Random.Range(0.06f, 0.14f));
            }
            for (float t = 0, d = 1.3f; t < d; t += Time.deltaTime) { _dim = Mathf.Lerp(0.2f, 1f, t / d); yield return null; }
            _dim = 1f;
            // hand the lights back: next frame the game's own code writes them again at full strength
            yield return null;
            // StopDimming writes the stored base intensities back and empties the fade lists.
            StopDimming();

            // The half-second tail keeps IsRunning true a little longer, so Play cannot start the
            // next event the moment the light returns.
            yield return new WaitForSeconds(0.5f);
        }

        /// <summary>The lights under the lamp animators plus the plain lights, with their base intensities, for fading.</summary>
        private void CollectDimLights()
        {
            // The two lists are index-paired: _dimBase[i] is the intensity of _dimLights[i] at
            // collection time, the value LateUpdate scales and StopDimming restores.
            _dimLights.Clear(); _dimBase.Clear();
            // A light found both under an animator and among the plain lights is kept once, so it
            // is scaled from one base and restored once.
            var seen = new HashSet<UnityEngine.Light>();
            for (int i = 0; i < _anims.Count; i++)
                if (_anims[i] != null)
                    foreach (Light l in _anims[i].GetComponentsInChildren<Light>(true))
                        if (l != null && seen.Add(l))
                        {
                            _dimLights.Add(l); _dimBase.Add(l.intensity);
                        }
            // Plain lights come after the animator children; the set skips any already taken.
            for (int i = 0; i < _lights.Count; i++)
                if (_lights[i] != null && seen.Add(_lights[i]))
                {
                    _dimLights.Add(_lights[i]); _dimBase.Add(_lights[i].intensity);
                }
        }

        /// <summary>Runs after the lamps' own code has written their intensity, so the fade wins.</summary>
        private void LateUpdate()
        {
            // Runs every frame; while no fade is active it only makes this check.
            if (!_dimming) return;
            // Each light is set from its stored base, not multiplied in place, so frames do not
            // compound: base 10 with _dim 0.75 gives 7.5 on every frame.
            for (int i = 0; i < _dimLights.Count; i++)
                if (_dimLights[i] != null) _dimLights[i].intensity = _dimBase[i] * _dim;
        }

        private void StopDimming()
        {
            // With no fade active the intensities are left alone. RestoreLights calls this after
            // every event, including events that never faded anything.
            if (!_dimming) return;
            _dimming = false;
            for (int i = 0; i < _dimLights.Count; i++)
                if (_dimLights[i] != null) _dimLights[i].intensity = _dimBase[i];
            _dimLights.Clear(); _dimBase.Clear();
        }

        // ------------------------------------------------------------------ lighting
        /// <summary>Collects the facility's lights. Ceiling lamps are driven by Animators with an "on" bool (with what each was set to);
        /// when there are fewer than five of those, the plain lights under the dungeon's root are taken as well.</summary>
        private void CollectLights()
        {
            // All three collections are rebuilt from scratch, so _animWas records the lamps as
            // they are at the start of this event.
            _anims.Clear();
            _animWas.Clear();
            _lights.Clear();
            object round = RoundManager.Instance;
            // The lamp list is read by name from RoundManager; if it yields no enumerable, no
            // animators are collected.
            if (GameReflection.Get(round, "allPoweredLightsAnimators") is System.Collections.IEnumerable list)
                foreach (object o in list)
                    if (o is Animator a && a != null && a.isActiveAndEnabled && !_animWas.ContainsKey(a))
                    {
                        // Only animators with a bool parameter named "on" are kept, since
                        // SetBool("on") is what switches them; the rest of the list is skipped.
                        bool ours = false;
                        foreach (AnimatorControllerParameter p in a.parameters)
                            if (p.name == "on" && p.type == AnimatorControllerParameterType.Bool)
                            {
                                ours = true;
                                break;
                            }
                        if (ours)
                        {
                            _anims.Add(a);
                            // The state before the event, which SetLights and LightsChainRoutine
                            // use to turn back on only the lamps that were on.
                            _animWas[a] = a.GetBool("on");
                        }
                    }
            // Example: three lamp animators found, fewer than five, so the Light components under
            // the dungeon root are added too; with five or more the plain lights are left out.
            if (_anims.Count >= 5) return;

            // Walks dungeonGenerator, then Generator, then Root by name; a missing link anywhere
            // gives no root and no plain lights.
            GameObject root = GameReflection.Get(GameReflection.Get(GameReflection.Get(round, "dungeonGenerator"), "Generator"), "Root") as GameObject;
            if (root == null) return;
            // Only lights on active objects that are enabled, not directional and brighter than
            // 0.01.
            foreach (Light l in root.GetComponentsInChildren<Light>(false))
                if (l != null && l.enabled && l.type != LightType.Directional && l.intensity > 0.01f) _lights.Add(l);
        }

        private void SetLights(bool on)
        {
            // Tells RestoreLights whether anything still has to be turned back on.
            _lightsOff = !on;
            // Turning on gives each animator back what _animWas recorded, and one missing from the
            // dictionary is turned on. Turning off switches every collected one off.
            foreach (Animator a in _anims)
                if (a != null && a.isActiveAndEnabled)
                    a.SetBool("on", on && (!_animWas.TryGetValue(a, out bool was) || was));
            // Plain lights have no stored state and are simply toggled.
            foreach (Light l in _lights)
                if (l != null) l.enabled = on;
        }

        private void RestoreLights()
        {
            // Clears what any event can leave behind, in this order: fade, hidden item, foreign
            // light, body copy with its replacement model, door wave, then the lamps.
            StopDimming();
            RestoreItem();
            if (_foreign != null) { Destroy(_foreign); _foreign = null; }
            // DropReplacementModel runs before the body is destroyed, so the other mod's reference
            // is cleared while it still points at our model.
            if (_body != null) { DropReplacementModel(); Destroy(_body); _body = null; }
            if (_waveDoors != null) { if (_waveDoors.IsRunning) _waveDoors.Abort(); _waveDoors = null; }
            // Lamps are only touched if an event left them off, so events that never switched
            // lights do not rewrite the animators.
            if (!_lightsOff) return;
            SetLights(true);
        }

        // ------------------------------------------------------------------ heartbeat
        private IEnumerator HeartbeatRoutine(bool victim)
        {
            // Eight beats; speed runs from 0 to 1 as i / 7, raising the volume from 60% to 100% of
            // the setting for the victim and from 18% to 30% for the others.
            const int beats = 8;
            float gap = 1.1f; // a little faster every time
            for (int i = 0; i < beats; i++)
            {
                float speed = (float)i / (beats - 1);
                if (victim)
                {
                    TestSounds.Play2D(TestSounds.Heartbeat, Plugin.Volume.Value * Mathf.Lerp(0.6f, 1f, speed), 0.8f);
                    // Every victim beat shakes the camera, only the last one strongly.
                    ShakeCamera(i == beats - 1);
                }
                else
                {
                    // audible, but quieter and with no shake
                    TestSounds.Play2D(TestSounds.Heartbeat, Plugin.Volume.Value * Mathf.Lerp(0.18f, 0.3f, speed), 0.62f);
                }
                // The gap shrinks by 14% per beat with a floor of 0.45 s: 1.1, 0.946, 0.814,
                // 0.700, 0.602, 0.518, then 0.45 for the last two beats.
                yield return new WaitForSeconds(gap);
                gap = Mathf.Max(0.45f, gap * 0.86f);
            }
            yield return new WaitForSeconds(1.5f);
        }

        // ------------------------------------------------------------------ door nobody is near
        /// <summary>The nearest closed door 3-14 m away, roughly ahead of you.</summary>
        private static Component FindKnockDoor(PlayerControllerB local)
        {
            // Without a camera, the body's position raised 1.6 m and its forward are used.
            Camera cam = local.gameplayCamera;
            Vector3 eye = cam != null ? cam.transform.position : local.transform.position + Vector3.up * 1.6f;
            Vector3 fwd = cam != null ? cam.transform.forward : local.transform.forward;
            // Flattened so looking up or down does not matter; only the horizontal heading counts.
            fwd.y = 0; fwd.Normalize();
            Component best = null;
            float bestDist = float.MaxValue;
            // Scans every MonoBehaviour in the scene and matches the type name "DoorLock" as a
            // string. A Knock event runs this scan twice, in Play and in KnockRoutine.
            foreach (MonoBehaviour m in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>())
            {
                if (m == null) continue;
                if (m.GetType().Name != "DoorLock") continue;
                // A door whose "isDoorOpened" cannot be read as a bool is treated as closed.
                if (GameReflection.Get(m, "isDoorOpened") is bool open && open) continue;
                Vector3 v = m.transform.position - eye;
                v.y = 0;
                float d = v.magnitude;
                if (d < 3f || d > 14f) continue;
                // The dot product with the unit vector is the cosine of the horizontal angle: 0.2
                // lets doors up to about 78 degrees either side of the heading through.
                if (Vector3.Dot(fwd, v / d) < 0.2f) continue;
                if (d < bestDist) { bestDist = d; best = m; }
            }
            return best;
        }

        private IEnumerator KnockRoutine(PlayerControllerB local)
        {
            // Searched again because the player may have turned since Play checked; if nothing
            // qualifies now the event ends at once.
            Component door = FindKnockDoor(local);
            if (door == null) yield break;
            // The knocks sound 1.2 m above the door's position.
            Vector3 pos = door.transform.position + Vector3.up * 1.2f;
            Plugin.Log.LogInfo($"Knock: door at {Vector3.Distance(local.transform.position, pos):F0} m.");
            yield return new WaitForSeconds(0.6f);
            const int knocks = 3;
            for (int i = 0; i < knocks; i++)
            {
                // Three knocks with a random 0.55 to 0.85 s between them, then a 2 s tail.
                TestSounds.Play3D(TerminalAudio.Knock, pos, Plugin.Volume.Value * 0.95f, UnityEngine.Random.Range(0.75f, 0.9f), 0f, 22f);
                yield return new WaitForSeconds(UnityEngine.Random.Range(0.55f, 0.85f));
            }
            yield return new WaitForSeconds(2f);
        }

        // ------------------------------------------------------------------ fake HUD
        /// <summary>Half the time a believable warning tip; otherwise the clock shows an hour earlier for five seconds. Both show to you alone.</summary>
        private IEnumerator FakeHudRoutine()
        {
            // An even chance between the warning tip and the shifted clock.
            if (UnityEngine.Random.value < 0.5f)
            {
                // A failing tip call is logged and swallowed, so the routine still waits its 4 s
                // and ends normally.
                try { if (HUDManager.Instance != null) HUDManager.Instance.DisplayTip("WARNING", "LOW OXYGEN", true, false, "LC_Tip1"); }
                catch (Exception e) { Plugin.Log.LogWarning($"Fake HUD failed: {e.Message}"); }
                yield return new WaitForSeconds(4f);
                yield break;
            }
            // the clock: TextMeshPro's text is a property, not a field
            object clock = GameReflection.Get(HUDManager.Instance, "clockNumber");
            // Reflection on the runtime type of whatever "clockNumber" holds; a missing clock or
            // empty text ends the event without changing anything.
            PropertyInfo textProp = clock?.GetType().GetProperty("text");
            string was = textProp?.GetValue(clock, null) as string;
            if (string.IsNullOrEmpty(was)) { Plugin.Log.LogInfo("Fake HUD: clock not found."); yield break; }
            string fake = ShiftClock(was, -1);
            Plugin.Log.LogInfo($"Fake HUD: clock {was.Replace("\n", " ")} -> {fake.Replace("\n", " ")}");
            // The fake text is written again on every frame for 5 s, so anything else that sets
            // the clock text in that time is overwritten on the next frame.
            for (float t = 0; t < 5f; t += Time.deltaTime)
            {
                if (!SetText(fake)) yield break;
                yield return null;
            }
            // Puts back the text captured at the start.
            SetText(was);

            bool SetText(string value)
            {
                try { textProp.SetValue(clock, value, null); return true; }
                catch (Exception) { return false; } // the clock is gone with the round
            }
        }

        /// <summary>"11:45 PM" -> "10:45 PM" (hours keep their mark); anything unfamiliar is left alone.</summary>
        private static string ShiftClock(string text, int hours)
        {
            // Needs a colon after at least one character and an integer before it; otherwise the
            // text is returned as it is.
            int p = text.IndexOf(':');
            if (p <= 0 || !int.TryParse(text.Substring(0, p).Trim(), out int h)) return text;
            // Maps hours 1-12 onto 0-11, shifts them, wraps with a double modulo so negatives come
            // out positive, then maps back. Example: "1:15 PM" with -1 gives (1 - 1 - 1) % 12 =
            // -1, +12 = 11, % 12 = 11, +1 = 12, so "12:15 PM". Everything from the colon on is
            // kept.
            return ((((h - 1 + hours) % 12) + 12) % 12 + 1) + text.Substring(p);
        }

        // ------------------------------------------------------------------ breath / pipe whoosh
        /// <summary>A long breath near you - the sound pack's breath loop when it is loaded, the synthesized vent whoosh otherwise - with pipe ticks now and then in the ship; inside the facility the lights pulse with it.</summary>
        private IEnumerator BreathRoutine(PlayerControllerB local, bool victim)
        {
            bool inside = local.isInsideFactory;
            bool ship = local.isInHangarShipRoom;
            // The sound pack's loop is used when ready, the synthesized clip otherwise. If both
            // are missing no breath plays, but inside the lights still pulse for 10 s.
            AudioClip vent = AvengerSoundPack.Ready ? AvengerSoundPack.BreathLoop : null;
            if (vent == null) vent = PhantomSynth.Get("VentWhoosh");

            // Example: a victim inside gets gain 0.85; a non-victim outside gets 0.45 x 0.6 =
            // 0.27.
            float gain = (victim ? 0.85f : 0.45f) * (inside ? 1f : 0.6f);
            // breath: near you, so it reads as close. muffled outside and for those who are not the victim
            float lp = inside ? (victim ? 2500f : 1200f) : 600f;
            Vector3 at = local.gameplayCamera != null ? local.gameplayCamera.transform.position : local.transform.position;
            // Played half a metre below the camera.
            if (vent != null) TestSounds.Play3D(vent, at + Vector3.down * 0.5f, Plugin.Volume.Value * gain, 0.55f, lp, 40f);
            // In the ship, pipe ticks play above the camera seven times out of ten.
            if (ship && UnityEngine.Random.value < 0.7f)
                TestSounds.Play3D(PhantomSynth.Get("PipeTicks"), at + Vector3.up * 1.5f, Plugin.Volume.Value * 0.4f, 0.6f, 0f, 20f);

            // the breath pumps the light: two breaths over the whole length
            float len = vent != null ? Mathf.Min(16f, vent.length / 0.55f) : 10f;
            // len is the clip length divided by 0.55, capped at 16 s; a 6 s clip gives about 10.9
            // s. The fade lists are filled only inside the facility; outside, _dim still changes,
            // but _dimming stays off, so LateUpdate ignores it.
            if (inside) { CollectLights(); CollectDimLights(); _dimming = true; }
            float depth = victim ? 0.65f : 0.4f;
            for (float t = 0; t < len; t += Time.deltaTime)
            {
                // cycle runs from 0 to 4 pi over len, so the cosine makes two full dips.
                float cycle = t / len * 2f * Mathf.PI * 2f; // two per whole
                // At cycle = pi, a quarter of len, _dim reaches 1 - depth, for example 0.35 for
                // the victim.
                _dim = 1f - depth * (0.5f - 0.5f * Mathf.Cos(cycle)); // 1.0 -> dark -> 1.0
                // |sin| > 0.995 holds only in short windows around pi/2, 3pi/2, 5pi/2 and 7pi/2,
                // the steepest parts of each breath. The victim inside gets a small shake on each
                // frame in those four windows.
                if (victim && inside && Mathf.Abs(Mathf.Sin(cycle)) > 0.995f) ShakeCamera(false);
                yield return null;
            }
            _dim = 1f;
            yield return null; // the lamps take their full strength back on the game's own next frame
            StopDimming();
        }

        // ------------------------------------------------------------------ groan / distant thump
        private IEnumerator GroanRoutine(PlayerControllerB local, bool victim)
        {
            bool inside = local.isInsideFactory;
            Vector3 eye = local.gameplayCamera != null ? local.gameplayCamera.transform.position : local.transform.position;
            // The source is in a random horizontal direction, 6 m away for the victim or 14 m for
            // the others, 2 m below eye height.
            Vector3 from = eye + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * (victim ? 6f : 14f) + Vector3.down * 2f;
            // Example: a victim inside hears full volume; a non-victim outside hears 0.55 x 0.5 =
            // 0.275 of the setting.
            float vol = Plugin.Volume.Value * (victim ? 1f : 0.55f) * (inside ? 1f : 0.5f);
            float lp = inside ? (victim ? 3000f : 1100f) : 500f;

            // low moan first, then a drone and four distant thumps
            TestSounds.Play3D(PhantomSynth.Get("LowMoan"), from, vol, 0.5f, lp, 60f);
            yield return new WaitForSeconds(0.6f);
            TestSounds.Play3D(PhantomSynth.Get("LowDrone"), from, vol * 0.8f, 0.6f, lp, 60f);
            if (victim) ShakeCamera(false);
            // Four thumps 0.7 to 1.3 s apart, each within 8 m of the source and quieter than the
            // last: 0.8, 0.65, 0.5 and 0.35 of vol.
            for (int i = 0; i < 4; i++)
            {
                yield return new WaitForSeconds(UnityEngine.Random.Range(0.7f, 1.3f));
                TestSounds.Play3D(PhantomSynth.Get("FarThump"), from + UnityEngine.Random.insideUnitSphere * 8f, vol * (0.8f - i * 0.15f), UnityEngine.Random.Range(0.6f, 0.8f), lp, 60f);
                // The second thump brings the strong shake.
                if (victim && i == 1) ShakeCamera(true);
            }
            yield return new WaitForSeconds(2f);
        }

        // ------------------------------------------------------------------ gulp
        private IEnumerator GulpRoutine(PlayerControllerB local, bool victim)
        {
            bool inside = local.isInsideFactory;
            Vector3 eye = local.gameplayCamera != null ? local.gameplayCamera.transform.position : local.transform.position;
            // The source sits 3 m out horizontally, 4 m below eye height for the victim and 10 m
            // below for the others.
            Vector3 from = eye + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * 3f + Vector3.down * (victim ? 4f : 10f);
            float vol = Plugin.Volume.Value * (victim ? 1f : 0.6f) * (inside ? 1f : 0.5f);
            float lp = inside ? (victim ? 2200f : 900f) : 450f;

            TestSounds.Play3D(PhantomSynth.Get("LowBellow"), from, vol, 0.42f, lp, 60f);
            yield return new WaitForSeconds(0.45f);
            TestSounds.Play3D(PhantomSynth.Get("FarThump"), from, vol, 0.45f, lp, 60f);
            // Everyone who hears it gets a shake, strong for the victim and small for the others.
            ShakeCamera(victim);

            // inside, for the victim: a wave of doors in the area; otherwise just a moment of silence
            if (victim && inside)
            {
                // DoorGaslight is taken from this same GameObject. If it is missing or StartWave
                // returns false, the routine falls through to the plain 2.5 s pause.
                var doors = GetComponent<DoorGaslight>();
                if (doors != null && doors.StartWave(local, 5f))
                {
                    // Kept in _waveDoors so RestoreLights can abort the wave if the event is
                    // stopped.
                    _waveDoors = doors;
                    // Waits while the wave runs, for at most 40 s, then drops the reference and
                    // ends.
                    for (float t = 0; t < 40f && doors.IsRunning; t += Time.deltaTime) yield return null;
                    _waveDoors = null;
                    yield break;
                }
                Plugin.Log.LogInfo("Gulp: no doors around for the wave (or a door event is running).");
            }
            yield return new WaitForSeconds(2.5f);
        }

        // ------------------------------------------------------------------ a friend's body
        /// <summary>Picks the farthest living teammate (more than 40 m away, or anyone while testing) and a flat, free spot 3-7 m behind you, out of sight.</summary>
        private bool PlanFriendBody(PlayerControllerB local)
        {
            // Cleared first so a failed plan leaves no earlier teammate behind for SpawnBody.
            _bodyOf = null;
            StartOfRound sor = StartOfRound.Instance;
            // Needs at least one ragdoll prefab, since SpawnBody copies playerRagdolls[0].
            if (sor == null || sor.playerRagdolls == null || sor.playerRagdolls.Count == 0 || local.gameplayCamera == null) return false;
            float best = 0f;
            foreach (PlayerControllerB p in sor.allPlayerScripts)
                if (p != null && p != local && p.isPlayerControlled && !p.isPlayerDead)
                {
                    float d = Vector3.Distance(p.transform.position, local.transform.position);
                    // Keeps the farthest qualifying player. While testing, every living teammate
                    // qualifies; otherwise only those more than 40 m away.
                    if (d > 40f || Testing) { if (d > best) { best = d; _bodyOf = p; } }
                }
            if (_bodyOf == null && !Testing) return false; // while testing alone, your own suit stands in

            Transform cam = local.gameplayCamera.transform;
            // Behind the camera, flattened. Looking straight up or down leaves almost no
            // horizontal part, so the direction behind the body is used instead.
            Vector3 behind = -cam.forward; behind.y = 0;
            if (behind.sqrMagnitude < 0.01f) behind = -local.transform.forward;
            behind.Normalize();
            // Up to 14 random tries within 55 degrees of straight behind and 3 to 7 m out; the
            // first spot that passes every test is kept.
            for (int i = 0; i < 14; i++)
            {
                Vector3 dir = Quaternion.Euler(0f, UnityEngine.Random.Range(-55f, 55f), 0f) * behind;
                float dist = UnityEngine.Random.Range(3f, 7f);
                // Casts down from 1.2 m above the candidate for up to 3 m against all layers,
                // ignoring triggers, to find the floor.
                if (!Physics.Raycast(local.transform.position + dir * dist + Vector3.up * 1.2f, Vector3.down, out RaycastHit hit, 3f, -1, QueryTriggerInteraction.Ignore)) continue;
                // The floor normal must be within about 37 degrees of vertical (cosine 0.8).
                if (Vector3.Dot(hit.normal, Vector3.up) < 0.8f) continue;
                Vector3 at = hit.point;
                if (Mathf.Abs(at.y - local.transform.position.y) > 1.5f) continue; // on your own floor
                // The line from the camera to 0.4 m above the spot must be blocked more than 1 m
                // from the spot. A hit within 1 m is only the floor around the spot, so that
                // candidate counts as visible.
                if (Physics.Linecast(cam.position, at + Vector3.up * 0.4f, out RaycastHit hit2, -1, QueryTriggerInteraction.Ignore) && (hit2.point - at).sqrMagnitude > 1f) continue; // hidden behind something
                // A 0.35 m sphere centred 0.6 m above the spot may touch only player colliders.
                if (!OnlyPlayers(at + Vector3.up * 0.6f)) continue; // no room to rest in: not on top of a bin or a pipe
                _bodyAt = at;
                return true;
            }
            return false;
        }

        private static bool OnlyPlayers(Vector3 at)
        {
            // Any collider outside a PlayerControllerB fails the spot; an empty overlap passes.
            foreach (Collider c in Physics.OverlapSphere(at, 0.35f, -1, QueryTriggerInteraction.Ignore))
                if (c.GetComponentInParent<PlayerControllerB>() == null) return false;
            return true;
        }

        /// <summary>A copy of the ragdoll prefab with its game logic removed: DeadBodyInfo kept but disabled, no other scripts, no NetworkObject, no sound. What is left is the model, falling with its rigidbodies.</summary>
        private GameObject SpawnBody(PlayerControllerB local)
        {
            GameObject prefab = StartOfRound.Instance.playerRagdolls[0];
            // the copy stays inactive until every component below is dealt with
            bool wasActive = prefab.activeSelf;
            // Instantiate copies the active flag, so with the prefab inactive the copy's scripts
            // get no Awake or OnEnable before they are destroyed. The finally gives the prefab its
            // flag back even if Instantiate throws.
            prefab.SetActive(false);
            GameObject b;
            try
            {
                // Dropped 0.5 m above the planned spot with a random heading, so the ragdoll falls
                // onto it.
                b = UnityEngine.Object.Instantiate(prefab, _bodyAt + Vector3.up * 0.5f, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            }
            finally { prefab.SetActive(wasActive); }
            b.name = "ParanoiaBody";
            DeadBodyInfo info = b.GetComponent<DeadBodyInfo>();
            // DestroyImmediate removes the scripts now, before the copy is activated. DeadBodyInfo
            // is kept because TryReplacementModel passes it to the other mod.
            foreach (MonoBehaviour m in b.GetComponentsInChildren<MonoBehaviour>(true))
                if (m != null && m != info) UnityEngine.Object.DestroyImmediate(m);
            if (info != null)
            {
                info.enabled = false;
                // playerScript points at the player the body stands for; while testing alone that
                // is you.
                info.playerScript = _bodyOf != null ? _bodyOf : local;
            }
            // Without NetworkObjects the copy is not a networked object and exists only for this
            // player.
            foreach (NetworkObject n in b.GetComponentsInChildren<NetworkObject>(true))
                if (n != null) UnityEngine.Object.DestroyImmediate(n);
            foreach (AudioSource s in b.GetComponentsInChildren<AudioSource>(true))
                if (s != null) s.enabled = false;

            // wearing the suit its owner wears
            int suitID = _bodyOf != null ? _bodyOf.currentSuitID : local.currentSuitID;
            // The suit id indexes the unlockables list directly. A bad index or missing entry
            // throws, is logged, and the body keeps the prefab's own material.
            try
            {
                Material suit = StartOfRound.Instance.unlockablesList.unlockables[suitID].suitMaterial;
                if (suit != null) foreach (SkinnedMeshRenderer r in b.GetComponentsInChildren<SkinnedMeshRenderer>(true)) r.sharedMaterial = suit;
            }
            catch (Exception e) { Plugin.Log.LogWarning($"Friend's body: suit failed: {e.Message}"); }

            // The rigidbodies go non-kinematic with gravity and zero velocity, so the limbs fall
            // from rest; FriendBodyRoutine freezes them after 2 s.
            foreach (Rigidbody r in b.GetComponentsInChildren<Rigidbody>(true))
            {
                r.isKinematic = false; r.useGravity = true; r.velocity = Vector3.zero;
            }
            // Activated before TryReplacementModel, so the other mod works with a live body.
            b.SetActive(true);
            TryReplacementModel(b, info, _bodyOf != null ? _bodyOf : local);
            return b;
        }

        /// <summary>When the owner wears a replacement model from another mod, that mod is asked to build its own dead body: a component deriving from "BodyReplacementBase" is looked up by name, its CreateAndParentRagdoll(DeadBodyInfo) is called, and the model it made replaces the plain body's renderers. No such component or API: the plain body stays.</summary>
        private void TryReplacementModel(GameObject body, DeadBodyInfo info, PlayerControllerB owner)
        {
            // Cleared first so CheckReplacementModel and DropReplacementModel see no model from an
            // earlier body.
            _bodyReplacement = null;
            _bodyModel = null;
            if (info == null || owner == null) return;
            Component model = null;
            // Only enabled components on the owner are checked, and the whole base-type chain is
            // walked, so a type deriving from one with that name matches at any depth.
            foreach (MonoBehaviour c in owner.GetComponents<MonoBehaviour>())
            {
                if (c == null || !c.enabled) continue;
                for (Type t = c.GetType(); t != null; t = t.BaseType)
                    if (t.Name == "BodyReplacementBase") { model = c; break; }
                if (model != null) break;
            }
            if (model == null) return;
            try
            {
                const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
                MethodInfo create = null;
                // Searches each type in the chain by its declared methods, public or not, stopping
                // at the first one with a single parameter that accepts a DeadBodyInfo.
                for (Type t = model.GetType(); t != null && create == null; t = t.BaseType)
                    foreach (MethodInfo m in t.GetMethods(Any | BindingFlags.DeclaredOnly))
                    {
                        ParameterInfo[] ps = m.GetParameters();
                        if (m.Name == "CreateAndParentRagdoll" && ps.Length == 1 && ps[0].ParameterType.IsAssignableFrom(typeof(DeadBodyInfo))) { create = m; break; }
                    }
                if (create == null) { Plugin.Log.LogInfo("Friend's body: model replacement found, but no CreateAndParentRagdoll (another API version), plain body."); return; }
                // Listed before the call, so only renderers the plain body had beforehand are
                // hidden later.
                var mine = new List<Renderer>(body.GetComponentsInChildren<SkinnedMeshRenderer>(true));
                // The value before the call tells a new body apart from one the mod already held.
                object before = GameReflection.Get(model, "replacementDeadBody");
                create.Invoke(model, new object[] { info });
                // Counts as success only if "replacementDeadBody" now holds a live GameObject
                // different from the one before.
                if (!(GameReflection.Get(model, "replacementDeadBody") is GameObject made) || made == null || (object)made == before) { Plugin.Log.LogInfo("Friend's body: model replacement did not make a body, plain body."); return; }
                _bodyReplacement = model;
                _bodyModel = made;
                _bodyPlain.Clear();
                foreach (Renderer r in mine)
                    if (r != null) { r.enabled = false; _bodyPlain.Add(r); }
                Plugin.Log.LogInfo($"Friend's body: wears their replacement model ({model.GetType().Name}).");
            }
            catch (Exception e)
            {
                // Reflection wraps an exception thrown inside the invoked method, so its inner
                // message is logged when there is one.
                Plugin.Log.LogWarning($"Friend's body: model replacement failed, plain body: {(e.InnerException ?? e).Message}");
                _bodyReplacement = null; _bodyModel = null;
            }
        }

        /// <summary>The replacement model is taken away again. The mod's reference is only cleared if it still points at our model.</summary>
        private void DropReplacementModel()
        {
            if (_bodyModel != null)
            {
                try
                {
                    if (_bodyReplacement != null && GameReflection.Get(_bodyReplacement, "replacementDeadBody") == _bodyModel)
                        SetMember(_bodyReplacement, "replacementDeadBody", null);
                }
                catch (Exception) { /* the round is over: the model goes with its scene */ }
                // The model is destroyed whether or not the other mod's reference could be
                // cleared.
                Destroy(_bodyModel);
            }
            _bodyModel = null;
            _bodyReplacement = null;
            _bodyPlain.Clear();
        }

        /// <summary>The model was removed by its mod while the body still lies there: the plain renderers come back rather than the body going empty.</summary>
        private void CheckReplacementModel()
        {
            // A destroyed Unity object compares equal to null, so _bodyModel reads null once the
            // other mod destroys it while _bodyReplacement is still set; that is the case handled
            // here. DropReplacementModel clears both, so its own teardown never triggers this.
            if (_bodyReplacement == null || _bodyModel != null) return;
            foreach (Renderer r in _bodyPlain)
                if (r != null) r.enabled = true;
            _bodyPlain.Clear();
            _bodyReplacement = null;
            Plugin.Log.LogInfo("Friend's body: the replacement model was removed by its mod, showing the plain body.");
        }

        private static void SetMember(object target, string name, object value)
        {
            const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
            // Walks the class chain, trying a declared field and then a writable property at each
            // level. If neither exists anywhere, nothing is set and no error is raised.
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, Any | BindingFlags.DeclaredOnly);
                if (f != null) { f.SetValue(target, value); return; }
                PropertyInfo p = t.GetProperty(name, Any | BindingFlags.DeclaredOnly);
                if (p != null && p.CanWrite) { p.SetValue(target, value, null); return; }
            }
        }

        private IEnumerator FriendBodyRoutine(PlayerControllerB local)
        {
            // One frame passes before the body is spawned.
            yield return null;
            // Uses _bodyOf and _bodyAt, which PlanFriendBody left during Play's checks.
            _body = SpawnBody(local);
            Plugin.Log.LogInfo($"Friend's body: {(_bodyOf != null ? _bodyOf.playerUsername : "own suit (test)")} lies {Vector3.Distance(_bodyAt, local.transform.position):F1} m behind you.");

            // let the ragdoll settle, then freeze it
            for (float t = 0; t < 2f; t += Time.deltaTime) yield return null;
            // Every rigidbody is frozen. The centre for the sight tests is the last rigidbody
            // whose name contains "spine", or the planned spot if there is none.
            Vector3 center = _bodyAt;
            if (_body != null)
                foreach (Rigidbody r in _body.GetComponentsInChildren<Rigidbody>(true))
                {
                    r.isKinematic = true;
                    if (r.name.ToLower().Contains("spine")) center = r.position;
                }

            // ends when you have seen it and turned away again, come close, or after 60 s
            bool seen = false; float seenFor = 0f;
            for (float t = 0; t < 60f; t += Time.deltaTime)
            {
                if (_body == null || local == null || local.isPlayerDead || local.gameplayCamera == null) break;
                CheckReplacementModel();
                // the teammate it stands for died or left
                if (_bodyOf != null && (_bodyOf.isPlayerDead || !_bodyOf.isPlayerControlled)) break;
                Transform cam = local.gameplayCamera.transform;
                Vector3 to = center - cam.position;
                // Only a downward offset counts toward distance: a body above the camera is
                // measured flat, one below keeps its depth.
                to.y = Mathf.Min(0f, to.y);
                if (to.magnitude < 3f) break;
                float angle = Vector3.Angle(cam.forward, center - cam.position);
                // Visible when the line to 0.3 m above the centre hits nothing, or hits within
                // about 1.22 m of the centre (the square root of 1.5), or hits the body itself.
                bool free = Physics.Linecast(cam.position, center + Vector3.up * 0.3f, out RaycastHit hit, -1, QueryTriggerInteraction.Ignore)
                    ? (hit.point - center).sqrMagnitude < 1.5f || hit.collider.transform.IsChildOf(_body.transform)
                    : true;
                // Seen needs more than 0.6 s in view (within 35 degrees and unblocked), added up
                // across glances rather than in one look. After that, turning more than 75 degrees
                // away ends the event.
                if (angle < 35f && free)
                {
                    seenFor += Time.deltaTime;
                    if (seenFor > 0.6f) seen = true;
                }
                else if (seen && angle > 75f) break;
                yield return null;
            }

            // When the routine ends on its own, a blood pool is left where the centre settled,
            // then the model and body are destroyed. If Abort stops it, RestoreLights removes the
            // body and no pool is left.
            if (_body != null)
            {
                LeavePool(center);
                DropReplacementModel();
                Destroy(_body);
                _body = null;
            }
            Plugin.Log.LogInfo($"Friend's body is gone{(seen ? " (you saw it)." : ".")}");
        }

        /// <summary>A blood pool on the floor where the body was.</summary>
        private static void LeavePool(Vector3 at)
        {
            Sprite sprite = BloodSprites.Get(BloodKind.Pool);
            // Without a pool sprite nothing is placed.
            if (sprite == null) return;
            Vector3 pos = at; Vector3 normal = Vector3.up;
            // Finds the floor again to lie along its surface; with no floor within reach, the pool
            // lies flat at the given point.
            if (Physics.Raycast(at + Vector3.up * 0.8f, Vector3.down, out RaycastHit hit, 2.5f, -1, QueryTriggerInteraction.Ignore)) { pos = hit.point; normal = hit.normal; }
            var go = new GameObject("ParanoiaPool");
            go.transform.position = pos + normal * 0.012f; // a small standoff off the surface
            // Turns the sprite's forward axis into the surface, with a random spin about the
            // normal.
            go.transform.rotation = Quaternion.LookRotation(-normal) * Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(0f, 360f));
            float size = UnityEngine.Random.Range(1.3f, 1.8f);
            go.transform.localScale = new Vector3(size, size, 1f);
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = sprite;
            sr.color = new Color(0.30f, 0.03f, 0.03f, 0.92f);
            // Removed by itself after 120 s. It is not kept in a field, so RestoreLights does not
            // remove it.
            UnityEngine.Object.Destroy(go, 120f);
        }

        // ------------------------------------------------------------------ lights that go out one by one
        /// <summary>Lit ceiling lamps 4-28 m ahead of you, within about 56 degrees of where you look and at roughly your height, farthest first.</summary>
        private List<Animator> ChainLamps(PlayerControllerB local)
        {
            // Refreshes _anims and _animWas, which LightsChainRoutine relies on to give each lamp
            // back its earlier state.
            CollectLights();
            var result = new List<Animator>();
            Transform cam = local.gameplayCamera != null ? local.gameplayCamera.transform : local.transform;
            Vector3 eye = cam.position;
            Vector3 fwd = cam.forward; fwd.y = 0; fwd.Normalize();
            var dist = new Dictionary<Animator, float>();
            for (int i = 0; i < _anims.Count; i++)
            {
                Animator a = _anims[i];
                // Only lamps that are on right now can join the chain.
                if (a == null || !a.GetBool("on")) continue;
                Vector3 v = a.transform.position - eye;
                // Within 4 m above or below the eye.
                if (Mathf.Abs(v.y) > 4f) continue;
                Vector3 flat = new Vector3(v.x, 0, v.z);
                float d = flat.magnitude;
                // The 0.55 limit is about 56.6 degrees off the heading. Example: a lamp 10 m ahead
                // and 5 m to the side has a dot of 0.89 and is kept.
                if (d < 4f || d > 28f || Vector3.Dot(fwd, flat / d) < 0.55f) continue;
                result.Add(a);
                dist[a] = d;
            }
            result.Sort((x, y) => dist[y].CompareTo(dist[x])); // farthest first: the chain comes towards you
            return result;
        }

        private IEnumerator LightsChainRoutine(PlayerControllerB local)
        {
            // Computed again at the start, so the count can differ from Play's check. With no
            // lamps the routine only waits and ends.
            List<Animator> chain = ChainLamps(local);
            Plugin.Log.LogInfo($"Lights chain: {chain.Count} lamps ahead go out towards you.");
            _lightsOff = true; // so RestoreLights turns them back on if this is cut short
            var off = new List<Animator>();
            foreach (Animator a in chain)
            {
                if (a == null) continue;
                // Each lamp goes out 0.4 s after the one before, farthest first: five lamps take 2
                // s.
                a.SetBool("on", false);
                off.Add(a);
                TestSounds.Play3D(TestSounds.Thud, a.transform.position, Plugin.Volume.Value * 0.35f, 1.5f, 2500f, 30f); // the clunk of each lamp going out
                yield return new WaitForSeconds(0.4f);
            }
            yield return new WaitForSeconds(3f);
            foreach (Animator a in off) if (a != null) a.SetBool("on", !_animWas.TryGetValue(a, out bool was) || was); // each one as it was before
            // Cleared here so the RestoreLights in Wrap's finally does not run SetLights over the
            // whole _anims list.
            _lightsOff = false;
            yield return new WaitForSeconds(1f);
        }

        // ------------------------------------------------------------------ light around the corner
        private GameObject _foreign;
        /// <summary>
        /// The plan from PlanForeignLight: where the light starts, the wall point it shines at, and
        /// the flat direction it moves away in.
        /// </summary>
        private Vector3 _fgFrom, _fgWall, _fgAway;
        /// <summary>
        /// The light copied for tint, range and shape.
        /// </summary>
        private UnityEngine.Light _fgSource;

        /// <summary>A spot in front of a wall 6-22 m ahead, hidden from you, with its move-and-fade plan; false when nothing qualifies (no light to copy, or no such wall).</summary>
        private bool PlanForeignLight(PlayerControllerB local)
        {
            // The first flashlight found in the scene with a bulb brighter than 1 is used;
            // otherwise the player's "helmetLight", read by name.
            _fgSource = null;
            foreach (FlashlightItem f in UnityEngine.Object.FindObjectsOfType<FlashlightItem>())
                if (f != null && f.flashlightBulb != null && f.flashlightBulb.intensity > 1f) { _fgSource = f.flashlightBulb; break; }
            if (_fgSource == null) _fgSource = GameReflection.Get(local, "helmetLight") as UnityEngine.Light;
            if (_fgSource == null) return false;

            Transform cam = local.gameplayCamera.transform;
            Vector3 eye = cam.position;
            // With no StartOfRound, every layer is tested.
            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;
            // a wall ahead, 6-22 m away
            Vector3 ahead = cam.forward; ahead.y = 0; ahead.Normalize();
            // Needs a wall hit 6 to 22 m straight ahead on the flattened heading.
            if (!Physics.Raycast(eye, ahead, out RaycastHit wall, 22f, mask, QueryTriggerInteraction.Ignore) || wall.distance < 6f) return false;

            for (int i = 0; i < 40; i++)
            {
                // Each try slides up to 7 m along the wall and 1.5 to 5 m out from it, then snaps
                // to the navmesh within 2 m and is raised 1.4 m.
                Vector3 side = Vector3.Cross(Vector3.up, wall.normal).normalized * UnityEngine.Random.Range(-7f, 7f);
                Vector3 start = wall.point + wall.normal * UnityEngine.Random.Range(1.5f, 5f) + side;
                if (!NavMesh.SamplePosition(start, out NavMeshHit nav, 2f, -1)) continue;
                start = nav.position + Vector3.up * 1.4f;
                if (!Physics.Linecast(eye, start, mask, QueryTriggerInteraction.Ignore)
                    || Physics.Linecast(start, wall.point + wall.normal * 0.2f, mask, QueryTriggerInteraction.Ignore)) continue; // hidden from you, with a clear line to the wall
                _fgFrom = start;
                _fgWall = wall.point;
                Vector3 out_ = start - wall.point; out_.y = 0;
                // When the start is almost straight out from the wall point, the direction back
                // toward you is used instead.
                _fgAway = out_.sqrMagnitude > 0.01f ? out_.normalized : -ahead;
                return true;
            }
            return false;
        }

        private IEnumerator ForeignLightRoutine(PlayerControllerB local)
        {
            // a copy of an existing flashlight's light, so tint, range and shape match
            GameObject go = UnityEngine.Object.Instantiate(_fgSource.gameObject);
            go.name = "ParanoiaForeignLight";
            // Child objects are destroyed, then every component except Transform, Light and HDRP's
            // extra light data, so the copy keeps no item behaviour.
            foreach (Transform c in go.transform) UnityEngine.Object.Destroy(c.gameObject);
            // only the light itself stays
            foreach (Component c in go.GetComponents<Component>())
                if (!(c is Transform) && !(c is UnityEngine.Light) && !(c is HDAdditionalLightData)) UnityEngine.Object.Destroy(c);
            // Kept so RestoreLights can destroy it if the event is stopped.
            _foreign = go;
            Light light = go.GetComponent<Light>();
            go.SetActive(true);
            light.enabled = true;
            float baseI = light.intensity;
            Plugin.Log.LogInfo($"Someone's light: from {Vector3.Distance(local.transform.position, _fgFrom):F0} m, behind a corner.");

            const float time = 4.5f;
            for (float t = 0; t < time; t += Time.deltaTime)
            {
                if (go == null) yield break;
                float p = t / time;
                // it stays in place for the first third, then moves away from the wall; the beam sways over the wall and fades at the end
                Vector3 pos = _fgFrom + _fgAway * Mathf.SmoothStep(0f, 2.5f, Mathf.Clamp01((p - 0.35f) / 0.65f));
                // The aim point drifts around the wall point, up to 0.8 m on both horizontal axes
                // and 0.3 m vertically, at three different rates.
                Vector3 look = _fgWall + new Vector3(Mathf.Sin(t * 1.7f) * 0.8f, Mathf.Sin(t * 1.1f) * 0.3f, Mathf.Cos(t * 1.3f) * 0.8f);
                go.transform.position = pos;
                go.transform.rotation = Quaternion.LookRotation(look - pos);
                // Full strength until 70% of the time, then falling linearly to zero; at p = 0.85
                // it is half.
                light.intensity = baseI * (p < 0.7f ? 1f : Mathf.Lerp(1f, 0f, (p - 0.7f) / 0.3f));
                yield return null;
            }
            Destroy(go);
            _foreign = null;
        }

        // ------------------------------------------------------------------ item nearby that has moved
        private static GrabbableObject FindItemToMove(PlayerControllerB local)
        {
            // The view heading, flattened.
            Vector3 fwd = (local.gameplayCamera != null ? local.gameplayCamera.transform : local.transform).forward;
            fwd.y = 0; fwd.Normalize();
            GrabbableObject best = null;
            float bestDist = float.MaxValue;
            foreach (GrabbableObject g in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
            {
                // Only loose scrap counts: not held, not pocketed and not in the ship room.
                if (g == null || g.isHeld || g.isPocketed || g.isInShipRoom || g.itemProperties == null || !g.itemProperties.isScrap) continue;
                Vector3 v = g.transform.position - local.transform.position;
                // Within 2.5 m of your own height.
                if (Mathf.Abs(v.y) > 2.5f) continue;
                Vector3 flat = new Vector3(v.x, 0, v.z);
                float d = flat.magnitude;
                // A dot of at most 0.1 keeps items more than about 84 degrees off the view
                // heading, so to the sides or behind.
                if (d < 4f || d > 15f || Vector3.Dot(fwd, flat / d) > 0.1f) continue; // anywhere but where you are looking
                if (d < bestDist) { bestDist = d; best = g; }
            }
            return best;
        }

        private IEnumerator ItemMovedRoutine(PlayerControllerB local)
        {
            // Searched again because things may have changed since Play's check.
            GrabbableObject item = FindItemToMove(local);
            if (item == null) yield break;

            int mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;
            Vector3 orig = item.transform.position;
            Vector3 target = orig;
            bool found = false;
            // Up to 20 tries in a random direction, 1 to 3 m out and 0.5 m up.
            for (int i = 0; i < 20 && !found; i++)
            {
                Vector3 dir = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
                Vector3 candidate = orig + dir * UnityEngine.Random.Range(1f, 3f) + Vector3.up * 0.5f;
                if (Physics.Linecast(orig + Vector3.up * 0.3f, candidate, mask, QueryTriggerInteraction.Ignore)) continue; // the way there is clear
                if (!Physics.Raycast(candidate, Vector3.down, out RaycastHit hit, 2f, mask, QueryTriggerInteraction.Ignore)) continue; // it lands on something, not in the air
                // The landing floor must be within 1 m of the item's original height.
                if (Mathf.Abs(hit.point.y - (orig.y - 0f)) > 1f) continue;
                // keep the item's height above the floor
                target = hit.point + (orig - FloorUnder(orig, mask));
                found = true;
            }
            if (!found) yield break;

            // the item itself stays where it is (still grabbable, still networked) with its renderers hidden; a copy is shown in the new place
            _itemMoved = item;
            _itemCopy = new GameObject("ParanoiaMovedItem");
            _itemCopy.transform.position = orig;
            // Each enabled MeshRenderer with a mesh becomes a part with the same mesh, materials
            // and world pose, parented to the copy; the original is hidden and listed for
            // RestoreItem. Skinned meshes and renderers on inactive children are not copied.
            foreach (MeshRenderer r in item.GetComponentsInChildren<MeshRenderer>())
            {
                if (r == null || !r.enabled) continue;
                MeshFilter f = r.GetComponent<MeshFilter>();
                if (f == null || f.sharedMesh == null) continue;
                var part = new GameObject("part");
                part.transform.SetPositionAndRotation(r.transform.position, r.transform.rotation);
                // The world scale is set before parenting, and SetParent keeps world values, so
                // each part matches its original's size.
                part.transform.localScale = r.transform.lossyScale;
                part.transform.SetParent(_itemCopy.transform, true);
                part.AddComponent<MeshFilter>().sharedMesh = f.sharedMesh;
                part.AddComponent<MeshRenderer>().sharedMaterials = r.sharedMaterials;
                r.enabled = false;
                _itemHidden.Add(r);
            }
            // An item with nothing to copy is shown again and the event ends.
            if (_itemHidden.Count == 0) { RestoreItem(); yield break; }

            // the copy goes to its new place, turned, with a soft thud
            _itemCopy.transform.position = target;
            // Turned 60 to 180 degrees either way about the vertical.
            _itemCopy.transform.rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(60f, 180f) * (UnityEngine.Random.value < 0.5f ? -1f : 1f), 0f);
            TestSounds.Play3D(TestSounds.Thud, target, Plugin.Volume.Value * 0.3f, 1.4f, 1800f, 18f);
            Plugin.Log.LogInfo($"Item moved: '{item.itemProperties.itemName}' {Vector3.Distance(orig, target):F1} m.");

            // what ends it: grabbed, pocketed, you coming close to either place, or 90 s
            for (float t = 0; t < 90f; t += 0.2f)
            {
                if (item == null || item.isHeld || item.isPocketed) break;
                Vector3 me = local.transform.position;
                // 4.84 is 2.2 squared: coming within 2.2 m of either spot ends it.
                if ((me - target).sqrMagnitude < 4.84f) break;
                if ((me - orig).sqrMagnitude < 4.84f) break;
                yield return new WaitForSeconds(0.2f);
            }
            // The hidden renderers come back and the copy goes, so the item shows again where it
            // really is.
            RestoreItem();
        }

        private static Vector3 FloorUnder(Vector3 p, int mask)
        {
            // Looks from 0.3 m above the point to 1.7 m below it. Without a hit the point itself
            // is returned, so the caller's offset becomes zero.
            return Physics.Raycast(p + Vector3.up * 0.3f, Vector3.down, out RaycastHit hit, 2f, mask, QueryTriggerInteraction.Ignore)
                ? hit.point
                : p;
        }

        private void RestoreItem()
        {
            // Works only from the list and the copy field, so it does nothing when no item event
            // has run.
            for (int i = 0; i < _itemHidden.Count; i++) if (_itemHidden[i] != null) _itemHidden[i].enabled = true;
            _itemHidden.Clear();
            if (_itemCopy != null) Destroy(_itemCopy);
            _itemCopy = null;
            _itemMoved = null;
        }

        // ------------------------------------------------------------------ shared
        /// <summary>For the heavier events only: the game's own camera shake, by name and reflection.</summary>
        private static void ShakeCamera(bool strong)
        {
            // The flag is static, so after one failure no shake is tried again for as long as the
            // static field lives.
            if (_shakeFailed) return;
            try
            {
                HUDManager h = HUDManager.Instance;
                if (h == null) return;
                // Found by name on HUDManager's runtime type, public or not; it must take exactly
                // one enum parameter.
                MethodInfo m = h.GetType().GetMethod("ShakeCamera", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                ParameterInfo[] ps = m != null ? m.GetParameters() : null;
                if (ps == null || ps.Length != 1 || !ps[0].ParameterType.IsEnum) { _shakeFailed = true; return; }
                Type t = ps[0].ParameterType;
                string id = strong ? "Big" : "Small";
                // Uses the enum's "Big" or "Small" member when it exists, otherwise the first
                // value that Enum.GetValues returns.
                object v = Enum.IsDefined(t, id) ? Enum.Parse(t, id) : Enum.GetValues(t).GetValue(0);
                m.Invoke(h, new[] { v });
            }
            catch (Exception e) { _shakeFailed = true; Plugin.Log.LogWarning($"World events: camera shake failed: {e.Message}"); }
        }

        /// <summary>
        /// The ids PickGlobal draws from.
        /// </summary>
        private static readonly int[] Globals = { Blink, Heartbeat, Breath, Groan, Gulp };
        private static bool _shakeFailed;
        /// <summary>
        /// Zero means nothing played yet, since no event id is 0.
        /// </summary>
        private static int _lastGlobal;
        private static int _lastLocal;

        /// <summary>
        /// Filled together by CollectLights.
        /// </summary>
        private readonly List<Animator> _anims = new List<Animator>();
        private readonly Dictionary<Animator, bool> _animWas = new Dictionary<Animator, bool>();
        private readonly List<Light> _lights = new List<Light>();
        private readonly List<Light> _dimLights = new List<Light>();
        private readonly List<float> _dimBase = new List<float>();
        /// <summary>
        /// The plain body's renderers hidden behind a replacement model, shown again by
        /// CheckReplacementModel.
        /// </summary>
        private readonly List<Renderer> _bodyPlain = new List<Renderer>();
        private bool _dimming;   // the visual versions (blink, breath) fade the lights
        private float _dim = 1f; // LateUpdate applies it after the lamps' own code
        /// <summary>
        /// Set while lights are switched off by SetLights or a lamp chain; RestoreLights only turns
        /// lights back on when it is set.
        /// </summary>
        private bool _lightsOff;
        private DoorGaslight _waveDoors; // the gulp's door wave, while it runs

        /// <summary>
        /// The local ragdoll copy. _bodyOf is the teammate it stands for, null when testing alone,
        /// and _bodyAt is the floor point chosen by PlanFriendBody.
        /// </summary>
        private GameObject _body;
        private PlayerControllerB _bodyOf;
        private Vector3 _bodyAt;
        // the other mod's body replacement component and the model it made for this body
        private Component _bodyReplacement;
        private GameObject _bodyModel;

        /// <summary>
        /// The visible copy of the moved item. _itemHidden holds the original renderers that were
        /// turned off.
        /// </summary>
        private GameObject _itemCopy;
        private readonly List<Renderer> _itemHidden = new List<Renderer>();
        private GrabbableObject _itemMoved;
    }
}
