/*
 * Loads an animated body prefab from an asset bundle embedded in the dll, instantiates it under a
 * given transform and chooses its Animator state on each call. Available loads the bundle at most
 * once and keeps the prefab for every rig, and Create returns null when it is absent. Tick picks
 * Appear, Freeze, Run, Walk or Idle from its arguments and crossfades only when that pick changes.
 * PlayOnce starts an action that blocks Tick's choice until a set time. Destroy removes the
 * instance but keeps the shared bundle.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace ParanoiaMod
{
    // The animated avenger body, loaded from an embedded asset bundle and
    // driven by Animator states.
    internal sealed class AvengerRig
    {
        // Loaded from embedded resources, never from disk: the mod must run
        // with nothing in the plugins folder but the dll.
        private const string Resource = "ParanoiaMod.avenger.bundle";
        /// <summary>
        /// Uniform scale applied to the instance; Tick also uses it as the upper clamp of the walk
        /// rate.
        /// </summary>
        private const float BodyScale = 1.8f;

        /// <summary>
        /// Static and not unloaded here, so the prefab stays usable for every later Create.
        /// </summary>
        private static AssetBundle _bundle;
        private static GameObject _prefab;
        /// <summary>
        /// Makes the load happen once; after a failure, Available keeps returning false.
        /// </summary>
        private static bool _tried;

        private Animator _anim;
        private AvengerRigDriver _driver;
        /// <summary>
        /// Last state sent to the Animator, compared so that Tick crossfades only on change.
        /// </summary>
        private string _state;
        /// <summary>
        /// Time.time until which Tick leaves the current state alone.
        /// </summary>
        private float _lockUntil;

        public GameObject Go { get; private set; }
        public Renderer[] Renderers { get; private set; }
        public bool HoldsBody
        {
            get { return _driver != null && _driver.HoldsBody; }
        }

        public static bool Available()
        {
            if (_tried) return _prefab != null;
            _tried = true;
            try
            {
                using (var s = Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream(Resource))
                {
                    if (s == null)
                    {
                        Plugin.Log.LogInfo("Blood avenger rig: no "
                            + Resource + " in the dll, the old model is used.");
                        return false;
                    }
                    // LoadFromMemory needs one byte array, and Stream.Read may return fewer bytes
                    // than asked, so the loop runs until the buffer is full or the stream ends.
                    var bytes = new byte[s.Length];
                    int at = 0;
                    while (at < bytes.Length)
                    {
                        int n = s.Read(bytes, at, bytes.Length - at);
                        if (n <= 0) break;
                        at += n;
                    }
                    _bundle = AssetBundle.LoadFromMemory(bytes);
                }
                if (_bundle == null)
                {
                    Plugin.Log.LogWarning("Blood avenger rig: the bundle could "
                        + "not be loaded.");
                    return false;
                }
                var all = _bundle.LoadAllAssets<GameObject>();
                // The first GameObject in the bundle is taken as the body.
                _prefab = all.Length > 0 ? all[0] : null;
                Plugin.Log.LogInfo("Blood avenger rig: bundle loaded, prefab "
                    + (_prefab != null ? _prefab.name : "MISSING")
                    + " (" + _bundle.GetAllAssetNames().Length + " assets).");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Blood avenger rig: " + e.Message);
                _prefab = null;
            }
            return _prefab != null;
        }

        public static AvengerRig Create(Transform parent)
        {
            if (!Available()) return null;
            var rig = new AvengerRig();
            // Passing false for worldPositionStays puts it in the parent's local space; the next
            // lines reset position and rotation and apply the body scale.
            rig.Go = UnityEngine.Object.Instantiate(_prefab, parent, false);
            rig.Go.name = "AvengerRig";
            rig.Go.transform.localPosition = Vector3.zero;
            rig.Go.transform.localRotation = Quaternion.identity;
            rig.Go.transform.localScale = Vector3.one * BodyScale;

            // May be null; PlayOnce and Tick then skip every animation call.
            rig._anim = rig.Go.GetComponentInChildren<Animator>();
            rig.Renderers = rig.Go.GetComponentsInChildren<Renderer>(true);

            // One driver on the rig owns the whole body and reads the same
            // Animator.
            rig._driver = rig.Go.AddComponent<AvengerRigDriver>();
            rig._driver.Anim = rig._anim;

            // Every renderer, inactive ones included, is set to cast shadows.
            foreach (var r in rig.Renderers)
                r.shadowCastingMode =
                    UnityEngine.Rendering.ShadowCastingMode.On;
            // No colliders are kept on the body.
            foreach (var c in rig.Go.GetComponentsInChildren<Collider>(true))
                UnityEngine.Object.Destroy(c);
            Plugin.Log.LogInfo("Blood avenger rig: new body created ("
                + rig.Renderers.Length + " renderers, animator "
                + (rig._anim != null ? "ok" : "MISSING") + ").");

            return rig;
        }

        // Start a locked action; the locomotion state is held until it ends.
        public void PlayOnce(string state, float seconds)
        {
            if (_anim == null) return;
            // Speed is reset to 1 because Tick returns before setting a rate while the lock holds.
            _anim.speed = 1f;
            // Starts on layer 0 at normalized time 0, so the action restarts even when it is
            // already the current state.
            _anim.CrossFadeInFixedTime(state, 0.08f, 0, 0f);
            _state = state;
            _lockUntil = Time.time + seconds;
        }

        public void Tick(float speed, bool frozenLit, bool appearing)
        {
            if (_driver != null)
            {
                // The driver is updated on every call, even while a lock holds.
                _driver.Frozen = frozenLit && !appearing;
                _driver.State = _state;
            }

            if (_anim == null || Time.time < _lockUntil) return;
            string want;
            float rate = 1f;
            // Priority is Appear, then Freeze, then Run above 3.6, then Walk above 0.25, else
            // Idle. For example, speed 4.0 gives Run at rate 0.8, and speed 10 gives Run clamped
            // to 1.6.
            if (appearing) want = "Appear";
            else if (frozenLit) want = "Freeze";
            else if (speed > 3.6f)
            {
                want = "Run";
                rate = Mathf.Clamp(speed / 5.0f, 0.7f, 1.6f);
            }
            else if (speed > 0.25f)
            {
                // For example, speed 2.0 gives rate 1.25, and speed 3.0 would give 1.875, clamped
                // to 1.8.
                want = "Walk";
                // Scale the walk clip to the movement speed
                rate = Mathf.Clamp(speed / 1.6f, 0.5f, BodyScale);
            }
            else want = "Idle";

            // Crossfading only on change keeps a state from restarting every frame; Freeze blends
            // in 0.06 s and the others in 0.25 s.
            if (want != _state)
            {
                _anim.CrossFadeInFixedTime(want,
                    want == "Freeze" ? 0.06f : 0.25f);
                _state = want;
                // Appear is held for 2.5 s through the same lock that PlayOnce sets.
                if (want == "Appear") _lockUntil = Time.time + 2.5f;
            }
            // Set on every unlocked call, so Idle, Appear and Freeze play at rate 1.
            _anim.speed = rate;
        }

        public void Destroy()
        {
            // Only the instance is destroyed; the static bundle and prefab remain for later rigs.
            if (Go != null) UnityEngine.Object.Destroy(Go);
            Go = null;
        }
    }
}
