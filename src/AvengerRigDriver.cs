/*
 * Poses an Avenger's neck and plays its footsteps from LateUpdate, after the Animator has posed
 * the bones for the frame. While the Frozen flag is set and a local camera exists, Neck runs a
 * short series of eased snaps that twist the Neck, Neck1 and Head bones toward that camera. Each
 * snap cracks through a source on the head; the last pose is then held, and it relaxes back once
 * the freeze ends. Steps watches the Animator's Walk or Run state, plays a hand sound at each
 * half-cycle wrap, and queues the heavier foot sounds a moment later. The step clips sit in static
 * lists shared by every instance.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace ParanoiaMod;

// Runs after the Animator every frame: twists the Neck chain toward the camera while the
// hunt has it frozen, and plays the Avenger's footsteps.
internal sealed class AvengerRigDriver : MonoBehaviour
{
    /// <summary>
    /// Share of the offset given to Neck, Neck1 and Head in turn. Each bone is a child of the one
    /// before, and all three turn about the same axis, so the shares add up: the head ends at 0.2 +
    /// 0.3 + 0.5 = the full offset.
    /// </summary>
    private static readonly float[] Weights = { 0.20f, 0.30f, 0.50f };
    /// <summary>
    /// Giant is the main foot, Stomp a low-passed layer under it, and Double the hand that lands
    /// first; LoadGameClips fills all three.
    /// </summary>
    private static readonly List<AudioClip> Giant = new();
    private static readonly List<AudioClip> Stomp = new();
    private static readonly List<AudioClip> Double = new();

    /// <summary>
    /// Set from outside; Steps only runs while State is "Walk" or "Run".
    /// </summary>
    public Animator Anim;
    public bool Frozen;
    public string State;
    /// <summary>
    /// True for a whole snap series, including the final hold, and false again once relaxing
    /// starts.
    /// </summary>
    public bool HoldsBody => _active;

    private Transform _neck, _neck1, _head;
    private bool _active;
    /// <summary>
    /// Current neck offset in the body's space; identity means no twist.
    /// </summary>
    private Quaternion _cur = Quaternion.identity;
    private Quaternion _from, _to;
    private const float SnapSeconds = 0.07f;
    private int _snapsLeft;
    /// <summary>
    /// _snapT runs from 0 to 1 through one snap, and 1 means no snap is in flight; _roll is the
    /// signed head tilt about the look axis.
    /// </summary>
    private float _snapT = 1f, _nextSnap, _roll;
    private int _snapIndex, _snapCount;
    /// <summary>
    /// Blend factor for easing back to rest; reset to 0 whenever a series starts.
    /// </summary>
    private float _relax;
    private AudioSource _neckSrc;

    /// <summary>
    /// -1 marks no earlier phase sample and no pending foot sound.
    /// </summary>
    private float _lastPhase = -1f, _footAt = -1f;
    private int _lastGiant = -1, _lastStomp = -1, _lastDouble = -1;
    private AudioSource _footSrc, _footLayerSrc, _handSrc;
    private static bool _clipsTried;

    private void Awake()
    {
        _neck = FindBone(transform, "Neck");
        _neck1 = FindBone(transform, "Neck1");
        _head = FindBone(transform, "Head");
        Plugin.Log.LogInfo($"Avenger neck bones: Neck {_neck != null}, Neck1 {_neck1 != null}, Head {_head != null}.");

        // A lowpass of 0 adds no filter; the layer and hand sources are muffled at 1100 Hz and
        // 1300 Hz.
        _neckSrc = MakeSource(_head != null ? _head : transform, "NeckCrack", 0f, 1f, 28f);
        _footSrc = MakeSource(transform, "StepFoot", 0f, 2f, 35f);
        _footLayerSrc = MakeSource(transform, "StepFootLayer", 1100f, 2f, 30f);
        _handSrc = MakeSource(transform, "StepHand", 1300f, 2f, 28f);
        // Lowered pitches make the game's clips sound heavier.
        _footSrc.pitch = 0.78f;
        _footLayerSrc.pitch = 0.68f;
        _handSrc.pitch = 0.75f;

        LoadGameClips();
    }

    /// <summary>
    /// Fully 3D, with linear falloff from min to max distance and no Doppler shift.
    /// </summary>
    private static AudioSource MakeSource(Transform parent, string name, float lowpass, float min, float max)
    {
        var go = new GameObject("Paranoia" + name);
        go.transform.SetParent(parent, false);
        var src = go.AddComponent<AudioSource>();
        src.spatialBlend = 1f;
        src.rolloffMode = AudioRolloffMode.Linear;
        src.minDistance = min;
        src.maxDistance = max;
        src.dopplerLevel = 0f;
        src.playOnAwake = false;
        if (lowpass > 0f) go.AddComponent<AudioLowPassFilter>().cutoffFrequency = lowpass;
        return src;
    }

    /// <summary>
    /// Depth-first search by exact name, so "Neck" does not match "Neck1"; the first match wins.
    /// </summary>
    private static Transform FindBone(Transform root, string name)
    {
        if (root.name == name) return root;
        for (int i = 0; i < root.childCount; i++)
        {
            var found = FindBone(root.GetChild(i), name);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>
    /// Any exception disables the component, which stops both the neck and the steps instead of
    /// logging on every frame.
    /// </summary>
    private void LateUpdate()
    {
        try
        {
            Neck();
            Steps();
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"Avenger rig driver: {ex.Message}");
            enabled = false;
        }
    }

    private void Neck()
    {
        if (_head == null) return;

        var hasTarget = TargetPoint(out var target);
        var want = Frozen && hasTarget && Plugin.AvengerNeckSnap.Value;
        // A new series has 2 to 4 snaps (the int upper bound is exclusive), and the first comes
        // 0.15 to 0.35 s later. The roll is 70 to 100% of the tilt limit, with a random sign: a
        // limit of 40 gives 28 to 40 degrees either way.
        if (want && !_active)
        {
            _active = true;
            _relax = 0f;
            _snapCount = UnityEngine.Random.Range(2, 5);
            _snapsLeft = _snapCount;
            _snapIndex = 0;
            _nextSnap = Time.time + UnityEngine.Random.Range(0.15f, 0.35f);
            var limit = Mathf.Clamp(Plugin.AvengerNeckTilt.Value, 0f, 120f);
            _roll = (UnityEngine.Random.value < 0.5f ? -1f : 1f) * UnityEngine.Random.Range(limit * 0.7f, limit);
        }
        else if (!want && _active)
        {
            // Setting _snapT to 1 drops any snap in flight, so relaxing starts from the current
            // pose.
            _active = false;
            _snapT = 1f;
        }

        var look = Quaternion.identity;
        if (hasTarget) look = LookOffset(target);

        if (_active)
        {
            if (_snapT < 1f)
            {
                // Fast out, slow in.
                _snapT = Mathf.Min(1f, _snapT + Time.deltaTime / SnapSeconds);
                // Ease-out: at t = 0.5 the pose is already 75% of the way there. At 0.07 s a snap
                // lasts about four frames at 60 fps.
                var eased = 1f - (1f - _snapT) * (1f - _snapT);
                _cur = Quaternion.SlerpUnclamped(_from, _to, eased);
            }
            else if (_snapsLeft > 0 && Time.time >= _nextSnap)
            {
                _snapIndex++;
                _snapsLeft--;
                // Creeps toward the camera, the last snap going a little past it.
                float progress = _snapsLeft == 0 ? 1.08f : (float)_snapIndex / _snapCount * UnityEngine.Random.Range(0.75f, 0.95f);
                var face = Quaternion.SlerpUnclamped(Quaternion.identity, WithRoll(look, _roll * Mathf.Min(1f, progress)), progress);
                StartSnap(face);
                _nextSnap = Time.time + UnityEngine.Random.Range(0.30f, 0.70f);
            }
            else if (_snapsLeft == 0)
            {
                // The last twist holds, fully rolled.
                var held = WithRoll(look, _roll);
                // If the camera moves so that the held pose is more than 25 degrees off, it snaps
                // again, at most once every 0.6 s; otherwise it glides after the target.
                if (Quaternion.Angle(_cur, held) > 25f && Time.time >= _nextSnap)
                {
                    StartSnap(held);
                    _nextSnap = Time.time + 0.6f;
                }
                else if (_snapT >= 1f)
                    _cur = Quaternion.Slerp(_cur, held, Time.deltaTime * 3f);
            }
        }
        else
        {
            // The blend factor climbs to 1 over 0.4 s, so the return speeds up and reaches rest by
            // then.
            _relax = Mathf.Min(1f, _relax + Time.deltaTime / 0.4f);
            _cur = Quaternion.Slerp(_cur, Quaternion.identity, _relax);
        }

        // A near-zero offset leaves the Animator's pose untouched.
        if (Quaternion.Angle(_cur, Quaternion.identity) < 0.1f) return;

        // Turn the offset in the body's space into a world-space rotation.
        var parent = transform.rotation;
        // Conjugating by the body rotation turns the body-space offset into the same turn
        // expressed in world axes.
        var worldDelta = parent * _cur * Quaternion.Inverse(parent);
        var bones = new[] { _neck, _neck1, _head };
        for (int i = 0; i < bones.Length; i++)
        {
            if (bones[i] == null) continue;
            // Applied on top of the pose the Animator set this frame, so the offset does not build
            // up from frame to frame.
            bones[i].rotation = Quaternion.Slerp(Quaternion.identity, worldDelta, Weights[i]) * bones[i].rotation;
        }
    }

    private void StartSnap(Quaternion to)
    {
        // Starting from the current pose lets snaps chain without a jump.
        _from = _cur;
        _to = to;
        _snapT = 0f;
        // One crack per snap.
        var crack = AvengerSoundPack.Crack;
        if (crack != null && _neckSrc != null)
        {
            _neckSrc.pitch = UnityEngine.Random.Range(0.92f, 1.06f);
            _neckSrc.PlayOneShot(crack, UnityEngine.Random.Range(0.85f, 1f));
        }
    }

    // Yaw and pitch toward the target, in the body's own space.
    private Quaternion LookOffset(Vector3 target)
    {
        // Directions closer than 0.1 units from the head give no turn. Yaw is 0 straight ahead and
        // 90 for a target directly to the right. Pitch is negated because a positive X rotation
        // tips forward, so a target above gives negative pitch. Yaw is applied first, then pitch
        // within the turned frame.
        var eyes = _head.position;
        var local = transform.InverseTransformDirection(target - eyes);
        if (local.sqrMagnitude < 0.01f) return Quaternion.identity;
        local.Normalize();

        var yaw = Mathf.Clamp(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg, -160f, 160f);
        var pitch = Mathf.Clamp(-Mathf.Asin(Mathf.Clamp(local.y, -1f, 1f)) * Mathf.Rad2Deg, -50f, 50f);
        return Quaternion.Euler(0f, yaw, 0f) * Quaternion.Euler(pitch, 0f, 0f);
    }

    /// <summary>
    /// Roll is about the look's own forward axis.
    /// </summary>
    private static Quaternion WithRoll(Quaternion look, float roll) =>
        look * Quaternion.Euler(0f, 0f, roll);

    /// <summary>
    /// Uses the local player's camera, so each client twists the neck toward its own viewer.
    /// </summary>
    private static bool TargetPoint(out Vector3 p)
    {
        p = Vector3.zero;
        var gm = GameNetworkManager.Instance;
        var me = gm != null ? gm.localPlayerController : null;
        if (me == null || me.gameplayCamera == null) return false;
        p = me.gameplayCamera.transform.position;
        return true;
    }

    // A step falls each time the walk or run cycle wraps.
    private void Steps()
    {
        // A queued foot still plays even if walking has stopped, so a hand is never left without
        // its foot.
        if (_footAt > 0f && Time.time >= _footAt)
        {
            _footAt = -1f;
            float vol = Mathf.Clamp01(Plugin.AvengerFootstepVolume.Value);
            var a = Pick(Giant, ref _lastGiant);
            var b = Pick(Stomp, ref _lastStomp);
            if (a != null) _footSrc.PlayOneShot(a, vol * UnityEngine.Random.Range(0.85f, 1f));
            if (b != null) _footLayerSrc.PlayOneShot(b, vol * 0.45f * UnityEngine.Random.Range(0.85f, 1f));
        }

        // Resetting the phase keeps the first sample after re-entering from counting as a wrap.
        if (Anim == null || !Plugin.AvengerFootsteps.Value || (State != "Walk" && State != "Run"))
        {
            _lastPhase = -1f;
            return;
        }
        var a2 = Anim.GetCurrentAnimatorStateInfo(0);
        if (!a2.IsName("Walk") && !a2.IsName("Run"))
        {
            _lastPhase = -1f;
            return;
        }

        // One step is half a stride cycle, so the second foot falls half a cycle after the first.
        float phase = Mathf.Repeat(a2.normalizedTime * 2f, 1f);
        if (_lastPhase >= 0f && phase < _lastPhase)
            Step(State == "Run");
        _lastPhase = phase;
    }

    // One step: a hand on the ground first, the giant foot a beat later.
    private void Step(bool run)
    {
        float vol = Mathf.Clamp01(Plugin.AvengerFootstepVolume.Value);
        var hand = Pick(Double, ref _lastDouble);
        if (hand != null) _handSrc.PlayOneShot(hand, vol * (run ? 0.7f : 0.55f) * UnityEngine.Random.Range(0.85f, 1f));
        // The foot lands 50 ms after the hand when running and 80 ms when walking.
        _footAt = Time.time + (run ? 0.05f : 0.08f);
    }

    /// <summary>
    /// A repeat moves to the next index instead, so with two clips the picks strictly alternate;
    /// with three, last 2 and pick 2 gives 0.
    /// </summary>
    private static AudioClip Pick(List<AudioClip> list, ref int last)
    {
        if (list.Count == 0) return null;
        int pick = UnityEngine.Random.Range(0, list.Count);
        if (list.Count > 1 && pick == last) pick = (pick + 1) % list.Count;
        last = pick;
        return list[pick];
    }

    // The step clips are the game's own, found rather than stored.
    private static void LoadGameClips()
    {
        // Scans again if an earlier pass found neither giant nor stomp clips, since the game may
        // not have loaded them yet; Double is not part of this check.
        if (_clipsTried && (Giant.Count > 0 || Stomp.Count > 0)) return;
        _clipsTried = true;
        Giant.Clear(); Stomp.Clear(); Double.Clear();
        // FindObjectsOfTypeAll also returns loaded assets that are in no scene.
        foreach (var clip in Resources.FindObjectsOfTypeAll<AudioClip>())
        {
            if (clip == null) continue;
            var n = clip.name;
            if (n.StartsWith("GiantStomp")) Giant.Add(clip);
            else if (n == "Stomp1" || n == "Stomp2" || n == "Stomp3") Stomp.Add(clip);
            else if (n == "Stomp1double" || n == "Stomp2double" || n == "Stomp3double") Double.Add(clip);
        }
        Plugin.Log.LogInfo($"Avenger footsteps: game clips found: giant {Giant.Count}, thumper {Stomp.Count}, thumper double {Double.Count}.");
    }
}
