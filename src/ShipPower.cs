/*
 * Prepare picks one of two modes and records the state to restore. One mode uses the ship lights
 * Animator and its on/off Bool. The other uses a list of ship lights paired index by index with
 * their original intensities. SetLevel applies a 0..1 level in whichever mode was chosen and marks
 * a change, and Restore undoes it only after such a change. Prepare discards all earlier state, so
 * a Restore after a new Prepare restores the newly recorded values.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ParanoiaMod
{
    /// <summary>
    /// Lowering and putting back the ship's lights.
    ///
    /// The ship room lights' animator is used when it has a usable parameter;
    /// otherwise every light under the ship is dimmed by hand and put back to its
    /// own intensity afterwards.
    /// </summary>
    internal class ShipPower
    {
        readonly List<Light> _lights = new List<Light>();
        /// <summary>
        /// Original intensities, at the same index as their light in _lights.
        /// </summary>
        readonly List<float> _intensity = new List<float>();
        Animator _animator;
        string   _param;
        bool     _wasOn;
        /// <summary>
        /// Set by SetLevel and cleared by Restore and Prepare; it keeps Restore from writing when
        /// nothing was changed.
        /// </summary>
        bool     _changed;

        public string Description { get; private set; }

        public bool Prepare(Light exclude)
        {
            _animator = null;
            _param    = null;
            _lights.Clear();
            _intensity.Clear();
            _changed  = false;
            Description = "nothing found";

            StartOfRound sor = StartOfRound.Instance;
            if (sor == null) return false;

            object anim = GameReflection.Get(GameReflection.Get(sor, "shipRoomLights"), "shipLightsAnimator");
            UnityEngine.Animator found = anim as UnityEngine.Animator;
            string param = found != null ? FindParam(found) : null;
            // The animator is used only when a parameter can be picked. If reading the parameter
            // throws, the light-list mode below is tried instead.
            if (found != null && param != null)
            {
                try
                {
                    _animator = found;
                    _param    = param;
                    _wasOn    = found.GetBool(param);
                    Description = "ship lights animator, parameter '" + param + "'";
                    return true;
                }
                catch { _animator = null; _param = null; }
            }

            Transform ship = GameReflection.Get(sor, "elevatorTransform") as Transform;
            if (ship == null) return false;

            Light[] all = ship.GetComponentsInChildren<Light>(false);
            for (int i = 0; i < all.Length; i++)
            {
                Light l = all[i];
                // The caller can keep one light out of the list through exclude. Lights that are
                // off or at 0.01 or below are skipped, since there is nothing to dim.
                if (l == null || l == exclude || l.type == LightType.Directional) continue;
                if (!l.enabled || l.intensity <= 0.01f) continue;
                // Never the player's torch or any other light an item or a player
                // is carrying.
                if (l.GetComponentInParent<GrabbableObject>() != null) continue;
                if (l.GetComponentInParent<GameNetcodeStuff.PlayerControllerB>() != null) continue;
                _lights.Add(l);
                _intensity.Add(l.intensity);
            }
            Description = _lights.Count + " lights under the ship";
            // Fewer than three lights counts as failure, though the list is kept and Description
            // still gives the count.
            return _lights.Count >= 3;
        }

        /// <summary>
        /// A Bool named on, lightson or ison in any letter case wins. Otherwise a Bool is used only
        /// if it is the sole Bool. With Bools "Flicker" and "Power" the result is null, and Prepare
        /// falls back to the lights.
        /// </summary>
        static string FindParam(UnityEngine.Animator animator)
        {
            try
            {
                AnimatorControllerParameter[] ps = animator.parameters;
                string first = null;
                int bools = 0;
                for (int i = 0; i < ps.Length; i++)
                {
                    if (ps[i].type != AnimatorControllerParameterType.Bool) continue;
                    bools++;
                    first = ps[i].name;
                    string n = ps[i].name.ToLowerInvariant();
                    if (n == "on" || n == "lightson" || n == "ison") return ps[i].name;
                }
                return bools == 1 ? first : null;
            }
            catch { return null; }
        }

        public void SetLevel(float level)
        {
            try
            {
                if (_animator != null)
                {
                    // The animator can only be on or off: level 0.6 turns it on, and 0.5 or less
                    // turns it off.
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
            // Without a SetLevel since Prepare or the last Restore, nothing is written.
            if (!_changed) return;
            _changed = false;
            try
            {
                if (_animator != null) _animator.SetBool(_param, _wasOn);
                else for (int i = 0; i < _lights.Count; i++)
                    if (_lights[i] != null) _lights[i].intensity = _intensity[i];
            }
            catch { }
        }
    }
}
