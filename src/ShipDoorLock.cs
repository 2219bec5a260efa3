/*
 * Prepare must succeed first: it locates the door Animator and its Bool parameters and fills
 * Description and Position. Close records the current parameter values, sets Active and holds
 * once. Hold rewrites the parameters on each call while Active. Release clears Active and writes
 * the game's door state back. Animator exceptions are caught throughout, and a failing Close
 * leaves the lock inactive.
 */
using UnityEngine;

namespace ParanoiaMod
{
    /// <summary>
    /// Holds the ship's hangar doors closed for as long as needed, with the
    /// right to let them go again at any moment.
    ///
    /// The game drives the doors with Animator parameters and opens and closes
    /// them itself at arbitrary moments; writing those parameters again on every
    /// update is what keeps them shut. On release the doors take the state the
    /// game says they should have, or the one they had before.
    /// </summary>
    internal class ShipDoorLock
    {
        Animator _animator;
        string   _closedParam;
        string   _orbitParam;
        bool     _wasClosed;
        /// <summary>
        /// Values read by Close. Release restores the orbit value and passes the closed value to
        /// the hangarDoorsClosed lookup.
        /// </summary>
        bool     _wasOrbit;

        public bool Active { get; private set; }
        public string Description { get; private set; }
        /// <summary>
        /// World position of the door animator at Prepare time; it is not updated afterwards.
        /// </summary>
        public Vector3 Position { get; private set; }

        public bool Prepare()
        {
            Description = "nothing found";
            StartOfRound sor = StartOfRound.Instance;
            if (sor == null) return false;

            // StartOfRound first, then any HangarShipDoor in the scene.
            string path = "StartOfRound.shipDoorsAnimator";
            Animator animator = GameReflection.Get(sor, "shipDoorsAnimator") as Animator;

            if (animator == null)
            {
                // Fallback: every MonoBehaviour whose type is named HangarShipDoor is checked,
                // stopping at the first one with the field set.
                MonoBehaviour[] all = Object.FindObjectsOfType<MonoBehaviour>();
                for (int i = 0; i < all.Length; i++)
                {
                    if (all[i] == null || all[i].GetType().Name != "HangarShipDoor") continue;
                    animator = GameReflection.Get(all[i], "shipDoorsAnimator") as Animator;
                    if (animator != null) { path = "HangarShipDoor.shipDoorsAnimator"; break; }
                }
            }
            if (animator == null) { Description = "ship door animator not found"; return false; }

            string closed = FindParam(animator, "Closed", "clos");
            // Without a closed parameter there is nothing to hold, so Prepare fails.
            if (closed == null) { Description = "animator '" + animator.name + "' has no 'Closed' parameter"; return false; }

            _animator    = animator;
            _closedParam = closed;
            // The orbit parameter is optional; when it is absent it is neither held nor restored.
            _orbitParam  = FindParam(animator, "OpenInOrbit", "orbit");
            Position     = animator.transform.position;
            Description  = path + " ('" + animator.name + "'), parameter '" + closed + "'" +
                           (_orbitParam != null ? " and '" + _orbitParam + "'" : "");
            return true;
        }

        /// <summary>
        /// An exact Bool name match wins wherever it sits; otherwise the result is the first Bool
        /// whose lowercased name contains the substring. With Bools "DoorsClosing" and "Closed" it
        /// returns "Closed"; with only "DoorsClosing" it returns that one. Non-Bool parameters are
        /// ignored, and any exception yields null.
        /// </summary>
        static string FindParam(Animator animator, string preferred, string contains)
        {
            try
            {
                AnimatorControllerParameter[] ps = animator.parameters;
                string loose = null;
                for (int i = 0; i < ps.Length; i++)
                {
                    if (ps[i].type != AnimatorControllerParameterType.Bool) continue;
                    if (ps[i].name == preferred) return ps[i].name;
                    if (loose == null && ps[i].name.ToLowerInvariant().Contains(contains)) loose = ps[i].name;
                }
                return loose;
            }
            catch { return null; }
        }

        /// <summary>Remember the parameters and start holding them closed.</summary>
        public void Close()
        {
            if (_animator == null) return;
            try
            {
                // These are read before Hold writes, so the values from before the lock are the
                // ones kept.
                _wasClosed = _animator.GetBool(_closedParam);
                _wasOrbit  = _orbitParam != null && _animator.GetBool(_orbitParam);
                Active     = true;
                Hold();
            }
            catch { Active = false; }
        }

        /// <summary>Call every frame, after the game has had its turn.</summary>
        public void Hold()
        {
            // Does nothing before Close or after Release, so it can be called every frame without
            // checks.
            if (!Active || _animator == null) return;
            try
            {
                if (_orbitParam != null) _animator.SetBool(_orbitParam, false);
                _animator.SetBool(_closedParam, true);
            }
            catch { }
        }

        /// <summary>Give the doors back to the game.</summary>
        public void Release()
        {
            if (!Active) return;
            // Active is cleared first, so even if the writes below fail the lock counts as
            // released and a second Release does nothing.
            Active = false;
            try
            {
                if (_animator == null) return;
                // If the host closed the ship in the meantime it will close again;
                // if it didn't, this is what it was before we started.
                bool shut = GameReflection.GetBool(StartOfRound.Instance, "hangarDoorsClosed", _wasClosed);
                _animator.SetBool(_closedParam, shut);
                if (_orbitParam != null) _animator.SetBool(_orbitParam, _wasOrbit);
            }
            catch { }
        }
    }
}
