/*
 * Drives a procedurally built stalker figure for one local player. TrySpawn must succeed first:
 * FindSpawn picks a NavMesh spot, then Build creates two root objects holding lofted body meshes,
 * rags, a face sprite, a smoke pool and two looping audio sources. Each frame Tick routes through
 * sight, noticing and the flicker, then either the NavMesh chase or the climax timeline, and
 * finally poses the body, moves the smoke and sets the audio. The phase field sets the path: Chase
 * leads to Climax, which ends in Away and a later Reappear while planned strikes remain, or in
 * Gone, after which Finished turns true.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace ParanoiaMod
{
    // A black, smoking humanoid that stalks the player over the NavMesh.
    //
    //   * While the player looks at it, it slows down and stops now and
    //     then; out of sight it keeps pace with the player and the time left.
    //   * It can make the player's light flicker and, during the dark part
    //     of a flicker, teleport to a spot the player cannot see.
    //   * When it catches up, when time runs out or when it has no path, a
    //     climax plays: the light goes out, the figure closes in and strikes.
    //     With several strikes planned it vanishes after each one and comes
    //     back from a new spot.
    internal class BloodAvenger
    {
        /// <summary>
        /// Chase is the NavMesh pursuit. Climax runs the dark-and-strike timeline on _climaxT. Away
        /// keeps the body hidden until _awayUntil, then Reappear returns to Chase. Gone waits for
        /// _finishAt and then sets Finished. Tick skips body posing in Away and Gone.
        /// </summary>
        private enum Phase { Chase, Climax, Away, Gone }

        // A loft ring: height along the bone, X/Z offset and the two radii.
        private struct Ring
        {
            /// <summary>
            /// Y is the ring's place along the bone's long axis, X and Z shift its centre, and Rx
            /// and Rz are the ellipse radii along X and Z. A ring with both radii zero collapses to
            /// a point, which closes the tube there.
            /// </summary>
            public float Y, X, Z, Rx, Rz;

            public Ring(float y, float x, float z, float rx, float rz)
            {
                Y = y; X = x; Z = z; Rx = rx; Rz = rz;
            }
        }

        // One pooled smoke particle.
        private class Puff
        {
            /// <summary>
            /// T and R are the puff's own transform and sprite renderer. Build creates them once
            /// and they are reused, so the pool never grows past PuffCount.
            /// </summary>
            public Transform T;
            public SpriteRenderer R;
            public Vector3 Velocity;
            /// <summary>
            /// Age counts up from zero while the puff is alive. Roll is the billboard's in-plane
            /// rotation in degrees and Spin is its rate in degrees per second.
            /// </summary>
            public float Age, Roll, Spin;
            /// <summary>
            /// Alive marks a pool slot in use. Emit only takes slots where it is false, and
            /// UpdateSmoke clears it once Age reaches Life.
            /// </summary>
            public bool Alive;
            public float Life = 1f;
            /// <summary>
            /// Size0 and Size1 are the start and end scales. They are blended by the square root of
            /// the age fraction, so the puff grows fast at first.
            /// </summary>
            public float Size0 = 0.3f;
            public float Size1 = 1f;
            public float MaxAlpha = 0.5f;
        }

        // One hanging rag of the skirt, swung by the gait.
        private class Rag
        {
            /// <summary>
            /// T is the pivot the rag mesh hangs from; UpdateBody rewrites its local rotation every
            /// frame from the values below.
            /// </summary>
            public Transform T;
            /// <summary>
            /// Yaw and BaseX are the rest turn about the vertical and the rest tilt, in degrees.
            /// AddRag also uses them as the starting rotation.
            /// </summary>
            public float Yaw;
            public float BaseX;
            /// <summary>
            /// A random offset in 0..6.28 radians, so the rags do not swing in step.
            /// </summary>
            public float Phase;
            /// <summary>
            /// Scales the backward tilt that grows with speed. Build uses 1 for the skirt, 0.7 for
            /// the back strips and 0.2 for the elbow strips.
            /// </summary>
            public float Drag = 1f;
        }

        /// <summary>
        /// Every MeshRenderer that AttachMeshRaw creates, so UpdateBody and HideBody can show or
        /// hide the whole body at once.
        /// </summary>
        private readonly List<MeshRenderer> _bodyRenderers = new List<MeshRenderer>();

        // Cached mesh lofts, shared by every instance.
        private static readonly Dictionary<string, Mesh> LoftCache = new Dictionary<string, Mesh>();

        /// <summary>
        /// Ring tables for GetLoft, listed from the joint outward. Torso and head run upward
        /// (positive Y) from their pivots and the limbs run downward. Each table ends where Build,
        /// BuildArm or BuildLeg places the next child pivot.
        /// </summary>
        private static readonly Ring[] TorsoRings =
        {
            new Ring(-0.12f, 0f, 0f, 0.02f, 0.02f),
            new Ring(-0.06f, 0f, 0f, 0.13f, 0.09f),
            new Ring(0.05f, 0f, 0f, 0.15f, 0.1f),
            new Ring(0.22f, 0f, 0f, 0.1f, 0.075f),
            new Ring(0.4f, 0f, 0f, 0.11f, 0.08f),
            new Ring(0.58f, 0f, 0.01f, 0.16f, 0.1f),
            new Ring(0.74f, 0f, 0f, 0.2f, 0.115f),
            new Ring(0.86f, 0f, -0.03f, 0.27f, 0.12f),
            new Ring(0.92f, 0f, -0.05f, 0.28f, 0.14f),
            new Ring(0.99f, 0f, -0.03f, 0.17f, 0.12f),
            new Ring(1.04f, 0f, 0f, 0.07f, 0.07f),
            new Ring(1.09f, 0f, 0.03f, 0.04f, 0.04f),
        };

        private static readonly Ring[] HeadRings =
        {
            new Ring(-0.14f, 0f, 0.07f, 0.015f, 0.015f),
            new Ring(-0.08f, 0f, 0.05f, 0.05f, 0.05f),
            new Ring(0f, 0f, 0.03f, 0.09f, 0.09f),
            new Ring(0.1f, 0f, 0f, 0.12f, 0.12f),
            new Ring(0.22f, 0f, -0.01f, 0.13f, 0.13f),
            new Ring(0.32f, 0f, -0.02f, 0.115f, 0.12f),
            new Ring(0.4f, 0f, -0.03f, 0.07f, 0.08f),
            new Ring(0.44f, 0f, -0.03f, 0.02f, 0.02f),
        };

        /// <summary>
        /// Ends at -0.62, the offset BuildArm gives the elbow pivot, so the forearm starts where
        /// this tube ends.
        /// </summary>
        private static readonly Ring[] UpperArmRings =
        {
            new Ring(0.05f, 0f, 0f, 0.03f, 0.03f),
            new Ring(0f, 0f, 0f, 0.06f, 0.055f),
            new Ring(-0.1f, 0f, 0f, 0.055f, 0.05f),
            new Ring(-0.35f, 0f, 0f, 0.042f, 0.04f),
            new Ring(-0.62f, 0f, 0f, 0.034f, 0.032f),
        };

        /// <summary>
        /// Ends at -0.66, matching the wrist pivot offset in BuildArm.
        /// </summary>
        private static readonly Ring[] ForearmRings =
        {
            new Ring(0f, 0f, 0f, 0.034f, 0.032f),
            new Ring(-0.12f, 0f, 0f, 0.04f, 0.036f),
            new Ring(-0.4f, 0f, 0f, 0.03f, 0.028f),
            new Ring(-0.66f, 0f, 0f, 0.024f, 0.022f),
        };

        private static readonly Ring[] PalmRings =
        {
            new Ring(0.01f, 0f, 0f, 0.025f, 0.014f),
            new Ring(-0.04f, 0f, 0f, 0.048f, 0.017f),
            new Ring(-0.1f, 0f, 0f, 0.05f, 0.015f),
            new Ring(-0.15f, 0f, 0f, 0.035f, 0.012f),
            new Ring(-0.17f, 0f, 0f, 0.02f, 0.01f),
        };

        /// <summary>
        /// Ends at -0.56, matching the knee pivot's Y offset in BuildLeg.
        /// </summary>
        private static readonly Ring[] ThighRings =
        {
            new Ring(0.05f, 0f, 0f, 0.03f, 0.03f),
            new Ring(0f, 0f, 0f, 0.09f, 0.085f),
            new Ring(-0.2f, 0f, 0f, 0.085f, 0.08f),
            new Ring(-0.56f, 0f, 0f, 0.052f, 0.05f),
        };

        /// <summary>
        /// Ends at -0.52 with a narrow ring, where BuildLeg attaches the foot.
        /// </summary>
        private static readonly Ring[] ShinRings =
        {
            new Ring(0f, 0f, 0f, 0.052f, 0.05f),
            new Ring(-0.15f, 0f, 0f, 0.05f, 0.046f),
            new Ring(-0.52f, 0f, 0f, 0.02f, 0.02f),
        };

        /// <summary>
        /// The last ring has zero radii, so the foot closes to a point at its tip. BuildLeg turns
        /// it -90 degrees about X, which points its -Y axis along +Z, the figure's forward.
        /// </summary>
        private static readonly Ring[] FootRings =
        {
            new Ring(0f, 0f, 0f, 0.04f, 0.03f),
            new Ring(-0.16f, 0f, 0f, 0.034f, 0.022f),
            new Ring(-0.34f, 0f, 0f, 0f, 0f),
        };

        /// <summary>
        /// Joint pivots that UpdateBody rewrites every frame. _armL and _armR are the shoulders,
        /// _legL and _legR the hips.
        /// </summary>
        private Transform _root, _torso, _head, _legL, _legR, _armL, _armR;
        private Transform _kneeL, _kneeR, _elbowL, _elbowR;
        /// <summary>
        /// _smokeRoot is a separate top-level object holding the puffs and the music source. Moving
        /// the body root therefore does not drag the smoke with it.
        /// </summary>
        private SpriteRenderer _face;
        private GameObject _smokeRoot;
        /// <summary>
        /// _hum is a 3D source on the body root. _music is a 2D source on the smoke root and exists
        /// only when a music loop clip is available.
        /// </summary>
        private AudioSource _hum, _music;

        private readonly List<Puff> _puffs = new List<Puff>();
        private readonly List<Rag> _rags = new List<Rag>();
        /// <summary>
        /// Rag meshes are unique per instance and are destroyed in Dispose, unlike the shared loft
        /// meshes in LoftCache.
        /// </summary>
        private readonly List<Mesh> _ownMeshes = new List<Mesh>();
        private Phase _phase;
        /// <summary>
        /// The clamped size setting. It is applied as the root's local scale and also multiplies
        /// world-space heights in the sight checks, smoke and voices.
        /// </summary>
        private float _scale = 1f;
        /// <summary>
        /// _clock runs for the instance's whole life and drives the sways. _age restarts at zero on
        /// each Reappear and gates materialising, idle time and fade-ins.
        /// </summary>
        private float _clock, _age;
        private float _light = 1f;                    // light level during the climax
        /// <summary>
        /// Seconds since BeginClimax. It keeps running through Away and Gone, where it drives the
        /// light's return and the finish time.
        /// </summary>
        private float _climaxT;
        /// <summary>
        /// The two ends of the slide made during the dark part of the climax.
        /// </summary>
        private Vector3 _climaxTo;
        private bool _flashDone;
        /// <summary>
        /// _strikeNo counts strike windows already fired in the current climax and _windows is how
        /// many there are. BeginClimax sets _windows to 1, so each climax fires one window.
        /// </summary>
        private int _strikeNo;
        private int _windows = 1;
        /// <summary>
        /// Times on the _climaxT clock: when the strike ends and the figure leaves, and when a Gone
        /// figure reports Finished.
        /// </summary>
        private float _vanishAt, _finishAt;
        /// <summary>
        /// Mirrors whether the body renderers are enabled, so UpdateBody only touches them when the
        /// state changes.
        /// </summary>
        private bool _bodyOn;
        /// <summary>
        /// The authoritative feet position. Movement code writes it, and UpdateBody or the teleport
        /// code copies it to the root transform.
        /// </summary>
        private Vector3 _pos;
        private Vector3 _climaxFrom;
        /// <summary>
        /// The last flat movement direction. It is used for facing when the player is out of line
        /// of sight, and to push the smoke backward.
        /// </summary>
        private Vector3 _moveDir = Vector3.forward;
        private Vector3 _climaxDir = Vector3.forward;
        /// <summary>
        /// The current heading in degrees about the vertical, turned toward its target at up to 240
        /// degrees per second.
        /// </summary>
        private float _yaw;
        /// <summary>
        /// _speedNow is the eased walking speed in m/s. _moved is the flat distance actually
        /// covered this frame and is reset to zero at the start of each Tick.
        /// </summary>
        private float _speedNow;
        private float _moved;
        private float _walk;                          // loop-stride phase
        /// <summary>
        /// Accumulates distance walked and triggers a footstep every 1.7 m.
        /// </summary>
        private float _stepAcc;
        /// <summary>
        /// One NavMeshPath is reused for every repath. _corners holds the current route's corners,
        /// or null when there is none.
        /// </summary>
        private readonly NavMeshPath _path = new NavMeshPath();
        private Vector3[] _corners;
        private float _nextRepath;
        /// <summary>
        /// Grows by 0.4 per failed or partial repath and resets on a complete one. Above 4 the
        /// chase gives up and the climax starts.
        /// </summary>
        private float _pathFail;
        /// <summary>
        /// Starts at 30 m so the needed pace has a value before the first repath.
        /// </summary>
        private float _pathLength = 30f;
        /// <summary>
        /// _hasLos: either test point is unblocked. _seen: in line of sight and near the centre of
        /// view. _inBeam: inside the light cone and range. _lit: in the beam while it is bright and
        /// the caller's light is on.
        /// </summary>
        private bool _seen, _hasLos, _inBeam, _lit;
        /// <summary>
        /// Eases between 0 and 1 and drives the spread-arm pose while the figure stands still in
        /// the beam.
        /// </summary>
        private float _threat;
        /// <summary>
        /// Throttles UpdateSight to about ten checks a second. Setting it to zero forces the next
        /// call to check.
        /// </summary>
        private float _nextSight;
        /// <summary>
        /// While Time.time is before _freezeUntil a watched figure stands still; _nextFreeze
        /// schedules the next such stop.
        /// </summary>
        private float _freezeUntil, _nextFreeze;
        /// <summary>
        /// The last player position, and the eased flat player speed that MeasurePlayerSpeed
        /// derives from it.
        /// </summary>
        private Vector3 _prevPlayer;
        private bool _hasPrevPlayer;
        private float _playerSpeed;
        /// <summary>
        /// Player, camera and event duration from the latest Tick. Code outside Tick's arguments
        /// reads them: SnapToPlayer, Reappear, the damage and the strike planning.
        /// </summary>
        private GameNetcodeStuff.PlayerControllerB _local;
        private Transform _cam;
        private float _duration;
        /// <summary>
        /// _strikesPlanned stays zero until the first climax decides it. _strikesDone counts
        /// finished strikes across all returns.
        /// </summary>
        private int _strikesPlanned;
        private int _strikesDone;

        /// <summary>
        /// Text describing the last chosen spawn spot, filled in by FindSpawn for the log.
        /// </summary>
        private string _spawnInfo = string.Empty;
        /// <summary>
        /// Time.time at which an Away figure tries to return.
        /// </summary>
        private float _awayUntil;
        /// <summary>
        /// Time.time of the next chase log line; one is written every 3 s.
        /// </summary>
        private float _nextDiag;
        private float _beam = 1f;                     // beam strength at the figure
        /// <summary>
        /// TickStrike and the strike pose run only while this is non-negative. Reappear sets it
        /// back to -1.
        /// </summary>
        private float _strikeT = -1f;                 // >= 0 while the strike animates

        // Flickering: the player's light goes out for a moment.
        private bool _flkActive;
        /// <summary>
        /// _flkTeleported limits each flicker to one teleport attempt. _flkStart, _flkLength and
        /// _flkGap are the flicker's start time, its total length and the dark stretch at its end.
        /// _flkSeed picks a row of Perlin noise for the flashing.
        /// </summary>
        private bool _flkTeleported;
        private float _flkStart, _flkLength, _flkGap, _flkSeed;
        /// <summary>
        /// Time.time at which the next flicker begins.
        /// </summary>
        private float _nextFlk;
        private float _beamGlitch = 1f;               // beam strength this frame, 0..1

        // Voices and teleport bookkeeping.
        private float _nextVoice;
        /// <summary>
        /// _strikeHit marks that the current strike's impact has been handled. _strikeReach records
        /// whether the player was within 3.2 m when the strike began.
        /// </summary>
        private bool _strikeHit;
        private bool _strikeReach;
        /// <summary>
        /// The ends of the strike lunge, interpolated by TickStrike.
        /// </summary>
        private Vector3 _strikeFrom, _strikeTo;
        private bool _aggro;                          // noticed the player: voice
        /// <summary>
        /// _unseenFor counts seconds without noticing the player. _nextAggro is the earliest time a
        /// new noticing may play its voice.
        /// </summary>
        private float _unseenFor;
        private float _nextAggro;
        /// <summary>
        /// Earliest time a flicker may teleport the figure.
        /// </summary>
        private float _nextTeleport;
        /// <summary>
        /// Until this time the face stays invisible, which hides it right after a teleport.
        /// </summary>
        private float _faceHideUntil;
        /// <summary>
        /// The eased music level before MusicV scales it by the volume settings.
        /// </summary>
        private float _musicLevel;
        /// <summary>
        /// _nextGlitch schedules the next head flick. Until _glitchUntil the head gets _glitchTilt,
        /// in degrees, added to its rotation.
        /// </summary>
        private float _nextGlitch;
        private float _glitchUntil;
        private Vector3 _glitchTilt;
        /// <summary>
        /// Carries fractional smoke emission over from one frame to the next.
        /// </summary>
        private float _emit;
        /// <summary>
        /// Time.time of the next heartbeat sound.
        /// </summary>
        private float _nextBeat;

        /// <summary>
        /// Set true when a Gone figure has waited out its finish time, or by Dispose.
        /// </summary>
        public bool Finished { get; private set; }

        // The beam's brightness at the figure.
        public float LightFactor => _light * _beamGlitch;

        /// <summary>
        /// The face texture divides its pixel width by this to get pixels per unit, so the
        /// 128-pixel face spans this many world units before the face and root scales.
        /// </summary>
        const float FaceWorldSize = 0.46f;            // face sprite size in world units
        /// <summary>
        /// _age must pass this before the figure moves or flickers, before it can be caught, and
        /// before chase voices and heartbeats play.
        /// </summary>
        const float IdleSeconds = 2.6f;               // materialising before it moves
        /// <summary>
        /// Tick starts the climax once event time t reaches duration minus this, and Chase paces
        /// itself to cover the route before that moment.
        /// </summary>
        const float ForcedLead = 6.4f;                // the climax starts this long before the end
        /// <summary>
        /// On the _climaxT clock the light fades out from 0 to 0.12 s and stays dark until 0.6 s.
        /// After that a window opens every 0.62 s, each lit for FlashLen.
        /// </summary>
        const float DarkStart = 0.12f;                // climax: the light goes out
        const float DarkEnd = 0.6f;                   // climax: the figure reaches the player
        const float StrikeGap = 0.62f;                // spacing between strike windows
        const float FlashLen = 0.45f;                 // how long a strike window stays lit
        /// <summary>
        /// StrikeWind plus StrikeSwing equals the 0.3 s hold in ApplyStrikePose, which is also when
        /// TickStrike lands the hit.
        /// </summary>
        const float StrikeWind = 0.14f;               // the wind-up
        const float StrikeSwing = 0.16f;              // the arm rushes up and forward
        /// <summary>
        /// Also multiplies the chase target speed during a flicker.
        /// </summary>
        const float StrikeStand = 1.3f;               // stand-off distance of a strike
        /// <summary>
        /// Used here as a height limit. The catch check and the teleport candidates require less
        /// than 3.2 m of vertical gap.
        /// </summary>
        const float CreepSpeed = 3.2f;
        /// <summary>
        /// Used as the closest stand-off in the climax, as the spot distance in SnapToPlayer and as
        /// the upper test height in UpdateSight.
        /// </summary>
        const float FinalDistance = 2.3f;

        const float AggroRange = 42f;                  // noticing range
        const float AggroHalfAngle = 80f;              // the player must be in front of it

        const float BeamRange = 24f;                   // the beam reaches no further
        /// <summary>
        /// Also the number of candidate spots FindSpawn tries.
        /// </summary>
        const int PuffCount = 40;                     // the smoke pool

        /// <summary>
        /// Assets built once and shared by every instance. HideAndDontSave keeps them out of the
        /// scene and alive across scene loads.
        /// </summary>
        private static Sprite _faceSprite, _smokeSprite;
        private static AudioClip _humClip;
        private static Material _bodyMaterial;
        private static Mesh _capsuleMesh, _sphereMesh;
        /// <summary>
        /// Zero means the mask has not been resolved yet.
        /// </summary>
        private static int _sightMask;

        const float AggroCooldown = 12f;               // a second noticing right after is not worth a growl

        // Layer mask for line-of-sight checks, resolved on first use.
        private static int SightMask()
        {
            // GetMask returns zero when none of the named layers exist, and then every layer is
            // used. That value is not zero, so the lookup is not repeated.
            if (_sightMask == 0)
            {
                int mask = LayerMask.GetMask("Default", "Room", "Colliders",
                    "MiscLevelGeometry", "Terrain", "Railing");
                _sightMask = mask != 0 ? mask : ~0;   // all layers
            }
            return _sightMask;
        }

        // Builds the generated sprites and hum and preloads music and voices.
        public static void Prewarm()
        {
            // Each asset is made only when its static field is empty, so repeated calls do no
            // extra work.
            if (_faceSprite == null) _faceSprite = MakeFaceSprite();
            if (_smokeSprite == null) _smokeSprite = MakeSmokeSprite();
            if (_humClip == null) _humClip = MakeHum();
            AvengerMusic.Prewarm();
            AvengerVoiceClips.Prewarm();
        }

        // Music follows the music volume setting; the figure's own sounds
        // follow the effect volume.
        private static float MusicV(float v) => Mathf.Clamp01(v * Plugin.AvengerMusicVolume.Value * Plugin.Volume.Value);
        /// <summary>
        /// V2 scales by the effect volume and the master volume. V3 uses the effect volume alone
        /// and serves every Play3D sound and every voice.
        /// </summary>
        private static float V2(float v) => Mathf.Clamp01(v * Plugin.AvengerVolume.Value * Plugin.Volume.Value);
        private static float V3(float v) => Mathf.Clamp01(v * Plugin.AvengerVolume.Value);

        /// <summary>
        /// Places and builds the figure near the player. It returns false with a reason when there
        /// is no player, no NavMesh spot, or the build throws. On success it schedules the first
        /// freeze, head flick, flicker, voice and teleport relative to now, then plays the
        /// appearance sting.
        /// </summary>
        public bool TrySpawn(GameNetcodeStuff.PlayerControllerB local, Transform cam, out string error)
        {
            error = null;
            if (local == null || cam == null) { error = "no active player"; return false; }

            // FindSpawn runs before any object exists, so failing here leaves nothing to clean up.
            if (!FindSpawn(local, cam, out Vector3 spot, out error)) return false;   // error filled in
            try
            {
                Prewarm();
                Build(spot, local.transform.position);
            }
            catch (Exception e)
            {
                // Build may throw partway through; Dispose destroys whatever roots were already
                // made and also sets Finished.
                Dispose();
                error = "could not build the figure: " + e.Message;
                return false;
            }

            _phase = Phase.Chase;
            _light = 1f;
            _nextFreeze = Time.time + 3.5f;
            _nextGlitch = Time.time + 1.2f;
            _beamGlitch = 1f;
            // The flicker and voice timers start after the idle time, so nothing happens while the
            // figure materialises. For example, the first flicker comes 4.6 to 7.1 s after
            // spawning.
            _nextFlk = Time.time + IdleSeconds + UnityEngine.Random.Range(2f, 4.5f);
            _nextVoice = Time.time + IdleSeconds + UnityEngine.Random.Range(5f, 9f);
            _nextTeleport = Time.time + 6f;
            Plugin.Log.LogInfo("Blood avenger spawned: " + _spawnInfo);
            PlayAppear();
            return true;
        }

        // One candidate generator for both the initial spawn and every return.
        private bool FindSpawn(GameNetcodeStuff.PlayerControllerB local, Transform cam,
            out Vector3 result, out string error, float minMul = 1f, float maxMul = 1f)
        {
            // Tries 40 random spots around the player, between the two spawn settings scaled by
            // their multipliers, and keeps the best-scoring one. min and max are ordered first, so
            // swapped settings still give a valid range.
            result = Vector3.zero; error = null;
            Vector3 player = local.transform.position;
            float min = Mathf.Min(Plugin.AvengerSpawnMin.Value, Plugin.AvengerSpawnMax.Value) * minMul;
            float max = Mathf.Max(Plugin.AvengerSpawnMin.Value, Plugin.AvengerSpawnMax.Value) * maxMul;

            // The player must be on the NavMesh or within 3 m of it, because every candidate's
            // path is checked toward that point.
            if (!NavMesh.SamplePosition(player, out NavMeshHit playerHit, 3f, NavMesh.AllAreas))
            { error = "no NavMesh under the player (ship or unsupported place)"; return false; }
            Vector3 playerPoint = playerHit.position;

            NavMeshPath path = new NavMeshPath();
            int mask = SightMask();
            bool found = false;
            float bestScore = float.MinValue, bestPath = 0f;
            float middle = (min + max) * 0.5f;
            for (int i = 0; i < PuffCount; i++)
            {
                // A random direction and distance within the range. The point is snapped to the
                // NavMesh within 5 m, so the result can land nearer or farther than drawn.
                float angle = UnityEngine.Random.Range(0f, 360f), dist = UnityEngine.Random.Range(min, max);
                if (!NavMesh.SamplePosition(player + Quaternion.Euler(0f, angle, 0f) * Vector3.forward * dist,
                    out NavMeshHit hit, 5f, NavMesh.AllAreas)) continue;
                Vector3 candidate = hit.position;

                // Other floor and a dead end are no use to anybody.
                if (Mathf.Abs(candidate.y - player.y) > 3.5f) continue;
                // Spots more than 3.5 m above or below the player were dropped just before. This
                // 3D distance then drops spots closer than 70% of min, for example under 14 m with
                // a 20 m min.
                float straight = Vector3.Distance(candidate, player);
                if (straight < min * 0.7f) continue;
                if (!NavMesh.CalculatePath(candidate, playerPoint, NavMesh.AllAreas, path) ||
                    path.status != NavMeshPathStatus.PathComplete) continue;
                // Routes longer than 2.5 times max plus 10 m are dropped, for example 110 m with a
                // 40 m max.
                float route = PathLength(path.corners);
                if (route > max * 2.5f + 10f) continue;

                // Linecast returns true when geometry blocks the line. So hidden is true when the
                // camera has a clear line to the spot's 1.6 m point. off is the angle from the
                // view direction.
                bool hidden = !Physics.Linecast(cam.position, candidate + Vector3.up * 1.6f, mask, QueryTriggerInteraction.Ignore);
                float off = Vector3.Angle(cam.forward, candidate - cam.position);

                // A random base of 0 to 0.6 breaks ties. With SpawnHidden on, a clear line costs
                // 2.5 and a blocked one earns 1.2. A winding route adds up to 1.5: a 20 m route
                // over 10 m straight adds 1. With SpawnHidden off, a clear line earns 1.5, plus 1
                // more within 70 degrees of the view.
                float score = UnityEngine.Random.value * 0.6f;
                if (Plugin.AvengerSpawnHidden.Value)
                {
                    score += hidden ? -2.5f : 1.2f;
                    score += Mathf.Clamp(route / Mathf.Max(1f, straight) - 1f, 0f, 1.5f);
                }
                else
                {
                    if (hidden) score += 1.5f;
                    if (hidden && off < 70f) score += 1f;
                }
                // Each metre from the middle of the range costs 0.02. For example, a spot 10 m
                // from the middle of 20..40 m loses 0.2.
                score -= Mathf.Abs(straight - middle) * 0.02f;          // closer to the middle of the range

                if (score > bestScore)
                {
                    bestScore = score; bestPath = route;
                    result = candidate; found = true;
                }
            }

            // Nothing passed the filters; the message names the scaled range.
            if (!found) { error = "no reachable spot on NavMesh " + min.ToString("F0") + "-" + max.ToString("F0") + " m away"; return false; }
            // Records the chosen spot's distance and route length for the spawn and return logs.
            _spawnInfo = Vector3.Distance(result, player).ToString("F0") + " m away, path " + bestPath.ToString("F0") + " m";
            return true;
        }

        /// <summary>
        /// Sums the corner-to-corner distances. The result is zero for a null, empty or
        /// single-corner array.
        /// </summary>
        private static float PathLength(Vector3[] corners)
        {
            float total = 0f;
            if (corners == null) return total;
            for (int i = 1; i < corners.Length; i++) total += Vector3.Distance(corners[i - 1], corners[i]);
            return total;
        }

        // A flat black material, copied from the game's sprite material.
        private static Material BodyMaterial()
        {
            if (_bodyMaterial != null) return _bodyMaterial;
            // A throwaway SpriteRenderer is made only to read its default material and is
            // destroyed at once. The copy keeps that shader and is tinted black. If no material
            // comes back, the Sprites/Default shader is looked up instead.
            GameObject probe = new GameObject("ParanoiaAvengerTemp");
            Material source = probe.AddComponent<SpriteRenderer>().sharedMaterial;
            UnityEngine.Object.DestroyImmediate(probe);

            Material mat = source != null ? new Material(source) : new Material(Shader.Find("Sprites/Default"));
            mat.color = Color.black;
            mat.hideFlags = HideFlags.HideAndDontSave;
            _bodyMaterial = mat;
            return mat;
        }

        // Rounded mesh stand-ins for joints, shared by every instance.
        private static Mesh GetMesh(PrimitiveType type)
        {
            // Returns the cached copy when one exists, so each slot's primitive is created only
            // once.
            Mesh cached = type == PrimitiveType.Sphere ? _sphereMesh : _capsuleMesh;
            if (cached != null) return cached;

            // A primitive GameObject is made just to borrow its mesh and is destroyed at once.
            // Instantiate makes an independent mesh that is kept.
            GameObject looks = GameObject.CreatePrimitive(type);
            Mesh standIn = looks.GetComponent<MeshFilter>().sharedMesh;
            UnityEngine.Object.DestroyImmediate(looks);

            Mesh copy = UnityEngine.Object.Instantiate(standIn);
            try
            {
                // Every vertex colour is set to white, as FinishMesh does. A failure is only
                // logged, and the mesh is then used without colours.
                Color[] white = new Color[copy.vertexCount];
                for (int i = 0; i < white.Length; i++) white[i] = Color.white;
                copy.colors = white;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Blood avenger: could not set vertex colors: " + e.Message); }
            copy.hideFlags = HideFlags.HideAndDontSave;

            if (type == PrimitiveType.Sphere) _sphereMesh = copy; else _capsuleMesh = copy;
            return copy;
        }

        /// <summary>
        /// Creates an empty child transform at a local offset, used for joints that later code
        /// rotates.
        /// </summary>
        private Transform Pivot(string name, Transform parent, Vector3 localPosition)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            return go.transform;
        }

        private void AttachMesh(GameObject go, PrimitiveType type)
        {
            AttachMeshRaw(go, GetMesh(type));
        }

        /// <summary>
        /// Each renderer starts disabled, without shadows, and is registered in _bodyRenderers.
        /// UpdateBody enables them all once _age passes 0.7 s.
        /// </summary>
        private void AttachMeshRaw(GameObject go, Mesh mesh)
        {
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = BodyMaterial();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.sortingOrder = 0;
            mr.enabled = false;                       // until it materialises
            _bodyRenderers.Add(mr);
        }

        /// <summary>
        /// A scaled sphere at a joint that rounds off the gap between two tubes.
        /// </summary>
        private void Blob(string name, Transform parent, Vector3 localPosition, Vector3 size, Vector3 euler)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            go.transform.localRotation = Quaternion.Euler(euler);
            go.transform.localScale = size;
            AttachMesh(go, PrimitiveType.Sphere);
        }

        // One mesh piece in its joint's local space. Ring Y is negative going
        // down the limb, so pivots sit at the joint.
        private void MeshPart(string name, Transform parent, Mesh mesh, Vector3 localPosition, Vector3 localEuler)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            go.transform.localRotation = Quaternion.Euler(localEuler);
            AttachMeshRaw(go, mesh);
        }

        // One finger of the four-fingered paw, tapering to a claw tip.
        private static Ring[] FingerRings(float reach)
        {
            // The four rings sit at 0, 40%, 80% and 100% of reach down the finger, and the last
            // collapses to the claw point. For example, reach 0.34 places them at 0, -0.136,
            // -0.272 and -0.34.
            return new Ring[]
            {
                new Ring(   0f,   0f, 0f, 0.014f, 0.012f),
                new Ring(-reach * 0.4f, 0f, 0f, 0.010f, 0.009f),
                new Ring(-reach * 0.8f, 0f, 0f, 0.006f, 0.006f),
                new Ring(-reach,        0f, 0f, 0.000f, 0.000f), // the claw tip
            };
        }

        // A tube lofted through a ring table: each ring is an offset and two
        // radii, swept around the bone's long axis.
        private static Mesh GetLoft(string key, Ring[] rings, int sides)
        {
            // Meshes are keyed by name only, so a key must always go with the same ring table and
            // side count. A cached mesh that has since been destroyed is rebuilt.
            if (LoftCache.TryGetValue(key, out Mesh cached) && cached != null) return cached;

            int ringCount = rings.Length;
            // Vertex r*sides+k is ring r at angle k*2π/sides: a point on the ellipse around the
            // ring's offset, at height Y. The torso's 12 rings and 14 sides give 168 vertices.
            Vector3[] verts = new Vector3[ringCount * sides];
            for (int r = 0; r < ringCount; r++)
            {
                Ring ring = rings[r];
                for (int k = 0; k < sides; k++)
                {
                    float a = k * (Mathf.PI * 2f / sides);
                    verts[r * sides + k] = new Vector3(ring.X + Mathf.Cos(a) * ring.Rx, ring.Y, ring.Z + Mathf.Sin(a) * ring.Rz);
                }
            }

            // Two triangles per side between neighbouring rings.
            int[] tris = new int[(ringCount - 1) * sides * 6];
            // Each side between rings r and r+1 becomes a quad of two triangles, and k2 wraps to 0
            // so the last side closes the tube. No end caps are added, so a tube is closed only
            // where a ring has zero radius. The torso gets 11 × 14 × 2 = 308 triangles.
            int t = 0;
            for (int r = 0; r < ringCount - 1; r++)
                for (int k = 0; k < sides; k++)
                {
                    int k2 = (k + 1) % sides;
                    int a0 = r * sides + k, a1 = r * sides + k2, b0 = (r + 1) * sides + k, b1 = (r + 1) * sides + k2;
                    // The winding a0, b0, a1 and then a1, b0, b1 decides which side
                    // RecalculateNormals treats as outward.
                    tris[t++] = a0; tris[t++] = b0; tris[t++] = a1;
                    tris[t++] = a1; tris[t++] = b0; tris[t++] = b1;
                }

            Mesh mesh = FinishMesh(key, verts, tris);
            LoftCache[key] = mesh;
            return mesh;
        }

        /// <summary>
        /// Names the mesh, gives every vertex a white colour, derives normals and bounds, and keeps
        /// the mesh out of saving. Both the lofts and the rags use it.
        /// </summary>
        private static Mesh FinishMesh(string name, Vector3[] vertices, int[] triangles)
        {
            Mesh mesh = new Mesh();
            mesh.name = "ParanoiaAvenger_" + name;
            mesh.vertices = vertices;
            mesh.triangles = triangles;
            Color[] white = new Color[vertices.Length];
            for (int i = 0; i < white.Length; i++) white[i] = Color.white;
            mesh.colors = white;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            mesh.hideFlags = HideFlags.HideAndDontSave;
            return mesh;
        }

        // One skirt piece: a ragged tatter with a randomly cut lower edge.
        private static Mesh MakeRagMesh(float width, float length)
        {
            // Builds a flat strip in the local XY plane, hanging down from its top edge at Y = 0.
            // Random points cut a jagged hem, so every call gives a different shape; that is why
            // rag meshes are not cached.
            float hw = width * 0.5f;
            float toward = UnityEngine.Random.Range(0.92f, 1f);
            float neighbour = UnityEngine.Random.Range(0.78f, 0.97f);
            float gap = UnityEngine.Random.Range(0.66f, 0.76f);
            float lean = UnityEngine.Random.Range(-0.45f, -0.2f);
            float tail = UnityEngine.Random.Range(0.15f, 0.42f);

            // Nine vertices: the top pair, two narrowing side pairs, then the long tail, the notch
            // and the shorter point that form the hem.
            Vector3[] verts =
            {
                new Vector3(-hw, 0f, 0f),
                new Vector3( hw, 0f, 0f),
                new Vector3(-hw * 0.92f, -length * 0.42f, 0f),
                new Vector3( hw * 0.95f, -length * 0.48f, 0f),
                new Vector3(-hw * 0.78f, -length * 0.70f, 0f),
                new Vector3( hw * 0.72f, -length * 0.74f, 0f),
                new Vector3(width * lean,   -length * toward,   0f),
                new Vector3(width * 0.02f,  -length * gap,      0f),
                new Vector3(width * tail,   -length * neighbour,0f),
            };
            // Seven triangles: two quads down the sides, then three hem triangles that join the
            // lower side pair to the tail, notch and point.
            int[] tris =
            {
                0, 1, 3,  0, 3, 2,   2, 3, 5,  2, 5, 4,
                4, 6, 7,  4, 7, 5,   7, 8, 5,
            };
            return FinishMesh("rag", verts, tris);
        }

        // One arm, shoulder->upper arm->elbow->forearm->wrist->palm->paw.
        private Transform BuildArm(Transform shoulder)
        {
            // Each segment hangs from a pivot at the end of the previous tube. Rotating the
            // shoulder moves the whole arm, and rotating the elbow moves the forearm and paw.
            MeshPart("UpperArm", shoulder, GetLoft("upperArm", UpperArmRings, 8), Vector3.zero, Vector3.zero);
            Transform elbow = Pivot("Elbow", shoulder, new Vector3(0f, -0.62f, 0f));
            Blob("ElbowJoint", elbow, Vector3.zero, new Vector3(0.068f, 0.068f, 0.064f), Vector3.zero);
            MeshPart("Forearm", elbow, GetLoft("foreArm", ForearmRings, 8), Vector3.zero, Vector3.zero);
            Transform wrist = Pivot("Wrist", elbow, new Vector3(0f, -0.66f, 0f));
            MeshPart("Palm", wrist, GetLoft("palm", PalmRings, 8), Vector3.zero, Vector3.zero);

            // Four fingers fanning out from the palm.
            float[] offsets = { -0.032f, -0.011f, 0.011f, 0.032f };
            float[] reaches = { 0.26f, 0.34f, 0.32f, 0.24f };
            // Each finger sits 0.14 m below the wrist at its X offset and is rolled about Z by
            // offset × 500, about ±5.5 to ±16 degrees, which fans the paw. The reaches make the
            // two middle fingers longest.
            for (int i = 0; i < offsets.Length; i++)
                MeshPart("Finger", wrist, GetLoft("finger" + i, FingerRings(reaches[i]), 5), new Vector3(offsets[i], -0.14f, 0f), new Vector3(-10f, 0f, offsets[i] * 500f));
            // Returns the elbow pivot so Build can keep it for posing and for hanging rags.
            return elbow;
        }

        /// <summary>
        /// Builds hip, thigh, knee pivot and shin, with the foot at the shin's end. The knee pivot
        /// sits 0.02 m forward of the thigh line. Returns the knee for posing.
        /// </summary>
        private Transform BuildLeg(Transform hip)
        {
            MeshPart("Thigh", hip, GetLoft("thigh", ThighRings, 8), Vector3.zero, Vector3.zero);
            Transform knee = Pivot("Knee", hip, new Vector3(0f, -0.56f, 0.02f));
            Blob("KneeJoint", knee, Vector3.zero, new Vector3(0.104f, 0.104f, 0.1f), Vector3.zero);
            MeshPart("Shin", knee, GetLoft("shin", ShinRings, 8), Vector3.zero, Vector3.zero);
            MeshPart("Foot", knee, GetLoft("foot", FootRings, 6), new Vector3(0f, -0.52f, 0f), new Vector3(-90f, 0f, 0f));
            return knee;
        }

        /// <summary>
        /// Each rag gets its own random mesh, tracked in _ownMeshes for Dispose, and a Rag record
        /// that UpdateBody animates.
        /// </summary>
        private void AddRag(Transform parent, Vector3 at, float width, float length, float yaw, float baseX, float drag)
        {
            Transform t = Pivot("Rag", parent, at);
            t.localRotation = Quaternion.Euler(baseX, yaw, 0f);
            Mesh mesh = MakeRagMesh(width, length);
            _ownMeshes.Add(mesh);
            MeshPart("Cloth", t, mesh, Vector3.zero, Vector3.zero);
            _rags.Add(new Rag { T = t, Yaw = yaw, BaseX = baseX, Phase = UnityEngine.Random.Range(0f, 6.28f), Drag = drag });
        }

        // The figure itself, in its own frame: it is born facing the player.
        private void Build(Vector3 spawn, Vector3 player)
        {
            // The size setting is clamped to 0.6..1.6 and put on the root, so every child part
            // scales with it.
            _scale = Mathf.Clamp(Plugin.AvengerScale.Value, 0.6f, 1.6f);

            GameObject root = new GameObject("ParanoiaAvenger");
            _root = root.transform;
            _root.position = spawn;
            _root.localScale = Vector3.one * _scale;
            _pos = spawn;

            // Facing analytically, so it is upright from the first frame
            Vector3 initialDir = player - spawn;
            // Facing is only set when the player is more than 0.1 m away horizontally. Otherwise
            // the default yaw of zero and forward move direction stay.
            initialDir.y = 0f;
            if (initialDir.sqrMagnitude > 0.01f)
            {
                _moveDir = initialDir.normalized;
                _yaw = Mathf.Atan2(initialDir.x, initialDir.z) * Mathf.Rad2Deg;
            }
            _root.rotation = Quaternion.Euler(0f, _yaw, 0f);

            // Heights are in the root's unscaled frame. The torso pivot sits at 1.15 m and its
            // rings rise to about 2.24 m; the hips sit at 1.12 m and the legs are about 1.08 m
            // long.
            _torso = Pivot("Torso", _root, new Vector3(0f, 1.15f, 0f));
            MeshPart("Body", _torso, GetLoft("torso", TorsoRings, 14), Vector3.zero, Vector3.zero);

            _head = Pivot("Head", _torso, new Vector3(0f, 1.06f, 0.05f));
            MeshPart("Skull", _head, GetLoft("head", HeadRings, 14), Vector3.zero, Vector3.zero);

            _armL = Pivot("ArmL", _torso, new Vector3(-0.25f, 0.88f, -0.03f));
            _armR = Pivot("ArmR", _torso, new Vector3(0.25f, 0.88f, -0.03f));
            _elbowL = BuildArm(_armL);
            _elbowR = BuildArm(_armR);

            _legL = Pivot("LegL", _root, new Vector3(-0.11f, 1.12f, 0f));
            _legR = Pivot("LegR", _root, new Vector3(0.11f, 1.12f, 0f));
            _kneeL = BuildLeg(_legL);
            _kneeR = BuildLeg(_legR);

            // Ragged skirt and strips hanging from the body.
            float[] turns = { 0f, 50f, 100f, 160f, 200f, 260f, 310f };
            // Seven skirt rags hang from an ellipse 0.15 by 0.11 m at 1.10 m, turned to the listed
            // yaw angles. The first length reads the StrikeGap constant, 0.62 m.
            float[] lengths = { StrikeGap, 0.50f, 0.76f, 1.00f, 0.90f, 0.68f, 0.52f };
            for (int i = 0; i < turns.Length; i++)
            {
                float a = turns[i] * Mathf.Deg2Rad;
                Vector3 at = new Vector3(Mathf.Sin(a) * 0.15f, 1.10f, Mathf.Cos(a) * 0.11f);
                AddRag(_root, at, 0.13f, lengths[i], turns[i], -8f, 1f);
            }

            // Loose strips hanging from the back and the elbows.
            AddRag(_torso, new Vector3(-0.08f, 0.88f, -0.2f), 0.14f, 1.15f, 180f, -7f, 0.7f);
            AddRag(_torso, new Vector3(0.08f, 0.82f, -0.2f), 0.12f, 1.0f, 180f, -9f, 0.7f);
            // The elbow strips have a drag of 0.2, so speed barely lifts them.
            AddRag(_elbowL, new Vector3(-0.03f, 0f, 0f), 0.11f, 0.52f, 90f, -4f, 0.2f);
            AddRag(_elbowR, new Vector3(0.03f, 0f, 0f), 0.11f, 0.48f, 270f, -4f, 0.2f);

            // The face: a child of the head so it tilts with it. It starts
            // fully transparent.
            GameObject faceGo = new GameObject("Face");
            faceGo.transform.SetParent(_head, false);
            // The face sits 0.19 m up and 0.135 m forward on the skull, turned 180 degrees about
            // Y. UpdateFace sets its alpha every frame.
            faceGo.transform.localPosition = new Vector3(0f, 0.19f, 0.135f);
            faceGo.transform.localScale = Vector3.one * (0.72f);
            faceGo.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            _face = faceGo.AddComponent<SpriteRenderer>();
            _face.sprite = _faceSprite;
            // Sorting order 20 draws the face above the smoke puffs, which use order 5.
            _face.sortingOrder = 20;
            _face.color = new Color(1f, 1f, 1f, 0f);

            // Every particle of smoke is its own camera-facing sprite.
            _smokeRoot = new GameObject("ParanoiaAvengerSmoke");
            // All 40 puffs are created here and left inactive; Emit recycles them, so no objects
            // are created while the event runs.
            for (int i = 0; i < PuffCount; i++)
            {
                GameObject go = new GameObject("Puff");
                go.transform.SetParent(_smokeRoot.transform, false);
                Puff p = new Puff { T = go.transform, R = go.AddComponent<SpriteRenderer>() };
                p.R.sprite = _smokeSprite;
                p.R.sortingOrder = 5;
                p.R.color = new Color(1f, 1f, 1f, 0f);
                go.SetActive(false);
                _puffs.Add(p);
            }

            // The music loop: starts silent and is faded by UpdateAudio.
            AudioClip bed = AvengerMusic.Loop;
            if (bed != null)
            {
                // A 2D loop on the smoke root, started at zero volume; UpdateAudio raises it.
                _music = _smokeRoot.AddComponent<AudioSource>();
                _music.clip = bed;
                _music.loop = true;
                _music.spatialBlend = 0f;
                _music.playOnAwake = false;
                _music.volume = 0f;
                _music.Play();
            }

            // The figure's breath: a looping 3D hum, louder the closer it is.
            _hum = root.AddComponent<AudioSource>();
            _hum.clip = _humClip;
            _hum.loop = true;
            // Fully 3D, with linear rolloff from 2 m to 32 m and no Doppler. UpdateAudio sets its
            // volume each frame.
            _hum.spatialBlend = 1f;
            _hum.rolloffMode = AudioRolloffMode.Linear;
            _hum.minDistance = 2f;
            _hum.maxDistance = 32f;
            _hum.dopplerLevel = 0f;
            _hum.playOnAwake = false;
            _hum.volume = 0f;
            _hum.Play();
        }

        // Called every frame while the event runs.
        public void Tick(float dt, GameNetcodeStuff.PlayerControllerB local, Transform cam, float t, float duration, float flicker, bool lightOn)
        {
            // Does nothing until Build has made the root, and while the player or camera is
            // missing.
            if (_root == null || local == null || cam == null) return;

            // Stores the arguments for the helper methods. _moved is cleared so only this frame's
            // movement counts for gait and footsteps.
            _local = local; _cam = cam; _duration = duration;
            _clock += dt; _age += dt;
            _moved = 0f;
            // Combines the caller's flicker factor with the climax light and this instance's
            // flicker glitch, clamped to 0..1. Both of the latter still hold the values left by
            // the previous frame.
            _beam = Mathf.Clamp01(flicker * LightFactor);

            Vector3 player = local.transform.position;
            MeasurePlayerSpeed(player, dt);
            // Flat vector and distance to the player, used for noticing, the climax checks,
            // facing, music and breath.
            Vector3 toPlayer = player - _pos;
            toPlayer.y = 0f;
            float flatDist = toPlayer.magnitude;

            if (_phase == Phase.Chase)
            {
                // Sight runs first, so noticing and the lit test use fresh line-of-sight results.
                UpdateSight(cam);
                UpdateAggro(dt, toPlayer, flatDist);
                // After a teleport everything that depends on its position
                // is measured again.
                if (UpdateFlicker(local, cam, flatDist))
                {
                    // After a teleport, distance and sight are measured again from the new spot.
                    // Zeroing _nextSight bypasses the 0.1 s throttle.
                    toPlayer = player - _pos; toPlayer.y = 0f; flatDist = toPlayer.magnitude;
                    _nextSight = 0f;
                    UpdateSight(cam);
                }
                // Lit needs the beam cone, a beam stronger than 0.45 and the caller's light
                // switched on. In the black of a flicker _beamGlitch drops to zero, so the next
                // frame's _beam falls below that.
                _lit = _inBeam && _beam > 0.45f && lightOn;

                // Catching counts only after the idle time and with less than 3.2 m of height
                // between the two. A figure on another floor directly above or below cannot end
                // the chase.
                bool floorOk = Mathf.Abs(_pos.y - player.y) < CreepSpeed;
                bool caught = _age > IdleSeconds && floorOk && flatDist < Plugin.AvengerCatchDistance.Value;
                // Any of the three triggers starts the climax. The log reason names the first that
                // holds, in the order caught, deadline, lost.
                bool deadline = t >= duration - ForcedLead;
                bool lost = _pathFail > 4f;
                if (caught || deadline || lost) BeginClimax(player, caught ? "caught up" : deadline ? "time is up" : "no path to player", flatDist);
                else Chase(dt, player, flatDist, t, duration);
            }
            // Not an else: a climax begun above gets its first ClimaxTick in the same frame.
            if (_phase != Phase.Chase)
            {
                _lit = false;
                _beamGlitch = 1f;                     // no flicker outside the chase
                _flkActive = false;
                ClimaxTick(dt, player);
            }

            // In Away and Gone the body stays hidden and unposed, but the smoke keeps fading and
            // the audio keeps updating.
            if (_phase != Phase.Gone && _phase != Phase.Away) UpdateBody(dt, toPlayer, cam);
            UpdateSmoke(dt, cam);
            UpdateAudio(dt, flatDist);
        }

        // Noticing the player: in line of sight, in range and roughly in
        // front. A voice, then a cooldown before the next noticing.
        private void UpdateAggro(float dt, Vector3 toPlayer, float flatDist)
        {
            // Nothing happens during the first second after each materialising.
            if (_age < 1f) return;
            Vector3 flat = toPlayer; flat.y = 0f;
            // Noticing needs line of sight, less than 42 m, and the player within 80 degrees of
            // the figure's facing. The length check avoids an undefined angle when the two stand
            // on the same spot.
            bool noticed = _hasLos && flatDist < AggroRange && flat.sqrMagnitude > 0.01f &&
                           Vector3.Angle(_root.forward, flat) < AggroHalfAngle;
            if (noticed)
            {
                _unseenFor = 0f;
                // One voice per noticing. _aggro stays set until the player has gone unnoticed for
                // over 5 s, and a new noticing also waits out the 12 s cooldown.
                if (!_aggro && Time.time >= _nextAggro)
                {
                    _aggro = true;
                    _nextAggro = Time.time + AggroCooldown;
                    // Pushes back the regular voices so they do not follow the noticing voice at
                    // once.
                    _nextVoice = Time.time + UnityEngine.Random.Range(7f, 12f);
                    // The voice's low-pass opens as the figure gets nearer. At 15 m near is 0.5,
                    // giving 6000 Hz; beyond 30 m it is 3000 Hz.
                    float near = Mathf.Clamp01(1f - flatDist / 30f);
                    PlayVoice(AvengerVoiceClips.Full, 0.95f, UnityEngine.Random.Range(0.94f, 1.0f),
                        Mathf.Lerp(3000f, 9000f, near));
                    Plugin.Log.LogInfo("Blood avenger noticed the player at " + flatDist.ToString("F0") + " m: voice.");
                }
            }
            else
            {
                _unseenFor += dt;
                if (_aggro && _unseenFor > 5f) _aggro = false;
            }
        }

        // The player's ground speed, low-passed so one step does not read as
        // a sprint. Jumps above 16 m/s (teleports) are ignored.
        private void MeasurePlayerSpeed(Vector3 player, float dt)
        {
            // Skips the first call, when there is no previous position, and near-zero frame times.
            if (_hasPrevPlayer && dt > 0.0001f)
            {
                Vector3 d = player - _prevPlayer;
                d.y = 0f;
                float inst = d.magnitude / dt;
                // Frame speeds of 16 m/s or more are not blended in. The weight 1 - exp(-dt/0.35)
                // keeps the easing independent of frame rate: at 60 fps each frame moves about
                // 4.6% toward the new value.
                if (inst < 16f)
                    _playerSpeed = Mathf.Lerp(_playerSpeed, inst, 1f - Mathf.Exp(-dt / 0.35f));
            }
            // The position is stored even after a rejected jump, so the next frame measures from
            // the new place.
            _prevPlayer = player;
            _hasPrevPlayer = true;
        }

        // Whether the player can see the figure and whether it stands in his
        // light cone, checked against two points along its height.
        private void UpdateSight(Transform cam)
        {
            if (Time.time < _nextSight) return;
            _nextSight = Time.time + 0.1f;

            // Two test points at 1.6 m and 2.3 m times the scale. The figure is in line of sight
            // if either is unblocked, so a low wall hiding its chest still leaves it visible.
            Vector3 heart = _pos + Vector3.up * 1.6f * _scale;
            Vector3 final = _pos + Vector3.up * FinalDistance * _scale;
            Vector3 toBody = heart - cam.position;

            int mask = SightMask();
            bool open1 = !Physics.Linecast(cam.position, heart, mask, QueryTriggerInteraction.Ignore);
            bool open2 = !Physics.Linecast(cam.position, final, mask, QueryTriggerInteraction.Ignore);
            _hasLos = open1 || open2;
            // Seen needs line of sight, the lower point within 55 degrees of the view centre, and
            // less than 60 m.
            _seen = _hasLos && Vector3.Angle(cam.forward, toBody) < 55f && toBody.magnitude < 60f;

            // The light cone.
            float half = Mathf.Clamp(Plugin.RedLightCone.Value, 20f, 70f);
            // The beam test uses whichever point is nearer the view direction. The half angle is
            // clamped to 20..70 degrees, and the lower point must be within 24 m.
            float off = Mathf.Min(Vector3.Angle(cam.forward, toBody), Vector3.Angle(cam.forward, final - cam.position));
            _inBeam = _hasLos && off < half && toBody.magnitude < BeamRange;
        }

        // The flicker on its own clock: noisy flashes, then a dark gap during
        // which the figure may teleport. Returns true when it teleported.
        private bool UpdateFlicker(GameNetcodeStuff.PlayerControllerB local, Transform cam, float flatDist)
        {
            // With the setting off, or during idle time, the beam stays full and no teleport
            // happens.
            if (!Plugin.AvengerFlicker.Value || _age < IdleSeconds) { _beamGlitch = 1f; return false; }

            float now = Time.time;
            if (!_flkActive)
            {
                _beamGlitch = 1f;

                // Starts a flicker when its time comes. The first frame only sets it up and leaves
                // the beam full.
                if (now >= _nextFlk)
                {
                    _flkActive = true;
                    _flkStart = now;
                    // The dark gap is drawn between the two dark settings, in either order, and is
                    // never under 0.2 s. The flashing before it lasts 0.45 to 0.8 s. For example,
                    // a 0.5 s gap and 0.6 s of flashing make a 1.1 s flicker whose last 0.5 s is
                    // black.
                    float darkMin = Mathf.Max(0.2f, Mathf.Min(Plugin.AvengerFlickerDarkMin.Value, Plugin.AvengerFlickerDarkMax.Value));
                    float darkMax = Mathf.Max(darkMin, Mathf.Max(Plugin.AvengerFlickerDarkMin.Value, Plugin.AvengerFlickerDarkMax.Value));
                    _flkGap = UnityEngine.Random.Range(darkMin, darkMax);
                    _flkLength = UnityEngine.Random.Range(FlashLen, 0.8f) + _flkGap;
                    _flkSeed = UnityEngine.Random.Range(0f, 100f);
                    _flkTeleported = false;
                    TestSounds.Play2D(RedLightAudio.Crackle, V2(0.3f), UnityEngine.Random.Range(1.1f, 1.5f));
                }
                return false;
            }

            float elapsed = now - _flkStart;

            // The end: the next flicker comes sooner the closer it is.
            if (elapsed >= _flkLength)
            {
                // When a flicker ends, the next start is drawn from the interval settings, at
                // least 1.5 to 2 s, then shortened by up to 45% with nearness over 24 m. For
                // example, 8 s at 12 m becomes 8 × 0.775 = 6.2 s.
                _flkActive = false;
                _beamGlitch = 1f;
                float min = Mathf.Min(Plugin.AvengerFlickerMin.Value, Plugin.AvengerFlickerMax.Value);
                float max = Mathf.Max(Plugin.AvengerFlickerMin.Value, Plugin.AvengerFlickerMax.Value);
                float nearness = Mathf.Clamp01(1f - flatDist / BeamRange);
                _nextFlk = now + UnityEngine.Random.Range(Mathf.Max(1.5f, min), Mathf.Max(2f, max))
                    * Mathf.Lerp(1f, 0.55f, nearness);
                return false;
            }

            // In the gap the light is fully out.
            bool gap = elapsed > _flkLength - _flkGap;
            // The gap is the final _flkGap seconds of the flicker.
            if (gap) _beamGlitch = 0f;
            else
            {
                // Noisy flashing before the gap.
                float n = Mathf.PerlinNoise(elapsed * 16f, _flkSeed);
                // Perlin noise sampled at 16 times the elapsed time, on the seed's row, chooses
                // between a near-black band and a bright band. The random value inside each band
                // adds frame-to-frame noise.
                _beamGlitch = n < 0.4f ? UnityEngine.Random.Range(0f, 0.15f) : UnityEngine.Random.Range(0.6f, 1f);
            }

            // The teleport is decided once, on the first dark frame. It needs the teleport
            // cooldown to have passed and a random roll under the chance setting.
            if (gap && !_flkTeleported)
            {
                _flkTeleported = true;                // at most one teleport per flicker
                if (now >= _nextTeleport && UnityEngine.Random.value < Plugin.AvengerTeleportChance.Value)
                    return TryTeleport(local, cam);
            }
            return false;
        }

        // Instant move to a fresh spot, preferably out of the player's sight.
        private bool TryTeleport(GameNetcodeStuff.PlayerControllerB local, Transform cam)
        {
            Vector3 player = local.transform.position;
            // Never closer than the catch distance.
            float min = Mathf.Min(Plugin.AvengerTeleportMin.Value, Plugin.AvengerTeleportMax.Value);
            // Works like FindSpawn but with the teleport range, 30 tries and stricter filters. min
            // is raised to at least the catch distance plus 1.5 m, and max to at least 1 m past
            // min. With settings 4..5 and catch distance 4, the range becomes 5.5..6.5.
            float max = Mathf.Max(Plugin.AvengerTeleportMin.Value, Plugin.AvengerTeleportMax.Value);
            min = Mathf.Max(min, Plugin.AvengerCatchDistance.Value + 1.5f);
            max = Mathf.Max(max, min + 1f);

            // Paths are computed toward the player's NavMesh point, or toward his raw position
            // when no NavMesh lies within 3 m.
            NavMesh.SamplePosition(player, out NavMeshHit ph, 3f, NavMesh.AllAreas);
            Vector3 from = ph.hit ? ph.position : player;
            NavMeshPath path = new NavMeshPath();
            int mask = SightMask();

            bool found = false;
            float best = float.MinValue;
            Vector3 bestAt = _pos;
            for (int i = 0; i < 30; i++)
            {
                float angle = UnityEngine.Random.Range(0f, 360f), dist = UnityEngine.Random.Range(min, max);
                if (!NavMesh.SamplePosition(player + Quaternion.Euler(0f, angle, 0f) * Vector3.forward * dist,
                    out NavMeshHit hit, 3f, NavMesh.AllAreas)) continue;
                Vector3 at = hit.position;
                // A candidate is dropped if any of these hold: more than 3.2 m of height
                // difference; a flat distance outside 80% of min to 125% of max; within 3 m of the
                // current spot; no complete path; a route longer than three times the straight
                // line plus 8 m.
                if (Mathf.Abs(at.y - player.y) > CreepSpeed) continue;
                float straight = Mathf.Sqrt(FlatSqr(at - player));
                if (straight < min * 0.8f || straight > max * 1.25f) continue;
                if (FlatSqr(at - _pos) < 9f) continue;                                // somewhere else, not the same pocket
                if (!NavMesh.CalculatePath(at, from, NavMesh.AllAreas, path) || path.status != NavMeshPathStatus.PathComplete) continue;
                float route = PathLength(path.corners);
                if (route > straight * 3f + 8f) continue;                             // not walled off

                // As in FindSpawn, hidden is true when the camera's line to the candidate's head
                // height is clear. Such spots lose 2.5 and blocked ones gain 1.2. Winding routes
                // gain up to 1.5, and each metre of distance costs 0.03.
                bool hidden = !Physics.Linecast(cam.position, at + Vector3.up * (1.6f * _scale), mask, QueryTriggerInteraction.Ignore);
                float score = UnityEngine.Random.value * 0.5f;
                score += hidden ? -2.5f : 1.2f;
                score += Mathf.Clamp(route / Mathf.Max(1f, straight) - 1f, 0f, 1.5f);
                score -= straight * 0.03f;                                            // nearer wins ties
                if (score > best) { best = score; bestAt = at; found = true; }
            }

            // No candidate passed, so the figure stays put and the flicker goes on.
            if (!found) return false;

            // It vanishes in a burst of smoke and is already standing there.
            Burst(14, 1f);
            // Bursts at the old and the new spot. The route is cleared and a repath forced,
            // because the old corners start from elsewhere.
            Vector3 from2 = _pos;
            _pos = bestAt; _corners = null; _nextRepath = 0f;   // old route is for the old spot
            _speedNow = 0f; _moved = 0f;                        // no step noise for the blink either
            // The next teleport waits 9 to 14 s, and the face stays hidden for 0.4 s.
            _nextTeleport = Time.time + UnityEngine.Random.Range(9f, 14f);
            _faceHideUntil = Time.time + 0.4f;
            // It turns straight to the player rather than at the usual turn rate, and the root
            // follows at once.
            Vector3 facing = player - _pos;
            facing.y = 0f;
            if (facing.sqrMagnitude > 0.01f) { _moveDir = facing.normalized; _yaw = Mathf.Atan2(facing.x, facing.z) * Mathf.Rad2Deg; }
            _root.position = _pos;
            _root.rotation = Quaternion.Euler(0f, _yaw, 0f);
            Burst(10, 0.8f);
            TestSounds.Play3D(RedLightAudio.Crackle, _pos + Vector3.up * 1.2f, V3(0.5f), 0.75f, 900f, 40f);
            // A shriek plays only if the figure has already noticed the player.
            if (_aggro) PlayVoice(AvengerVoiceClips.Shriek, 0.6f, UnityEngine.Random.Range(0.9f, 1.1f), 6000f);
            Plugin.Log.LogInfo("Blood avenger teleported " + Vector3.Distance(from2, _pos).ToString("F0") + " m, now " + Mathf.Sqrt(FlatSqr(_pos - player)).ToString("F0") + " m from the player.");
            return true;
        }

        // Goes after the player along the NavMesh at a pace set by whether
        // it is watched, the player's speed and the time that is left.
        private void Chase(float dt, Vector3 player, float flatDist, float t, float duration)
        {
            // During the idle time it stands still while UpdateBody fades the body in.
            if (_age < IdleSeconds) { _speedNow = 0f; return; }   // materialising

            // Repath limits itself to one route every 0.4 s.
            if (Time.time >= _nextRepath) Repath(player);

            // Seconds left until the forced climax, at least 1 so the division stays finite. A 30
            // m route with 33.6 s left needs 0.89 m/s; with 3 s left it needs 10 m/s, before the
            // caps below apply.
            float timeLeft = Mathf.Max(1f, duration - ForcedLead - t);

            // The pace that covers the remaining route before the deadline.
            float neededSpeed = _pathLength / timeLeft;
            bool lockInLight = Plugin.AvengerFreezeInLight.Value;
            float target;

            // With FreezeInLight on, it stops only while lit and otherwise uses the unwatched
            // pace. With it off, being seen slows it instead.
            if (lockInLight && _lit) target = 0f;                  // frozen in the light
            else if (!lockInLight && _seen)
            {
                // Watched: it stops dead now and then and otherwise walks.
                if (Time.time >= _nextFreeze) { _freezeUntil = Time.time + UnityEngine.Random.Range(0.4f, 1.1f); _nextFreeze = _freezeUntil + UnityEngine.Random.Range(1.2f, 3f); }
                // Watched: it stops for 0.4 to 1.1 s, then walks for 1.2 to 3 s at the larger of
                // the watched speed and the needed pace, never above 3.8 m/s.
                target = Time.time < _freezeUntil ? 0f
                    : Mathf.Clamp(Mathf.Max(Plugin.AvengerWatchedSpeed.Value, neededSpeed), 0f, 3.8f);
            }
            else
            {
                // Unwatched: at least the hidden speed, the needed pace or
                // the player's own pace plus a margin; faster while flickering.
                float baseCap = Mathf.Max(Plugin.AvengerHiddenSpeed.Value, Plugin.AvengerChaseMaxSpeed.Value);
                // Unwatched, the cap is the larger of the hidden and maximum chase speeds, and the
                // player's speed plus the margin is limited to it. With hidden 2, cap 5, margin 1
                // and the player at 3.5 m/s, the target is max(2, needed, 4.5) = 4.5 m/s.
                float playerPace = Mathf.Min(_playerSpeed + Plugin.AvengerChaseMargin.Value, baseCap);
                target = Mathf.Clamp(Mathf.Max(Plugin.AvengerHiddenSpeed.Value, neededSpeed, playerPace), 0f, baseCap);
                // During a flicker it goes 1.3 times faster, up to 0.8 m/s over the cap.
                if (_flkActive) target = Mathf.Min(target * StrikeStand, baseCap + 0.8f);
            }

            // Slew like a heavy humanoid: braking hard, speeding up slower.
            float rate = target < _speedNow ? 45f : _flkActive ? 16f : 9f;
            _speedNow = Mathf.MoveTowards(_speedNow, target, rate * dt);

            MoveAlongPath(dt);

            // A status line every 3 s for tuning.
            if (Time.time >= _nextDiag)
            {
                _nextDiag = Time.time + 3f;
                Plugin.Log.LogInfo("Blood avenger chase: " + flatDist.ToString("F1") + " m away, path " + _pathLength.ToString("F0")
                    + " m, speed " + _speedNow.ToString("F1") + " (target " + target.ToString("F1") + "), player " + _playerSpeed.ToString("F1")
                    + " m/s, " + (_lit ? "lit by the beam" : _seen ? "seen, not lit" : "out of sight")
                    + (_flkActive ? ", flashlight glitch" : "") + (_corners == null ? ", NO PATH" : "") + ", music vol " + (_music != null ? _music.volume.ToString("F2") : "none")
                    + ", breath vol " + (_hum != null ? _hum.volume.ToString("F2") : "none") + ".");
            }
        }

        // A fresh route to the player; failures and partial routes count
        // toward giving up.
        private void Repath(Vector3 player)
        {
            // The goal is the player's NavMesh point within 3 m, or else his raw position.
            _nextRepath = Time.time + 0.4f;
            Vector3 goal = player;
            if (NavMesh.SamplePosition(player, out NavMeshHit hit, 3f, NavMesh.AllAreas)) goal = hit.position;

            // A partial route is still followed but adds 0.4 to the failure count; only a complete
            // route resets it. About ten failed or partial repaths in a row, roughly 4 s, push the
            // count over 4 and Tick ends the chase.
            if (NavMesh.CalculatePath(_pos, goal, NavMesh.AllAreas, _path) &&
                _path.status != NavMeshPathStatus.PathInvalid && _path.corners.Length >= 2)
            {
                _corners = _path.corners;
                // At least 1 m, so the needed pace never divides by zero.
                _pathLength = Mathf.Max(1f, PathLength(_corners));
                if (_path.status == NavMeshPathStatus.PathPartial) _pathFail += 0.4f;
                else _pathFail = 0f;
                return;
            }
            // Without a route the figure stands still until a later repath succeeds.
            _corners = null;
            _pathFail += 0.4f;
        }

        /// <summary>
        /// Walks toward one corner per frame at _speedNow and snaps each step onto the NavMesh.
        /// Corners within 0.5 m are skipped, but never the last one, so it still closes on the
        /// player's point. A step stops at the corner, and what is left of that frame's distance is
        /// not carried on.
        /// </summary>
        private void MoveAlongPath(float dt)
        {
            if (_corners == null || _corners.Length < 2 || _speedNow < 0.01f) return;

            // Skip the corners it is already standing on.
            int next = 1;
            while (next < _corners.Length - 1 && FlatSqr(_corners[next] - _pos) < 0.25f) next++;

            Vector3 toCorner = _corners[next] - _pos;
            toCorner.y = 0f;
            float dist = toCorner.magnitude;
            if (dist < 0.001f) return;

            Vector3 dir = toCorner / dist;
            float step = Mathf.Min(dist, _speedNow * dt);
            Vector3 nextPos = _pos + dir * step;
            // Snapping within 1.5 m keeps the feet on the mesh and follows slopes, since the step
            // direction is flat.
            if (NavMesh.SamplePosition(nextPos, out NavMeshHit hit, 1.5f, NavMesh.AllAreas)) nextPos = hit.position;

            Vector3 moved = nextPos - _pos;
            moved.y = 0f;
            // The flat distance actually moved after snapping drives the gait and the footsteps.
            _moved = moved.magnitude;
            _moveDir = dir;
            _pos = nextPos;
        }

        /// <summary>
        /// Squared length ignoring height; compare it with squared distances, such as 9 for 3 m.
        /// </summary>
        private static float FlatSqr(Vector3 v)
        {
            v.y = 0f;
            return v.sqrMagnitude;
        }

        /// <summary>
        /// Stops the chase and sets up the climax timeline on a fresh _climaxT.
        /// </summary>
        private void BeginClimax(Vector3 player, string why, float flatDist)
        {
            _phase = Phase.Climax;
            _climaxT = 0f;
            _climaxFrom = _pos;
            _speedNow = 0f;
            _flashDone = false;
            _nextBeat = 0f;

            // How many strikes this hunt gets, decided once.
            if (_strikesPlanned == 0)
            {
                // The strike plan is made at the first climax only and kept across returns. With
                // StrikeByDuration on, the event length's place between the min and max seconds
                // picks the number. Count 3, a 60..180 s range and a 120 s event give share 0.5
                // and 2 strikes; a 180 s event gives 4, clamped to 3. A range of 1 s or less
                // counts as full length.
                int count = Mathf.Clamp(Plugin.AvengerStrikeCount.Value, 1, 6);
                int planned = count;
                if (Plugin.AvengerStrikeByDuration.Value && count > 1)
                {
                    float minSeconds = Mathf.Min(Plugin.AvengerMinSeconds.Value, Plugin.AvengerMaxSeconds.Value);
                    float maxSeconds = Mathf.Max(Plugin.AvengerMinSeconds.Value, Plugin.AvengerMaxSeconds.Value);
                    float share = maxSeconds - minSeconds > 1f ? Mathf.InverseLerp(minSeconds, maxSeconds, _duration) : 1f;
                    planned = Mathf.Clamp(1 + (int)(share * count), 1, count);
                }
                // With strikes turned off there is a single climax.
                _strikesPlanned = Plugin.AvengerStrike.Value ? planned : 1;
            }

            _windows = 1;
            _strikeNo = 0;
            // With one window the figure leaves at 0.6 + 0.62 + 0.35 = 1.57 s and, if Gone,
            // finishes at 2.42 s.
            _vanishAt = DarkEnd + _windows * StrikeGap + 0.35f;
            _finishAt = _vanishAt + 0.85f;

            // _climaxDir points from the player to the figure, or opposite the last movement when
            // the two stand together.
            Vector3 away = _pos - player;
            away.y = 0f;
            if (away.sqrMagnitude < 0.01f) away = -_moveDir;
            _climaxDir = away.normalized;
            // The dark slide ends on the figure's side of the player. It comes at most 1.536 m
            // closer, never nearer than 2.3 m, and never farther than it is now. At 10 m it ends
            // at 8.46 m, at 3 m at 2.3 m, and at 1.5 m it stays at 1.5 m.
            float stand = Mathf.Min(flatDist, Mathf.Max(FinalDistance, flatDist - 1.536f));
            _climaxTo = player + _climaxDir * stand;

            Plugin.Log.LogInfo("Blood avenger: climax (" + why + "), distance " + flatDist.ToString("F1") + " m, strike "
                + (_strikesDone + 1) + " of " + _strikesPlanned + " (event length " + _duration.ToString("F0") + " s).");
            TestSounds.Play2D(RedLightAudio.Crackle, V2(0.9f), 0.6f);
            TestSounds.Play2D(TestSounds.Bang, V2(0.45f), 0.45f);
            Burst(10, 0.8f);
        }

        /// <summary>
        /// Starts the strike animation. With strikes off it returns at once, so TickStrike and the
        /// strike pose never run.
        /// </summary>
        private void BeginStrike(Vector3 player)
        {
            if (!Plugin.AvengerStrike.Value) return;
            Vector3 toPlayer = player - _pos; toPlayer.y = 0f;
            float distance = toPlayer.magnitude;
            _strikeT = 0f; _strikeHit = false;
            _strikeFrom = _pos;
            // Within 3.2 m the strike can land. If the figure is farther than 1.3 m it lunges to
            // 1.3 m from the player, so from 3 m it slides 1.7 m in. Out of reach it swings in
            // place and misses.
            _strikeReach = distance <= 3.2f;
            // Within reach it lunges up to the stand-off distance.
            if (_strikeReach && distance > StrikeStand) _strikeTo = player - (toPlayer / distance) * StrikeStand;
            else _strikeTo = _pos;
            _strikeTo.y = _pos.y;
        }

        // Deals the configured damage and returns a note for the log.
        private string DealStrikeDamage()
        {
            // Damage is clamped to 0..100, and nothing is dealt to a dead or uncontrolled player.
            int desired = Mathf.Clamp(Plugin.AvengerStrikeDamage.Value, 0, 100);
            bool lethal = Plugin.AvengerStrikeLethal.Value;
            GameNetcodeStuff.PlayerControllerB p = _local;
            if (desired <= 0) return " (no damage: StrikeDamage = 0).";
            if (p == null || p.isPlayerDead || !p.isPlayerControlled) return " (no damage: the player is not alive).";

            // StrikeLethal decides whether the strike can kill or leaves 1 HP.
            int strike = lethal ? desired : Mathf.Min(desired, p.health - 1);
            // A non-lethal strike leaves at least 1 HP: 40 damage against 30 health deals 29, and
            // at 1 HP nothing is dealt.
            if (strike <= 0) return " (no damage: health is too low, StrikeLethal = false).";
            try
            {
                int startHP = p.health;
                // The health read after the call shows the result in the log note, and an
                // exception becomes the note instead.
                p.DamagePlayer(strike, true, true, CauseOfDeath.Mauling, 0, false, default(Vector3));
                return ", damage " + strike + " (health " + startHP + " -> " + p.health + (p.isPlayerDead ? ", the player died" : "") + ").";
            }
            catch (Exception e) { return ", damage FAILED: " + e.Message; }
        }

        /// <summary>
        /// Advances the strike clock, moves the figure along the lunge and resolves the hit once.
        /// </summary>
        private void TickStrike(float dt)
        {
            if (_strikeT < 0f) return;
            _strikeT = _strikeT + dt;
            // The lunge eases in over strike time 0.056 s to 0.356 s; before and after that the
            // position holds at the two ends.
            float u = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_strikeT - 0.056f) / 0.3f));
            Vector3 stepTo = Vector3.Lerp(_strikeFrom, _strikeTo, u);
            Vector3 moved = stepTo - _pos; moved.y = 0f;
            _moved = moved.magnitude;
            _pos = stepTo;

            // At 0.3 s, the end of the swing in ApplyStrikePose, the hit is decided once. In reach
            // it plays 2D impact sounds and deals damage; otherwise a 3D thud plays at the figure.
            if (!_strikeHit && _strikeT >= 0.3f)
            {
                _strikeHit = true;
                if (_strikeReach)
                {
                    TestSounds.Play2D(TestSounds.Thud, V2(0.95f), 0.7f);
                    TestSounds.Play2D(TestSounds.Bang, V2(0.7f), 0.55f);
                    Plugin.Log.LogInfo("Blood avenger: strike " + (_strikesDone + 1) + "/" + _strikesPlanned + " landed" + DealStrikeDamage());
                }
                else
                {
                    TestSounds.Play3D(TestSounds.Thud, _pos + Vector3.up * 1.2f, V3(0.5f), 0.9f, 900f, 30f);
                    Plugin.Log.LogInfo("Blood avenger: strike " + (_strikesDone + 1) + "/" + _strikesPlanned + " missed, the player was too far.");
                }
            }
        }

        // Applied on the limb transforms after the body pose has been written.
        private void ApplyStrikePose()
        {
            // Overrides the arm angles UpdateBody has just written. The right arm winds up until
            // 0.14 s, swings with accelerating progress until 0.3 s, then eases back to its rest
            // angles over 0.45 s, ending at 0.75 s. The left arm draws back and returns on the
            // same clock.
            float phase = _strikeT;
            float hold = 0.3f, sway;
            float shoulder, swing, elbow;
            if (phase < StrikeWind)
            {
                // Winding up: the arm drawn back.
                float w = Mathf.SmoothStep(0f, 1f, phase / StrikeWind);
                shoulder = Mathf.Lerp(-4f, 70f, w);
                swing = Mathf.Lerp(7f, 18f, w);
                elbow = Mathf.Lerp(20f, 65f, w);
            }
            else if (phase < hold)
            {
                // The swing: fast, accelerating.
                float s = (phase - StrikeWind) / StrikeSwing;
                // Squaring makes the swing start slow and finish fast: halfway through its time it
                // has covered a quarter of the angle.
                s = s * s;
                shoulder = Mathf.Lerp(70f, -105f, s);
                swing = Mathf.Lerp(18f, -14f, s);
                elbow = Mathf.Lerp(65f, 6f, s);
            }
            else
            {
                // Easing back to rest.
                float e = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((phase - hold) / FlashLen));
                shoulder = Mathf.Lerp(-105f, -4f, e);
                swing = Mathf.Lerp(-14f, 7f, e);
                elbow = Mathf.Lerp(6f, 20f, e);
            }
            _armR.localRotation = Quaternion.Euler(shoulder, 0f, swing);
            _elbowR.localRotation = Quaternion.Euler(-elbow, 0f, 0f);
            // Rises from 0 to 1 over the first 0.3 s and falls back over the next 0.45 s.
            sway = phase < hold ? Mathf.Clamp01(phase / hold) : 1f - Mathf.Clamp01((phase - hold) / FlashLen);
            _armL.localRotation = Quaternion.Euler(Mathf.Lerp(-4f, -60f, sway), 0f, Mathf.Lerp(-7f, -4f, sway));
            _elbowL.localRotation = Quaternion.Euler(-Mathf.Lerp(20f, 35f, sway), 0f, 0f);
        }

        /// <summary>
        /// On the _climaxT clock, runs the climax timeline in Climax, the absence in Away and the
        /// final fade in Gone.
        /// </summary>
        private void ClimaxTick(float dt, Vector3 player)
        {
            _climaxT += dt;
            float t = _climaxT;

            if (_phase == Phase.Climax)
            {
                // The light fades out, stays dark, then flashes for each strike window.
                if (t < DarkStart) _light = 1f - (t / DarkStart);
                else if (t < DarkEnd) _light = 0f;
                else
                {
                    // After DarkEnd, into/StrikeGap is the window index and wnd the time inside
                    // that window. Light is on only in a window's first 0.45 s and only for an
                    // index below _windows. At t = 0.8 s: index 0, 0.2 s in, lit.
                    float into = t - DarkEnd, wnd = into - (int)(into / StrikeGap) * StrikeGap;
                    _light = wnd < FlashLen && (int)(into / StrikeGap) < _windows ? 1f : 0f;
                }

                // In the dark the figure closes in, kept on the NavMesh.
                if (t >= DarkStart && t < DarkEnd)
                {
                    // Eases from _climaxFrom to _climaxTo over the 0.48 s of darkness. _speedNow
                    // is derived from each step so the gait plays.
                    float u = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - DarkStart) / (DarkEnd - DarkStart)));
                    Vector3 nextPos = Vector3.Lerp(_climaxFrom, _climaxTo, u);
                    if (NavMesh.SamplePosition(nextPos, out NavMeshHit hit, 2f, NavMesh.AllAreas)) nextPos = hit.position;

                    Vector3 footSlide = nextPos - _pos;
                    footSlide.y = 0f;
                    _moved = footSlide.magnitude;
                    _pos = nextPos;
                    _speedNow = dt > 0f ? _moved / dt : 0f;
                }
                else _speedNow = 0f;

                // The while loop fires every window whose start time has passed by this frame, so
                // a long frame cannot skip one.
                bool firstCrit = false, lastCrit = false;
                while (_strikeNo < _windows && t >= DarkEnd + _strikeNo * StrikeGap)
                {
                    firstCrit = _strikeNo == 0;
                    lastCrit = _strikeNo == _windows - 1;
                    _strikeNo++;
                    _flashDone = true;

                    // The player ran off in the dark: it reappears in front of him.
                    if (Plugin.AvengerStrikeFollows.Value) SnapToPlayer(player);

                    // Each window forces a 0.25 s head flick with a set tilt.
                    _glitchUntil = Time.time + 0.25f;
                    _glitchTilt = new Vector3(14f, UnityEngine.Random.Range(-25f, 25f), 24f);
                    // The first window plays a louder, lower bang and a crackle with the music
                    // hit, and later ones a softer set. Only the first and last windows shriek,
                    // and with one window that window is both.
                    if (firstCrit) { TestSounds.Play2D(TestSounds.Bang, V2(0.8f), 0.42f); TestSounds.Play2D(RedLightAudio.Crackle, V2(0.8f), 1.2f); TestSounds.Play2D(AvengerMusic.Hit, MusicV(0.95f), 1f); }
                    else { TestSounds.Play2D(TestSounds.Bang, V2(0.7f), 0.5f); TestSounds.Play2D(AvengerMusic.Hit, MusicV(0.7f), 1.15f); }
                    if (firstCrit || lastCrit) PlayVoice(AvengerVoiceClips.Shriek, firstCrit ? 1f : 0.85f,
                        firstCrit ? 0.8f : 0.92f, 0f);
                    Burst(8, 0.6f);
                    // The strike starts from the figure's current position, which SnapToPlayer may
                    // just have moved.
                    BeginStrike(player);
                }

                // Runs every climax frame but returns at once until BeginStrike has set the strike
                // clock.
                TickStrike(dt);
                // At 1.57 s the strike is over and EndOfStrike chooses between Away and Gone.
                if (t >= _vanishAt) EndOfStrike();
            }
            else if (_phase == Phase.Away)
            {
                // Gone for a while before it hunts again.
                _light = Mathf.Clamp01((t - _vanishAt) / 0.8f);
                // In Away the light fades back in over 0.8 s after _vanishAt while the figure
                // waits 3 to 5 s.
                _speedNow = 0f;
                if (Time.time >= _awayUntil) Reappear();
            }
            else
            {
                // Gone: the light returns the same way, and Finished is set 0.85 s after
                // vanishing.
                _light = Mathf.Clamp01((t - _vanishAt) / 0.8f);
                if (t >= _finishAt) Finished = true;
            }
        }

        // Moves the figure to a free spot in front of the player so the
        // strike can reach him.
        private void SnapToPlayer(Vector3 player)
        {
            // Needs the stored camera, and is skipped when the figure is already within 2.9 m.
            Transform cam = _cam;
            if (cam == null) return;
            Vector3 toHim = player - _pos;
            toHim.y = 0f;
            float dist = toHim.magnitude;
            if (dist <= 2.9f) return;
            Vector3 flatLook = cam.forward;
            flatLook.y = 0f;
            // When the camera looks straight up or down, the direction from the player toward the
            // figure is used instead.
            if (flatLook.sqrMagnitude < 0.01f) flatLook = -toHim;
            flatLook.Normalize();
            int mask = SightMask();

            // Tries spots 2.3 m from the player: straight along the view first, then further
            // round, up to directly behind. Each spot must lie on the NavMesh within 1.2 m, within
            // 2.5 m of his height, and in clear view of the camera; a Linecast hit skips it.
            float[] turns = { 0f, 30f, -30f, 60f, -60f, 100f, -100f, 180f };
            for (int i = 0; i < turns.Length; i++)
            {
                Vector3 dir = Quaternion.Euler(0f, turns[i], 0f) * flatLook;
                if (!NavMesh.SamplePosition(player + dir * FinalDistance, out NavMeshHit hit, 1.2f, NavMesh.AllAreas)) continue;
                if (Mathf.Abs(hit.position.y - player.y) > 2.5f) continue;
                Vector3 eye = hit.position + Vector3.up * (1.6f * _scale);
                if (Physics.Linecast(cam.position, eye, mask, QueryTriggerInteraction.Ignore)) continue;

                Burst(10, 1f);
                // Only _pos and _moveDir change; UpdateBody moves the root later in the same Tick.
                // The dark slide has already ended, so _climaxTo no longer matters.
                _pos = hit.position;
                Vector3 facing = player - _pos;
                facing.y = 0f;
                if (facing.sqrMagnitude > 0.01f) _moveDir = facing.normalized;
                Plugin.Log.LogInfo("Blood avenger: the player ran in the dark (" + dist.ToString("F1") + " m), he appears in front of him for the strike.");
                return;
            }
            // No spot qualified, so the figure stays where it is and the strike may be out of
            // reach.
            Plugin.Log.LogInfo("Blood avenger: no free spot in front of the player, the strike may miss (" + dist.ToString("F1") + " m).");
        }

        /// <summary>
        /// Counts the strike. The figure goes Away to return later only while the player is alive
        /// and strikes remain; otherwise it vanishes.
        /// </summary>
        private void EndOfStrike()
        {
            _strikesDone++;
            if (!(_local == null || _local.isPlayerDead) && _strikesDone < _strikesPlanned)
            {
                BeginAway();
                return;
            }
            Vanish();
        }

        /// <summary>
        /// Hides the body and waits 3 to 5 s of game time before Reappear.
        /// </summary>
        private void BeginAway()
        {
            HideBody();
            _phase = Phase.Away;
            _awayUntil = Time.time + UnityEngine.Random.Range(3f, 5f);
            Plugin.Log.LogInfo("Blood avenger: strike " + _strikesDone + " of " + _strikesPlanned + " done, he vanishes and will hunt again.");
        }

        // Comes back from a new spot, a bit closer than the first spawn.
        private void Reappear()
        {
            // Returns through FindSpawn with the range scaled to 70%..80%, so 20..40 m becomes
            // 14..32 m. Any failure moves to Gone. By then _climaxT is already past _finishAt, so
            // Finished follows on the next tick.
            string error = "no player";
            if (_root == null || _local == null || _cam == null
                || !FindSpawn(_local, _cam, out Vector3 spot, out error, 0.7f, 0.8f))
            {
                Plugin.Log.LogInfo("Blood avenger: could not return (" + error + "), the hunt is over.");
                _phase = Phase.Gone;
                return;
            }

            Vector3 player = _local.transform.position;
            // Resets every chase field as for a new spawn, including _age, so the body fades in
            // again, the idle time applies and the timers restart. The strike plan and
            // _strikesDone are kept.
            _pos = spot; _corners = null; _nextRepath = 0f;
            _speedNow = 0f; _moved = 0f;              // nothing carries over
            _pathFail = 0f; _age = 0f;                // it materialises again
            _bodyOn = false; _strikeT = -1f;    // hidden, not mid-strike
            _phase = Phase.Chase;
            _light = 1f;
            _aggro = false; _unseenFor = 0f; _nextAggro = 0f;
            _flkActive = false; _beamGlitch = 1f;
            _nextFlk = Time.time + IdleSeconds + UnityEngine.Random.Range(2f, 4.5f);
            _nextVoice = Time.time + IdleSeconds + UnityEngine.Random.Range(5f, 9f);
            _nextTeleport = Time.time + 6f;
            _nextSight = 0f;
            Vector3 facing = player - _pos;
            facing.y = 0f;
            if (facing.sqrMagnitude > 0.01f) { _moveDir = facing.normalized; _yaw = Mathf.Atan2(facing.x, facing.z) * Mathf.Rad2Deg; }
            _root.position = _pos;
            _root.rotation = Quaternion.Euler(0f, _yaw, 0f);
            // HideBody disabled the face. UpdateFace keeps it transparent while the new _age is
            // small.
            if (_face != null) _face.enabled = true;
            Burst(14, 1f);
            PlayAppear();
            Plugin.Log.LogInfo("Blood avenger: back, " + _spawnInfo + "; strike " + (_strikesDone + 1) + " of " + _strikesPlanned + " to come.");
        }

        /// <summary>
        /// The final exit: hides the body and enters Gone, after which ClimaxTick sets Finished.
        /// </summary>
        private void Vanish()
        {
            HideBody();
            _phase = Phase.Gone;
            Plugin.Log.LogInfo("Blood avenger: dissolved into smoke.");
        }

        /// <summary>
        /// A large smoke burst, all renderers and the face switched off, and the hum muted at once.
        /// This is needed because UpdateBody and the hum update are skipped in Away and Gone.
        /// </summary>
        private void HideBody()
        {
            Burst(34, 1.4f);
            for (int i = 0; i < _bodyRenderers.Count; i++) if (_bodyRenderers[i] != null) _bodyRenderers[i].enabled = false;
            _bodyOn = false;
            if (_face != null) _face.enabled = false;
            if (_hum != null) _hum.volume = 0f;
            TestSounds.Play3D(TestSounds.Thud, _pos + Vector3.up * 0.2f, V3(0.5f), 0.45f, 500f, 25f);
        }

        // Orientation and pose: smooth facing, a gait tied to the stride, a
        // head that lags and flicks, tension when lit.
        private void UpdateBody(float dt, Vector3 toPlayer, Transform cam)
        {
            // Materialising: the body shows up after a moment.
            bool solid = _age > 0.7f;
            // Renderers are switched only when the solid state changes. After Reappear, _bodyOn is
            // false and _age restarts, so the body shows again 0.7 s later with a burst.
            if (solid != _bodyOn)
            {
                _bodyOn = solid;
                for (int i = 0; i < _bodyRenderers.Count; i++) if (_bodyRenderers[i] != null) _bodyRenderers[i].enabled = solid;
                if (solid) Burst(16, 1f);
            }

            // Faces the player while in line of sight or during the climax, otherwise its walking
            // direction, turning at up to 240 degrees per second.
            Vector3 facing = _hasLos || _phase == Phase.Climax ? toPlayer : _moveDir;
            facing.y = 0f;
            if (facing.sqrMagnitude > 0.01f)
            {
                float targetYaw = Mathf.Atan2(facing.x, facing.z) * Mathf.Rad2Deg;
                _yaw = Mathf.MoveTowardsAngle(_yaw, targetYaw, 240f * dt);
            }
            // The root is written from _pos and _yaw here every frame; the movement code only
            // changes the fields.
            _root.position = _pos;
            _root.rotation = Quaternion.Euler(0f, _yaw, 0f);

            // Standing in the beam, the threat pose ramps up.
            bool threatened = _lit && _speedNow < 0.3f;
            // Threat rises while the figure is lit and nearly stopped, reaches full in about 0.3
            // s, and falls at the same rate.
            _threat = Mathf.MoveTowards(_threat, threatened ? 1f : 0f, 3.5f * dt);

            // Gait: legs swing with the stride, knees bend off-phase.
            float amp = Mathf.Clamp01(_speedNow / 1.4f);
            // The stride phase advances 1.7 radians per metre walked, one leg cycle every 3.7 m,
            // with full amplitude from 1.4 m/s. Tying it to distance rather than time keeps the
            // feet in step with the ground.
            _walk += _moved * 1.7f;
            float stride = Mathf.Sin(_walk) * amp;
            float lift = Mathf.Clamp01(-Mathf.Cos(_walk)) * amp;      // back leg bends
            float liftOther = Mathf.Clamp01(Mathf.Cos(_walk)) * amp;

            // The legs swing ±32 degrees in opposition, and each knee bends up to 48 degrees more
            // on the half of the cycle where its leg is behind.
            _legL.localRotation = Quaternion.Euler(stride * 32f, 0f, 0f);
            _legR.localRotation = Quaternion.Euler(-stride * 32f, 0f, 0f);
            _kneeL.localRotation = Quaternion.Euler(10f + lift * 48f, 0f, 0f);
            _kneeR.localRotation = Quaternion.Euler(10f + liftOther * 48f, 0f, 0f);

            // Arms swing with the stride and spread in the beam.
            float spread = 7f + _threat * 11f;
            // The arms swing opposite the stride and lift and spread with threat, plus a slow
            // drift of their own.
            _armL.localRotation = Quaternion.Euler(-stride * 14f - 4f - _threat * 10f, 0f, -spread + Mathf.Sin(_clock * 1.3f) * 2f);
            _armR.localRotation = Quaternion.Euler(stride * 14f - 4f - _threat * 10f, 0f, spread - Mathf.Sin(_clock * 1.1f) * 2f);

            float forearm = 14f + amp * 10f + _threat * 34f;
            _elbowL.localRotation = Quaternion.Euler(-forearm, 0f, 0f);
            _elbowR.localRotation = Quaternion.Euler(-forearm - Mathf.Sin(_clock * 1.7f) * 3f, 0f, 0f);

            // The strike pose is applied last so it overrides the gait's arm angles.
            if (_strikeT >= 0f && _armR != null && _armL != null && _elbowR != null && _elbowL != null) ApplyStrikePose();

            // Torso: a forward lean that grows with speed, a tremor, and a
            // slow sway.
            float targetLean = 9f + Mathf.Clamp01(_speedNow / 6f) * 16f;
            // Tremor is strongest when threatened, medium when watched while moving, and faint
            // otherwise.
            float jitter = threatened ? 0.09f : _seen && _speedNow > 0.3f ? 0.07f : 0.02f;
            float jx = (Mathf.PerlinNoise(_clock * 28f, 0.3f) - 0.5f) * jitter;
            float jz = (Mathf.PerlinNoise(0.8f, _clock * 28f) - 0.5f) * jitter;
            // Stride bob: the torso rides the walk cycle.
            float bob = Mathf.Abs(Mathf.Sin(_walk)) * 0.04f * amp;
            // The torso pivot is repositioned every frame, so 1.15 must stay equal to its height
            // in Build.
            _torso.localPosition = new Vector3(jx, 1.15f + bob, jz);
            _torso.localRotation = Quaternion.Euler(targetLean, 0f, Mathf.Sin(_clock * 0.9f) * 3f);

            // Rags: a swing, a flutter and a drag behind the gait.
            float dragAmp = Mathf.Clamp01(_speedNow / 6f) * 30f;
            for (int i = 0; i < _rags.Count; i++)
            {
                Rag r = _rags[i];
                if (r.T == null) continue;
                float swing = Mathf.Sin(_clock * (1.4f + 0.35f * r.Phase) + r.Phase * 5f) * (3f + _speedNow * 1.3f);
                float flutter = Mathf.Sin(_clock * 1.1f + r.Phase * 3f) * 3f;
                // Drag tilts the rag back with speed, up to 30 degrees times Drag, and is applied
                // before the rag's own swing and flutter.
                r.T.localRotation = Quaternion.Euler(dragAmp * r.Drag, 0f, 0f) * Quaternion.Euler(r.BaseX + swing, r.Yaw, flutter);
            }

            // The head: a flick now and again.
            if (Time.time >= _nextGlitch)
            {
                // A random head flick every 1.2 to 3.8 s, lasting 0.07 to 0.2 s.
                _nextGlitch = Time.time + UnityEngine.Random.Range(1.2f, 3.8f);
                _glitchUntil = Time.time + UnityEngine.Random.Range(0.07f, 0.2f);
                _glitchTilt = new Vector3(
                    UnityEngine.Random.Range(-18f, 18f),
                    UnityEngine.Random.Range(-40f, 40f),
                    UnityEngine.Random.Range(-30f, 30f));
            }
            // The head counters part of the torso lean and drifts slowly on three axes.
            Vector3 head = new Vector3(-targetLean * 0.6f + Mathf.Sin(_clock * 0.5f) * 4f,
                Mathf.Sin(_clock * 0.37f) * 8f, 10f + Mathf.Sin(_clock * 0.7f) * 4f);
            if (Time.time < _glitchUntil) head += _glitchTilt;
            _head.localRotation = Quaternion.Euler(head);

            UpdateFace(cam);
        }

        // The glowing face: fades in while materialising, only visible
        // face-on, dimmed by the flicker, hidden briefly after a teleport.
        private void UpdateFace(Transform cam)
        {
            if (_face == null) return;

            // Alpha multiplies five factors: a 0.9 s fade-in, the facing term, a flare between
            // 0.76 and 1 at about 1 Hz, a glow of 0.25 to 1 that follows the flicker, and zero for
            // 0.4 s after a teleport.
            float appearance = Mathf.Clamp01(_age / 0.9f);

            // Face-on: a head turned aside shows nothing.
            float facing = 1f;
            Vector3 toEyes = cam.position - _face.transform.position;
            if (toEyes.sqrMagnitude > 0.01f)
                facing = Mathf.Clamp01((Vector3.Dot(_head.forward, toEyes.normalized) - 0.05f) / 0.3f);

            float flare = 0.88f + 0.12f * Mathf.Sin(_clock * 6f);
            float glow = Mathf.Lerp(0.25f, 1f, _beamGlitch);
            float hidden = Time.time < _faceHideUntil ? 0f : 1f;

            _face.color = new Color(1f, 1f, 1f, appearance * facing * flare * glow * hidden);
        }

        // Starts a free particle from the pool; none when the pool is used up.
        private void Emit(Vector3 position, Vector3 velocity, float life, float size0, float size1, float maxAlpha)
        {
            // Scans for the first free slot. If smoke is off or all 40 slots are busy, the puff is
            // dropped.
            if (!Plugin.AvengerSmoke.Value) return;
            for (int i = 0; i < _puffs.Count; i++)
            {
                Puff p = _puffs[i];
                if (p.Alive) continue;
                p.Alive = true;
                p.Age = 0f;
                p.Life = life;
                p.Velocity = velocity;
                p.Size0 = size0;
                p.Size1 = size1;
                p.MaxAlpha = maxAlpha;
                p.Roll = UnityEngine.Random.Range(0f, 360f);
                p.Spin = UnityEngine.Random.Range(-35f, 35f);
                p.T.position = position;
                // A reused puff starts transparent, so it does not show its old colour before
                // UpdateSmoke runs.
                p.R.color = new Color(1f, 1f, 1f, 0f);
                p.T.gameObject.SetActive(true);
                return;
            }
        }

        // Smoke rising off the body, trailing behind its movement.
        private void EmitBody()
        {
            // A random point within ±0.22 m of the feet and 0.25 to 2.5 m up. The drift is mostly
            // upward, minus 0.22 times the speed along the movement, so the smoke trails behind.
            Vector3 at = _pos + new Vector3(UnityEngine.Random.Range(-0.22f, 0.22f), UnityEngine.Random.Range(0.25f, 2.5f) * _scale, UnityEngine.Random.Range(-0.22f, 0.22f));
            Vector3 velocity = new Vector3(UnityEngine.Random.Range(-0.25f, 0.25f), UnityEngine.Random.Range(0.35f, 0.9f), UnityEngine.Random.Range(-0.25f, 0.25f))
                - _moveDir * (_speedNow * 0.22f);
            Emit(at, velocity, UnityEngine.Random.Range(1.3f, 2.4f), UnityEngine.Random.Range(0.3f, 0.45f), UnityEngine.Random.Range(0.9f, 1.3f), 0.5f);
        }

        // A puff of smoke bursting out of the whole body.
        private void Burst(int count, float power)
        {
            // Does nothing before Build. Puffs scatter in all directions, scaled by power, but the
            // vertical speed is made positive and at least 0.3 m/s, so a burst never sinks.
            if (_root == null) return;
            for (int i = 0; i < count; i++)
            {
                Vector3 at = _pos + new Vector3(UnityEngine.Random.Range(-0.35f, 0.35f), UnityEngine.Random.Range(0.1f, 2.6f) * _scale, UnityEngine.Random.Range(-0.35f, 0.35f));
                Vector3 velocity = UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(0.4f, 1.6f) * power;
                velocity.y = Mathf.Abs(velocity.y) * 0.6f + 0.3f;
                Emit(at, velocity, UnityEngine.Random.Range(1.4f, 2.8f), UnityEngine.Random.Range(0.4f, 0.7f), UnityEngine.Random.Range(1.2f, 1.9f), 0.6f);
            }
        }

        private void UpdateSmoke(float dt, Transform cam)
        {
            if (_smokeRoot == null) return;

            // Emission: faster when it moves faster.
            if (_phase != Phase.Gone && _bodyOn)
            {
                // Emission runs only while the body is shown: 15 puffs a second standing still, up
                // to 29 at 6 m/s. The carry-over is capped at 4, so a long frame emits at most
                // four puffs.
                float rate = 15f + Mathf.Clamp01(_speedNow / 6f) * 14f;
                _emit = Mathf.Min(_emit + rate * dt, 4f);
                while (_emit >= 1f) { _emit -= 1f; EmitBody(); }
            }

            for (int i = 0; i < _puffs.Count; i++)
            {
                Puff p = _puffs[i];
                if (!p.Alive) continue;

                p.Age += dt;
                if (p.Age >= p.Life)
                {
                    p.Alive = false;
                    p.T.gameObject.SetActive(false);
                    continue;
                }
                float u = p.Age / p.Life;
                // Speed loses about 45% per second, so the puffs slow down and hang in the air.
                p.Velocity *= Mathf.Max(0f, 1f - 0.6f * dt);  // hangs in the air
                p.T.position += p.Velocity * dt;
                p.Roll += p.Spin * dt;

                // Growth follows the square root of age, so half of it happens in the first
                // quarter of the life.
                float size = Mathf.Lerp(p.Size0, p.Size1, Mathf.Sqrt(u));
                p.T.localScale = new Vector3(size, size, size);
                // Each billboard copies the camera's rotation to face it, plus the puff's own
                // roll.
                p.T.rotation = cam.rotation * Quaternion.Euler(0f, 0f, p.Roll);

                // Fades in quickly, then dissipates.
                float alpha = p.MaxAlpha * Mathf.Clamp01(p.Age / 0.18f) * Mathf.Pow(1f - u, 1.4f);
                // Alpha ramps up over 0.18 s, then decays as (1 - u)^1.4, reaching zero at the end
                // of the life.
                p.R.color = new Color(1f, 1f, 1f, alpha);
            }
        }

        // The appearance sting; a growl when no voice clip is used.
        private void PlayAppear()
        {
            // The crackle and music hit always play. When no voice clip will be used, a growl from
            // the sound bank follows if one exists, and otherwise a low bang.
            TestSounds.Play2D(RedLightAudio.Crackle, V2(0.6f), 0.55f);
            TestSounds.Play2D(AvengerMusic.Hit, MusicV(0.8f), 0.85f);
            if (Plugin.AvengerVoiceEnabled.Value && AvengerVoiceClips.Full != null) return;

            SoundBank.Entry growl = SoundBank.Pick("growl", true, null, null);
            if (growl != null && growl.Clip != null)
            {
                Plugin.Log.LogInfo("Blood avenger sound: growl " + growl.Key);
                TestSounds.Play3D(growl.Clip, _pos + Vector3.up * 1.5f, V3(0.7f), UnityEngine.Random.Range(0.7f, 0.85f), 1200f, 45f);
                return;
            }
            TestSounds.Play3D(TestSounds.Bang, _pos + Vector3.up * 1.5f, V3(0.5f), 0.4f, 700f, 45f);
        }

        /// <summary>
        /// Plays a clip in 3D at head height, 1.9 m times the scale, scaled by the voice and effect
        /// volumes. Nothing plays when voices are disabled or the clip is missing.
        /// </summary>
        private void PlayVoice(AudioClip clip, float volume, float pitch, float lowPassHz)
        {
            if (!Plugin.AvengerVoiceEnabled.Value || clip == null) return;
            TestSounds.Play3D(clip, _pos + Vector3.up * (1.9f * _scale), V3(volume * Plugin.AvengerVoiceVolume.Value), pitch, lowPassHz, 55f);
        }

        // Music, breath, voices, steps and the heartbeat.
        private void UpdateAudio(float dt, float flatDist)
        {
            if (_music != null)
            {
                // Music target: 0.55 to 1 in the chase by nearness over 26 m, 0.04 in the dark of
                // the climax and 0.4 after it, silent otherwise. In the black of a flicker it dips
                // to 35%.
                float near = Mathf.Clamp01(1f - flatDist / 26f);
                float level;
                if (_phase == Phase.Chase) level = Mathf.Lerp(0.55f, 1f, near);
                else if (_phase == Phase.Climax) level = _climaxT < DarkEnd ? 0.04f : 0.4f;
                else level = 0f;
                if (_flkActive) level *= Mathf.Lerp(0.35f, 1f, _beamGlitch);

                // The target is scaled by a 2.5 s fade-in from _age. It is approached at 6 per
                // second in the climax, otherwise at 0.6 rising and 1.2 falling, so going from 0
                // to 1 takes about 1.7 s.
                float fadeIn = Mathf.Clamp01(_age / 2.5f);
                float rate = _phase == Phase.Climax ? 6f : level > _musicLevel ? 0.6f : 1.2f;
                _musicLevel = Mathf.MoveTowards(_musicLevel, level * fadeIn, rate * dt);
                _music.volume = MusicV(_musicLevel);
                // Pitch rises from 0.94 to 1.06 as the figure closes in.
                _music.pitch = Mathf.Lerp(0.94f, 1.06f, near);
            }

            if (_hum != null && _phase != Phase.Gone && _phase != Phase.Away)
            {
                // Breath is 0.25 when far and up to 0.85 when close, over 24 m, and fixed at 0.75
                // in the climax. It uses the same volume settings as V2.
                float near = Mathf.Clamp01(1f - flatDist / BeamRange);
                float breath = 0.25f + 0.6f * near;
                if (_phase == Phase.Climax) breath = 0.75f;
                _hum.volume = Mathf.Clamp01(breath * Plugin.AvengerVolume.Value * Plugin.Volume.Value);
                _hum.pitch = 0.92f + 0.1f * Mathf.Sin(_clock * 0.6f);
            }

            // Growls and shrieks while it has noticed the player and is not lit.
            if (_phase == Phase.Chase && _aggro && _age > IdleSeconds && !_lit && Time.time >= _nextVoice)
            {
                // Regular voices while the player is noticed, the figure unlit and past the idle
                // time. Intervals fall between the voice settings but are at least 3 to 4 s; 60%
                // are growls, louder and less muffled when near.
                float min = Mathf.Min(Plugin.AvengerVoiceMin.Value, Plugin.AvengerVoiceMax.Value);
                float max = Mathf.Max(Plugin.AvengerVoiceMin.Value, Plugin.AvengerVoiceMax.Value);
                _nextVoice = Time.time + UnityEngine.Random.Range(Mathf.Max(3f, min), Mathf.Max(4f, max));
                float near = Mathf.Clamp01(1f - flatDist / 26f);
                AudioClip clip = UnityEngine.Random.value < 0.6f ? AvengerVoiceClips.Growl : AvengerVoiceClips.Shriek;
                PlayVoice(clip, Mathf.Lerp(0.4f, 0.85f, near), UnityEngine.Random.Range(0.86f, 1.05f), Mathf.Lerp(1800f, 9000f, near));
            }

            // Footsteps.
            if (_phase == Phase.Chase && _moved > 0f)
            {
                // A footstep every 1.7 m of chase movement. Teleports set _moved to zero, so they
                // make no step.
                _stepAcc += _moved;
                if (_stepAcc >= 1.7f)
                {
                    _stepAcc = 0f;
                    TestSounds.Play3D(TestSounds.Thud, _pos + Vector3.up * 0.1f, V3(0.9f), UnityEngine.Random.Range(0.48f, 0.6f), 1400f, 34f);
                }
            }

            // Heartbeat: faster and louder the closer it is.
            if (_phase == Phase.Chase && _age > IdleSeconds)
            {
                // Heartbeats start at about 15.2 m, where close passes 0.05. Their interval
                // shrinks from 1 s to 0.45 s and they get louder and higher as the figure closes
                // in. In the dark of the climax they come every 0.42 s.
                float close = Mathf.Clamp01(1f - flatDist / 16f);
                if (close > 0.05f && Time.time >= _nextBeat)
                {
                    _nextBeat = Time.time + Mathf.Lerp(1f, 0.45f, close);
                    TestSounds.Play2D(TestSounds.Heartbeat, V2(0.45f + 0.45f * close), 1f + 0.25f * close);
                }
            }
            else if (_phase == Phase.Climax && _climaxT < DarkEnd && Time.time >= _nextBeat)
            {
                _nextBeat = Time.time + 0.42f;
                TestSounds.Play2D(TestSounds.Heartbeat, V2(0.7f), 1.2f);
            }
        }

        /// <summary>
        /// Destroys both root objects, taking the body, puffs and audio sources with them, plus
        /// this instance's rag meshes. The shared static meshes, sprites, clip and material stay.
        /// With _root null and Finished set, a later Tick returns at once.
        /// </summary>
        public void Dispose()
        {
            if (_root != null)
            {
                UnityEngine.Object.Destroy(_root.gameObject);
                _root = null;
            }
            if (_smokeRoot != null)
            {
                UnityEngine.Object.Destroy(_smokeRoot);
                _smokeRoot = null;
            }
            _puffs.Clear();
            _bodyRenderers.Clear();
            for (int i = 0; i < _ownMeshes.Count; i++)
                if (_ownMeshes[i] != null) UnityEngine.Object.Destroy(_ownMeshes[i]);
            _ownMeshes.Clear();
            _rags.Clear();
            _face = null;
            _hum = null;
            _music = null;
            _torso = null;
            _head = null;
            _legL = null;
            _legR = null;
            _armL = null;
            _armR = null;
            _kneeL = null;
            _kneeR = null;
            _elbowL = null;
            _elbowR = null;
            _beamGlitch = 1f;
            _light = 1f;
            Finished = true;
        }

        // A slanted elliptical eye with a soft glow around it.
        private static void EyeField(float nx, float ny, float cx, float cy, float degrees, ref float alpha, ref float hot)
        {
            // Rotates the pixel into the eye's frame and divides by the half-axes 0.22 and 0.075,
            // so r = 1 is the eye's edge. The core is solid inside r = 0.85 and fades out by 1.05,
            // and a halo of at most 0.55 decays outside the edge. Merging by maximum keeps
            // overlapping features from adding up.
            float rad = degrees * Mathf.Deg2Rad;
            float cos = Mathf.Cos(rad);
            float sin = Mathf.Sin(rad);
            float dx = nx - cx;
            float dy = ny - cy;
            float u = (dx * cos + dy * sin) / 0.22f;
            float v = (-dx * sin + dy * cos) / 0.075f;
            float r = Mathf.Sqrt(u * u + v * v);
            float core = Mathf.Clamp01((1.05f - r) / 0.2f);
            float halo = Mathf.Exp(-Mathf.Max(0f, r - 1f) * 2.4f) * 0.55f;
            alpha = Mathf.Max(alpha, Mathf.Max(core, halo));
            // hot marks the bright centre: strongest at the middle and zero from r = 1.2.
            hot = Mathf.Max(hot, core * Mathf.Clamp01(1.2f - r));
        }

        // A wide, thin grin curving upward at the corners.
        private static void SmileField(float nx, float ny, ref float alpha, ref float hot)
        {
            // The mouth's centre line rises from -0.5 at the middle to -0.2 at |x| = 0.64, where
            // its half thickness shrinks from about 0.091 to 0.006. Beyond 0.64, r is at least 3,
            // so no core is drawn, and the halo stops at 0.68.
            float ax = Mathf.Abs(nx);
            float t = ax / 0.64f * (ax / 0.64f);
            float centre = -0.5f + 0.3f * t;
            float half = 0.085f * Mathf.Sqrt(Mathf.Max(0f, 1f - t)) + 0.006f;
            float dy = Mathf.Abs(ny - centre);
            float r = ax <= 0.64f ? dy / half : 3f + (ax - 0.64f) * 6f;
            float core = Mathf.Clamp01((1f - r) / 0.25f);
            float halo = ax <= 0.68f ? Mathf.Exp(-Mathf.Max(0f, dy - half) * 18f) * 0.45f : 0f;
            alpha = Mathf.Max(alpha, Mathf.Max(core, halo));
            hot = Mathf.Max(hot, core * 0.5f);
        }

        // The glowing red face: two slanted eyes and a grin.
        private static Sprite MakeFaceSprite()
        {
            const int size = 128;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            Color[] pixels = new Color[size * size];
            Color red = new Color(0.75f, 0.01f, 0.01f, 1f);
            Color hotColor = new Color(1f, 0.38f, 0.28f, 1f);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // Pixel centres map to -1..1 with y up, the frame the field functions work in.
                    float nx = (x + 0.5f) / size * 2f - 1f;
                    float ny = (y + 0.5f) / size * 2f - 1f;
                    float alpha = 0f;
                    float hot = 0f;
                    EyeField(nx, ny, -0.36f, 0.2f, -24f, ref alpha, ref hot);
                    EyeField(nx, ny, 0.36f, 0.2f, 24f, ref alpha, ref hot);
                    SmileField(nx, ny, ref alpha, ref hot);
                    Color c = Color.Lerp(red, hotColor, Mathf.Clamp01(hot));
                    c.a = Mathf.Clamp01(alpha);
                    pixels[y * size + x] = c;
                }
            }
            tex.SetPixels(pixels);
            tex.Apply();
            tex.hideFlags = HideFlags.HideAndDontSave;
            // The pivot is the centre. 128/0.46 pixels per unit makes the sprite 0.46 world units
            // wide at scale 1.
            Sprite sprite = Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), size / FaceWorldSize);
            sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }

        // A soft, noisy, dark red smoke blob.
        private static Sprite MakeSmokeSprite()
        {
            const int size = 64;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            Color[] pixels = new Color[size * size];
            Color smoke = new Color(0.02f, 0f, 0f, 1f);
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float nx = (x + 0.5f) / size * 2f - 1f;
                    float ny = (y + 0.5f) / size * 2f - 1f;
                    float r = Mathf.Sqrt(nx * nx + ny * ny);
                    // A smoothstep radial falloff that reaches zero at the edge, modulated by
                    // coarse Perlin noise.
                    float falloff = Mathf.Clamp01(1f - r);
                    falloff = falloff * falloff * (3f - 2f * falloff);
                    float noise = Mathf.PerlinNoise(x * 0.11f + 3.1f, y * 0.11f + 7.7f);
                    Color c = smoke;
                    c.a = Mathf.Clamp01(falloff * (0.55f + 0.9f * noise) * 1.05f);
                    pixels[y * size + x] = c;
                }
            }
            tex.SetPixels(pixels);
            tex.Apply();
            tex.hideFlags = HideFlags.HideAndDontSave;
            // At 64 pixels per unit the sprite is 1 unit wide at scale 1, so the puff sizes act
            // directly as world widths.
            Sprite sprite = Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), size);
            sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }

        // A four second breathing loop: filtered noise swelling every two
        // seconds over a low 55 Hz / 82.5 Hz drone.
        private static AudioClip MakeHum()
        {
            // Four seconds of mono at 44.1 kHz, 176400 samples.
            const int rate = 44100;
            int samples = rate * 4;
            float[] data = new float[samples];
            // A fixed seed gives the same clip every time.
            System.Random noise = new System.Random(2024);
            float filtered = 0f;
            for (int i = 0; i < samples; i++)
            {
                float time = i / (float)rate;
                float white = (float)(noise.NextDouble() * 2d - 1d);
                // A one-pole low-pass on white noise. The sin² swell over each 2 s half brings the
                // breath to zero at 0, 2 and 4 s, so the noise part is silent at the loop point.
                filtered += (white - filtered) * 0.06f;
                float cycle = time % 2f / 2f;
                float swell = Mathf.Sin(Mathf.PI * cycle);
                swell *= swell;
                float breath = filtered * 3.5f * swell;
                // Both drone tones complete whole cycles in the 4 s clip, so they join without a
                // click when it loops.
                float drone = Mathf.Sin(345.5752f * time) * 0.22f + Mathf.Sin(518.3628f * time) * 0.1f;
                // The drone is louder during each swell. The mix is clamped to -1..1 and scaled by
                // 0.8.
                data[i] = Mathf.Clamp(breath * 0.6f + drone * (0.4f + 0.6f * swell), -1f, 1f) * 0.8f;
            }
            AudioClip clip = AudioClip.Create("ParanoiaAvengerHum", samples, 1, rate, false);
            clip.SetData(data, 0);
            clip.hideFlags = HideFlags.HideAndDontSave;
            return clip;
        }
    }
}
