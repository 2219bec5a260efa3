/*
 * Finds the animator that drives the ship doors and holds its bool parameters in the closed
 * position for the length of a trap. Prepare must succeed first. It reads the animator field from
 * StartOfRound by reflection, or from the first HangarShipDoor that has one, and picks a "Closed"
 * bool and an optional orbit bool. Close records both values, sets Active and forces the closed
 * state. Hold forces that state again each time it is called while Active. Release takes the
 * closed value from StartOfRound's hangarDoorsClosed field and the orbit value from the recorded
 * one.
 */
using UnityEngine;

namespace ParanoiaMod
{
    /// <summary>
    /// Holds the ship's doors closed while a trap runs, through the door animator's parameters, found by name
    /// (StartOfRound first, otherwise any HangarShipDoor), and puts the previous state back afterwards.
    /// </summary>
    internal class ShipDoorLock
    {
        /// <summary>
        /// Set only by a successful Prepare; Close and Hold do nothing while it is null.
        /// </summary>
        private Animator _animator;
        private string _closedParam;
        /// <summary>
        /// May be null when the animator has no matching bool, and every use checks for that.
        /// </summary>
        private string _orbitParam;
        /// <summary>
        /// Both recorded in Close. _wasClosed is used only as the fallback argument in Release.
        /// </summary>
        private bool _wasClosed;
        private bool _wasOrbit;

        /// <summary>
        /// True from Close until Release; Hold checks it before writing.
        /// </summary>
        public bool Active { get; private set; }
        public string Description { get; private set; }
        public Vector3 Position { get; private set; }

        /// <summary>
        /// Returns true only when both an animator and a closed bool parameter are found;
        /// Description then names where they came from.
        /// </summary>
        public bool Prepare()
        {
            Description = "nothing found";
            var round = StartOfRound.Instance;
            if (round == null) return false;

            string source = "StartOfRound.shipDoorsAnimator";
            var animator = GameReflection.Get(round, "shipDoorsAnimator") as Animator;

            if (animator == null)
            {
                // the vanilla field is not always the one in use, so ask the hangar doors themselves
                foreach (var behaviour in Object.FindObjectsOfType<MonoBehaviour>())
                {
                    // The type is matched by its simple name string. The first HangarShipDoor
                    // whose field holds an animator wins.
                    if (behaviour == null || behaviour.GetType().Name != "HangarShipDoor") continue;
                    animator = GameReflection.Get(behaviour, "shipDoorsAnimator") as Animator;
                    if (animator != null) { source = "HangarShipDoor.shipDoorsAnimator"; break; }
                }
            }

            if (animator == null)
            {
                Description = "ship door animator not found";
                return false;
            }

            // For example, with bools "OpenInOrbit" and "Closed", this returns "Closed". With only
            // "DoorClosing", it falls back to that, because its lowercase name contains "clos".
            string closed = FindParam(animator, "Closed", "clos");
            if (closed == null)
            {
                Description = "animator '" + animator.name + "' has no 'Closed' parameter";
                return false;
            }

            _animator = animator;
            _closedParam = closed;
            // Optional: a null result still lets Prepare succeed, and Hold and Release then skip
            // the orbit bool.
            _orbitParam = FindParam(animator, "OpenInOrbit", "orbit");
            // Captured once here; later movement of the doors is not tracked.
            Position = animator.transform.position;
            Description = source + " ('" + animator.name + "'), parameter '" + closed + "'" + (_orbitParam != null ? " and '" + _orbitParam + "'" : "");
            return true;
        }

        /// <summary>
        /// Only Bool parameters are considered. An exact match with preferred returns at once;
        /// otherwise the first bool whose lowercase name contains the lowercase text is kept. Null
        /// is returned when nothing matches or reading the parameters throws.
        /// </summary>
        private static string FindParam(Animator animator, string preferred, string contains)
        {
            try
            {
                var parameters = animator.parameters;
                string fallback = null;
                for (int i = 0; i < parameters.Length; i++)
                {
                    if (parameters[i].type != AnimatorControllerParameterType.Bool) continue;
                    if (parameters[i].name == preferred) return parameters[i].name;
                    if (fallback == null && parameters[i].name.ToLowerInvariant().Contains(contains)) fallback = parameters[i].name;
                }
                return fallback;
            }
            catch { return null; }
        }

        /// <summary>Closes the door and keeps it closed; remembers what it was so <see cref="Release"/> can put it back.</summary>
        public void Close()
        {
            if (_animator == null) return;
            try
            {
                // Read before Hold writes anything; otherwise the snapshot would only hold the
                // forced values.
                _wasClosed = _animator.GetBool(_closedParam);
                _wasOrbit = _orbitParam != null && _animator.GetBool(_orbitParam);
                // Must be set before Hold, which returns early unless Active is true.
                Active = true;
                Hold();
            }
            catch { Active = false; }
        }

        /// <summary>Keeps the door shut while the lock is active.</summary>
        public void Hold()
        {
            if (!Active || _animator == null) return;
            try
            {
                // Both values are forced on every call, so any other code that changes them in
                // between is overridden at the next Hold.
                if (_orbitParam != null) _animator.SetBool(_orbitParam, false);
                _animator.SetBool(_closedParam, true);
            }
            catch { }
        }

        public void Release()
        {
            if (!Active) return;
            // Cleared before the restore attempt, so a second Release does nothing and Hold stops
            // even if restoring throws.
            Active = false;
            try
            {
                if (_animator == null) return;
                // The game's current hangarDoorsClosed value wins over the snapshot. For example,
                // if the doors were open at Close but the field reads true now, the door is left
                // closed.
                bool current = GameReflection.GetBool(StartOfRound.Instance, "hangarDoorsClosed", _wasClosed);
                _animator.SetBool(_closedParam, current);
                if (_orbitParam != null) _animator.SetBool(_orbitParam, _wasOrbit);
            }
            catch { }
        }
    }
}
