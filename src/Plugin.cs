/*
 * Tracks the local player's lights, gives each shining one a red copy, and dims the original game
 * lights only while a camera renders, so red is what shows. Begin hooks the render pipeline's
 * begin and end camera callbacks and scans once. Tick runs every frame: it sets the strength,
 * rescans, adds or removes red copies and refits them to their sources. At each camera begin the
 * game lights' HDRP dimmers are saved and scaled down, and at camera end they are put back.
 * Dispose unhooks, restores and destroys the copies. GameReflection reads game fields and
 * properties by name and returns null when one is missing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;

namespace ParanoiaMod
{
    internal sealed class FlashlightRig : IDisposable
    {
        /// <summary>
        /// May be null; Scan then handles only flashlights remembered from earlier scans.
        /// </summary>
        private readonly PlayerControllerB _player;
        private readonly Color _red;
        /// <summary>
        /// 0..1, and 0 whenever the red-beam option is off; OnBeginCamera scales game light dimmers
        /// by (1 - _presence).
        /// </summary>
        private float _presence;
        /// <summary>
        /// Presence times clamped flicker; becomes the red copies' dimmer in ApplyBeams.
        /// </summary>
        private float _level;
        /// <summary>
        /// True between a camera-begin mute and its matching Unmute, so dimmed values are never
        /// saved as originals.
        /// </summary>
        private bool _muted;
        private bool _subscribed;
        private readonly List<Light> _shining = new List<Light>();       // beam sources
        private readonly List<HDAdditionalLightData> _gameLights = new List<HDAdditionalLightData>();
        /// <summary>
        /// Index-matched to _gameLights; -1 marks a null entry that Unmute skips.
        /// </summary>
        private readonly List<float> _savedDimmer = new List<float>();
        private readonly List<float> _savedVolumetric = new List<float>();

        /// <summary>
        /// Set by the held flashlight bulb, the helmet lamp or a child spot light; a flashlight
        /// that is no longer held never sets it.
        /// </summary>
        public bool PlayerLightOn { get; private set; }

        public FlashlightRig(PlayerControllerB player, Color red) { _player = player; _red = red; }

        public void Begin()
        {
            RenderPipelineManager.beginCameraRendering += OnBeginCamera;
            RenderPipelineManager.endCameraRendering += OnEndCamera;
            _subscribed = true;
            Scan(true);
        }

        /// <summary>
        /// Example: presence 0.8 and flicker 0.5 give _level 0.4, so the red copies sit at 40% and
        /// the game lights render at 20% of their dimmer.
        /// </summary>
        public void Tick(float presence, float flicker)
        {
            bool redBeam = Plugin.RedLightRedBeam.Value;
            _presence = redBeam ? Mathf.Clamp01(presence) : 0f;
            _level = _presence * Mathf.Clamp01(flicker);
            Scan(redBeam);
            // Scan(false) never removes copies, so switching the option off must destroy them
            // here.
            if (!redBeam && _beams.Count > 0) SyncBeamsClear();
            ApplyBeams();
        }

        // Rescans the player's lights (the flashlight bulb, the helmet lamp and
        // any spot light under the player) and, when asked, makes sure each
        // shining bulb has a red sibling.
        // Lights owned by the game are only CHANGED while the effect runs and put
        // back afterwards.
        private void Scan(bool syncBeams)
        {
            // Both lists are rebuilt on every call, so lights that left the player drop out.
            _gameLights.Clear();
            _shining.Clear();
            bool any = false;
            if (_player != null)
            {
                Component held = GameReflection.Get(_player, "currentlyHeldObjectServer") as Component;
                if (IsFlashlight(held))
                {
                    // Remembered so its bulb is still handled after it stops being held.
                    if (!_ownedFlashlights.Contains(held)) _ownedFlashlights.Add(held);
                    // Here the held bulb only sets `any`; the owned-flashlight loop below adds it
                    // to the lists.
                    if (Shining(GameReflection.Get(held, "flashlightBulb") as Light)) any = true;
                }
                Light helmet = GameReflection.Get(_player, "helmetLight") as Light;
                AddGameLight(helmet);
                if (Shining(helmet))
                {
                    _shining.Add(helmet);
                    any = true;
                }
                foreach (Light light in _player.GetComponentsInChildren<Light>(false))
                {
                    // The red copies are Spot lights too and can sit under the player; skipping
                    // them keeps them from being dimmed or copied again.
                    if (light == null || IsBeam(light) || light.type != LightType.Spot) continue;
                    AddGameLight(light);
                    if (Shining(light) && !_shining.Contains(light))
                    {
                        _shining.Add(light);
                        any = true;
                    }
                }
            }
            // Walks backwards so RemoveAt does not skip an entry; destroyed Unity objects compare
            // equal to null and are dropped.
            for (int i = _ownedFlashlights.Count - 1; i >= 0; i--)
            {
                Component item = _ownedFlashlights[i];
                if (item == null)
                {
                    _ownedFlashlights.RemoveAt(i);
                    continue;
                }
                Light bulb = GameReflection.Get(item, "flashlightBulb") as Light;
                AddGameLight(bulb);
                AddGameLight(GameReflection.Get(item, "flashlightBulbGlow") as Light);
                if (Shining(bulb) && !_shining.Contains(bulb)) _shining.Add(bulb);
            }
            PlayerLightOn = any;
            // Rescans during rendering pass false, so they refresh the lists but never create or
            // destroy copies.
            if (syncBeams) SyncBeams();
        }

        private static bool IsFlashlight(Component item)
        {
            // Matches any type whose name contains the word, ignoring case.
            return item != null && (item.GetType().Name.IndexOf("Flashlight", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private static bool Shining(Light light)
        {
            return light != null && light.enabled && light.gameObject.activeInHierarchy && light.intensity > 0.01f;
        }

        private bool IsBeam(Light light)
        {
            foreach (Beam beam in _beams.Values)
                if (beam.Light == light) return true;
            return false;
        }

        private void AddGameLight(Light light)
        {
            // Only lights with HDRP data are tracked; the Contains check stops the helmet lamp
            // from being added twice when it is also a child spot light.
            if (light == null || IsBeam(light)) return;
            HDAdditionalLightData hd = light.GetComponent<HDAdditionalLightData>();
            if (hd != null && !_gameLights.Contains(hd)) _gameLights.Add(hd);
        }

        // Drops beams whose source is gone or dark, and adds one for each new shining light.
        private void SyncBeams()
        {
            // Stale keys are collected first because the dictionary cannot be changed while it is
            // being enumerated.
            List<Light> stale = new List<Light>();
            foreach (KeyValuePair<Light, Beam> pair in _beams)
            {
                if (pair.Key == null || pair.Value.Go == null || !_shining.Contains(pair.Key))
                    stale.Add(pair.Key);
            }
            for (int i = 0; i < stale.Count; i++)
            {
                Beam beam = _beams[stale[i]];
                if (beam.Go != null) UnityEngine.Object.Destroy(beam.Go);
                _beams.Remove(stale[i]);
            }
            for (int i = 0; i < _shining.Count; i++)
            {
                // If MakeBeam returns null, no entry is stored and the next sync tries again.
                if (_beams.ContainsKey(_shining[i])) continue;
                Beam beam = MakeBeam(_shining[i]);
                if (beam != null) _beams[_shining[i]] = beam;
            }
        }

        private void SyncBeamsClear()
        {
            foreach (Beam beam in _beams.Values)
                if (beam.Go != null) UnityEngine.Object.Destroy(beam.Go);
            _beams.Clear();
        }

        private FlashlightRig.Beam MakeBeam(Light source)
        {
            // The copy is placed under the source's own parent, and its local transform is copied
            // so it sits exactly on the source.
            GameObject go = UnityEngine.Object.Instantiate(source.gameObject, source.transform.parent, false);
            go.name = "ParanoiaRedBeam";
            go.transform.localPosition = source.transform.localPosition;
            go.transform.localRotation = source.transform.localRotation;
            go.transform.localScale = source.transform.localScale;
            // Strip everything that is not the light itself: no mesh glows, no
            // scripts, no children (bulb glow sprite, lens flare and such).
            foreach (Transform child in go.transform) UnityEngine.Object.Destroy(child.gameObject);
            // Object.Destroy is deferred to the end of the frame, so destroying while iterating is
            // allowed.
            foreach (Component comp in go.GetComponents<Component>())
            {
                if (comp is Transform || comp is Light || comp is HDAdditionalLightData) continue;
                UnityEngine.Object.Destroy(comp);
            }
            Beam beam = new Beam { Go = go, Light = go.GetComponent<Light>(), Hd = go.GetComponent<HDAdditionalLightData>() };
            if (beam.Light == null)
            {
                UnityEngine.Object.Destroy(go);
                return null;
            }
            // The color is set on the Light and on the HDRP data; if the HDRP call throws, only
            // the Light color stays.
            beam.Light.color = _red;
            try { if (beam.Hd != null) beam.Hd.SetColor(_red, -1f); } catch (Exception) { }
            // Forced on whatever state was copied from the source.
            go.SetActive(true);
            beam.Light.enabled = true;
            return beam;
        }

        private void ApplyBeams()
        {
            // Example: source intensity 10 and boost 2 give 20; with HDRP data the dimmer _level
            // 0.4 scales the output, and without it the intensity itself becomes 20 × 0.4 = 8.
            float boost = Mathf.Clamp(Plugin.RedLightBeamBoost.Value, 1f, 6f);
            foreach (KeyValuePair<Light, Beam> pair in _beams)
            {
                Light src = pair.Key;
                Beam beam = pair.Value;
                if (src == null || beam.Light == null) continue;
                beam.Light.intensity = src.intensity * boost;
                beam.Light.range = src.range;
                beam.Light.spotAngle = src.spotAngle;
                if (beam.Hd != null)
                {
                    try
                    {
                        beam.Hd.lightDimmer = _level;
                        beam.Hd.volumetricDimmer = _level;
                    }
                    catch (Exception) { beam.Light.intensity = src.intensity * boost * _level; }
                    continue;
                }
                beam.Light.intensity = src.intensity * boost * _level;
            }
        }

        // Game lights are muted only while this camera renders, then put back.
        private void OnBeginCamera(ScriptableRenderContext context, Camera camera)
        {
            // A second begin with no end in between is skipped, so it cannot overwrite the saved
            // originals.
            if (_muted) return;
            // Refreshes _gameLights so the saved values line up with the list Unmute restores.
            try { Scan(false); } catch (Exception) { }
            if (_presence <= 0.001f) return;   // off: leave the bulb untouched
            _savedDimmer.Clear();
            _savedVolumetric.Clear();
            for (int i = 0; i < _gameLights.Count; i++)
            {
                HDAdditionalLightData hd = _gameLights[i];
                if (hd == null) { _savedDimmer.Add(-1f); _savedVolumetric.Add(-1f); continue; }
                _savedDimmer.Add(hd.lightDimmer);
                _savedVolumetric.Add(hd.volumetricDimmer);
                // Example: presence 0.75 and dimmer 1 give 0.25 for this render.
                hd.lightDimmer = hd.lightDimmer * (1f - _presence);
                hd.volumetricDimmer = hd.volumetricDimmer * (1f - _presence);
            }
            _muted = true;
        }

        private void OnEndCamera(ScriptableRenderContext context, Camera camera)
        {
            Unmute();
        }

        private void Unmute()
        {
            if (!_muted) return;
            _muted = false;
            // Bounded by both counts in case the lists differ in length.
            for (int i = 0; i < _gameLights.Count && i < _savedDimmer.Count; i++)
            {
                HDAdditionalLightData hd = _gameLights[i];
                if (hd == null || _savedDimmer[i] < 0f) continue;
                hd.lightDimmer = _savedDimmer[i];
                hd.volumetricDimmer = _savedVolumetric[i];
            }
        }

        /// <summary>
        /// Guarded by _subscribed, so a second Dispose only clears lists; Unmute runs first so no
        /// game light is left dimmed.
        /// </summary>
        public void Dispose()
        {
            if (_subscribed)
            {
                RenderPipelineManager.beginCameraRendering -= OnBeginCamera;
                RenderPipelineManager.endCameraRendering -= OnEndCamera;
                _subscribed = false;
            }
            Unmute();
            foreach (Beam beam in _beams.Values)
                if (beam.Go != null) UnityEngine.Object.Destroy(beam.Go);
            _beams.Clear();
            _gameLights.Clear();
            _ownedFlashlights.Clear();
            _shining.Clear();
        }

        // Red overlay lights: one per lit game bulb, re-fitted to the source.
        private readonly Dictionary<Light, Beam> _beams = new Dictionary<Light, Beam>();
        private readonly List<Component> _ownedFlashlights = new List<Component>();   // flashlight items the player has held

        /// <summary>
        /// Hd is null when the copy has no HDRP light data.
        /// </summary>
        private sealed class Beam { public GameObject Go; public Light Light; public HDAdditionalLightData Hd; }
    }

    // ---------------------------------------------------------- game reflection

    internal static class GameReflection
    {
        /// <summary>
        /// DeclaredOnly because Get walks the base types itself, one level at a time.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Static
                                           | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        // Walks the type chain so inherited members resolve too; null when the
        // member does not exist (game updates then degrade features, not crash).
        public static object Get(object target, string name)
        {
            if (target == null) return null;
            try
            {
                // At each level a field is tried before a property, so a field takes precedence.
                for (Type t = target.GetType(); t != null; t = t.BaseType)
                {
                    FieldInfo field = t.GetField(name, Flags);
                    if (field != null) return field.GetValue(target);
                    PropertyInfo prop = t.GetProperty(name, Flags);
                    // Indexed properties are skipped because they cannot be read without
                    // arguments.
                    if (prop != null && prop.GetIndexParameters().Length == 0) return prop.GetValue(target, null);
                }
            }
            catch { }
            return null;
        }

        public static string GetString(object target, string name) { return Get(target, name) as string; }
        /// <summary>
        /// Returns the fallback when the member is missing or its boxed value is not exactly an
        /// int.
        /// </summary>
        public static int GetInt(object target, string name, int fallback) { object value = Get(target, name); return value is int ? (int)value : fallback; }
        public static bool GetBool(object target, string name, bool fallback) { object value = Get(target, name); return value is bool ? (bool)value : fallback; }
    }
}
