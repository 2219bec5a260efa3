/*
 * Lowers the ship's interior light level for a trap and puts it back later, in one of two modes
 * that Prepare chooses. If shipRoomLights holds a lights animator with a recognisable bool, that
 * bool is switched. Otherwise the enabled lights under elevatorTransform are collected along with
 * their starting intensities. Prepare resets all state and should run before SetLevel. SetLevel
 * applies the level in whichever mode was chosen. Restore undoes the change only if SetLevel has
 * written something since the last Restore.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace ParanoiaMod
{
    /// <summary>
    /// Dims the power inside the ship for the trap: through the ship lights animator when there is one,
    /// otherwise by going through every Light object under the ship and scaling the ones that are on.
    /// </summary>
    internal class ShipPower
    {
        /// <summary>
        /// Parallel lists: _intensity[i] is the intensity _lights[i] had at Prepare. Every SetLevel
        /// and Restore works from these values, so repeated levels never compound.
        /// </summary>
        private readonly List<Light> _lights = new List<Light>();
        private readonly List<float> _intensity = new List<float>();
        private Animator _animator;
        private string _param;
        /// <summary>
        /// Read in Prepare, not in SetLevel; Restore writes it back in animator mode.
        /// </summary>
        private bool _wasOn;
        /// <summary>
        /// Set by SetLevel so that Restore does nothing when no change was made.
        /// </summary>
        private bool _changed;

        public string Description { get; private set; }

        /// <summary>
        /// The exclude light is left out of the fallback list.
        /// </summary>
        public bool Prepare(Light exclude)
        {
            _animator = null;
            _param = null;
            _lights.Clear();
            _intensity.Clear();
            _changed = false;
            Description = "nothing found";

            var round = StartOfRound.Instance;
            if (round == null) return false;

            var hangar = GameReflection.Get(round, "shipRoomLights");
            var animator = GameReflection.Get(hangar, "shipLightsAnimator") as Animator;
            // Animator mode needs both an animator and a bool that FindParam accepts; otherwise
            // the light scan below runs.
            string param = animator != null ? FindParam(animator) : null;
            if (animator != null && param != null)
            {
                try
                {
                    _animator = animator;
                    _param = param;
                    // If GetBool throws, the catch clears the animator fields and execution falls
                    // through to the light scan.
                    _wasOn = animator.GetBool(param);
                    Description = "ship lights animator, parameter '" + param + "'";
                    return true;
                }
                catch { _animator = null; _param = null; }
            }

            // fallback: every light the ship has
            var hull = GameReflection.Get(round, "elevatorTransform") as Transform;
            if (hull == null) return false;

            foreach (var light in hull.GetComponentsInChildren<Light>(false))
            {
                // Directional lights are skipped, so only local ship lights are dimmed.
                if (light == null || light == exclude || light.type == LightType.Directional) continue;
                // Disabled lights and those at or below 0.01 intensity count as already off and
                // are not recorded.
                if (!light.enabled || light.intensity <= 0.01f) continue;
                // Lights belonging to a held item or a player are left alone.
                if (light.GetComponentInParent<GrabbableObject>() != null || light.GetComponentInParent<PlayerControllerB>() != null) continue;
                _lights.Add(light);
                _intensity.Add(light.intensity);
            }

            Description = _lights.Count + " lights under the ship";
            // The fallback counts as usable only with at least three lights, though the list stays
            // filled even when this returns false.
            return _lights.Count >= 3;
        }

        /// <summary>
        /// Returns the first bool named "on", "lightson" or "ison" (ignoring case). Failing that,
        /// it returns the only bool if there is exactly one, or null. For example, bools Flicker
        /// and LightsOn give "LightsOn", a single bool Power gives "Power", and two unnamed bools A
        /// and B give null.
        /// </summary>
        private static string FindParam(Animator animator)
        {
            try
            {
                var parameters = animator.parameters;
                string single = null;
                int count = 0;
                for (int i = 0; i < parameters.Length; i++)
                {
                    if (parameters[i].type != AnimatorControllerParameterType.Bool) continue;
                    count++;
                    single = parameters[i].name;
                    string low = parameters[i].name.ToLowerInvariant();
                    if (low == "on" || low == "lightson" || low == "ison") return parameters[i].name;
                }
                return count == 1 ? single : null;
            }
            catch { return null; }
        }

        /// <summary>Interior light level 0..1 multiplier.</summary>
        public void SetLevel(float level)
        {
            try
            {
                if (_animator != null)
                {
                    // Animator mode is on or off only: 0.6 turns the lights on, while 0.5 or less
                    // turns them off.
                    _animator.SetBool(_param, level > 0.5f);
                    _changed = true;
                    return;
                }
                for (int i = 0; i < _lights.Count; i++)
                    if (_lights[i] != null) _lights[i].intensity = _intensity[i] * level;
                _changed = true;
            }
            catch { }
        }

        public void Restore()
        {
            // _changed is cleared first, so a second Restore is a no-op.
            if (!_changed) return;
            _changed = false;
            try
            {
                if (_animator != null) _animator.SetBool(_param, _wasOn);
                else
                    for (int i = 0; i < _lights.Count; i++)
                        if (_lights[i] != null) _lights[i].intensity = _intensity[i];
            }
            catch { }
        }
    }
}
