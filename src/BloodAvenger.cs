/*
 * Runs one hunt-and-strike cycle of the Blood Avenger for the local player. TrySpawn finds a
 * NavMesh spot with FindSpawn and builds one of three bodies: a rig from AvengerRig, a mesh model
 * from AvengerModel, or a classic figure lofted from ring tables, which is also the fallback when
 * the model fails to build. Each Tick measures the player and, in the Chase phase, updates sight,
 * aggro, flashlight glitches, teleports, flee cut-offs and path pacing until a catch starts the
 * Climax timeline of darkness, creep, flash and strike. After a strike the figure goes Away and
 * Reappears while planned strikes and event time remain; otherwise it goes Gone and fades until
 * Finished is set. Every Tick ends with body pose, light-driven model color, pooled smoke, the
 * screen vignette and jump scare, and audio levels. Sprites, clips, shared meshes and template
 * materials are static and built once, while per-instance objects hang under three roots that
 * Dispose destroys.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Rendering;

namespace ParanoiaMod
{
    // The Blood Avenger: a black figure that stalks the local player over the NavMesh,
    // freezes or slows under the red flashlight beam, and strikes once it catches up.
    // After a strike it can vanish and come back for another hunt while the event lasts.
    internal class BloodAvenger
    {
        /// <summary>
        /// Set true only when the Gone phase passes _finishAt, and by Dispose; nothing in this
        /// class sets it back to false.
        /// </summary>
        public bool Finished { get; private set; }

        /// <summary>
        /// Public product of the climax light level (0–1), the flashlight glitch factor (0–1) and
        /// the close-range drain _near (0.35–1); for example 1 × 0.6 × 0.5 gives 0.3. During Chase
        /// _light stays at 1, so only glitches and proximity lower it then.
        /// </summary>
        public float LightFactor { get { return _light * _beamGlitch * _near; } }

        /// <summary>
        /// Chase hunts, Climax runs the strike timeline, Away is the hidden pause between hunts and
        /// Gone fades out until Finished; the phase is changed in TrySpawn, BeginClimax, BeginAway,
        /// Reappear and Vanish.
        /// </summary>
        enum Phase { Chase, Climax, Away, Gone }

        /// <summary>
        /// Pixels-per-unit divisor for the face sprites: the 128-pixel textures come out 0.46 world
        /// units wide before the face transform's own scale.
        /// </summary>
        const float FaceWorldSize = 0.46f;
        const float IdleSeconds = 2.6f;     // stands still this long after appearing
        const float ForcedLead = 6.4f;      // chase pace aims to arrive this long before the end
        const float EndLead = 2.2f;         // fades away this long before the event ends
        const float AgainMinLeft = 12f;     // event time needed for another hunt
        /// <summary>
        /// Climax timeline in seconds from BeginClimax: the light fades to zero by DarkStart and
        /// stays dark until DarkEnd, and the figure creeps toward the player only inside that dark
        /// span.
        /// </summary>
        const float DarkStart = 0.12f;
        const float DarkEnd = 0.6f;
        /// <summary>
        /// Strike windows open every StrikeGap seconds after DarkEnd, and each lights the scene for
        /// FlashLen of them. FlashLen also serves as the beam strength Tick requires before the
        /// figure counts as lit during the chase.
        /// </summary>
        const float StrikeGap = 0.62f;
        const float FlashLen = 0.45f;
        /// <summary>
        /// Arm timing for ApplyStrikePose: a wind-up then a swing, so the blow peaks at 0.30 s, the
        /// same moment TickStrike decides hit or miss.
        /// </summary>
        const float StrikeWind = 0.14f;
        const float StrikeSwing = 0.16f;
        /// <summary>
        /// Distance from the player at which the strike lunge stops.
        /// </summary>
        const float StrikeStand = 1.3f;
        /// <summary>
        /// Speed assumed for the climax creep: BeginClimax lets him close (0.6 − 0.12) × 3.2 ≈ 1.54
        /// m during the dark, never nearer than FinalDistance.
        /// </summary>
        const float CreepSpeed = 3.2f;
        /// <summary>
        /// Closest stop of the climax creep, and the distance in front of the player at which
        /// SnapToPlayer places him.
        /// </summary>
        const float FinalDistance = 2.3f;
        /// <summary>
        /// Beam reach for the _inBeam test; also the range over which flicker spacing and breath
        /// volume are scaled by closeness.
        /// </summary>
        const float BeamRange = 24f;
        /// <summary>
        /// Lowest brightness of the model material, so the mesh body stays faintly visible when
        /// unlit.
        /// </summary>
        const float RamAmbient = 0.07f;
        /// <summary>
        /// Height in model units that UpdateJumpHead fits to 95% of the view height.
        /// </summary>
        const float JumpFitHeight = 0.5f;
        /// <summary>
        /// Noticing test in UpdateAggro: the player must be in line of sight, within 42 m flat, and
        /// within 80° either side of the figure's forward, a 160° cone.
        /// </summary>
        const float AggroRange = 42f;
        const float AggroHalfAngle = 80f;

        // static resources, loaded once
        static Sprite _faceSprite, _faceScreamSprite, _smokeSprite;
        static AudioClip _humClip;
        static Material _bodyMaterial;
        static Mesh _capsuleMesh, _sphereMesh;
        /// <summary>
        /// Zero means not yet computed; SightMask fills it on first use and never leaves it at
        /// zero.
        /// </summary>
        static int _sightMask;
        static Sprite _vignetteSprite;
        /// <summary>
        /// Latches true after the first failed camera shake lookup or call, and every later
        /// ShakeCamera call then returns at once.
        /// </summary>
        static bool _shakeFailed;
        static Material _ramTemplate;
        static Material _jumpTemplate;
        static Sprite _eyeCoreSprite;
        static Sprite _eyeHaloSprite;
        static AudioClip[] _chainClips;
        static readonly Color RamTint = new Color(1f, 0.55f, 0.5f, 1f);
        /// <summary>
        /// Name of the shader RamTemplate settled on, written to its log line; "?" until
        /// RamTemplate runs.
        /// </summary>
        static string _ramShader = "?";
        /// <summary>
        /// Loft meshes keyed by name, shared by every instance and kept when an instance is
        /// disposed.
        /// </summary>
        static readonly Dictionary<string, Mesh> LoftCache = new Dictionary<string, Mesh>();

        // structure
        Transform _root, _torso, _head;
        Transform _legL, _legR, _armL, _armR;
        Transform _kneeL, _kneeR, _elbowL, _elbowR;
        readonly List<Transform> _fingers = new List<Transform>();
        readonly List<Vector3> _fingerBase = new List<Vector3>();
        /// <summary>
        /// True while the body renderers are enabled; UpdateBody turns it on once _age passes 0.7
        /// s, and HideBody and Reappear turn it off.
        /// </summary>
        bool _bodyOn;
        /// <summary>
        /// Every MeshRenderer made through AttachMeshRaw, so showing and hiding the body toggles
        /// them all together; each one starts disabled.
        /// </summary>
        readonly List<MeshRenderer> _bodyRenderers = new List<MeshRenderer>();
        readonly List<Rag> _rags = new List<Rag>();
        /// <summary>
        /// Meshes made for this instance only (rag cloth), which Dispose destroys; cached loft and
        /// primitive meshes are not listed here.
        /// </summary>
        readonly List<Mesh> _ownMeshes = new List<Mesh>();
        /// <summary>
        /// Uniform root scale from the config, clamped to 0.6–1.6 in Build; sight points, smoke
        /// heights, eye sizes and chain pitch all multiply by it.
        /// </summary>
        float _scale = 1f;

        // placeholder face
        SpriteRenderer _face;
        Transform _jaw;

        // smoke
        const int PuffCount = 40;
        /// <summary>
        /// Fixed pool of PuffCount sprites reused by Emit; no puff is created after BuildEffects.
        /// </summary>
        readonly List<Puff> _puffs = new List<Puff>();
        GameObject _smokeRoot;
        /// <summary>
        /// Fractional puff count carried between frames by UpdateSmoke, capped at 4.
        /// </summary>
        float _emit;

        // audio
        AudioSource _hum;

        // music
        AudioSource _music;
        /// <summary>
        /// Smoothed 0–1 music level before MusicV applies the volume settings.
        /// </summary>
        float _musicLevel;

        // state
        Phase _phase;
        /// <summary>
        /// _clock runs for the whole life of the instance and drives every sine and noise motion;
        /// _age restarts at 0 in Reappear and gates the idle stand, fade-ins and body show; _eventT
        /// mirrors the event time passed into Tick.
        /// </summary>
        float _clock, _age, _eventT;
        float _light = 1f;
        /// <summary>
        /// Seconds since BeginClimax or FadeAway; it keeps counting through Away and Gone, where it
        /// drives the light fade.
        /// </summary>
        float _climaxT;
        Vector3 _climaxFrom, _climaxTo;
        Vector3 _climaxDir = Vector3.forward;
        bool _flashDone;
        /// <summary>
        /// Number of strike windows in one climax; BeginClimax sets it to 1.
        /// </summary>
        int _windows = 1;
        int _strikeNo;
        /// <summary>
        /// Times on _climaxT at which the strike ends and at which the Gone phase reports Finished.
        /// </summary>
        float _vanishAt, _finishAt;
        /// <summary>
        /// Ground position of the figure; movement code changes this value and UpdateBody copies it
        /// to the root transform.
        /// </summary>
        Vector3 _pos;
        float _yaw;
        Vector3 _moveDir = Vector3.forward;
        /// <summary>
        /// _moved is the flat distance covered this frame and is reset to zero at the top of Tick;
        /// _walk is the accumulated gait phase and _stepAcc the distance since the last footstep.
        /// </summary>
        float _speedNow, _moved, _walk, _stepAcc;

        // pathing
        readonly NavMeshPath _path = new NavMeshPath();
        Vector3[] _corners;
        /// <summary>
        /// Start value the chase pace uses until the first Repath measures a real path.
        /// </summary>
        float _pathLength = 30f;
        float _nextRepath;
        /// <summary>
        /// Grows by 0.4 for each failed or partial repath and resets on a complete one; Tick treats
        /// a value above 4 as stuck.
        /// </summary>
        float _pathFail;
        /// <summary>
        /// Distance summary from the last FindSpawn, written into log lines.
        /// </summary>
        string _spawnInfo = string.Empty;

        // sight and light
        bool _seen, _hasLos, _inBeam, _lit;
        /// <summary>
        /// Beam strength this frame: flicker input times light level times glitch factor, clamped
        /// to 0–1.
        /// </summary>
        float _beam = 1f;
        /// <summary>
        /// Eases toward 1 while he is lit and almost still; it widens the arms, fingers and eyes.
        /// </summary>
        float _threat;
        float _nextSight;
        /// <summary>
        /// Stutter timers used only when freezing in light is off: he stops until _freezeUntil and
        /// cannot stop again before _nextFreeze.
        /// </summary>
        float _freezeUntil, _nextFreeze;
        /// <summary>
        /// Flashlight drain factor from UpdateLightEater, between 0.35 and 1.
        /// </summary>
        float _near = 1f;

        // player tracking
        Vector3 _prevPlayer;
        bool _hasPrevPlayer;
        /// <summary>
        /// Smoothed flat speed and velocity of the player, from MeasurePlayerSpeed.
        /// </summary>
        float _playerSpeed;
        Vector3 _playerVel;
        /// <summary>
        /// Latest player, camera and event length handed to Tick, kept for methods that run without
        /// them as arguments.
        /// </summary>
        PlayerControllerB _local;
        Transform _cam;
        float _duration;

        // strikes
        int _strikesPlanned, _strikesDone;
        float _awayUntil;
        float _nextDiag;
        /// <summary>
        /// Seconds since BeginStrike; −1 means no strike has started since the last spawn.
        /// </summary>
        float _strikeT = -1f;
        /// <summary>
        /// _strikeReach is fixed when the strike starts, _strikeHit marks that the hit moment has
        /// been handled, and _strikeLeft picks the arm.
        /// </summary>
        bool _strikeHit, _strikeReach, _strikeLeft;
        Vector3 _strikeFrom, _strikeTo;

        // flashlight glitch
        bool _flkActive, _flkTeleported;
        /// <summary>
        /// The current glitch's start time, total length, dark tail at its end and noise seed;
        /// _flkTeleported allows one teleport per glitch.
        /// </summary>
        float _flkStart, _flkLength, _flkGap, _flkSeed;
        float _nextFlk;
        /// <summary>
        /// Multiplier from the glitch: 1 normally, jumpy values during flicker and 0 in the dark
        /// tail.
        /// </summary>
        float _beamGlitch = 1f;
        float _nextVoice;

        // aggro
        bool _aggro;
        /// <summary>
        /// _unseenFor counts seconds without a sighting; _nextAggro is the earliest time a new
        /// notice roar may fire.
        /// </summary>
        float _unseenFor, _nextAggro;
        float _nextTeleport;
        /// <summary>
        /// Until this time the eyes and face are hidden, covering the jump of a teleport.
        /// </summary>
        float _faceHideUntil;

        // screen effects
        GameObject _screenRoot;
        SpriteRenderer _vignette, _jumpFace;
        /// <summary>
        /// Vignette alpha, moving toward its target in UpdateScreen.
        /// </summary>
        float _vig;
        /// <summary>
        /// Seconds into the jump scare; −1 when none is playing.
        /// </summary>
        float _jumpT = -1f;
        bool _decoyLogged;

        // pose
        float _scream, _screamUntil;
        /// <summary>
        /// 0–1 blend between walking and crawling; _crawlWanted is rolled at each spawn.
        /// </summary>
        float _crawl;
        bool _crawlWanted;
        /// <summary>
        /// 0–1 neck twist after a long stare; _neckSide picks the side it turns to.
        /// </summary>
        float _neck;
        float _neckSide = 1f;
        /// <summary>
        /// Seconds he has been lit while nearly still.
        /// </summary>
        float _litFor;
        float _nextSpasm, _spasmUntil;
        /// <summary>
        /// _glitchTilt is added to the head rotation until _glitchUntil; strikes also set both.
        /// </summary>
        float _nextGlitch, _glitchUntil;
        Vector3 _glitchTilt;

        // model
        bool _ram;
        AvengerRig _rig;
        Material _ramMat, _jumpMat;
        /// <summary>
        /// The model jaw's resting local position, restored every frame before the jaw rotates.
        /// </summary>
        Vector3 _jawRest;
        GameObject _jumpHead;
        Transform _jumpJaw;
        /// <summary>
        /// Current model brightness, eased toward its target in UpdateRamLight; it starts at the
        /// ambient floor.
        /// </summary>
        float _litNow = 0.07f;
        readonly List<Eye> _eyes = new List<Eye>();
        readonly List<Rope> _ropes = new List<Rope>();
        readonly List<Eye> _jumpEyes = new List<Eye>();

        // voices
        float _nextRattle, _nextIdleVoice, _nextLitGrowl, _nextDistant;
        int _appearCount;
        /// <summary>
        /// The jaw chatters until this time, matching the chatter clip's length.
        /// </summary>
        float _chatterUntil;
        /// <summary>
        /// Next heartbeat time; BeginClimax clears it so the dark-phase heartbeat starts at once.
        /// </summary>
        float _nextBeat;

        // fleeing player
        float _fleeT;
        /// <summary>
        /// Seconds of fleeing that trigger a cut-off; it starts at 5 and is rerolled to 4–6.5 after
        /// each cut-off.
        /// </summary>
        float _fleeNeed = 5f;

        /// <summary>
        /// Creates each missing static sprite and clip; assets already made are kept, so repeat
        /// calls only rerun the music, voice and sound pack prewarm and, unless the classic model
        /// is forced, AvengerModel.Load. TrySpawn calls it before Build because Build reads these
        /// statics.
        /// </summary>
        public static void Prewarm()
        {
            if (_faceSprite == null) _faceSprite = MakeFaceSprite(false);
            if (_faceScreamSprite == null) _faceScreamSprite = MakeFaceSprite(true);
            if (_smokeSprite == null) _smokeSprite = MakeSmokeSprite();
            if (_humClip == null) _humClip = MakeHum();
            if (_vignetteSprite == null) _vignetteSprite = MakeVignetteSprite();
            if (_eyeCoreSprite == null) _eyeCoreSprite = MakeEyeSprite(true);
            if (_eyeHaloSprite == null) _eyeHaloSprite = MakeEyeSprite(false);
            if (_chainClips == null) _chainClips = new AudioClip[] { MakeChainClip(11), MakeChainClip(23), MakeChainClip(37) };
            if (!Plugin.AvengerClassicModel.Value) AvengerModel.Load();
            AvengerMusic.Prewarm();
            AvengerVoiceClips.Prewarm();
            AvengerSoundPack.Prewarm();
        }

        /// <summary>
        /// Volume helpers, each clamped to 0–1: MusicV scales by the music and master settings, V2
        /// by the avenger and master settings and is used for this class's 2D sounds, and V3 leaves
        /// out the master setting and is used for its 3D sounds. Example: V2(0.8) with avenger 1.5
        /// and master 0.5 gives 0.6.
        /// </summary>
        static float MusicV(float x) { return Mathf.Clamp01(x * Plugin.AvengerMusicVolume.Value * Plugin.Volume.Value); }
        static float V2(float x) { return Mathf.Clamp01(x * Plugin.AvengerVolume.Value * Plugin.Volume.Value); }
        static float V3(float x) { return Mathf.Clamp01(x * Plugin.AvengerVolume.Value); }

        /// <summary>
        /// Builds the line-of-sight layer mask once from the named level layers; if none of them
        /// exist the mask would be 0, so it falls back to all layers and linecasts still hit
        /// something.
        /// </summary>
        static int SightMask()
        {
            if (_sightMask == 0)
            {
                int real = LayerMask.GetMask("Default", "Room", "Colliders",
                                             "MiscLevelGeometry", "Terrain", "Railing");
                _sightMask = real != 0 ? real : Physics.AllLayers;
            }
            return _sightMask;
        }

        public bool TrySpawn(PlayerControllerB local, Transform cam, out string error)
        {
            error = null;
            // Both are needed up front: FindSpawn reads the player position and uses the camera
            // for visibility scoring.
            if (local == null || cam == null) { error = "no active player"; return false; }

            Vector3 spawn;
            // The spawn search runs before anything is built, so a failure leaves no objects
            // behind; multipliers of 1 use the full configured distance band.
            if (!FindSpawn(local, cam, out spawn, out error, 1f, 1f)) return false;

            // A build failure disposes whatever was made, which also sets Finished, and reports
            // the exception text.
            try { Prewarm(); Build(spawn, local.transform.position); }
            catch (Exception e) { Dispose(); error = "could not build the figure: " + e.Message; return false; }
            _phase = Phase.Chase; _light = 1f;
            // Timers start after the build; the flicker and voice timers add IdleSeconds so
            // nothing fires while he stands after appearing, and the first glitch teleport waits
            // at least 6 s.
            _nextFreeze = Time.time + 3.5f;
            _nextGlitch = Time.time + 1.2f;
            _beamGlitch = 1f;
            _nextFlk = Time.time + IdleSeconds + UnityEngine.Random.Range(2f, 4.5f);
            _nextVoice = Time.time + IdleSeconds + UnityEngine.Random.Range(5f, 9f);
            _nextTeleport = Time.time + 6f;

            Plugin.Log.LogInfo("Blood avenger spawned: " + _spawnInfo);
            PlayAppear();
            return true;
        }

        // Samples reachable NavMesh spots in the configured distance band and keeps the best
        // scored one. min/max multipliers narrow the band, used when he returns.
        bool FindSpawn(PlayerControllerB local, Transform cam, out Vector3 result, out string error,
                       float minMul = 1f, float maxMul = 1f)
        {
            // Min and max are read in either order from the config; for example settings of 40 and
            // 20 with multipliers 0.7 and 0.8 give a 14–32 m band and an ideal distance of 23 m.
            result = Vector3.zero; error = null;
            Vector3 player = local.transform.position;
            float minDist = Mathf.Min(Plugin.AvengerSpawnMin.Value, Plugin.AvengerSpawnMax.Value) * minMul;
            float maxDist = Mathf.Max(Plugin.AvengerSpawnMin.Value, Plugin.AvengerSpawnMax.Value) * maxMul;

            NavMeshHit hit;
            // Paths are computed to the NavMesh point under the player; if there is none within 3
            // m the spawn is aborted.
            if (!NavMesh.SamplePosition(player, out hit, 3f, NavMesh.AllAreas)) { error = "no NavMesh under the player (ship or unsupported place)"; return false; }
            Vector3 playerNav = hit.position;

            NavMeshPath path = new NavMeshPath(); // one scratch path reused for every candidate
            int sightMask = SightMask();
            bool found = false;
            float bestScore = float.MinValue;
            float bestPath = 0f;
            float idealDist = (minDist + maxDist) * 0.5f;

            // Forty random tries around the player; a rejected try simply moves on to the next.
            for (int i = 0; i < 40; i++)
            {
                float angle = UnityEngine.Random.Range(0f, 360f);
                float dist = UnityEngine.Random.Range(minDist, maxDist);
                NavMeshHit sample;
                // The random point is snapped to NavMesh within 5 m, so the kept spot may lie off
                // the sampled ring.
                if (!NavMesh.SamplePosition(player + Quaternion.Euler(0f, angle, 0f) * Vector3.forward * dist, out sample, 5f, NavMesh.AllAreas)) continue;
                Vector3 spot = sample.position;
                // Drops spots more than 3.5 m above or below the player.
                if (Mathf.Abs(spot.y - player.y) > 3.5f) continue;
                float straight = Vector3.Distance(spot, player);
                // Snapping can pull a point inward; anything closer than 70% of the minimum
                // distance is thrown away.
                if (straight < minDist * 0.7f) continue;
                // Only spots with a complete walkable path to the player qualify, so the chase
                // always starts with a route.
                if (!NavMesh.CalculatePath(spot, playerNav, NavMesh.AllAreas, path) || path.status != NavMeshPathStatus.PathComplete) continue;
                float walk = PathLength(path.corners);
                // Caps the walking distance at 2.5 × max + 10; for a 40 m maximum the limit is 110
                // m.
                if (walk > maxDist * 2.5f + 10f) continue;

                // A clear line from the camera to a point 1.6 m above the spot counts as visible.
                bool visible = !Physics.Linecast(cam.position, spot + Vector3.up * 1.6f, sightMask, QueryTriggerInteraction.Ignore);
                float viewAngle = Vector3.Angle(cam.forward, spot - cam.position);
                // A random base of up to 0.6 breaks ties so spawns vary.
                float score = UnityEngine.Random.value * 0.6f;
                // Hidden mode punishes visible spots hard and rewards winding routes by
                // walk/straight − 1, clamped to 0–1.5, so a 30 m path to a spot 20 m away adds
                // 0.5.
                if (Plugin.AvengerSpawnHidden.Value)
                {
                    score += visible ? -2.5f : 1.2f;
                    score += Mathf.Clamp(walk / Mathf.Max(1f, straight) - 1f, 0f, 1.5f);
                }
                else
                {
                    // Otherwise visible spots gain 1.5, and another 1 when they lie within 70° of
                    // the view direction.
                    if (visible) score += 1.5f;
                    if (visible && viewAngle < 70f) score += 1f;
                }
                // Every metre away from the middle of the band costs 0.02.
                score -= Mathf.Abs(straight - idealDist) * 0.02f;
                if (score > bestScore)
                {
                    bestScore = score;
                    bestPath = walk;
                    result = spot;
                    found = true;
                }
            }
            if (!found) { error = "no reachable spot on NavMesh " + minDist.ToString("F0") + "-" + maxDist.ToString("F0") + " m away"; return false; }

            // The summary is kept for the spawn and return log lines.
            _spawnInfo = Vector3.Distance(result, player).ToString("F0") + " m away, path " + bestPath.ToString("F0") + " m";
            return true;
        }

        static float PathLength(Vector3[] corners)
        {
            // Sums the straight segments between corners; null or a single corner gives 0.
            float length = 0f;
            if (corners == null) return length;
            for (int i = 1; i < corners.Length; i++) length += Vector3.Distance(corners[i - 1], corners[i]);
            return length;
        }

        // ---- building the figure ----

        static Material BodyMaterial()
        {
            // Copies the default sprite material by creating a throwaway SpriteRenderer, or falls
            // back to Sprites/Default; the result is black, kept out of scene saving and cached
            // for every instance.
            if (_bodyMaterial != null) return _bodyMaterial;
            GameObject temp = new GameObject("ParanoiaAvengerTemp");
            Material spriteMat = temp.AddComponent<SpriteRenderer>().sharedMaterial;
            UnityEngine.Object.DestroyImmediate(temp);
            Material mat = spriteMat != null ? new Material(spriteMat) : new Material(Shader.Find("Sprites/Default"));
            mat.color = Color.black;
            mat.hideFlags = HideFlags.HideAndDontSave;
            _bodyMaterial = mat;
            return mat;
        }

        static Mesh GetMesh(PrimitiveType type)
        {
            // Copies Unity's primitive mesh once per type and caches it; the copy gets white
            // vertex colors so a shader that multiplies by vertex color shows the material color
            // unchanged, and a failure there is only logged.
            Mesh cached = type == PrimitiveType.Sphere ? _sphereMesh : _capsuleMesh;
            if (cached != null) return cached;
            GameObject primitive = GameObject.CreatePrimitive(type);
            Mesh source = primitive.GetComponent<MeshFilter>().sharedMesh;
            // The temporary primitive is destroyed at once; only its shared mesh is read and then
            // copied.
            UnityEngine.Object.DestroyImmediate(primitive);
            Mesh mesh = UnityEngine.Object.Instantiate(source);
            try
            {
                Color[] colors = new Color[mesh.vertexCount];
                for (int i = 0; i < colors.Length; i++) colors[i] = Color.white;
                mesh.colors = colors;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Blood avenger: could not set vertex colors: " + e.Message);
            }
            mesh.hideFlags = HideFlags.HideAndDontSave;
            if (type == PrimitiveType.Sphere) _sphereMesh = mesh; else _capsuleMesh = mesh;
            return mesh;
        }

        Transform Pivot(string name, Transform parent, Vector3 localPosition)
        {
            // Empty transform under the parent; SetParent with false makes the given position a
            // local offset.
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            return go.transform;
        }

        void AttachMesh(GameObject go, PrimitiveType type)
        {
            AttachMeshRaw(go, GetMesh(type), null);
        }

        void AttachMeshRaw(GameObject go, Mesh mesh, Material material = null)
        {
            // Every body part goes through here, so all of them start disabled and are listed in
            // _bodyRenderers for UpdateBody to enable together. Shadows are off both ways.
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material != null ? material : BodyMaterial();
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.sortingOrder = 0;
            renderer.enabled = false;
            _bodyRenderers.Add(renderer);
        }

        void Blob(string name, Transform parent, Vector3 localPosition, Vector3 size, Vector3 euler)
        {
            // Scaled sphere, used for the elbow and knee joints.
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            go.transform.localRotation = Quaternion.Euler(euler);
            go.transform.localScale = size;
            AttachMesh(go, PrimitiveType.Sphere);
        }

        void MeshPart(string name, Transform parent, Mesh mesh, Vector3 localPosition, Vector3 localEuler, Material material = null)
        {
            // Positions and rotates a new child, then attaches the mesh with the given material or
            // the shared black one.
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            go.transform.localRotation = Quaternion.Euler(localEuler);
            AttachMeshRaw(go, mesh, material);
        }

        static Ring[] HornRings(float side)
        {
            // Ring fields are height, side offset, depth offset and two radii: the horn climbs
            // 0.55, bends outward by side (−1 left, +1 right) and tapers to a point.
            return new Ring[]
            {
                new Ring(0f, 0f, 0f, 0.03f, 0.03f),
                new Ring(0.1f, side * 0.05f, -0.02f, 0.024f, 0.024f),
                new Ring(0.22f, side * 0.13f, -0.05f, 0.018f, 0.018f),
                new Ring(0.34f, side * 0.17f, -0.04f, 0.012f, 0.012f),
                new Ring(0.46f, side * 0.15f, 0.01f, 0.007f, 0.007f),
                new Ring(0.55f, side * 0.11f, 0.06f, 0f, 0f)
            };
        }

        static Ring[] SpikeRings(float length, float radius)
        {
            // A cone: full radius at the base, 60% at 45% of the length, and a zero-radius tip.
            return new Ring[]
            {
                new Ring(0f, 0f, 0f, radius, radius),
                new Ring(length * 0.45f, 0f, 0f, radius * 0.6f, radius * 0.6f),
                new Ring(length, 0f, 0f, 0f, 0f)
            };
        }

        void Spike(Transform parent, Vector3 at, Vector3 euler, float length, float radius)
        {
            // The cache key rounds length to centimetres and radius to millimetres, so equal sizes
            // share one mesh: 0.2 and 0.014 give "spike20_14".
            string key = "spike" + Mathf.RoundToInt(length * 100f).ToString() + "_" + Mathf.RoundToInt(radius * 1000f).ToString();
            MeshPart("Spike", parent, GetLoft(key, SpikeRings(length, radius), 5), at, euler, null);
        }

        static Ring[] FingerRings(float reach)
        {
            // Claws run down the negative Y axis and taper to a point at −reach.
            return new Ring[]
            {
                new Ring(0f, 0f, 0f, 0.014f, 0.012f),
                new Ring(-reach * 0.4f, 0f, 0f, 0.01f, 0.009f),
                new Ring(-reach * 0.8f, 0f, 0f, 0.006f, 0.006f),
                new Ring(-reach, 0f, 0f, 0f, 0f)
            };
        }

        // A tube through a list of elliptical rings, cached by key.
        static Mesh GetLoft(string key, Ring[] rings, int sides)
        {
            // A cached mesh that Unity has destroyed compares equal to null, so it is rebuilt
            // under the same key.
            Mesh cached;
            if (LoftCache.TryGetValue(key, out cached) && cached != null) return cached;

            int ringCount = rings.Length;
            // Vertices are stored ring by ring, index r × sides + s; each ring is an ellipse in
            // the XZ plane at height Y, centred on (X, Z).
            Vector3[] vertices = new Vector3[ringCount * sides];
            for (int r = 0; r < ringCount; r++)
            {
                Ring ring = rings[r];
                for (int s = 0; s < sides; s++)
                {
                    // 6.2831855 is 2π, spacing the sides evenly around the ring.
                    float angle = s * 6.2831855f / sides;
                    vertices[r * sides + s] = new Vector3(ring.X + Mathf.Cos(angle) * ring.Rx, ring.Y, ring.Z + Mathf.Sin(angle) * ring.Rz);
                }
            }

            // Each gap between rings gets two triangles per side: the torso's 12 rings and 14
            // sides give 11 × 14 × 6 = 924 indices. The ends stay open unless a ring has zero
            // radius, which pinches the tube to a point.
            int[] triangles = new int[(ringCount - 1) * sides * 6];
            int n = 0;
            for (int r = 0; r < ringCount - 1; r++)
            {
                for (int s = 0; s < sides; s++)
                {
                    // Wrapping the last side back to 0 closes the tube.
                    int next = (s + 1) % sides;
                    int a = r * sides + s;
                    int b = r * sides + next;
                    int c = (r + 1) * sides + s;
                    int d = (r + 1) * sides + next;
                    // The a-c-b, b-c-d winding fixes which side the recalculated normals face.
                    triangles[n++] = a; triangles[n++] = c; triangles[n++] = b;
                    triangles[n++] = b; triangles[n++] = c; triangles[n++] = d;
                }
            }

            Mesh mesh = FinishMesh(key, vertices, triangles);
            LoftCache[key] = mesh;
            return mesh;
        }

        static Mesh FinishMesh(string name, Vector3[] vertices, int[] triangles)
        {
            // White vertex colors as in GetMesh; normals and bounds are recomputed from the new
            // geometry and the mesh is kept out of scene saving.
            Mesh mesh = new Mesh();
            mesh.name = "ParanoiaAvenger_" + name;
            mesh.vertices = vertices;
            mesh.triangles = triangles;
            Color[] colors = new Color[vertices.Length];
            for (int i = 0; i < colors.Length; i++) colors[i] = Color.white;
            mesh.colors = colors;
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            mesh.hideFlags = HideFlags.HideAndDontSave;
            return mesh;
        }

        static Mesh MakeRagMesh(float width, float length)
        {
            // A flat strip hanging down from its top edge at y = 0: the sides narrow, then two
            // random tips with a notch between them give each rag its own torn end. Seven
            // triangles join the nine points.
            float half = width * 0.5f;
            float tipA = UnityEngine.Random.Range(0.92f, 1f);
            float tipC = UnityEngine.Random.Range(0.78f, 0.97f);
            float notch = UnityEngine.Random.Range(0.66f, 0.76f);
            float tipAX = UnityEngine.Random.Range(-0.45f, -0.2f);
            float tipCX = UnityEngine.Random.Range(0.15f, 0.42f);
            Vector3[] vertices = new Vector3[]
            {
                new Vector3(-half, 0f, 0f),
                new Vector3(half, 0f, 0f),
                new Vector3(-half * 0.92f, -length * 0.42f, 0f),
                new Vector3(half * 0.95f, -length * 0.48f, 0f),
                new Vector3(-half * 0.78f, -length * 0.7f, 0f),
                new Vector3(half * 0.72f, -length * 0.74f, 0f),
                new Vector3(width * tipAX, -length * tipA, 0f),
                new Vector3(width * 0.02f, -length * notch, 0f),
                new Vector3(width * tipCX, -length * tipC, 0f)
            };
            int[] triangles = new int[] { 0, 1, 3, 0, 3, 2, 2, 3, 5, 2, 5, 4, 4, 6, 7, 4, 7, 5, 7, 8, 5 };
            return FinishMesh("rag", vertices, triangles);
        }

        Transform BuildArm(Transform shoulder, float side)
        {
            // Shoulder to elbow is 0.62 and elbow to wrist 0.66, matching the lengths of the upper
            // arm and forearm ring tables.
            MeshPart("UpperArm", shoulder, GetLoft("upperArm", UpperArmRings, 8), Vector3.zero, Vector3.zero, null);
            Transform elbow = Pivot("Elbow", shoulder, new Vector3(0f, -0.62f, 0f));
            Blob("ElbowJoint", elbow, Vector3.zero, new Vector3(0.068f, 0.068f, 0.064f), Vector3.zero);
            MeshPart("Forearm", elbow, GetLoft("foreArm", ForearmRings, 8), Vector3.zero, Vector3.zero, null);
            Transform wrist = Pivot("Wrist", elbow, new Vector3(0f, -0.66f, 0f));
            MeshPart("Palm", wrist, GetLoft("palm", PalmRings, 8), Vector3.zero, Vector3.zero, null);
            Spike(elbow, new Vector3(0f, 0.01f, -0.02f), new Vector3(-112f, 0f, 0f), 0.17f, 0.022f);

            // Four claws across the palm; their rest splay is offset × 500 degrees, so −0.032
            // gives −16° and 0.032 gives 16°.
            float[] offsets = new float[] { -0.032f, -0.011f, 0.011f, 0.032f };
            float[] reaches = new float[] { 0.34f, 0.45f, 0.42f, 0.31f };
            for (int i = 0; i < offsets.Length; i++)
            {
                Vector3 rest = new Vector3(-10f, 0f, offsets[i] * 500f);
                Transform finger = Pivot("Finger", wrist, new Vector3(offsets[i], -0.14f, 0f));
                finger.localRotation = Quaternion.Euler(rest);
                MeshPart("Claw", finger, GetLoft("claw" + i.ToString(), FingerRings(reaches[i]), 5), Vector3.zero, Vector3.zero, null);
                // _fingers and _fingerBase grow in step, so index i in one always matches index i
                // in the other; UpdateBody relies on this.
                _fingers.Add(finger);
                _fingerBase.Add(rest);
            }

            // The thumb splays 58° toward its own side.
            Vector3 thumbRest = new Vector3(-24f, 0f, side * 58f);
            Transform thumb = Pivot("Thumb", wrist, new Vector3(side * 0.045f, -0.05f, 0.005f));
            thumb.localRotation = Quaternion.Euler(thumbRest);
            MeshPart("Claw", thumb, GetLoft("clawThumb", FingerRings(0.22f), 5), Vector3.zero, Vector3.zero, null);
            _fingers.Add(thumb);
            _fingerBase.Add(thumbRest);
            // The elbow is returned for strike posing and for the rags hung on the forearm.
            return elbow;
        }

        Transform BuildLeg(Transform hip)
        {
            // The knee sits 0.56 below the hip; the foot loft is turned −90° about X, which points
            // its downward rings along the figure's forward axis.
            MeshPart("Thigh", hip, GetLoft("thigh", ThighRings, 8), Vector3.zero, Vector3.zero, null);
            Transform knee = Pivot("Knee", hip, new Vector3(0f, -0.56f, 0.02f));
            Blob("KneeJoint", knee, Vector3.zero, new Vector3(0.104f, 0.104f, 0.1f), Vector3.zero);
            MeshPart("Shin", knee, GetLoft("shin", ShinRings, 8), Vector3.zero, Vector3.zero, null);
            MeshPart("Foot", knee, GetLoft("foot", FootRings, 6), new Vector3(0f, -0.52f, 0f), new Vector3(-90f, 0f, 0f), null);
            return knee;
        }

        void AddRag(Transform parent, Vector3 at, float width, float length, float yaw, float baseX, float drag)
        {
            // Each rag gets its own random mesh, so the mesh is tracked in _ownMeshes for Dispose;
            // the Rag record keeps the base angles and a random phase for UpdateBody's flutter,
            // and World stays false so these rags rotate in local space.
            Transform pivot = Pivot("Rag", parent, at);
            pivot.localRotation = Quaternion.Euler(baseX, yaw, 0f);
            Mesh mesh = MakeRagMesh(width, length);
            _ownMeshes.Add(mesh);
            MeshPart("Cloth", pivot, mesh, Vector3.zero, Vector3.zero, null);
            _rags.Add(new Rag { T = pivot, Yaw = yaw, BaseX = baseX, Phase = UnityEngine.Random.Range(0f, 6.28f), Drag = drag });
        }

        void Build(Vector3 spawn, Vector3 player)
        {
            // Scale is clamped to 0.6–1.6 and applied at the root, so every child, including the
            // chain links, inherits it.
            _scale = Mathf.Clamp(Plugin.AvengerScale.Value, 0.6f, 1.6f);
            GameObject rootGo = new GameObject("ParanoiaAvenger");
            _root = rootGo.transform;
            _root.position = spawn;
            _root.localScale = Vector3.one * _scale;
            _pos = spawn;

            // Faces the player from the start; yaw comes from atan2(x, z), so a player at (+1, 0,
            // +1) relative to the spawn gives 45°. If the player stands on the spawn the default
            // forward is kept.
            Vector3 toPlayer = player - spawn;
            toPlayer.y = 0f;
            if (toPlayer.sqrMagnitude > 0.01f)
            {
                _moveDir = toPlayer.normalized;
                _yaw = Mathf.Atan2(toPlayer.x, toPlayer.z) * Mathf.Rad2Deg;
            }
            _root.rotation = Quaternion.Euler(0f, _yaw, 0f);

            // The rig is tried first unless the classic figure is forced; its renderers stay
            // hidden until UpdateBody shows the body at 0.7 s.
            _rig = Plugin.AvengerClassicModel.Value ? null : AvengerRig.Create(_root);
            if (_rig != null)
            {
                foreach (Renderer r in _rig.Renderers)
                    if (r != null) r.enabled = false;
            }

            // The mesh model is only tried when there is no rig; _ram records that the model body
            // is in use.
            _ram = _rig == null && !Plugin.AvengerClassicModel.Value && AvengerModel.Load();
            if (_ram)
            {
                try { BuildRamBody(); }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Blood avenger: the new model could not be built (" + e.Message + "), using the classic figure.");
                    // A half-built model is torn down and every list it filled is cleared before
                    // the classic body is built in its place.
                    for (int i = _root.childCount - 1; i >= 0; i--)
                        UnityEngine.Object.Destroy(_root.GetChild(i).gameObject);
                    _bodyRenderers.Clear();
                    _rags.Clear();
                    _fingers.Clear();
                    _fingerBase.Clear();
                    _eyes.Clear();
                    _ropes.Clear();
                    _ram = false;
                }
            }
            if (!_ram && _rig == null) BuildClassicBody();

            // One in four first hunts crawl; Reappear rolls again with higher odds.
            _crawlWanted = Plugin.AvengerCrawl.Value && UnityEngine.Random.value < 0.25f;
            // Effects are built for every body kind.
            BuildEffects(rootGo);
        }

        void BuildClassicBody()
        {
            // The torso pivot stands 1.15 up from the root and the head 1.06 above the torso; the
            // shoulders hang 0.88 up the torso.
            _torso = Pivot("Torso", _root, new Vector3(0f, 1.15f, 0f));
            MeshPart("Body", _torso, GetLoft("torso", TorsoRings, 14), Vector3.zero, Vector3.zero, null);
            _head = Pivot("Head", _torso, new Vector3(0f, 1.06f, 0.05f));
            MeshPart("Skull", _head, GetLoft("head", HeadRings, 14), Vector3.zero, Vector3.zero, null);
            _armL = Pivot("ArmL", _torso, new Vector3(-0.25f, 0.88f, -0.03f));
            _armR = Pivot("ArmR", _torso, new Vector3(0.25f, 0.88f, -0.03f));
            _elbowL = BuildArm(_armL, -1f);
            _elbowR = BuildArm(_armR, 1f);
            // The jaw pivot sits at the head origin; UpdateBody moves and stretches it to open the
            // mouth.
            _jaw = Pivot("Jaw", _head, new Vector3(0f, 0f, 0f));
            MeshPart("JawBone", _jaw, GetLoft("jaw", JawRings, 10), Vector3.zero, Vector3.zero, null);
            MeshPart("HornL", _head, GetLoft("hornL", HornRings(-1f), 7), new Vector3(-0.07f, 0.35f, -0.02f), new Vector3(0f, 0f, 6f), null);
            MeshPart("HornR", _head, GetLoft("hornR", HornRings(1f), 7), new Vector3(0.07f, 0.35f, -0.02f), new Vector3(0f, 0f, -6f), null);
            Spike(_head, new Vector3(-0.19f, 0.56f, -0.07f), new Vector3(-10f, 0f, 38f), 0.2f, 0.014f);
            Spike(_head, new Vector3(0.19f, 0.56f, -0.07f), new Vector3(-10f, 0f, -38f), 0.2f, 0.014f);
            Spike(_head, new Vector3(-0.12f, 0.45f, -0.05f), new Vector3(-35f, 0f, 20f), 0.13f, 0.012f);
            Spike(_head, new Vector3(0.12f, 0.45f, -0.05f), new Vector3(-35f, 0f, -20f), 0.13f, 0.012f);

            // spine spikes
            float[] spineY = new float[] { 0.3f, 0.45f, 0.6f, 0.74f, 0.86f, 0.96f };
            // Six spikes climb the back, each pitched 3° further than the last and rolled
            // alternately ±7°.
            float[] spineZ = new float[] { -0.05f, -0.055f, -0.065f, -0.09f, -0.12f, -0.13f };
            float[] spineLen = new float[] { 0.11f, 0.14f, 0.18f, 0.23f, 0.28f, 0.19f };
            for (int i = 0; i < spineY.Length; i++)
                Spike(_torso, new Vector3(0f, spineY[i], spineZ[i]), new Vector3(-62f - i * 3f, 0f, i % 2 == 0 ? 7f : -7f), spineLen[i], 0.02f);
            Spike(_torso, new Vector3(-0.25f, 0.92f, -0.05f), new Vector3(-18f, 0f, 42f), 0.24f, 0.026f);
            Spike(_torso, new Vector3(0.25f, 0.92f, -0.05f), new Vector3(-18f, 0f, -42f), 0.24f, 0.026f);
            Spike(_torso, new Vector3(-0.2f, 0.95f, -0.08f), new Vector3(-40f, 0f, 18f), 0.15f, 0.018f);
            Spike(_torso, new Vector3(0.2f, 0.95f, -0.08f), new Vector3(-40f, 0f, -18f), 0.15f, 0.018f);

            _legL = Pivot("LegL", _root, new Vector3(-0.11f, 1.12f, 0f));
            _legR = Pivot("LegR", _root, new Vector3(0.11f, 1.12f, 0f));
            _kneeL = BuildLeg(_legL);
            _kneeR = BuildLeg(_legR);

            // skirt of rags around the hips
            float[] ragYaw = new float[] { 0f, 50f, 100f, 160f, 200f, 260f, 310f };
            // Seven rags of varied length hang from an ellipse 0.15 wide and 0.11 deep around the
            // hips, each turned to its own angle around the body.
            float[] ragLen = new float[] { 0.62f, 0.5f, 0.76f, 1f, 0.9f, 0.68f, 0.52f };
            for (int i = 0; i < ragYaw.Length; i++)
            {
                float rad = ragYaw[i] * Mathf.Deg2Rad;
                Vector3 at = new Vector3(Mathf.Sin(rad) * 0.15f, 1.1f, Mathf.Cos(rad) * 0.11f);
                AddRag(_root, at, 0.13f, ragLen[i], ragYaw[i], -8f, 1f);
            }
            // More rags trail from the back, elbows, head and forearms; the last argument sets how
            // far movement swings each one.
            AddRag(_torso, new Vector3(-0.08f, 0.88f, -0.2f), 0.14f, 1.15f, 180f, -7f, 0.7f);
            AddRag(_torso, new Vector3(0.08f, 0.82f, -0.2f), 0.12f, 1f, 180f, -9f, 0.7f);
            AddRag(_elbowL, new Vector3(-0.03f, 0f, 0f), 0.11f, 0.52f, 90f, -4f, 0.2f);
            AddRag(_elbowR, new Vector3(0.03f, 0f, 0f), 0.11f, 0.48f, 270f, -4f, 0.2f);
            AddRag(_head, new Vector3(0f, 0.3f, -0.11f), 0.09f, 0.62f, 180f, -5f, 0.5f);
            AddRag(_head, new Vector3(-0.09f, 0.27f, -0.07f), 0.06f, 0.46f, 215f, -4f, 0.5f);
            AddRag(_head, new Vector3(0.09f, 0.27f, -0.07f), 0.06f, 0.5f, 145f, -4f, 0.5f);
            AddRag(_elbowL, new Vector3(0f, -0.6f, 0f), 0.07f, 0.34f, 90f, -3f, 0.15f);
            AddRag(_elbowR, new Vector3(0f, -0.6f, 0f), 0.07f, 0.3f, 270f, -3f, 0.15f);

            GameObject faceGo = new GameObject("Face");
            faceGo.transform.SetParent(_head, false);
            // The face sprite sits in front of the skull, turned 180° and fully transparent;
            // UpdateFace fades it in and swaps in the scream sprite.
            faceGo.transform.localPosition = new Vector3(0f, 0.19f, 0.135f);
            faceGo.transform.localScale = Vector3.one * 0.72f;
            faceGo.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            _face = faceGo.AddComponent<SpriteRenderer>();
            _face.sprite = _faceSprite;
            _face.sortingOrder = 20;
            _face.color = new Color(1f, 1f, 1f, 0f);
        }

        void BuildEffects(GameObject rootGo)
        {
            // Calls the sound pack's BeginHunt when pack sounds are enabled.
            if (Plugin.AvengerPackSounds.Value) AvengerSoundPack.BeginHunt();

            // Smoke hangs under its own root, not under the figure, so puffs keep their world
            // position as he moves or teleports; all 40 are made now and start inactive.
            _smokeRoot = new GameObject("ParanoiaAvengerSmoke");
            for (int i = 0; i < PuffCount; i++)
            {
                GameObject puffGo = new GameObject("Puff");
                puffGo.transform.SetParent(_smokeRoot.transform, false);
                Puff puff = new Puff();
                puff.T = puffGo.transform;
                puff.R = puffGo.AddComponent<SpriteRenderer>();
                puff.R.sprite = _smokeSprite;
                puff.R.sortingOrder = 5;
                puff.R.color = new Color(1f, 1f, 1f, 0f);
                puffGo.SetActive(false);
                _puffs.Add(puff);
            }

            // Screen effects use another separate root; UpdateScreen places the vignette and jump
            // face in front of the camera every frame.
            _screenRoot = new GameObject("ParanoiaAvengerScreen");
            GameObject vignetteGo = new GameObject("Vignette");
            vignetteGo.transform.SetParent(_screenRoot.transform, false);
            _vignette = vignetteGo.AddComponent<SpriteRenderer>();
            _vignette.sprite = _vignetteSprite;
            _vignette.sortingOrder = 90;
            _vignette.color = new Color(1f, 1f, 1f, 0f);
            vignetteGo.SetActive(false);

            GameObject jumpGo = new GameObject("JumpFace");
            jumpGo.transform.SetParent(_screenRoot.transform, false);
            _jumpFace = jumpGo.AddComponent<SpriteRenderer>();
            _jumpFace.sprite = _faceScreamSprite;
            _jumpFace.sortingOrder = 100;
            _jumpFace.color = new Color(1f, 1f, 1f, 0f);
            jumpGo.SetActive(false);

            // Only the mesh model gets a 3D jump head; the other bodies use the scream sprite.
            if (_ram) BuildJumpHead();

            // Music is optional: without a loop clip _music stays null and UpdateAudio skips it.
            // It plays non-spatial from volume 0 and UpdateAudio fades it in.
            AudioClip loop = AvengerMusic.Loop;
            if (loop != null)
            {
                _music = _smokeRoot.AddComponent<AudioSource>();
                _music.clip = loop;
                _music.loop = true;
                _music.spatialBlend = 0f;
                _music.playOnAwake = false;
                _music.volume = 0f;
                _music.Play();
            }
            // The first distant roar comes 12–20 s into the hunt.
            _nextDistant = Time.time + UnityEngine.Random.Range(12f, 20f);

            _hum = rootGo.AddComponent<AudioSource>();
            // Breath loop choice: the raspy voice's breath if present, else the synthesized hum; a
            // pack breath loop overrides both.
            _hum.clip = Raspy() && AvengerVoiceClips.Breath != null ? AvengerVoiceClips.Breath : _humClip;
            if (Pack() && AvengerSoundPack.BreathLoop != null) _hum.clip = AvengerSoundPack.BreathLoop;
            _hum.loop = true;
            // Fully spatial with linear falloff between 2 and 32 m; it starts silent and
            // UpdateAudio sets its level.
            _hum.spatialBlend = 1f;
            _hum.rolloffMode = AudioRolloffMode.Linear;
            _hum.minDistance = 2f;
            _hum.maxDistance = 32f;
            _hum.dopplerLevel = 0f;
            _hum.playOnAwake = false;
            _hum.volume = 0f;
            _hum.Play();
        }

        static Material RamTemplate()
        {
            // Uses Unity's built-in colored shader set to opaque blending (One, Zero), culling
            // off, depth writes on and a LessEqual depth test in the geometry queue, so the model
            // sorts with the level. Without that shader it copies the sprite material, which the
            // log marks as having no depth.
            if (_ramTemplate != null) return _ramTemplate;
            Shader shader = Shader.Find("Hidden/Internal-Colored");
            Material mat;
            if (shader != null)
            {
                mat = new Material(shader);
                mat.SetFloat("_SrcBlend", 1f);
                mat.SetFloat("_DstBlend", 0f);
                mat.SetFloat("_Cull", 0f);
                mat.SetFloat("_ZWrite", 1f);
                mat.SetFloat("_ZTest", 4f);
                mat.renderQueue = 2000;
                _ramShader = "Hidden/Internal-Colored";
            }
            else
            {
                mat = new Material(BodyMaterial());
                _ramShader = "Sprites/Default (fallback, no depth)";
            }
            mat.color = Color.black;
            mat.hideFlags = HideFlags.HideAndDontSave;
            _ramTemplate = mat;
            Plugin.Log.LogInfo("Blood avenger model shader: " + _ramShader);
            return mat;
        }

        static Material JumpTemplate()
        {
            // Copy of the model template with SrcAlpha / OneMinusSrcAlpha blending in the
            // transparent queue, so the jump head can fade through its color alpha.
            if (_jumpTemplate != null) return _jumpTemplate;
            Material mat = new Material(RamTemplate());
            if (mat.HasProperty("_SrcBlend"))
            {
                mat.SetFloat("_SrcBlend", 5f);
                mat.SetFloat("_DstBlend", 10f);
            }
            mat.renderQueue = 3000;
            mat.hideFlags = HideFlags.HideAndDontSave;
            _jumpTemplate = mat;
            return mat;
        }

        static Transform FindPivot(Dictionary<string, Transform> pivots, string name)
        {
            // Throws for a missing joint so BuildRamBody fails as a whole and Build falls back to
            // the classic figure.
            Transform pivot;
            if (!pivots.TryGetValue(name, out pivot) || pivot == null)
                throw new System.IO.InvalidDataException("joint " + name + " is missing in the model");
            return pivot;
        }

        void BuildRamBody()
        {
            // Each instance gets its own material copy, because UpdateRamLight changes its color
            // every frame.
            _ramMat = new Material(RamTemplate());
            _ramMat.hideFlags = HideFlags.HideAndDontSave;
            _litNow = RamAmbient;
            ApplyRamColor();

            // Pivots are made in definition order and looked up by name, so a parent must be
            // listed before its children; an unknown parent falls back to the root.
            Dictionary<string, Transform> pivots = new Dictionary<string, Transform>();
            pivots["Root"] = _root;
            foreach (AvengerModel.PivotDef def in AvengerModel.Pivots)
            {
                Transform parent;
                if (!pivots.TryGetValue(def.Parent, out parent)) parent = _root;
                pivots[def.Name] = Pivot(def.Name, parent, def.Position);
            }

            // These joints are required; FindPivot throws when one is absent.
            _torso = FindPivot(pivots, "Torso");
            _head = FindPivot(pivots, "Head");
            _jaw = FindPivot(pivots, "Jaw");
            _armL = FindPivot(pivots, "ArmL");
            _armR = FindPivot(pivots, "ArmR");
            _elbowL = FindPivot(pivots, "ElbowL");
            _elbowR = FindPivot(pivots, "ElbowR");
            _legL = FindPivot(pivots, "LegL");
            _legR = FindPivot(pivots, "LegR");
            _kneeL = FindPivot(pivots, "KneeL");
            _kneeR = FindPivot(pivots, "KneeR");
            _jawRest = _jaw.localPosition;

            // Expects FingerL0–FingerL3 and ThumbL, then the same names with R; rest splay uses
            // local x × 500 like the classic hand, and each thumb splays toward the side given by
            // the sign of its x.
            string[] sides = new string[] { "L", "R" };
            for (int s = 0; s < sides.Length; s++)
            {
                for (int i = 0; i < 4; i++)
                {
                    Transform finger = FindPivot(pivots, "Finger" + sides[s] + i.ToString());
                    Vector3 rest = new Vector3(-10f, 0f, finger.localPosition.x * 500f);
                    finger.localRotation = Quaternion.Euler(rest);
                    _fingers.Add(finger);
                    _fingerBase.Add(rest);
                }
                Transform thumb = FindPivot(pivots, "Thumb" + sides[s]);
                Vector3 thumbRest = new Vector3(-24f, 0f, Mathf.Sign(thumb.localPosition.x) * 58f);
                thumb.localRotation = Quaternion.Euler(thumbRest);
                _fingers.Add(thumb);
                _fingerBase.Add(thumbRest);
            }

            // Parts whose mesh or pivot is missing are skipped instead of failing the build.
            foreach (AvengerModel.PartDef part in AvengerModel.Parts)
            {
                Mesh mesh = AvengerModel.Get(part.Mesh);
                Transform pivot;
                if (mesh != null && pivots.TryGetValue(part.Pivot, out pivot))
                    MeshPart(part.Mesh, pivot, mesh, part.Position, part.Euler, _ramMat);
            }

            // Model rags are marked World, so UpdateBody sets their world rotation from the
            // figure's yaw.
            foreach (AvengerModel.RagDef rag in AvengerModel.Rags)
            {
                Mesh mesh = AvengerModel.Get(rag.Mesh);
                Transform pivot;
                if (mesh == null || !pivots.TryGetValue(rag.Pivot, out pivot)) continue;
                Transform ragPivot = Pivot("Rag", pivot, rag.Position);
                ragPivot.localRotation = Quaternion.Euler(rag.BaseX, rag.Yaw, 0f);
                MeshPart("Cloth", ragPivot, mesh, Vector3.zero, Vector3.zero, _ramMat);
                _rags.Add(new Rag { T = ragPivot, Yaw = rag.Yaw, BaseX = rag.BaseX, Phase = UnityEngine.Random.Range(0f, 6.28f), Drag = rag.Drag, World = true });
            }

            // Chains need both the setting and a link mesh; each rope gets links + 1 simulated
            // points, with the link count clamped to 1–40.
            Mesh link = AvengerModel.Get("link");
            if (Plugin.AvengerHangingChains.Value && link != null)
            {
                foreach (AvengerModel.RopeDef def in AvengerModel.Ropes)
                {
                    Transform pivot;
                    if (!pivots.TryGetValue(def.Pivot, out pivot) || def.Links < 1) continue;
                    Rope rope = new Rope();
                    rope.Anchor = Pivot("ChainAnchor", pivot, def.Position);
                    int links = Mathf.Clamp(def.Links, 1, 40);
                    rope.P = new Vector3[links + 1];
                    rope.Prev = new Vector3[links + 1];
                    rope.Links = new Transform[links];
                    for (int i = 0; i < links; i++)
                    {
                        // Links are parented to the root, but UpdateRopes sets their world
                        // position and rotation directly each frame.
                        GameObject linkGo = new GameObject("ChainLink");
                        linkGo.transform.SetParent(_root, false);
                        AttachMeshRaw(linkGo, link, _ramMat);
                        rope.Links[i] = linkGo.transform;
                    }
                    _ropes.Add(rope);
                }
            }

            // Eyes on unknown pivots are skipped.
            foreach (AvengerModel.EyeDef def in AvengerModel.Eyes)
            {
                Transform pivot;
                if (pivots.TryGetValue(def.Pivot, out pivot))
                    _eyes.Add(MakeEye(pivot, def.Position, def.Size, 20));
            }
        }

        Eye MakeEye(Transform pivot, Vector3 local, float size, int order)
        {
            // Out is a fixed outward direction in pivot space, about 46° off forward toward the
            // side given by the sign of the eye's x; PlaceEye uses it to dim the halo as the eye
            // turns away. Size is kept above 0.01.
            Eye eye = new Eye
            {
                Pivot = pivot,
                Size = Mathf.Max(0.01f, size),
                Out = new Vector3(Mathf.Sign(local.x) * 0.72f, 0.05f, 0.69f).normalized
            };

            // The core draws one sorting step above its halo; both start transparent.
            GameObject coreGo = new GameObject("EyeCore");
            coreGo.transform.SetParent(pivot, false);
            coreGo.transform.localPosition = local;
            eye.Core = coreGo.transform;
            eye.CoreR = coreGo.AddComponent<SpriteRenderer>();
            eye.CoreR.sprite = _eyeCoreSprite;
            eye.CoreR.sortingOrder = order + 1;
            eye.CoreR.color = new Color(1f, 1f, 1f, 0f);

            GameObject haloGo = new GameObject("EyeHalo");
            haloGo.transform.SetParent(pivot, false);
            haloGo.transform.localPosition = local;
            eye.Halo = haloGo.transform;
            eye.HaloR = haloGo.AddComponent<SpriteRenderer>();
            eye.HaloR.sprite = _eyeHaloSprite;
            eye.HaloR.sortingOrder = order;
            eye.HaloR.color = new Color(1f, 1f, 1f, 0f);
            return eye;
        }

        // A copy of the model's head and jaw that is shown in front of the camera on a strike.
        void BuildJumpHead()
        {
            // Needs the screen root, so BuildEffects calls it after creating that root.
            if (_screenRoot == null) return;
            _jumpMat = new Material(JumpTemplate());
            _jumpMat.hideFlags = HideFlags.HideAndDontSave;
            _jumpMat.color = new Color(1f, 1f, 1f, 0f);
            _jumpHead = new GameObject("JumpHead");
            _jumpHead.transform.SetParent(_screenRoot.transform, false);

            Vector3 jawAt = Vector3.zero;
            // The jump jaw pivot copies the model's jaw offset so the jaw parts line up with the
            // head.
            foreach (AvengerModel.PivotDef def in AvengerModel.Pivots)
                if (def.Name == "Jaw") jawAt = def.Position;
            _jumpJaw = Pivot("JumpJaw", _jumpHead.transform, jawAt);

            foreach (AvengerModel.PartDef part in AvengerModel.Parts)
            {
                // Only parts on the Head and Jaw pivots are copied, and all share _jumpMat, so one
                // color change fades the whole head.
                Transform parent = part.Pivot == "Head" ? _jumpHead.transform : part.Pivot == "Jaw" ? _jumpJaw : null;
                Mesh mesh = AvengerModel.Get(part.Mesh);
                if (parent == null || mesh == null) continue;
                GameObject go = new GameObject(part.Mesh);
                go.transform.SetParent(parent, false);
                go.transform.localPosition = part.Position;
                go.transform.localRotation = Quaternion.Euler(part.Euler);
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                MeshRenderer renderer = go.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = _jumpMat;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                renderer.sortingOrder = 85;
            }

            foreach (AvengerModel.EyeDef def in AvengerModel.Eyes)
                if (def.Pivot == "Head") _jumpEyes.Add(MakeEye(_jumpHead.transform, def.Position, def.Size, 86));

            // Hidden until a jump scare starts; UpdateJumpHead toggles it.
            _jumpHead.SetActive(false);
        }

        void ApplyRamColor()
        {
            // Color is tint × current light × brightness setting (clamped to 0.2–3): at the
            // ambient 0.07 and brightness 1 that is about (0.07, 0.039, 0.035).
            if (_ramMat == null) return;
            float level = _litNow * Mathf.Clamp(Plugin.AvengerModelBrightness.Value, 0.2f, 3f);
            _ramMat.color = new Color(RamTint.r * level, RamTint.g * level, RamTint.b * level, 1f);
        }

        void UpdateRamLight(float dt, float flatDist, bool lightOn)
        {
            // During Chase the body is lit only while in the beam with the flashlight on: beam ×
            // drain × a falloff from 1 at 3 m to 0.4 at 22 m. At 12.5 m the falloff is 0.7, so a
            // full beam drained to 0.8 gives 0.56. Other phases follow the climax light.
            if (!_ram || _ramMat == null) return;
            float target;
            if (_phase == Phase.Chase)
            {
                float falloff = Mathf.Lerp(1f, 0.4f, Mathf.Clamp01((flatDist - 3f) / 19f));
                target = _inBeam && lightOn ? Mathf.Clamp01(_beam * _near) * falloff : 0f;
            }
            else target = _light;
            // Never darker than the ambient floor; at 14 per second the ease from 0.07 to 1 takes
            // under 0.07 s.
            target = Mathf.Max(target, RamAmbient);
            _litNow = Mathf.MoveTowards(_litNow, target, 14f * dt);
            ApplyRamColor();
        }

        void SetEyes(bool on)
        {
            // Toggles the renderers only; PlaceEye still sets the alphas while they are shown.
            for (int i = 0; i < _eyes.Count; i++)
            {
                Eye eye = _eyes[i];
                if (eye.CoreR != null) eye.CoreR.enabled = on;
                if (eye.HaloR != null) eye.HaloR.enabled = on;
            }
        }

        void PlaceEye(Eye eye, Transform cam, float alpha, float grow, float scale, float haloMul)
        {
            // Both sprites turn to face the camera. The halo is pushed slightly toward the camera,
            // pulses by ±10% and fades with facing: a dot of −0.3 between the outward direction
            // and the camera direction gives 0, a dot of 0.2 full strength. The core ignores
            // facing.
            if (eye.Core == null || eye.Halo == null) return;
            Vector3 at = eye.Core.position;
            Vector3 toCam = cam.position - at;
            float dist = toCam.magnitude;
            Vector3 dir = dist > 0.001f ? toCam / dist : Vector3.forward;
            float facing = Mathf.Clamp01((Vector3.Dot(eye.Pivot.TransformDirection(eye.Out), dir) + 0.3f) / 0.5f);
            float pulse = 0.9f + 0.1f * Mathf.Sin(_clock * 6f + eye.Out.x * 2f);

            eye.Core.rotation = cam.rotation;
            eye.Core.localScale = Vector3.one * (eye.Size * 0.95f * grow);
            eye.CoreR.color = new Color(1f, 1f, 1f, alpha);

            eye.Halo.position = at + dir * (0.05f * scale);
            eye.Halo.rotation = cam.rotation;
            eye.Halo.localScale = Vector3.one * (eye.Size * haloMul * grow * pulse);
            eye.HaloR.color = new Color(1f, 1f, 1f, alpha * 0.6f * facing);
        }

        void UpdateEyes(Transform cam)
        {
            // Alpha multiplies the 0.9 s fade-in after appearing, a slow flicker that the scream
            // overrides, the glitch (down to 0.55 in the dark) and the post-teleport hide. Eyes
            // grow up to 35% with the scream and 15% with threat.
            float fadeIn = Mathf.Clamp01(_age / 0.9f);
            float flicker = 0.85f + 0.15f * Mathf.Sin(_clock * 6f);
            float glitch = Mathf.Lerp(0.55f, 1f, _beamGlitch);
            float hidden = Time.time < _faceHideUntil ? 0f : 1f;
            float alpha = fadeIn * Mathf.Lerp(flicker, 1f, _scream) * glitch * hidden;
            float grow = 1f + 0.35f * _scream + 0.15f * _threat;
            for (int i = 0; i < _eyes.Count; i++) PlaceEye(_eyes[i], cam, alpha, grow, _scale, 4.2f);
        }

        void ResetRopes()
        {
            // Flags every rope to be laid out again on the next UpdateRopes; Reappear calls this
            // after moving the figure.
            for (int i = 0; i < _ropes.Count; i++) _ropes[i].Reset = true;
        }

        // Verlet chains hanging from the model, kept above the floor.
        void UpdateRopes(float dt)
        {
            // Only the mesh model body creates ropes; otherwise this returns at once.
            if (_ropes.Count == 0) return;
            // Clamping the step keeps a long frame from flinging the chain; gravity is applied as
            // a Verlet displacement, g × step².
            float step = Mathf.Clamp(dt, 0.001f, 0.05f);
            float pitch = AvengerModel.LinkPitch * _scale;
            // The floor is just above the figure's own ground height; no colliders are consulted.
            float floor = _pos.y + 0.015f * _scale;
            Vector3 gravity = Vector3.down * (9.81f * step * step);
            Vector3 right = _root.right;

            for (int r = 0; r < _ropes.Count; r++)
            {
                Rope rope = _ropes[r];
                if (rope.Anchor == null) continue;
                Vector3 anchor = rope.Anchor.position;
                int count = rope.P.Length;

                // A fresh rope, or an anchor that jumped more than 0.8 m (0.64 squared) since the
                // last frame, is laid straight down from the anchor; points that would pass the
                // floor are bent forward along the figure's facing instead.
                if (rope.Reset || (anchor - rope.P[0]).sqrMagnitude > 0.64f)
                {
                    for (int i = 0; i < count; i++)
                    {
                        Vector3 p = anchor + Vector3.down * (pitch * i);
                        if (p.y < floor)
                            p = new Vector3(anchor.x + _root.forward.x * (floor - p.y), floor, anchor.z + _root.forward.z * (floor - p.y));
                        rope.P[i] = p;
                        rope.Prev[i] = p;
                    }
                    rope.Reset = false;
                }

                // The first point is pinned to the anchor.
                rope.P[0] = anchor;
                rope.Prev[0] = anchor;
                for (int i = 1; i < count; i++)
                {
                    // Verlet step: velocity is the last move, damped by 3% per frame.
                    Vector3 velocity = (rope.P[i] - rope.Prev[i]) * 0.97f;
                    rope.Prev[i] = rope.P[i];
                    rope.P[i] += velocity + gravity;
                }

                // Six relaxation passes restore the link length; the first link moves only its
                // free end because the anchor is pinned, and the others split the correction half
                // and half.
                for (int iter = 0; iter < 6; iter++)
                {
                    rope.P[0] = anchor;
                    for (int i = 1; i < count; i++)
                    {
                        Vector3 delta = rope.P[i] - rope.P[i - 1];
                        float length = delta.magnitude;
                        if (length < 1e-05f) continue;
                        Vector3 fix = delta * ((length - pitch) / length);
                        if (i == 1) rope.P[i] -= fix;
                        else
                        {
                            rope.P[i - 1] += fix * 0.5f;
                            rope.P[i] -= fix * 0.5f;
                        }
                    }
                    for (int i = 1; i < count; i++)
                    {
                        // Points under the floor are lifted onto it and half their velocity is
                        // removed, damping bounces.
                        if (rope.P[i].y < floor)
                        {
                            rope.P[i].y = floor;
                            rope.Prev[i] = Vector3.Lerp(rope.Prev[i], rope.P[i], 0.5f);
                        }
                    }
                }

                // Each link sits midway between its two points with up along the segment; every
                // second link is turned 90° about that axis, so neighbours interlock.
                for (int i = 0; i < rope.Links.Length; i++)
                {
                    Transform link = rope.Links[i];
                    if (link == null) continue;
                    Vector3 up = rope.P[i + 1] - rope.P[i];
                    if (up.sqrMagnitude < 1e-08f) up = Vector3.down;
                    up.Normalize();
                    Vector3 forward = Vector3.Cross(up, right);
                    if (forward.sqrMagnitude < 1e-06f) forward = Vector3.Cross(up, Vector3.forward);
                    forward.Normalize();
                    if ((i & 1) == 1) forward = Vector3.Cross(up, forward).normalized;
                    link.position = (rope.P[i] + rope.P[i + 1]) * 0.5f;
                    link.rotation = Quaternion.LookRotation(forward, up);
                }
            }
        }

        void PlayRattle(float volume, float pitch)
        {
            // Chain rattles belong to the mesh model only and follow their own setting.
            if (!_ram || !Plugin.AvengerChainSounds.Value || _chainClips == null) return;
            TestSounds.Play3D(_chainClips[UnityEngine.Random.Range(0, _chainClips.Length)], _pos + Vector3.up * (1.1f * _scale), V3(volume), pitch, 0f, 30f);
        }

        void UpdateJumpHead(Camera camera, Transform cam, float alpha, float grow)
        {
            // Shown only while the jump alpha is visible.
            bool show = alpha > 0.005f;
            if (_jumpHead.activeSelf != show) _jumpHead.SetActive(show);
            if (!show) return;

            // Places the head at least 0.85 m ahead and sizes it from the view height at that
            // distance: at a 60° field of view that height is about 0.98 m, so the 0.5-unit head
            // scales by about 1.87 to fill 95%.
            float distance = Mathf.Max(0.85f, camera.nearClipPlane + 0.7f);
            float viewHeight = 2f * distance * Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
            float fit = viewHeight * 0.95f / JumpFitHeight;
            float g = Mathf.Max(0.05f, grow);
            float size = fit * g;
            // While the grow value rises from 0.3 to 1 the head flies in from 2.2 times the
            // distance to its final place.
            float push = Mathf.Lerp(2.2f, 1f, Mathf.Clamp01((g - 0.3f) / 0.7f));
            // Turned 180° to face the camera, pitched 18° and rolled by a fast wobble.
            Quaternion rotation = cam.rotation * Quaternion.Euler(-18f, 180f, Mathf.Sin(_jumpT * 70f) * 3f);
            Vector3 center = new Vector3(0f, 0.05f, 0.16f) * size;
            Vector3 shake = (cam.right * (UnityEngine.Random.value - 0.5f) + cam.up * (UnityEngine.Random.value - 0.5f)) * (0.012f * viewHeight);

            Transform head = _jumpHead.transform;
            head.rotation = rotation;
            head.localScale = Vector3.one * size;
            // The scaled centre offset is rotated and subtracted so the head's middle, not its
            // pivot, lands on the view axis; a small random shake is added.
            head.position = cam.position + cam.forward * (distance * push) + shake - rotation * center;
            // The jaw is held open about 40°, trembling ±5°.
            if (_jumpJaw != null) _jumpJaw.localRotation = Quaternion.Euler(40f + Mathf.Sin(_jumpT * 55f) * 5f, 0f, 0f);

            float brightness = Mathf.Clamp(Plugin.AvengerModelBrightness.Value, 0.2f, 3f);
            _jumpMat.color = new Color(RamTint.r * brightness, RamTint.g * brightness, RamTint.b * brightness, alpha);
            for (int i = 0; i < _jumpEyes.Count; i++) PlaceEye(_jumpEyes[i], cam, alpha, 1.15f, size, 2.4f);
        }

        // ---- per frame ----

        public void Tick(float dt, PlayerControllerB local, Transform cam, float t, float duration, float flicker, bool lightOn)
        {
            // Does nothing after Dispose or without a player and camera. The clocks advance first,
            // so every step below sees this frame's time.
            if (_root == null || local == null || cam == null) return;
            _local = local;
            _eventT = t;
            _cam = cam;
            _duration = duration;
            _clock += dt;
            _age += dt;
            _moved = 0f;
            // Beam strength uses the light and glitch values left by the previous frame; both are
            // updated later in this frame.
            _beam = Mathf.Clamp01(flicker * _light * _beamGlitch);

            Vector3 player = local.transform.position;
            // Player speed is measured before any chase decision reads it.
            MeasurePlayerSpeed(player, dt);
            Vector3 toPlayer = player - _pos;
            toPlayer.y = 0f;
            float flatDist = toPlayer.magnitude;
            UpdateLightEater(dt, flatDist);

            if (_phase == Phase.Chase)
            {
                UpdateSight(cam);
                UpdateAggro(dt, toPlayer, flatDist);
                // When a glitch teleport moves him, the distance is recomputed and sight is
                // retested at once instead of waiting for the 0.1 s sight timer.
                if (UpdateFlicker(local, cam, flatDist))
                {
                    toPlayer = player - _pos;
                    toPlayer.y = 0f;
                    flatDist = toPlayer.magnitude;
                    _nextSight = 0f;
                    UpdateSight(cam);
                }
                // Lit means in the beam, with a beam stronger than FlashLen (0.45) and the
                // flashlight switched on.
                _lit = _inBeam && _beam > FlashLen && lightOn;

                // A catch needs the idle over, a height gap under 3.2 m and a flat distance under
                // the catch setting. The checks run in priority order, caught, time up, stuck,
                // then flee or chase, and only the first that holds acts.
                bool sameFloor = Mathf.Abs(_pos.y - player.y) < 3.2f;
                bool caught = _age > IdleSeconds && sameFloor && flatDist < Plugin.AvengerCatchDistance.Value;
                bool timeUp = t >= duration - EndLead;
                // Roughly four seconds of failing repaths, at 0.4 s each, count as stuck; he first
                // tries a hidden teleport and fades away only if that finds nothing.
                bool stuck = _pathFail > 4f;
                if (caught) BeginClimax(player, "caught up", flatDist);
                else if (timeUp) FadeAway("time is up, the player survived");
                else if (stuck)
                {
                    _pathFail = 0f;
                    if (!TryTeleportHidden(local, cam)) FadeAway("no path to the player");
                }
                else if (!UpdateFlee(dt, local, cam, player, flatDist)) Chase(dt, player, flatDist, t, duration);
            }

            // Checked after the chase branch, so a climax or fade begun this frame already runs
            // its first timeline step.
            if (_phase != Phase.Chase)
            {
                _lit = false;
                _beamGlitch = 1f;
                _flkActive = false;
                ClimaxTick(dt, player);
            }

            UpdateRamLight(dt, flatDist, lightOn);
            // Away and Gone skip the body, which HideBody has already hidden.
            if (_phase != Phase.Gone && _phase != Phase.Away) UpdateBody(dt, toPlayer, cam);
            UpdateSmoke(dt, cam);
            UpdateScreen(dt, flatDist, cam);
            UpdateAudio(dt, flatDist);
        }

        // Up close he drains the flashlight: _near flickers down towards 0.35.
        void UpdateLightEater(float dt, float flatDist)
        {
            // Closeness runs from 0 at 11 m to 1 at 3 m; the target drain is 1 − 0.45 × closeness
            // plus noise, held in 0.35–1, so at 7 m it is 0.775 ± 0.075. It eases at 2.5 per
            // second and drifts back to 1 outside the chase or while the body is hidden.
            float target = 1f;
            if (Plugin.AvengerLightEater.Value && _phase == Phase.Chase && _bodyOn)
            {
                float close = 1f - Mathf.InverseLerp(3f, 11f, flatDist);
                float noise = (Mathf.PerlinNoise(_clock * 13f, 4.2f) - 0.5f) * 0.3f * close;
                target = Mathf.Clamp(1f - close * 0.45f + noise, 0.35f, 1f);
            }
            _near = Mathf.MoveTowards(_near, target, 2.5f * dt);
        }

        void UpdateAggro(float dt, Vector3 toPlayer, float flatDist)
        {
            // No noticing in the first second after appearing.
            if (_age < 1f) return;
            Vector3 flat = toPlayer;
            flat.y = 0f;
            bool sees = _hasLos && flatDist < AggroRange && flat.sqrMagnitude > 0.01f
                        && Vector3.Angle(_root.forward, flat) < AggroHalfAngle;
            if (sees)
            {
                _unseenFor = 0f;
                // A notice roar fires on the first sighting once the cooldown is over; the
                // cooldown reuses AgainMinLeft, 12 s, and the next periodic voice is pushed 7–12 s
                // out.
                if (!_aggro && Time.time >= _nextAggro)
                {
                    _aggro = true;
                    _nextAggro = Time.time + AgainMinLeft;
                    _nextVoice = Time.time + UnityEngine.Random.Range(7f, 12f);
                    // Closer players hear a brighter roar: the low-pass cutoff runs from 4000 Hz
                    // at 30 m or more to 11000 Hz at 0 m.
                    float close = Mathf.Clamp01(1f - flatDist / 30f);
                    AudioClip clip = null;
                    // Clip source order: sound pack, then raspy clips, then the Full voice clip as
                    // the last fallback.
                    if (Pack())
                        clip = UnityEngine.Random.value < 0.75f ? AvengerSoundPack.Roar : AvengerSoundPack.Snarl;
                    else if (Raspy())
                    {
                        float roll = UnityEngine.Random.value;
                        clip = roll < 0.5f ? AvengerVoiceClips.Bark : roll < 0.8f ? AvengerVoiceClips.Roar : AvengerVoiceClips.RoarStutter;
                        if (clip == null) clip = AvengerVoiceClips.Bark;
                    }
                    if (clip == null) clip = AvengerVoiceClips.Full;
                    PlayVoice(clip, 1f, UnityEngine.Random.Range(0.94f, 1.02f), Mathf.Lerp(4000f, 11000f, close));
                    if (flatDist < 18f) ShakeCamera(false);
                    Plugin.Log.LogInfo("Blood avenger noticed the player at " + flatDist.ToString("F0") + " m: voice.");
                }
            }
            else
            {
                // He loses interest after 5 s without a sighting; a new sighting can then roar
                // again once the cooldown is past.
                _unseenFor += dt;
                if (_aggro && _unseenFor > 5f) _aggro = false;
            }
        }

        void MeasurePlayerSpeed(Vector3 player, float dt)
        {
            // Smooths with a 0.35 s time constant that does not depend on frame rate: at 60 fps k
            // ≈ 0.047 per frame. Flat readings of 16 m/s or more are dropped so a sudden position
            // jump does not count as speed, but the previous position still updates.
            if (_hasPrevPlayer && dt > 0.0001f)
            {
                Vector3 delta = player - _prevPlayer;
                delta.y = 0f;
                float speed = delta.magnitude / dt;
                if (speed < 16f)
                {
                    float k = 1f - Mathf.Exp(-dt / 0.35f);
                    _playerSpeed = Mathf.Lerp(_playerSpeed, speed, k);
                    _playerVel = Vector3.Lerp(_playerVel, delta / dt, k);
                }
            }
            _prevPlayer = player;
            _hasPrevPlayer = true;
        }

        void UpdateSight(Transform cam)
        {
            // Runs at most ten times a second; between runs the sight flags keep their last
            // values.
            if (Time.time < _nextSight) return;
            _nextSight = Time.time + 0.1f;
            Vector3 chest = _pos + Vector3.up * (1.6f * _scale);
            Vector3 top = _pos + Vector3.up * (2.3f * _scale);
            Vector3 toChest = chest - cam.position;
            int mask = SightMask();
            // Two rays, to the chest and to a point above the head, so a low wall hiding one still
            // leaves him in sight.
            bool chestVisible = !Physics.Linecast(cam.position, chest, mask, QueryTriggerInteraction.Ignore);
            bool topVisible = !Physics.Linecast(cam.position, top, mask, QueryTriggerInteraction.Ignore);
            _hasLos = chestVisible || topVisible;
            // Seen needs line of sight, the chest within 55° of the view direction and closer than
            // 60 m.
            _seen = _hasLos && Vector3.Angle(cam.forward, toChest) < 55f && toChest.magnitude < 60f;
            float cone = Mathf.Clamp(Plugin.RedLightCone.Value, 20f, 70f);
            // The beam test uses the smaller of the chest and top angles against the configured
            // cone, clamped to 20–70°, and the 24 m beam range.
            float angle = Mathf.Min(Vector3.Angle(cam.forward, toChest), Vector3.Angle(cam.forward, top - cam.position));
            _inBeam = _hasLos && angle < cone && toChest.magnitude < BeamRange;
        }

        // Red screen-edge vignette and the strike jump scare, both placed in front of the camera.
        void UpdateScreen(float dt, float flatDist, Transform cam)
        {
            // Needs the player's gameplay camera for its field of view and near clip distance.
            if (_screenRoot == null || _vignette == null || _jumpFace == null || _local == null) return;
            Camera camera = _local.gameplayCamera;
            if (camera == null || _vignetteSprite == null) return;

            float target = 0f;
            if (Plugin.AvengerVignette.Value)
            {
                // While the body shows in the chase, closeness runs from 0 at 16 m to 1 at 0 m and
                // the alpha target is 0.12c + 0.5c², pulsing ±15% and faster as he nears: at 8 m
                // it is 0.185. The dark tail of a glitch lifts it to at least 0.45, and the climax
                // holds 0.8.
                if (_phase == Phase.Chase && _bodyOn)
                {
                    float close = Mathf.Clamp01(1f - flatDist / 16f);
                    float pulse = 0.5f + 0.5f * Mathf.Sin(_clock * Mathf.Lerp(5f, 11f, close));
                    target = (0.12f * close + 0.5f * close * close) * Mathf.Lerp(0.85f, 1.15f, pulse);
                    if (_flkActive && _beamGlitch < 0.05f) target = Mathf.Max(target, 0.45f);
                }
                else if (_phase == Phase.Climax) target = 0.8f;
            }
            // Alpha moves at 1.8 per second, so reaching 0.8 from zero takes about 0.44 s.
            _vig = Mathf.MoveTowards(_vig, target, 1.8f * dt);

            float jumpAlpha = 0f;
            float jumpGrow = 0f;
            // Jump-scare timeline: from 0 to 0.14 s it grows from 0.3 to full with an ease-out
            // while alpha rises within 0.05 s; to 0.3 s it holds with a wobble; to 0.52 s it fades
            // out while growing to 1.2; then _jumpT returns to −1.
            if (_jumpT >= 0f)
            {
                _jumpT += dt;
                float j = _jumpT;
                if (j < 0.14f)
                {
                    float k = j / 0.14f;
                    jumpGrow = Mathf.Lerp(0.3f, 1f, 1f - (1f - k) * (1f - k));
                    jumpAlpha = Mathf.Clamp01(j / 0.05f);
                }
                else if (j < 0.3f)
                {
                    jumpGrow = 1f + 0.03f * Mathf.Sin(j * 80f);
                    jumpAlpha = 1f;
                }
                else if (j < 0.52f)
                {
                    float k = (j - 0.3f) / 0.22f;
                    jumpGrow = Mathf.Lerp(1f, 1.2f, k);
                    jumpAlpha = 1f - k;
                }
                else _jumpT = -1f;
            }

            // Overlays sit just beyond the near clip plane, at least 0.4 m away; the width uses an
            // aspect of at least 1.6 so a narrow window is still covered.
            float distance = Mathf.Max(0.4f, camera.nearClipPlane + 0.22f);
            float viewHeight = 2f * distance * Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
            float viewWidth = viewHeight * Mathf.Max(1.6f, camera.aspect);
            // The jump scare also darkens the edges, to 90% of its own alpha.
            float vignetteAlpha = Mathf.Clamp01(Mathf.Max(_vig, jumpAlpha * 0.9f));
            bool showVignette = vignetteAlpha > 0.005f;
            if (_vignette.gameObject.activeSelf != showVignette) _vignette.gameObject.SetActive(showVignette);
            if (showVignette)
            {
                Vector2 size = _vignetteSprite.bounds.size;
                Transform tr = _vignette.transform;
                tr.position = cam.position + cam.forward * distance;
                tr.rotation = cam.rotation;
                // Scaled to 125% of the view so the edges overfill the screen.
                tr.localScale = new Vector3(viewWidth * 1.25f / Mathf.Max(0.01f, size.x), viewHeight * 1.25f / Mathf.Max(0.01f, size.y), 1f);
                _vignette.color = new Color(1f, 1f, 1f, vignetteAlpha);
            }

            // The model body shows its 3D jump head and keeps the sprite face hidden.
            if (_ram && _jumpHead != null)
            {
                if (_jumpFace.gameObject.activeSelf) _jumpFace.gameObject.SetActive(false);
                UpdateJumpHead(camera, cam, jumpAlpha, jumpGrow);
                return;
            }

            bool showFace = jumpAlpha > 0.005f && _faceScreamSprite != null;
            if (_jumpFace.gameObject.activeSelf != showFace) _jumpFace.gameObject.SetActive(showFace);
            if (showFace)
            {
                float spriteHeight = Mathf.Max(0.01f, _faceScreamSprite.bounds.size.y);
                // The scream sprite fills 95% of the view height at full grow and shakes by up to
                // ±0.6% of that height.
                float scale = viewHeight * 0.95f * jumpGrow / spriteHeight;
                Transform tr = _jumpFace.transform;
                tr.position = cam.position + cam.forward * (distance + 0.01f)
                              + cam.right * (UnityEngine.Random.value - 0.5f) * 0.012f * viewHeight
                              + cam.up * (UnityEngine.Random.value - 0.5f) * 0.012f * viewHeight;
                tr.rotation = cam.rotation * Quaternion.Euler(0f, 0f, Mathf.Sin(_jumpT * 70f) * 2.5f);
                tr.localScale = new Vector3(scale, scale, 1f);
                _jumpFace.color = new Color(1f, 1f, 1f, jumpAlpha);
            }
        }

        // HUDManager.ShakeCamera is looked up by name; it turns itself off if that fails.
        static void ShakeCamera(bool strong)
        {
            // Looks the method up on every call; it must take exactly one enum parameter.
            if (!Plugin.AvengerCameraShake.Value || _shakeFailed) return;
            try
            {
                HUDManager hud = HUDManager.Instance;
                if (hud == null) return;
                MethodInfo method = hud.GetType().GetMethod("ShakeCamera", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                ParameterInfo[] parameters = method != null ? method.GetParameters() : null;
                if (parameters == null || parameters.Length != 1 || !parameters[0].ParameterType.IsEnum)
                {
                    _shakeFailed = true;
                    Plugin.Log.LogWarning("Blood avenger: HUDManager.ShakeCamera(enum) not found, camera shake is off.");
                    return;
                }
                Type enumType = parameters[0].ParameterType;
                object value = null;
                // Strong shakes prefer VeryStrong, then Big, then Long, and weak ones Small; if
                // none exist, the last enum value is used for strong and the first for weak.
                string[] names = strong ? new string[] { "VeryStrong", "Big", "Long" } : new string[] { "Small" };
                for (int i = 0; i < names.Length; i++)
                {
                    if (Enum.IsDefined(enumType, names[i]))
                    {
                        value = Enum.Parse(enumType, names[i]);
                        break;
                    }
                }
                if (value == null)
                {
                    Array values = Enum.GetValues(enumType);
                    if (values.Length == 0) return;
                    value = values.GetValue(strong ? values.Length - 1 : 0);
                }
                method.Invoke(hud, new object[] { value });
            }
            catch (Exception e)
            {
                // Any exception switches shaking off for every later call.
                _shakeFailed = true;
                Plugin.Log.LogWarning("Blood avenger: camera shake failed and is off: " + e.Message);
            }
        }

        // The flashlight glitches now and then and goes dark at the end of each glitch;
        // during the dark he may teleport. Returns true when he moved.
        bool UpdateFlicker(PlayerControllerB local, Transform cam, float flatDist)
        {
            // No glitches during the idle stand or when the feature is off.
            if (!Plugin.AvengerFlicker.Value || _age < IdleSeconds)
            {
                _beamGlitch = 1f;
                return false;
            }
            float now = Time.time;
            if (!_flkActive)
            {
                _beamGlitch = 1f;
                // A new glitch gets a dark tail of random length between the configured bounds, at
                // least 0.2 s, which may be replaced by a 2.6–4.2 s blackout announced by a
                // heartbeat.
                if (now >= _nextFlk)
                {
                    _flkActive = true;
                    _flkStart = now;
                    float darkMin = Mathf.Max(0.2f, Mathf.Min(Plugin.AvengerFlickerDarkMin.Value, Plugin.AvengerFlickerDarkMax.Value));
                    float darkMax = Mathf.Max(darkMin, Mathf.Max(Plugin.AvengerFlickerDarkMin.Value, Plugin.AvengerFlickerDarkMax.Value));
                    _flkGap = UnityEngine.Random.Range(darkMin, darkMax);
                    if (UnityEngine.Random.value < Mathf.Clamp01(Plugin.AvengerLongDarkChance.Value))
                    {
                        _flkGap = UnityEngine.Random.Range(2.6f, 4.2f);
                        TestSounds.Play2D(TestSounds.Heartbeat, V2(0.85f), 1.3f);
                        Plugin.Log.LogInfo("Blood avenger: long flashlight blackout (" + _flkGap.ToString("F1") + " s).");
                    }
                    // Total length is 0.45–0.8 s of flicker plus the dark tail, which comes last:
                    // with 0.6 and a 1.0 s tail the beam flickers for 0.6 s and then goes dark for
                    // 1.0 s.
                    _flkLength = UnityEngine.Random.Range(0.45f, 0.8f) + _flkGap;
                    _flkSeed = UnityEngine.Random.Range(0f, 100f);
                    _flkTeleported = false;
                    TestSounds.Play2D(RedLightAudio.Crackle, V2(0.3f), UnityEngine.Random.Range(1.1f, 1.5f));
                }
                return false;
            }

            float elapsed = now - _flkStart;
            // At the end the next glitch is scheduled, sooner when he is close: the random wait
            // (floors of 1.5 and 2 s) is multiplied by 1 at 24 m down to 0.55 at 0 m, so 10 s at
            // 12 m becomes 7.75 s.
            if (elapsed >= _flkLength)
            {
                _flkActive = false;
                _beamGlitch = 1f;
                float min = Mathf.Min(Plugin.AvengerFlickerMin.Value, Plugin.AvengerFlickerMax.Value);
                float max = Mathf.Max(Plugin.AvengerFlickerMin.Value, Plugin.AvengerFlickerMax.Value);
                float close = Mathf.Clamp01(1f - flatDist / BeamRange);
                _nextFlk = now + UnityEngine.Random.Range(Mathf.Max(1.5f, min), Mathf.Max(2f, max)) * Mathf.Lerp(1f, 0.55f, close);
                return false;
            }

            bool dark = elapsed > _flkLength - _flkGap;
            if (dark) _beamGlitch = 0f;
            else
            {
                // Perlin noise under 0.4 nearly kills the beam; otherwise it stays at 60–100%,
                // giving uneven stutters.
                float noise = Mathf.PerlinNoise(elapsed * 16f, _flkSeed);
                _beamGlitch = noise < 0.4f ? UnityEngine.Random.Range(0f, 0.15f) : UnityEngine.Random.Range(0.6f, 1f);
            }
            // One teleport chance per glitch, at the moment the dark starts, gated by the teleport
            // cooldown and the configured chance.
            if (dark && !_flkTeleported)
            {
                _flkTeleported = true;
                if (now >= _nextTeleport && UnityEngine.Random.value < Plugin.AvengerTeleportChance.Value)
                    return TryTeleport(local, cam);
            }
            return false;
        }

        bool TryTeleport(PlayerControllerB local, Transform cam)
        {
            // Tries a close visible spot with the configured chance and falls back to a hidden
            // spot when that is not rolled or finds nothing.
            if (UnityEngine.Random.value < Mathf.Clamp01(Plugin.AvengerCloseTeleportChance.Value) && TryTeleportClose(local, cam)) return true;
            return TryTeleportHidden(local, cam);
        }

        // A visible spot just beyond catch distance, in front of or behind the player.
        bool TryTeleportClose(PlayerControllerB local, Transform cam)
        {
            // Uses the NavMesh point under the player when one lies within 3 m, else the raw
            // position.
            Vector3 player = local.transform.position;
            NavMeshHit hit;
            Vector3 playerNav = NavMesh.SamplePosition(player, out hit, 3f, NavMesh.AllAreas) ? hit.position : player;
            Vector3 look = cam.forward;
            look.y = 0f;
            // A camera looking straight up or down gives no flat direction, so no close teleport
            // happens.
            if (look.sqrMagnitude < 0.01f) return false;
            look.Normalize();

            // Forty percent of the time behind the player (150–210° from the view), otherwise
            // within 32° of it. The band starts at catch distance + 1.2 (at least 4.2) and is 2.6
            // wide: a catch distance of 3 gives 4.2–6.8 m.
            bool behind = UnityEngine.Random.value < 0.4f;
            float minDist = Mathf.Max(Plugin.AvengerCatchDistance.Value + 1.2f, 4.2f);
            float maxDist = minDist + 2.6f;
            NavMeshPath path = new NavMeshPath();
            int mask = SightMask();
            bool found = false;
            float bestScore = float.MinValue;
            Vector3 best = _pos;

            for (int i = 0; i < 24; i++)
            {
                float angle = behind ? UnityEngine.Random.Range(150f, 210f) : UnityEngine.Random.Range(-32f, 32f);
                float dist = UnityEngine.Random.Range(minDist, maxDist);
                NavMeshHit sample;
                if (!NavMesh.SamplePosition(player + Quaternion.Euler(0f, angle, 0f) * look * dist, out sample, 2f, NavMesh.AllAreas)) continue;
                Vector3 spot = sample.position;
                if (Mathf.Abs(spot.y - player.y) > 2.5f) continue;
                float flat = Mathf.Sqrt(FlatSqr(spot - player));
                // Snapped spots must still lie within 85%–120% of the band, at least 3 m (9
                // squared) from his current spot, with a complete path no longer than 1.8 × the
                // flat distance + 3.
                if (flat < minDist * 0.85f || flat > maxDist * 1.2f) continue;
                if (FlatSqr(spot - _pos) < 9f) continue;
                if (!NavMesh.CalculatePath(spot, playerNav, NavMesh.AllAreas, path) || path.status != NavMeshPathStatus.PathComplete) continue;
                if (PathLength(path.corners) > flat * 1.8f + 3f) continue;
                // Unlike the hidden search, a close spot must be visible from the camera; among
                // those the pick is random.
                if (Physics.Linecast(cam.position, spot + Vector3.up * (1.6f * _scale), mask, QueryTriggerInteraction.Ignore)) continue;
                float score = UnityEngine.Random.value;
                if (score > bestScore)
                {
                    bestScore = score;
                    best = spot;
                    found = true;
                }
            }
            if (!found) return false;
            CommitTeleport(best, player, behind ? "close, behind the player" : "close, in front of the player", true);
            return true;
        }

        // A reachable spot out of the player's sight within the teleport band.
        bool TryTeleportHidden(PlayerControllerB local, Transform cam)
        {
            // The band comes from the teleport settings but starts at least 1.5 m beyond catch
            // distance and is at least 1 m wide, so a jump never lands him inside a catch.
            Vector3 player = local.transform.position;
            float minDist = Mathf.Min(Plugin.AvengerTeleportMin.Value, Plugin.AvengerTeleportMax.Value);
            float maxDist = Mathf.Max(Plugin.AvengerTeleportMin.Value, Plugin.AvengerTeleportMax.Value);
            minDist = Mathf.Max(minDist, Plugin.AvengerCatchDistance.Value + 1.5f);
            maxDist = Mathf.Max(maxDist, minDist + 1f);
            NavMeshHit hit;
            Vector3 playerNav = NavMesh.SamplePosition(player, out hit, 3f, NavMesh.AllAreas) ? hit.position : player;
            NavMeshPath path = new NavMeshPath();
            int mask = SightMask();
            bool found = false;
            float bestScore = float.MinValue;
            Vector3 best = _pos;

            for (int i = 0; i < 30; i++)
            {
                float angle = UnityEngine.Random.Range(0f, 360f);
                float dist = UnityEngine.Random.Range(minDist, maxDist);
                NavMeshHit sample;
                if (!NavMesh.SamplePosition(player + Quaternion.Euler(0f, angle, 0f) * Vector3.forward * dist, out sample, 3f, NavMesh.AllAreas)) continue;
                Vector3 spot = sample.position;
                if (Mathf.Abs(spot.y - player.y) > 3.2f) continue;
                float flat = Mathf.Sqrt(FlatSqr(spot - player));
                // Same filters as the close search with looser bounds: 80%–125% of the band and a
                // path of up to 3 × the flat distance + 8.
                if (flat < minDist * 0.8f || flat > maxDist * 1.25f) continue;
                if (FlatSqr(spot - _pos) < 9f) continue;
                if (!NavMesh.CalculatePath(spot, playerNav, NavMesh.AllAreas, path) || path.status != NavMeshPathStatus.PathComplete) continue;
                float walk = PathLength(path.corners);
                if (walk > flat * 3f + 8f) continue;
                bool visible = !Physics.Linecast(cam.position, spot + Vector3.up * (1.6f * _scale), mask, QueryTriggerInteraction.Ignore);
                // Scoring matches FindSpawn's hidden mode, with 0.03 lost per metre so nearer
                // hidden spots win.
                float score = UnityEngine.Random.value * 0.5f;
                score += visible ? -2.5f : 1.2f;
                score += Mathf.Clamp(walk / Mathf.Max(1f, flat) - 1f, 0f, 1.5f);
                score -= flat * 0.03f;
                if (score > bestScore)
                {
                    bestScore = score;
                    best = spot;
                    found = true;
                }
            }
            if (!found) return false;
            CommitTeleport(best, player, "out of sight", false);
            return true;
        }

        void CommitTeleport(Vector3 best, Vector3 player, string kind, bool close)
        {
            // Burst reads _pos, so this first burst marks the old spot and the later one the new
            // spot.
            Burst(14, 1f);
            Vector3 from = _pos;
            _pos = best;
            // Clearing the path and zeroing the repath time makes the next chase step compute a
            // path from the new spot; speed restarts from rest.
            _corners = null;
            _nextRepath = 0f;
            _speedNow = 0f;
            _moved = 0f;
            // The next glitch teleport waits 9–14 s, and the eyes and face stay hidden for 0.4 s.
            _nextTeleport = Time.time + UnityEngine.Random.Range(9f, 14f);
            _faceHideUntil = Time.time + 0.4f;

            Vector3 toPlayer = player - _pos;
            toPlayer.y = 0f;
            if (toPlayer.sqrMagnitude > 0.01f)
            {
                _moveDir = toPlayer.normalized;
                _yaw = Mathf.Atan2(toPlayer.x, toPlayer.z) * Mathf.Rad2Deg;
            }
            _root.position = _pos;
            _root.rotation = Quaternion.Euler(0f, _yaw, 0f);
            Burst(10, 0.8f);
            TestSounds.Play3D(RedLightAudio.Crackle, _pos + Vector3.up * 1.2f, V3(0.5f), 0.75f, 900f, 40f);

            // A close jump is announced by a low voice, a light shake and a vignette kick to at
            // least 0.55; a hidden jump only shrieks while he is aggressive.
            if (close)
            {
                AudioClip clip = null;
                float roll = UnityEngine.Random.value;
                if (Pack()) clip = roll < 0.55f ? AvengerSoundPack.Breath : AvengerSoundPack.Snarl;
                else if (Raspy()) clip = UnityEngine.Random.value < 0.5f ? AvengerVoiceClips.Hiss : AvengerVoiceClips.Rasp;
                if (clip == null) clip = AvengerVoiceClips.Growl;
                PlayVoice(clip, 0.65f, UnityEngine.Random.Range(0.8f, 0.95f), 3500f);
                ShakeCamera(false);
                _vig = Mathf.Max(_vig, 0.55f);
            }
            else if (_aggro)
            {
                PlayVoice(Pack() ? AvengerSoundPack.Snarl : AvengerVoiceClips.Shriek, 0.6f, UnityEngine.Random.Range(0.9f, 1.1f), 6000f);
            }
            Plugin.Log.LogInfo("Blood avenger teleported (" + kind + ") " + Vector3.Distance(from, _pos).ToString("F0") + " m, now "
                               + Mathf.Sqrt(FlatSqr(_pos - player)).ToString("F0") + " m from the player.");
        }

        void Chase(float dt, Vector3 player, float flatDist, float t, float duration)
        {
            // Stands still through the idle after appearing.
            if (_age < IdleSeconds) { _speedNow = 0f; return; }
            if (Time.time >= _nextRepath) Repath(player);

            // the pace that would reach the player shortly before the event ends
            float timeLeft = Mathf.Max(1f, duration - ForcedLead - t);
            // Example: a 30 m path in a 60 s event at t = 20 leaves 60 − 6.4 − 20 = 33.6 s, a pace
            // of about 0.89 m/s; the time left never drops below 1 s.
            float pace = _pathLength / timeLeft;
            bool freezeInLight = Plugin.AvengerFreezeInLight.Value;
            float target;
            // Three regimes: frozen while lit when that is set; when watched with freezing off,
            // stops of 0.4–1.1 s spaced 1.2–3 s apart and otherwise at least the watched speed,
            // capped at 3.8; when unwatched, the greatest of hidden speed, pace and player speed
            // plus margin, capped.
            if (freezeInLight && _lit) target = 0f;
            else if (!freezeInLight && _seen)
            {
                if (Time.time >= _nextFreeze)
                {
                    _freezeUntil = Time.time + UnityEngine.Random.Range(0.4f, 1.1f);
                    _nextFreeze = _freezeUntil + UnityEngine.Random.Range(1.2f, 3f);
                }
                target = Time.time < _freezeUntil ? 0f : Mathf.Clamp(Mathf.Max(Plugin.AvengerWatchedSpeed.Value, pace), 0f, 3.8f);
            }
            else
            {
                float cap = Mathf.Max(Plugin.AvengerHiddenSpeed.Value, Plugin.AvengerChaseMaxSpeed.Value);
                float keepUp = Mathf.Min(_playerSpeed + Plugin.AvengerChaseMargin.Value, cap);
                target = Mathf.Clamp(Mathf.Max(Plugin.AvengerHiddenSpeed.Value, pace, keepUp), 0f, cap);
                // A glitch speeds him up by 30%, to at most 0.8 over the cap.
                if (_flkActive) target = Mathf.Min(target * 1.3f, cap + 0.8f);
            }

            // Braking at 45 per second is near instant; speeding up runs at 9 per second, or 16
            // during a glitch.
            float accel = target < _speedNow ? 45f : _flkActive ? 16f : 9f;
            _speedNow = Mathf.MoveTowards(_speedNow, target, accel * dt);
            MoveAlongPath(dt);

            // A status line every 3 s.
            if (Time.time >= _nextDiag)
            {
                _nextDiag = Time.time + 3f;
                Plugin.Log.LogInfo("Blood avenger chase: " + flatDist.ToString("F1") + " m away, path " + _pathLength.ToString("F0")
                                   + " m, speed " + _speedNow.ToString("F1") + " (target " + target.ToString("F1") + "), player "
                                   + _playerSpeed.ToString("F1") + " m/s, "
                                   + (_lit ? "lit by the beam" : _seen ? "seen, not lit" : "out of sight")
                                   + (_flkActive ? ", flashlight glitch" : "")
                                   + (_corners == null ? ", NO PATH" : "")
                                   + ", music vol " + (_music != null ? _music.volume.ToString("F2") : "none")
                                   + ", breath vol " + (_hum != null ? _hum.volume.ToString("F2") : "none") + ".");
            }
        }

        void Repath(Vector3 player)
        {
            // Runs every 0.4 s toward the NavMesh point under the player. A partial path is still
            // followed but counts as a failure; an invalid one clears the corners so MoveAlongPath
            // stands still.
            _nextRepath = Time.time + 0.4f;
            Vector3 target = player;
            NavMeshHit hit;
            if (NavMesh.SamplePosition(player, out hit, 3f, NavMesh.AllAreas)) target = hit.position;
            if (NavMesh.CalculatePath(_pos, target, NavMesh.AllAreas, _path) && _path.status != NavMeshPathStatus.PathInvalid && _path.corners.Length >= 2)
            {
                _corners = _path.corners;
                // The length is at least 1 m so the pace in Chase never divides a zero path.
                _pathLength = Mathf.Max(1f, PathLength(_corners));
                if (_path.status == NavMeshPathStatus.PathPartial) { _pathFail += 0.4f; return; }
                _pathFail = 0f;
                return;
            }
            _corners = null;
            _pathFail += 0.4f;
        }

        void MoveAlongPath(float dt)
        {
            // Corners within 0.5 m flat (0.25 squared) are skipped, except the last one, and the
            // step never passes the corner being aimed at.
            if (_corners == null || _corners.Length < 2 || _speedNow < 0.01f) return;
            int next = 1;
            while (next < _corners.Length - 1 && FlatSqr(_corners[next] - _pos) < 0.25f) next++;
            Vector3 toCorner = _corners[next] - _pos;
            toCorner.y = 0f;
            float dist = toCorner.magnitude;
            if (dist < 0.001f) return;
            Vector3 dir = toCorner / dist;
            float step = Mathf.Min(dist, _speedNow * dt);
            Vector3 to = _pos + dir * step;
            NavMeshHit hit;
            // Snapping the target to NavMesh within 1.5 m lets the height follow slopes and
            // stairs; the flat distance moved feeds the walk cycle and footsteps.
            if (NavMesh.SamplePosition(to, out hit, 1.5f, NavMesh.AllAreas)) to = hit.position;
            Vector3 moved = to - _pos;
            moved.y = 0f;
            _moved = moved.magnitude;
            _moveDir = dir;
            // The path itself is not updated here; its corners stay from the last Repath while
            // _pos advances along them.
            _pos = to;
        }

        static float FlatSqr(Vector3 v)
        {
            v.y = 0f;
            return v.sqrMagnitude;
        }

        // ---- climax and strikes ----

        void BeginClimax(Vector3 player, string why, float flatDist)
        {
            // Clears the timeline and stops movement; the strike count is planned only on the
            // first climax of this instance and carries over to later hunts.
            _phase = Phase.Climax;
            _climaxT = 0f;
            _climaxFrom = _pos;
            _speedNow = 0f;
            _flashDone = false;
            _nextBeat = 0f;

            if (_strikesPlanned == 0)
            {
                int maxStrikes = Mathf.Clamp(Plugin.AvengerStrikeCount.Value, 1, 6);
                int planned = maxStrikes;
                // With strikes by duration, longer events get more: for a 3-strike maximum and
                // 40–120 s bounds, an 80 s event gives 1 + (int)(0.5 × 3) = 2. Bounds under 1 s
                // apart count as full length, and with strikes off one climax is planned.
                if (Plugin.AvengerStrikeByDuration.Value && maxStrikes > 1)
                {
                    float minLen = Mathf.Min(Plugin.AvengerMinSeconds.Value, Plugin.AvengerMaxSeconds.Value);
                    float maxLen = Mathf.Max(Plugin.AvengerMinSeconds.Value, Plugin.AvengerMaxSeconds.Value);
                    float share = maxLen - minLen > 1f ? Mathf.InverseLerp(minLen, maxLen, _duration) : 1f;
                    planned = Mathf.Clamp(1 + (int)(share * maxStrikes), 1, maxStrikes);
                }
                _strikesPlanned = Plugin.AvengerStrike.Value ? planned : 1;
            }

            _windows = 1;
            _strikeNo = 0;
            // With one window the strike ends at 0.6 + 0.62 + 0.35 = 1.57 s and the fade finishes
            // 0.85 s later.
            _vanishAt = DarkEnd + _windows * StrikeGap + 0.35f;
            _finishAt = _vanishAt + 0.85f;

            // He creeps along the line from the player through himself, stopping where the dark
            // allows: from 3 m he would reach 1.46 m, so FinalDistance holds him at 2.3 m. The
            // stop is never farther than where he already is.
            Vector3 away = _pos - player;
            away.y = 0f;
            if (away.sqrMagnitude < 0.01f) away = -_moveDir;
            _climaxDir = away.normalized;
            float stopAt = Mathf.Min(flatDist, Mathf.Max(FinalDistance, flatDist - (DarkEnd - DarkStart) * CreepSpeed));
            _climaxTo = player + _climaxDir * stopAt;

            Plugin.Log.LogInfo("Blood avenger: climax (" + why + "), distance " + flatDist.ToString("F1") + " m, strike "
                               + (_strikesDone + 1).ToString() + " of " + _strikesPlanned.ToString()
                               + " (event length " + _duration.ToString("F0") + " s).");
            TestSounds.Play2D(RedLightAudio.Crackle, V2(0.9f), 0.6f);
            TestSounds.Play2D(TestSounds.Bang, V2(0.45f), 0.45f);
            Burst(10, 0.8f);

            // A pack swell wins and returns early; otherwise the raspy reverse scream may play.
            // Either holds the scream pose for 1 s.
            AudioClip swell = Pack() && Plugin.AvengerVoiceEnabled.Value ? AvengerSoundPack.Swell : null;
            if (swell != null)
            {
                TestSounds.Play2D(swell, V2(0.9f * Plugin.AvengerVoiceVolume.Value), 1f);
                _screamUntil = Time.time + 1f;
                return;
            }
            if (Raspy() && Plugin.AvengerVoiceEnabled.Value)
            {
                AudioClip scream = AvengerVoiceClips.ReverseScream;
                if (scream != null)
                {
                    TestSounds.Play2D(scream, V2(0.85f * Plugin.AvengerVoiceVolume.Value), scream.length / 0.9f);
                    _screamUntil = Time.time + 1f;
                }
            }
        }

        void BeginStrike(Vector3 player)
        {
            // Does nothing with strikes off, so the climax then only flashes and fades.
            if (!Plugin.AvengerStrike.Value) return;
            if (_rig != null) _rig.PlayOnce("Strike", 0.95f);

            Vector3 toPlayer = player - _pos;
            toPlayer.y = 0f;
            float dist = toPlayer.magnitude;
            _strikeT = 0f;
            // Even-numbered strikes use the right arm, odd ones the left.
            _strikeLeft = _strikesDone % 2 == 1;
            _strikeHit = false;
            _strikeFrom = _pos;
            // Reach is fixed now, from the flat distance at the strike's start; the hit later
            // depends only on this value.
            _strikeReach = dist <= 3.1999998f;
            PlayRattle(0.75f, UnityEngine.Random.Range(0.8f, 0.95f));
            // The jump scare plays only for a reaching strike and only without a rig.
            if (_strikeReach && Plugin.AvengerJumpScare.Value && _rig == null) _jumpT = 0f;
            // The lunge ends StrikeStand from the player along the line between them, or stays put
            // when already that close or out of reach; height is kept.
            if (_strikeReach && dist > StrikeStand) _strikeTo = player - toPlayer / dist * StrikeStand;
            else _strikeTo = _pos;
            _strikeTo.y = _pos.y;
        }

        string DealStrikeDamage()
        {
            // Returns a text suffix for the strike log. Damage is clamped to 0–100 and non-lethal
            // strikes stop at 1 health: 40 damage against 30 health deals 29, and at 1 health
            // nothing is dealt.
            int damage = Mathf.Clamp(Plugin.AvengerStrikeDamage.Value, 0, 100);
            bool lethal = Plugin.AvengerStrikeLethal.Value;
            PlayerControllerB target = _local;
            if (damage <= 0) return " (no damage: StrikeDamage = 0).";
            if (target == null || target.isPlayerDead || !target.isPlayerControlled) return " (no damage: the player is not alive).";
            int dealt = lethal ? damage : Mathf.Min(damage, target.health - 1);
            if (dealt <= 0) return " (no damage: health is too low, StrikeLethal = false).";
            try
            {
                int before = target.health;
                target.DamagePlayer(dealt, true, true, CauseOfDeath.Mauling, 0, false, default(Vector3));
                return ", damage " + dealt.ToString() + " (health " + before.ToString() + " -> " + target.health.ToString()
                       + (target.isPlayerDead ? ", the player died" : "") + ").";
            }
            catch (Exception e)
            {
                return ", damage FAILED: " + e.Message;
            }
        }

        void TickStrike(float dt)
        {
            // _strikeT keeps counting after the hit; only Reappear sets it back to −1.
            if (_strikeT < 0f) return;
            _strikeT += dt;
            // The lunge eases between 0.056 and 0.356 s.
            float k = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_strikeT - 0.056f) / 0.3f));
            Vector3 at = Vector3.Lerp(_strikeFrom, _strikeTo, k);
            Vector3 moved = at - _pos;
            moved.y = 0f;
            _moved = moved.magnitude;
            _pos = at;

            // The hit is decided once, at 0.3 s: a reaching strike gives damage, 2D sounds and a
            // strong shake, a short one only a distant thud.
            if (!_strikeHit && _strikeT >= 0.3f)
            {
                _strikeHit = true;
                if (_strikeReach)
                {
                    TestSounds.Play2D(TestSounds.Thud, V2(0.95f), 0.7f);
                    TestSounds.Play2D(TestSounds.Bang, V2(0.7f), 0.55f);
                    ShakeCamera(true);
                    Plugin.Log.LogInfo("Blood avenger: strike " + (_strikesDone + 1).ToString() + "/" + _strikesPlanned.ToString() + " landed" + DealStrikeDamage());
                    return;
                }
                TestSounds.Play3D(TestSounds.Thud, _pos + Vector3.up * 1.2f, V3(0.5f), 0.9f, 900f, 30f);
                Plugin.Log.LogInfo("Blood avenger: strike " + (_strikesDone + 1).ToString() + "/" + _strikesPlanned.ToString() + " missed, the player was too far.");
            }
        }

        // Wind up, swing and recover the striking arm; the other arm follows a little.
        void ApplyStrikePose()
        {
            // The wind-up eases the arm back and up, the swing squares its progress so it
            // accelerates down, and the recovery eases back over 0.45 s.
            float t = _strikeT;
            float hitT = StrikeWind + StrikeSwing;
            float pitch, roll, bend;
            if (t < StrikeWind)
            {
                float k = Mathf.SmoothStep(0f, 1f, t / StrikeWind);
                pitch = Mathf.Lerp(-4f, 70f, k);
                roll = Mathf.Lerp(7f, 18f, k);
                bend = Mathf.Lerp(20f, 65f, k);
            }
            else if (t < hitT)
            {
                float k = (t - StrikeWind) / StrikeSwing;
                k *= k;
                pitch = Mathf.Lerp(70f, -105f, k);
                roll = Mathf.Lerp(18f, -14f, k);
                bend = Mathf.Lerp(65f, 6f, k);
            }
            else
            {
                float k = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - hitT) / 0.45f));
                pitch = Mathf.Lerp(-105f, -4f, k);
                roll = Mathf.Lerp(-14f, 7f, k);
                bend = Mathf.Lerp(6f, 20f, k);
            }

            // side mirrors the roll for the left arm.
            float side = _strikeLeft ? -1f : 1f;
            Transform arm = _strikeLeft ? _armL : _armR;
            Transform elbow = _strikeLeft ? _elbowL : _elbowR;
            Transform otherArm = _strikeLeft ? _armR : _armL;
            Transform otherElbow = _strikeLeft ? _elbowR : _elbowL;
            arm.localRotation = Quaternion.Euler(pitch, 0f, roll * side);
            elbow.localRotation = Quaternion.Euler(-bend, 0f, 0f);

            // The other arm rises to brace until the hit, then relaxes over the same 0.45 s.
            float brace = t < hitT ? Mathf.Clamp01(t / hitT) : 1f - Mathf.Clamp01((t - hitT) / 0.45f);
            otherArm.localRotation = Quaternion.Euler(Mathf.Lerp(-4f, -60f, brace), 0f, -Mathf.Lerp(7f, 4f, brace) * side);
            otherElbow.localRotation = Quaternion.Euler(-Mathf.Lerp(20f, 35f, brace), 0f, 0f);
        }

        void ClimaxTick(float dt, Vector3 player)
        {
            // _climaxT runs through Climax, Away and Gone alike.
            _climaxT += dt;
            float t = _climaxT;
            if (_phase == Phase.Climax)
            {
                // light fades out, stays dark while he closes in, then flashes once per strike
                if (t < DarkStart) _light = 1f - t / DarkStart;
                else if (t < DarkEnd) _light = 0f;
                else
                {
                    // Before DarkStart the light fades 1 → 0 (0.5 at 0.06 s). After DarkEnd it is
                    // on for the first FlashLen of each open window: with one window it is lit
                    // from 0.6 to 1.05 s, then dark.
                    float since = t - DarkEnd;
                    int window = (int)(since / StrikeGap);
                    _light = window < _windows && since - window * StrikeGap < FlashLen ? 1f : 0f;
                }

                // The creep uses a smoothstep across the dark span and snaps to NavMesh within 2
                // m; speed is derived from the distance moved so the walk animation matches.
                if (t >= DarkStart && t < DarkEnd)
                {
                    float k = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - DarkStart) / (DarkEnd - DarkStart)));
                    Vector3 to = Vector3.Lerp(_climaxFrom, _climaxTo, k);
                    NavMeshHit hit;
                    if (NavMesh.SamplePosition(to, out hit, 2f, NavMesh.AllAreas)) to = hit.position;
                    Vector3 moved = to - _pos;
                    moved.y = 0f;
                    _moved = moved.magnitude;
                    _pos = to;
                    _speedNow = dt > 0f ? _moved / dt : 0f;
                }
                else _speedNow = 0f;

                // Fires each strike window whose start has passed, catching up if a frame skips
                // over one.
                while (_strikeNo < _windows && t >= DarkEnd + _strikeNo * StrikeGap)
                {
                    bool first = _strikeNo == 0;
                    bool last = _strikeNo == _windows - 1;
                    _strikeNo++;
                    _flashDone = true;
                    // When enabled, a player who ran in the dark is met in front before the strike
                    // starts.
                    if (Plugin.AvengerStrikeFollows.Value) SnapToPlayer(player);
                    _glitchUntil = Time.time + 0.25f;
                    _glitchTilt = new Vector3(14f, UnityEngine.Random.Range(-25f, 25f), 24f);
                    if (first)
                    {
                        TestSounds.Play2D(TestSounds.Bang, V2(0.8f), 0.42f);
                        TestSounds.Play2D(RedLightAudio.Crackle, V2(0.8f), 1.2f);
                        TestSounds.Play2D(AvengerMusic.Hit, MusicV(0.95f), 1f);
                    }
                    else
                    {
                        TestSounds.Play2D(TestSounds.Bang, V2(0.7f), 0.5f);
                        TestSounds.Play2D(AvengerMusic.Hit, MusicV(0.7f), 1.15f);
                    }
                    if (first || last)
                    {
                        // The first and last strikes roar: the pack roar, else the raspy roar on
                        // the first, else a shriek.
                        AudioClip roar = Pack() ? AvengerSoundPack.Roar : first && Raspy() ? AvengerVoiceClips.Roar : null;
                        if (roar != null) PlayVoice(roar, 1f, UnityEngine.Random.Range(0.95f, 1.05f), 0f);
                        else PlayVoice(AvengerVoiceClips.Shriek, first ? 1f : 0.85f, first ? 0.8f : 0.92f, 0f);
                    }
                    Burst(8, 0.6f);
                    BeginStrike(player);
                }

                TickStrike(dt);
                // At _vanishAt the strike ends and EndOfStrike chooses Away or Gone.
                if (t >= _vanishAt) EndOfStrike();
            }
            else if (_phase == Phase.Away)
            {
                // The light fades back in over 0.8 s after _vanishAt, and he returns when the 3–5
                // s away time is over.
                _light = Mathf.Clamp01((t - _vanishAt) / 0.8f);
                _speedNow = 0f;
                if (Time.time >= _awayUntil) Reappear();
            }
            else
            {
                _light = Mathf.Clamp01((t - _vanishAt) / 0.8f);
                // Finished is raised at _finishAt.
                if (t >= _finishAt) Finished = true;
            }
        }

        // If the player ran off in the dark, he reappears in front of the player for the strike.
        void SnapToPlayer(Vector3 player)
        {
            // Within 2.9 m nothing changes; beyond catch distance + 3.5 the strike is left to
            // miss.
            Transform cam = _cam;
            if (cam == null) return;
            Vector3 toPlayer = player - _pos;
            toPlayer.y = 0f;
            float dist = toPlayer.magnitude;
            if (dist <= 2.9f) return;
            if (dist > Plugin.AvengerCatchDistance.Value + 3.5f)
            {
                Plugin.Log.LogInfo("Blood avenger: the player got away in the dark (" + dist.ToString("F1") + " m), the strike will miss.");
                return;
            }

            Vector3 look = cam.forward;
            look.y = 0f;
            if (look.sqrMagnitude < 0.01f) look = -toPlayer;
            look.Normalize();
            int mask = SightMask();
            // Tries straight ahead first, then wider angles to each side, then straight behind;
            // the first spot with a clear view of his chest is taken.
            float[] angles = new float[] { 0f, 30f, -30f, 60f, -60f, 100f, -100f, 180f };
            for (int i = 0; i < angles.Length; i++)
            {
                Vector3 dir = Quaternion.Euler(0f, angles[i], 0f) * look;
                NavMeshHit hit;
                // Each candidate is FinalDistance from the player, snapped within 1.2 m and within
                // 2.5 m of the player's height.
                if (!NavMesh.SamplePosition(player + dir * FinalDistance, out hit, 1.2f, NavMesh.AllAreas)) continue;
                if (Mathf.Abs(hit.position.y - player.y) > 2.5f) continue;
                Vector3 chest = hit.position + Vector3.up * (1.6f * _scale);
                if (Physics.Linecast(cam.position, chest, mask, QueryTriggerInteraction.Ignore)) continue;

                Burst(10, 1f);
                // Only _pos changes here; UpdateBody moves the root later in the same frame.
                _pos = hit.position;
                Vector3 face = player - _pos;
                face.y = 0f;
                if (face.sqrMagnitude > 0.01f) _moveDir = face.normalized;
                Plugin.Log.LogInfo("Blood avenger: the player ran in the dark (" + dist.ToString("F1") + " m), he appears in front of him for the strike.");
                return;
            }
            Plugin.Log.LogInfo("Blood avenger: no free spot in front of the player, the strike may miss (" + dist.ToString("F1") + " m).");
        }

        void EndOfStrike()
        {
            // Another hunt needs a living player, more than 12 s of event left and strikes still
            // planned; otherwise he vanishes.
            _strikesDone++;
            bool dead = _local == null || _local.isPlayerDead;
            bool timeLeft = _duration - _eventT > AgainMinLeft;
            if (!dead && timeLeft && _strikesDone < _strikesPlanned)
            {
                BeginAway();
                return;
            }
            Vanish();
        }

        void FadeAway(string why)
        {
            Plugin.Log.LogInfo("Blood avenger: " + why + ", he fades away without a strike.");
            // Resets the timeline so the light fades in over 0.8 s and Finished rises 0.85 s after
            // the fade starts.
            _climaxT = 0f;
            _vanishAt = 0f;
            _finishAt = 0.85f;
            Vanish();
        }

        // A player running away without looking back gets cut off.
        bool UpdateFlee(float dt, PlayerControllerB local, Transform cam, Vector3 player, float flatDist)
        {
            // Fleeing means a smoothed speed over 3.6 m/s, the figure more than about 101° from
            // the flat view (dot below −0.2), out of view, and farther than catch distance + 4.
            if (_age < IdleSeconds || cam == null) return false;
            Vector3 look = cam.forward;
            look.y = 0f;
            Vector3 fromPlayer = _pos - player;
            fromPlayer.y = 0f;
            bool behind = look.sqrMagnitude > 0.01f && fromPlayer.sqrMagnitude > 0.01f
                          && Vector3.Dot(look.normalized, fromPlayer.normalized) < -0.2f;
            bool fleeing = _playerSpeed > 3.6f && behind && !_seen && flatDist > Plugin.AvengerCatchDistance.Value + 4f;
            // The fleeing time builds while the condition holds and drains twice as fast when it
            // does not.
            _fleeT = fleeing ? _fleeT + dt : Mathf.Max(0f, _fleeT - dt * 2f);
            if (_fleeT < _fleeNeed) return false;

            // After firing, the threshold is rerolled to 4–6.5 s. Order: in 70% of cases a jump
            // ahead is tried first, then a close spot, then ahead again, then a hidden spot.
            _fleeT = 0f;
            _fleeNeed = UnityEngine.Random.Range(4f, 6.5f);
            if (UnityEngine.Random.value < 0.7f && TryTeleportAhead(cam, player)) return true;
            if (TryTeleportClose(local, cam)) return true;
            if (TryTeleportAhead(cam, player)) return true;
            return TryTeleportHidden(local, cam);
        }

        bool TryTeleportAhead(Transform cam, Vector3 player)
        {
            // Aims along the player's smoothed movement when it exceeds 1 m/s, else along the
            // view.
            Vector3 heading = _playerVel;
            heading.y = 0f;
            if (heading.sqrMagnitude < 1f)
            {
                heading = cam.forward;
                heading.y = 0f;
            }
            if (heading.sqrMagnitude < 0.01f) return false;
            heading.Normalize();

            NavMeshHit hit;
            Vector3 playerNav = NavMesh.SamplePosition(player, out hit, 3f, NavMesh.AllAreas) ? hit.position : player;
            NavMeshPath path = new NavMeshPath();
            int mask = SightMask();
            bool found = false;
            float bestScore = float.MinValue;
            Vector3 best = _pos;

            for (int i = 0; i < 24; i++)
            {
                // Samples 9–16 m ahead within ±28°; kept spots lie at least 7 m out and within
                // about 53° of the heading (dot ≥ 0.6).
                float dist = UnityEngine.Random.Range(9f, 16f);
                NavMeshHit sample;
                if (!NavMesh.SamplePosition(player + Quaternion.Euler(0f, UnityEngine.Random.Range(-28f, 28f), 0f) * heading * dist, out sample, 2.5f, NavMesh.AllAreas)) continue;
                Vector3 spot = sample.position;
                if (Mathf.Abs(spot.y - player.y) > 3f) continue;
                Vector3 offset = spot - player;
                offset.y = 0f;
                float flat = offset.magnitude;
                if (flat < 7f) continue;
                if (Vector3.Dot(offset / flat, heading) < 0.6f) continue;
                if (!NavMesh.CalculatePath(spot, playerNav, NavMesh.AllAreas, path) || path.status != NavMeshPathStatus.PathComplete) continue;
                if (PathLength(path.corners) > flat * 2.2f + 6f) continue;
                bool visible = !Physics.Linecast(cam.position, spot + Vector3.up * (1.6f * _scale), mask, QueryTriggerInteraction.Ignore);
                // Hidden spots are preferred, and distances near 12 m win.
                float score = UnityEngine.Random.value * 0.4f + (visible ? -0.8f : 1.2f) - Mathf.Abs(flat - 12f) * 0.05f;
                if (score > bestScore)
                {
                    bestScore = score;
                    best = spot;
                    found = true;
                }
            }
            if (!found) return false;
            CommitTeleport(best, player, "ahead of the fleeing player", false);
            Plugin.Log.LogInfo("Blood avenger: the player ran away without looking back, he cut him off ahead.");
            return true;
        }

        void BeginAway()
        {
            // Hides the body and waits 3–5 s; ClimaxTick then calls Reappear.
            HideBody();
            _phase = Phase.Away;
            _awayUntil = Time.time + UnityEngine.Random.Range(3f, 5f);
            Plugin.Log.LogInfo("Blood avenger: strike " + _strikesDone.ToString() + " of " + _strikesPlanned.ToString() + " done, he vanishes and will hunt again.");
        }

        void Reappear()
        {
            Vector3 spawn;
            string error = "no player";
            // Returns in a nearer, tighter band (70% of the minimum to 80% of the maximum spawn
            // distance); without a spot, player or camera the hunt ends in Gone.
            if (_root == null || _local == null || _cam == null || !FindSpawn(_local, _cam, out spawn, out error, 0.7f, 0.8f))
            {
                Plugin.Log.LogInfo("Blood avenger: could not return (" + error + "), the hunt is over.");
                _phase = Phase.Gone;
                return;
            }

            Vector3 player = _local.transform.position;
            _pos = spawn;
            _corners = null;
            _nextRepath = 0f;
            _speedNow = 0f;
            _moved = 0f;
            _pathFail = 0f;
            // Resets the clocks and timers of a fresh spawn so the idle stand, fade-ins, body show
            // and first voices replay; the planned and done strike counts carry over.
            _age = 0f;
            _bodyOn = false;
            _strikeT = -1f;
            _phase = Phase.Chase;
            _light = 1f;
            _aggro = false;
            _unseenFor = 0f;
            _nextAggro = 0f;
            _flkActive = false;
            _beamGlitch = 1f;
            _nextFlk = Time.time + IdleSeconds + UnityEngine.Random.Range(2f, 4.5f);
            _nextVoice = Time.time + IdleSeconds + UnityEngine.Random.Range(5f, 9f);
            _nextTeleport = Time.time + 6f;
            _nextSight = 0f;
            _crawl = 0f;
            _neck = 0f;
            _litFor = 0f;
            // Later hunts crawl with a 60% chance.
            _crawlWanted = Plugin.AvengerCrawl.Value && UnityEngine.Random.value < 0.6f;
            _nextIdleVoice = 0f;

            Vector3 toPlayer = player - _pos;
            toPlayer.y = 0f;
            if (toPlayer.sqrMagnitude > 0.01f)
            {
                _moveDir = toPlayer.normalized;
                _yaw = Mathf.Atan2(toPlayer.x, toPlayer.z) * Mathf.Rad2Deg;
            }
            _root.position = _pos;
            _root.rotation = Quaternion.Euler(0f, _yaw, 0f);
            // Face, eyes and chains are switched back on and reset; the body renderers wait for
            // UpdateBody at 0.7 s.
            if (_face != null) _face.enabled = true;
            SetEyes(true);
            ResetRopes();
            Burst(14, 1f);
            PlayAppear();
            Plugin.Log.LogInfo("Blood avenger: back, " + _spawnInfo + "; strike " + (_strikesDone + 1).ToString() + " of "
                               + _strikesPlanned.ToString() + " to come" + (_crawlWanted ? " (crawling on all fours)." : "."));
        }

        void Vanish()
        {
            // Gone keeps the timeline running so ClimaxTick can fade the light and raise Finished.
            HideBody();
            _phase = Phase.Gone;
            Plugin.Log.LogInfo("Blood avenger: dissolved into smoke.");
        }

        void HideBody()
        {
            // A large smoke burst covers the disappearance; renderers, face, eyes and breath loop
            // all go off.
            Burst(34, 1.4f);
            for (int i = 0; i < _bodyRenderers.Count; i++)
                if (_bodyRenderers[i] != null) _bodyRenderers[i].enabled = false;
            if (_rig != null)
            {
                foreach (Renderer r in _rig.Renderers)
                    if (r != null) r.enabled = false;
            }
            _bodyOn = false;
            if (_face != null) _face.enabled = false;
            SetEyes(false);
            if (_hum != null) _hum.volume = 0f;
            TestSounds.Play3D(TestSounds.Thud, _pos + Vector3.up * 0.2f, V3(0.5f), 0.45f, 500f, 25f);
        }

        // ---- body animation ----

        void UpdateBody(float dt, Vector3 toPlayer, Transform cam)
        {
            // The body shows 0.7 s after appearing, with a burst of smoke; this is the only place
            // that switches it on.
            bool show = _age > 0.7f;
            if (show != _bodyOn)
            {
                _bodyOn = show;
                for (int i = 0; i < _bodyRenderers.Count; i++)
                    if (_bodyRenderers[i] != null) _bodyRenderers[i].enabled = show;
                if (_rig != null)
                {
                    foreach (Renderer r in _rig.Renderers)
                        if (r != null) r.enabled = show;
                }
                if (show) Burst(16, 1f);
            }

            // He faces the player while he has line of sight or during the climax, otherwise his
            // travel direction, turning at most 240° per second; a rig reporting HoldsBody keeps
            // the yaw outside the climax.
            Vector3 face = _hasLos || _phase == Phase.Climax ? toPlayer : _moveDir;
            face.y = 0f;
            bool rigTurns = _rig != null && _rig.HoldsBody && _phase != Phase.Climax;
            if (face.sqrMagnitude > 0.01f && !rigTurns)
            {
                float want = Mathf.Atan2(face.x, face.z) * Mathf.Rad2Deg;
                _yaw = Mathf.MoveTowardsAngle(_yaw, want, 240f * dt);
            }
            _root.position = _pos;
            _root.rotation = Quaternion.Euler(0f, _yaw, 0f);

            // With a rig the pose is left to it, so the ropes, eyes and face below are not
            // updated.
            if (_rig != null)
            {
                _rig.Tick(_speedNow, _lit && _speedNow < 0.3f, _age < IdleSeconds);
                return;
            }

            bool glare = _lit && _speedNow < 0.3f;
            // Threat rises while he is lit and nearly still, at 3.5 per second.
            _threat = Mathf.MoveTowards(_threat, glare ? 1f : 0f, 3.5f * dt);
            // He rises from a crouch between 0.7 and 1.8 s of age.
            float rise = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((_age - 0.7f) / 1.1f));
            float crouch = 1f - rise;
            bool crawlNow = _crawlWanted && _phase == Phase.Chase && _age > 1.6f;
            // Crawling blends in at 1.6 per second after 1.6 s of age during the chase, and out at
            // 4 per second otherwise.
            _crawl = Mathf.MoveTowards(_crawl, crawlNow ? 1f : 0f, (crawlNow ? 1.6f : 4f) * dt);
            float crawl = Mathf.SmoothStep(0f, 1f, _crawl);

            // a long stare twists his neck to one side
            _litFor = glare ? _litFor + dt : 0f;
            // After 1.3 s of glare the neck twists to a random side at 8 per second; it relaxes at
            // 2.2.
            bool twist = _litFor > 1.3f;
            if (twist && _neck <= 0.001f) _neckSide = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            _neck = Mathf.MoveTowards(_neck, twist ? 1f : 0f, (twist ? 8f : 2.2f) * dt);

            // Spasms of 0.12–0.3 s come every 3.5–8 s, suppressed during a strike.
            if (Time.time >= _nextSpasm)
            {
                _nextSpasm = Time.time + UnityEngine.Random.Range(3.5f, 8f);
                _spasmUntil = Time.time + UnityEngine.Random.Range(0.12f, 0.3f);
            }
            bool spasm = Time.time < _spasmUntil && _strikeT < 0f;
            // The scream pose holds while a voice or climax sound keeps it, and during the first
            // 0.7 s of a strike.
            bool screaming = Time.time < _screamUntil || _strikeT >= 0f && _strikeT < 0.7f;
            _scream = Mathf.MoveTowards(_scream, screaming ? 1f : 0f, (screaming ? 10f : 3.5f) * dt);

            // legs
            float gait = Mathf.Clamp01(_speedNow / 1.4f);
            // The gait phase advances by distance moved, 1.7 radians per metre walking up to 2.6
            // crawling, so the legs keep pace with real movement; the gait reaches full swing at
            // 1.4 m/s.
            _walk += _moved * Mathf.Lerp(1.7f, 2.6f, crawl);
            float swing = Mathf.Sin(_walk) * gait;
            float liftL = Mathf.Clamp01(-Mathf.Cos(_walk)) * gait;
            float liftR = Mathf.Clamp01(Mathf.Cos(_walk)) * gait;
            // Hips drop 0.33 in the crouch and to 0.42 when crawling, pulled back 0.25.
            float hipY = Mathf.Lerp(1.12f - 0.33f * crouch, 0.42f, crawl);
            float hipZ = Mathf.Lerp(0f, -0.25f, crawl);
            _legL.localPosition = new Vector3(-0.11f, hipY, hipZ);
            _legR.localPosition = new Vector3(0.11f, hipY, hipZ);
            // Upright, the thighs swing with the gait and each knee bends as its foot lifts;
            // crawling, both thighs sit near −75° and the knees fold near 128°.
            float thighL = Mathf.Lerp(swing * 34f - crouch * 40f, -75f + swing * 22f, crawl);
            float thighR = Mathf.Lerp(-swing * 21f + 4f * gait - crouch * 40f, -75f - swing * 22f, crawl);
            float kneeL = Mathf.Lerp(10f + liftL * 50f + crouch * 80f, 128f - liftL * 30f, crawl);
            float kneeR = Mathf.Lerp(8f + liftR * 26f + crouch * 80f, 128f - liftR * 30f, crawl);
            _legL.localRotation = Quaternion.Euler(thighL, 0f, -crawl * 16f);
            _legR.localRotation = Quaternion.Euler(thighR, 0f, crawl * 16f);
            _kneeL.localRotation = Quaternion.Euler(kneeL, 0f, 0f);
            _kneeR.localRotation = Quaternion.Euler(kneeR, 0f, 0f);

            // torso lean, including the lunge of a strike
            float strikeLean = 0f;
            if (_strikeT >= 0f)
            {
                if (_strikeT < StrikeWind) strikeLean = Mathf.Lerp(0f, -14f, _strikeT / StrikeWind);
                else strikeLean = Mathf.Lerp(-14f, 34f, Mathf.Clamp01((_strikeT - StrikeWind) / StrikeSwing))
                                  * (1f - Mathf.Clamp01((_strikeT - StrikeWind - StrikeSwing) / 0.5f));
            }
            // Lean grows with speed (up to 16° at 6 m/s), with the crouch and with the strike
            // lunge, and becomes 78° on all fours.
            float lean = Mathf.Lerp(9f + Mathf.Clamp01(_speedNow / 6f) * 16f + crouch * 52f + strikeLean, 78f, crawl);

            // arms
            float spread = 7f + _threat * 11f;
            // Arms swing against the legs, spread wider with threat and fold in the crouch;
            // crawling blends them to a fixed reach with an alternating swing.
            float armL = -swing * 14f - 4f - _threat * 10f - crouch * 30f;
            float armR = swing * 14f - 4f - _threat * 10f - crouch * 30f;
            float reach = -228f;
            float pitchL = Mathf.Lerp(armL, reach - swing * 18f, crawl);
            float pitchR = Mathf.Lerp(armR, reach + swing * 18f, crawl);
            float rollL = Mathf.Lerp(-spread + Mathf.Sin(_clock * 1.3f) * 2f, -30f, crawl);
            float rollR = Mathf.Lerp(spread - Mathf.Sin(_clock * 1.1f) * 2f, 30f, crawl);
            if (spasm)
            {
                pitchL += (Mathf.PerlinNoise(_clock * 40f, 1.1f) - 0.5f) * 50f;
                pitchR += (Mathf.PerlinNoise(2.3f, _clock * 40f) - 0.5f) * 50f;
            }
            _armL.localRotation = Quaternion.Euler(pitchL, 0f, rollL);
            _armR.localRotation = Quaternion.Euler(pitchR, 0f, rollR);
            float bend = 14f + gait * 10f + _threat * 34f + crouch * 40f;
            _elbowL.localRotation = Quaternion.Euler(Mathf.Lerp(-bend, 130f - liftR * 24f, crawl), 0f, 0f);
            _elbowR.localRotation = Quaternion.Euler(Mathf.Lerp(-bend - Mathf.Sin(_clock * 1.7f) * 3f, 130f - liftL * 24f, crawl), 0f, 0f);
            // The strike pose overwrites the arm rotations set above.
            if (_strikeT >= 0f && _armR != null && _armL != null && _elbowR != null && _elbowL != null) ApplyStrikePose();

            // fingers
            bool clench = _strikeT >= 0f && _strikeT < 0.5f;
            // Fingers clench during the first 0.5 s of a strike; otherwise they curl and twitch by
            // noise, more wildly in a spasm, and splay more with threat and scream.
            for (int i = 0; i < _fingers.Count; i++)
            {
                Transform finger = _fingers[i];
                if (finger == null) continue;
                Vector3 rest = _fingerBase[i];
                float twitch = (Mathf.PerlinNoise(_clock * (spasm ? 14f : 2.6f) + i * 1.7f, i * 0.37f) - 0.5f) * (spasm ? 70f : 30f);
                float curl = clench ? 6f : rest.x - 26f * _threat + twitch - 18f * crawl;
                float splay = rest.z * (1f + 0.9f * _threat + 0.6f * _scream + (clench ? 0.8f : 0f));
                finger.localRotation = Quaternion.Euler(curl, 0f, splay);
            }

            // trembling, breathing and walk bob
            float shake = glare ? 0.09f : _seen && _speedNow > 0.3f ? 0.07f : 0.02f;
            // Trembling is 0.02 at rest, 0.07 while moving watched, 0.09 in glare and 0.22 in a
            // spasm.
            if (spasm) shake = 0.22f;
            float jitterX = (Mathf.PerlinNoise(_clock * 28f, 0.3f) - 0.5f) * shake;
            float jitterZ = (Mathf.PerlinNoise(0.8f, _clock * 28f) - 0.5f) * shake;
            float bob = Mathf.Abs(Mathf.Sin(_walk)) * 0.04f * gait;
            float breath = Mathf.Sin(_clock * (glare ? 5.5f : 2.2f));
            // Breathing swells the torso up to 3.5% wide and 7% deep, faster in glare.
            _torso.localScale = new Vector3(1f + 0.035f * breath, 1f, 1f + 0.07f * breath);
            float sway = Mathf.Sin(_walk) * 7f * gait * (1f - crawl);
            _torso.localPosition = new Vector3(jitterX, hipY + 0.03f + bob, hipZ + jitterZ);
            _torso.localRotation = Quaternion.Euler(lean, spasm ? (Mathf.PerlinNoise(_clock * 30f, 7.7f) - 0.5f) * 30f : 0f,
                                                    Mathf.Sin(_clock * 0.9f) * 3f + sway);

            // rags
            float drag = Mathf.Clamp01(_speedNow / 6f) * 30f;
            // Rags swing back by up to 30° times their drag factor with speed and flutter on their
            // own phase; world rags are composed from the figure's yaw and jerk during spasms.
            for (int i = 0; i < _rags.Count; i++)
            {
                Rag rag = _rags[i];
                if (rag.T == null) continue;
                float flutter = Mathf.Sin(_clock * (1.4f + 0.35f * rag.Phase) + rag.Phase * 5f) * (3f + _speedNow * 1.3f);
                float turn = Mathf.Sin(_clock * 1.1f + rag.Phase * 3f) * 3f;
                if (rag.World)
                    rag.T.rotation = Quaternion.Euler(0f, _yaw, 0f) * Quaternion.Euler(drag * rag.Drag, 0f, 0f)
                                     * Quaternion.Euler(rag.BaseX + flutter, rag.Yaw, turn + (spasm ? (Mathf.PerlinNoise(_clock * 30f, rag.Phase) - 0.5f) * 40f : 0f));
                else
                    rag.T.localRotation = Quaternion.Euler(drag * rag.Drag, 0f, 0f) * Quaternion.Euler(rag.BaseX + flutter, rag.Yaw, turn);
            }

            // head, with short glitchy jerks
            if (Time.time >= _nextGlitch)
            {
                // Head jerks of 0.07–0.2 s every 1.2–3.8 s add a random tilt.
                _nextGlitch = Time.time + UnityEngine.Random.Range(1.2f, 3.8f);
                _glitchUntil = Time.time + UnityEngine.Random.Range(0.07f, 0.2f);
                _glitchTilt = new Vector3(UnityEngine.Random.Range(-18f, 18f), UnityEngine.Random.Range(-40f, 40f), UnityEngine.Random.Range(-30f, 30f));
            }
            // The head counters part of the lean, tips back as the mouth opens and twists up to
            // 64° with the neck.
            Vector3 headEuler = new Vector3(
                Mathf.Lerp(-lean * 0.6f, -lean - 8f, crawl) + Mathf.Sin(_clock * 0.5f) * 4f - _scream * 14f,
                Mathf.Sin(_clock * 0.37f) * 8f,
                10f + Mathf.Sin(_clock * 0.7f) * 4f + _neck * 64f * _neckSide);
            if (Time.time < _glitchUntil) headEuler += _glitchTilt;
            _head.localRotation = Quaternion.Euler(headEuler);

            // jaw
            if (_jaw != null)
            {
                float mutter = (Mathf.PerlinNoise(_clock * 9f, 5.5f) - 0.5f) * 0.012f * (1f + _threat * 2f);
                // The model jaw rotates open, 36° more at a full scream, with chatter; the classic
                // jaw instead drops and stretches.
                if (_ram)
                {
                    _jaw.localPosition = _jawRest;
                    float chatter = Time.time < _chatterUntil ? Mathf.Abs(Mathf.Sin(_clock * 48f)) * 9f : 0f;
                    _jaw.localRotation = Quaternion.Euler(5f + 36f * _scream + mutter * 500f + chatter, 0f, 0f);
                }
                else
                {
                    float chatter = Time.time < _chatterUntil ? Mathf.Abs(Mathf.Sin(_clock * 48f)) * 0.02f : 0f;
                    _jaw.localPosition = new Vector3(0f, -0.11f * _scream + mutter - chatter, 0.01f * _scream);
                    _jaw.localScale = new Vector3(1f - 0.12f * _scream, 1f + 0.8f * _scream, 1f);
                }
            }

            // Ropes and face run last so they use this frame's pose.
            UpdateRopes(dt);
            UpdateFace(cam);
        }

        void UpdateFace(Transform cam)
        {
            // The model shows eyes instead of the face sprite.
            if (_ram) { UpdateEyes(cam); return; }
            if (_face == null) return;
            float fadeIn = Mathf.Clamp01(_age / 0.9f);
            float facing = 1f;
            Vector3 toCam = cam.position - _face.transform.position;
            // The face shows only while the head faces the camera: a dot of 0.05 or less hides it,
            // 0.35 or more shows it fully.
            if (toCam.sqrMagnitude > 0.01f) facing = Mathf.Clamp01((Vector3.Dot(_head.forward, toCam.normalized) - 0.05f) / 0.3f);
            float flicker = 0.88f + 0.12f * Mathf.Sin(_clock * 6f);
            float glitch = Mathf.Lerp(0.25f, 1f, _beamGlitch);
            float hidden = Time.time < _faceHideUntil ? 0f : 1f;
            // Swaps to the scream sprite past a 0.45 scream and scales up to 10% larger.
            Sprite sprite = _scream > 0.45f && _faceScreamSprite != null ? _faceScreamSprite : _faceSprite;
            if (_face.sprite != sprite) _face.sprite = sprite;
            _face.transform.localScale = Vector3.one * (0.72f + 0.1f * _scream);
            _face.color = new Color(1f, 1f, 1f, fadeIn * facing * Mathf.Lerp(flicker, 1f, _scream) * glitch * hidden);
        }

        // ---- smoke ----

        void Emit(Vector3 position, Vector3 velocity, float life, float size0, float size1, float maxAlpha)
        {
            // Reuses the first idle puff from the pool; when all 40 are alive the new puff is
            // dropped.
            if (!Plugin.AvengerSmoke.Value) return;
            for (int i = 0; i < _puffs.Count; i++)
            {
                Puff puff = _puffs[i];
                if (puff.Alive) continue;
                puff.Alive = true;
                puff.Age = 0f;
                puff.Life = life;
                puff.Velocity = velocity;
                puff.Size0 = size0;
                puff.Size1 = size1;
                puff.MaxAlpha = maxAlpha;
                puff.Roll = UnityEngine.Random.Range(0f, 360f);
                puff.Spin = UnityEngine.Random.Range(-35f, 35f);
                puff.T.position = position;
                puff.R.color = new Color(1f, 1f, 1f, 0f);
                puff.T.gameObject.SetActive(true);
                return;
            }
        }

        void EmitBody()
        {
            // Rises from random points along the body and drifts backward against his motion by
            // 0.22 of his speed.
            Vector3 at = _pos + new Vector3(UnityEngine.Random.Range(-0.22f, 0.22f), UnityEngine.Random.Range(0.25f, 2.5f) * _scale, UnityEngine.Random.Range(-0.22f, 0.22f));
            Vector3 velocity = new Vector3(UnityEngine.Random.Range(-0.25f, 0.25f), UnityEngine.Random.Range(0.35f, 0.9f), UnityEngine.Random.Range(-0.25f, 0.25f))
                               - _moveDir * (_speedNow * 0.22f);
            Emit(at, velocity, UnityEngine.Random.Range(1.3f, 2.4f), UnityEngine.Random.Range(0.3f, 0.45f), UnityEngine.Random.Range(0.9f, 1.3f), 0.5f);
        }

        void Burst(int count, float power)
        {
            // Spreads puffs outward with an upward bias: vertical speed is folded positive and
            // lifted by 0.3.
            if (_root == null) return;
            for (int i = 0; i < count; i++)
            {
                Vector3 at = _pos + new Vector3(UnityEngine.Random.Range(-0.35f, 0.35f), UnityEngine.Random.Range(0.1f, 2.6f) * _scale, UnityEngine.Random.Range(-0.35f, 0.35f));
                Vector3 velocity = UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(0.4f, 1.6f) * power;
                velocity.y = Mathf.Abs(velocity.y) * 0.6f + 0.3f;
                Emit(at, velocity, UnityEngine.Random.Range(1.4f, 2.8f), UnityEngine.Random.Range(0.4f, 0.7f), UnityEngine.Random.Range(1.2f, 1.9f), 0.6f);
            }
        }

        void UpdateSmoke(float dt, Transform cam)
        {
            // Emits 15 puffs per second at rest and up to 29 at 6 m/s while the body shows; the
            // carry-over is capped at 4 so one long frame does not dump the pool.
            if (_smokeRoot == null) return;
            if (_phase != Phase.Gone && _bodyOn)
            {
                float rate = 15f + Mathf.Clamp01(_speedNow / 6f) * 14f;
                _emit = Mathf.Min(_emit + rate * dt, 4f);
                while (_emit >= 1f)
                {
                    _emit--;
                    EmitBody();
                }
            }

            for (int i = 0; i < _puffs.Count; i++)
            {
                Puff puff = _puffs[i];
                if (!puff.Alive) continue;
                puff.Age += dt;
                if (puff.Age >= puff.Life)
                {
                    puff.Alive = false;
                    puff.T.gameObject.SetActive(false);
                    continue;
                }
                float k = puff.Age / puff.Life;
                // Velocity loses 60% per second; size grows fast early by square-root easing;
                // alpha fades in over 0.18 s and then falls as (1 − k)^1.4.
                puff.Velocity *= Mathf.Max(0f, 1f - 0.6f * dt);
                puff.T.position += puff.Velocity * dt;
                puff.Roll += puff.Spin * dt;
                float size = Mathf.Lerp(puff.Size0, puff.Size1, Mathf.Sqrt(k));
                puff.T.localScale = new Vector3(size, size, size);
                // Puffs face the camera with their own spin.
                puff.T.rotation = cam.rotation * Quaternion.Euler(0f, 0f, puff.Roll);
                float alpha = puff.MaxAlpha * Mathf.Clamp01(puff.Age / 0.18f) * Mathf.Pow(1f - k, 1.4f);
                puff.R.color = new Color(1f, 1f, 1f, alpha);
            }
        }

        // ---- voices and sounds ----

        void PlayAppear()
        {
            // Each appearance plays a crackle and a music hit; the first distant roar comes from a
            // random point 25–40 m from the player, later ones from the figure.
            TestSounds.Play2D(RedLightAudio.Crackle, V2(0.6f), 0.55f);
            TestSounds.Play2D(AvengerMusic.Hit, MusicV(0.8f), 0.85f);
            _appearCount++;
            if (DistantRoars())
            {
                AudioClip distant = AvengerSoundPack.Distant;
                if (distant != null && _appearCount == 1) PlayDistantRoar(distant);
                else if (distant != null)
                    TestSounds.Play3D(distant, _pos + Vector3.up * 1.6f, V3(0.8f * Plugin.AvengerDistantRoarVolume.Value), UnityEngine.Random.Range(0.85f, 1f), 0f, 70f);
            }
            // With voices on and the Full clip loaded no growl plays here; otherwise a random
            // growl from the sound bank or, failing that, a low bang.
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
        /// Raspy and pack voices exclude each other: Raspy is false whenever the pack is enabled
        /// and ready.
        /// </summary>
        static bool Raspy() { return Plugin.AvengerRaspyVoice.Value && !Pack(); }

        static bool Pack() { return Plugin.AvengerPackSounds.Value && AvengerSoundPack.Ready; }

        static bool DistantRoars()
        {
            // Needs the setting, a positive volume and a ready sound pack.
            return Plugin.AvengerDistantRoars.Value && Plugin.AvengerDistantRoarVolume.Value > 0f && AvengerSoundPack.Ready;
        }

        void PlayDistantRoar(AudioClip clip)
        {
            if (clip == null || _local == null) return;
            // Places the roar 25–40 m from the player in a random direction, 1.5 m up, audible to
            // 75 m.
            Vector3 dir = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
            Vector3 at = _local.transform.position + dir * UnityEngine.Random.Range(25f, 40f) + Vector3.up * 1.5f;
            TestSounds.Play3D(clip, at, V3(0.9f * Plugin.AvengerDistantRoarVolume.Value), UnityEngine.Random.Range(0.85f, 1f), 0f, 75f);
        }

        static AudioClip PickPeriodicVoice(float flatDist)
        {
            // Without the raspy set only a growl (60%) or a shriek plays. Raspy picks from a far
            // table beyond 10 m and a close one within; for example a roll of 0.5 far gives
            // Chuckle. A missing clip falls back to Growl.
            if (Pack()) return PickPackVoice(flatDist);
            if (!Raspy() || AvengerVoiceClips.Rasp == null)
                return UnityEngine.Random.value < 0.6f ? AvengerVoiceClips.Growl : AvengerVoiceClips.Shriek;

            float roll = UnityEngine.Random.value;
            AudioClip clip;
            if (flatDist > 10f)
            {
                if (roll < 0.2f) clip = AvengerVoiceClips.RaspLong;
                else if (roll < 0.32f) clip = AvengerVoiceClips.Mutter;
                else if (roll < 0.42f) clip = AvengerVoiceClips.Gurgle;
                else if (roll < 0.52f) clip = AvengerVoiceClips.Chuckle;
                else if (roll < 0.62f) clip = AvengerVoiceClips.Roar;
                else if (roll < 0.68f) clip = AvengerVoiceClips.DemonRoar;
                else if (roll < 0.73f) clip = AvengerVoiceClips.ReverseScream;
                else if (roll < 0.81f) clip = AvengerVoiceClips.Rasp;
                else if (roll < 0.91f) clip = AvengerVoiceClips.Growl;
                else clip = AvengerVoiceClips.Shriek;
            }
            else
            {
                if (roll < 0.16f) clip = AvengerVoiceClips.Hiss;
                else if (roll < 0.32f) clip = AvengerVoiceClips.Rasp;
                else if (roll < 0.44f) clip = AvengerVoiceClips.Chuckle;
                else if (roll < 0.56f) clip = AvengerVoiceClips.RoarStutter;
                else if (roll < 0.64f) clip = AvengerVoiceClips.Roar;
                else if (roll < 0.71f) clip = AvengerVoiceClips.Mutter;
                else if (roll < 0.76f) clip = AvengerVoiceClips.Gurgle;
                else if (roll < 0.8f) clip = AvengerVoiceClips.ReverseScream;
                else if (roll < 0.9f) clip = AvengerVoiceClips.Growl;
                else clip = AvengerVoiceClips.Shriek;
            }
            return clip != null ? clip : AvengerVoiceClips.Growl;
        }

        static AudioClip PickPackVoice(float flatDist)
        {
            // Pack tables lean on roars far away and snarls close; a roll of 0.3 far gives Growl.
            // Missing clips fall back to the pack roar, then to the growl voice clip.
            float roll = UnityEngine.Random.value;
            AudioClip clip;
            if (flatDist > 10f)
            {
                if (roll < 0.3f) clip = AvengerSoundPack.Roar;
                else if (roll < 0.45f) clip = AvengerSoundPack.Growl;
                else if (roll < 0.56f) clip = AvengerSoundPack.Click;
                else if (roll < 0.66f) clip = AvengerSoundPack.Mutter;
                else if (roll < 0.74f) clip = AvengerSoundPack.Laugh;
                else if (roll < 0.83f) clip = AvengerSoundPack.Reverse;
                else clip = AvengerSoundPack.Snarl;
            }
            else
            {
                if (roll < 0.24f) clip = AvengerSoundPack.Snarl;
                else if (roll < 0.44f) clip = AvengerSoundPack.Roar;
                else if (roll < 0.58f) clip = AvengerSoundPack.Click;
                else if (roll < 0.68f) clip = AvengerSoundPack.Breath;
                else if (roll < 0.76f) clip = AvengerSoundPack.Laugh;
                else if (roll < 0.82f) clip = AvengerSoundPack.Mutter;
                else if (roll < 0.89f) clip = AvengerSoundPack.Reverse;
                else clip = AvengerSoundPack.Growl;
            }
            if (clip == null) clip = AvengerSoundPack.Roar;
            return clip != null ? clip : AvengerVoiceClips.Growl;
        }

        // Random distortion, chorus or high-pass on a raspy voice.
        static void Flavor(AudioSource src)
        {
            // Only raspy non-pack voices are changed. The roll splits 40% untouched, 15%
            // distortion, 15% chorus and 30% high-pass, each filter added to the playing source's
            // object; errors are ignored.
            if (src == null || !Raspy()) return;
            if (AvengerSoundPack.Owns(src.clip)) return;
            try
            {
                GameObject go = src.gameObject;
                float roll = UnityEngine.Random.value;
                if (roll < 0.4f) return;
                if (roll < 0.55f)
                {
                    go.AddComponent<AudioDistortionFilter>().distortionLevel = UnityEngine.Random.Range(0.35f, 0.75f);
                }
                else if (roll < 0.7f)
                {
                    AudioChorusFilter chorus = go.AddComponent<AudioChorusFilter>();
                    chorus.dryMix = 0.6f;
                    chorus.wetMix1 = 0.5f;
                    chorus.wetMix2 = 0.5f;
                    chorus.wetMix3 = 0.4f;
                    chorus.delay = UnityEngine.Random.Range(20f, 45f);
                    chorus.rate = UnityEngine.Random.Range(0.4f, 1.6f);
                    chorus.depth = UnityEngine.Random.Range(0.1f, 0.35f);
                }
                else
                {
                    go.AddComponent<AudioHighPassFilter>().cutoffFrequency = UnityEngine.Random.Range(500f, 1100f);
                }
            }
            catch (Exception)
            {
            }
        }

        void PlayChatter()
        {
            // The jaw chatters for exactly the clip's length.
            AudioClip clip = AvengerVoiceClips.Chatter;
            if (clip == null) return;
            _chatterUntil = Time.time + clip.length;
            TestSounds.Play3D(clip, _pos + Vector3.up * (2.2f * _scale), V3(0.55f), UnityEngine.Random.Range(0.9f, 1.1f), 0f, 24f);
        }

        void PlayVoice(AudioClip clip, float volume, float pitch, float lowPassHz)
        {
            // The scream pose is held 1.5 s even when voices are off or the clip is missing, so
            // the face still reacts.
            _screamUntil = Time.time + 1.5f;
            if (!Plugin.AvengerVoiceEnabled.Value || clip == null) return;
            // In pack mode only pack clips play.
            if (Pack() && !AvengerSoundPack.Owns(clip)) return;
            if (AvengerSoundPack.Owns(clip))
            {
                // Pack clips never play above normal pitch, get 1.5× volume and a low-pass floor
                // of 3500 Hz; a cutoff of 0 stays 0.
                pitch = Mathf.Min(pitch, 1f) * UnityEngine.Random.Range(0.9f, 1.04f);
                volume *= 1.5f;
                if (lowPassHz > 0f) lowPassHz = Mathf.Max(lowPassHz, 3500f);
            }
            else if (Raspy())
            {
                // Raspy clips get a random pitch factor of 0.88–1.14.
                pitch *= UnityEngine.Random.Range(0.88f, 1.14f);
            }
            // Plays 1.9 m up on the figure, audible to 55 m.
            Flavor(TestSounds.Play3D(clip, _pos + Vector3.up * (1.9f * _scale), V3(volume * Plugin.AvengerVoiceVolume.Value), pitch, lowPassHz, 55f));
        }

        // Plays a voice behind the player instead of at the figure.
        bool PlayDecoy(AudioClip clip, float close)
        {
            // Needs voices, a clip, a player and a camera; in pack mode only pack clips.
            if (!Plugin.AvengerVoiceEnabled.Value || clip == null || _local == null || _cam == null) return false;
            if (Pack() && !AvengerSoundPack.Owns(clip)) return false;
            Vector3 look = _cam.forward;
            look.y = 0f;
            if (look.sqrMagnitude < 0.01f) return false;
            look.Normalize();
            // Placed 3.5–7 m from the player at 115–245° from the view, so behind, 1.7 m up.
            Vector3 at = _local.transform.position + Quaternion.Euler(0f, UnityEngine.Random.Range(115f, 245f), 0f) * look * UnityEngine.Random.Range(3.5f, 7f) + Vector3.up * 1.7f;
            float pitch = AvengerSoundPack.Owns(clip) ? UnityEngine.Random.Range(0.82f, 0.98f) : UnityEngine.Random.Range(0.8f, 0.98f);
            Flavor(TestSounds.Play3D(clip, at, V3(Mathf.Lerp(0.35f, 0.7f, close) * Plugin.AvengerVoiceVolume.Value), pitch, 2600f, 32f));
            // Logged once per instance.
            if (!_decoyLogged)
            {
                _decoyLogged = true;
                Plugin.Log.LogInfo("Blood avenger: decoy voice behind the player (he is " + Mathf.Sqrt(FlatSqr(_pos - _local.transform.position)).ToString("F0") + " m away).");
            }
            return true;
        }

        void UpdateDistantRoars()
        {
            // Plays every 20–35 s during the chase and while away.
            if (!DistantRoars() || _local == null) return;
            if (_phase != Phase.Chase && _phase != Phase.Away) return;
            if (Time.time < _nextDistant) return;
            _nextDistant = Time.time + UnityEngine.Random.Range(20f, 35f);
            PlayDistantRoar(AvengerSoundPack.Distant);
        }

        void UpdateAudio(float dt, float flatDist)
        {
            // Music follows closeness (0 at 26 m, 1 at 0 m) from 0.55 far to 1 near, so 13 m gives
            // 0.775. In the climax it drops to 0.04 in the dark and 0.4 after; glitches duck it to
            // as low as 35%.
            if (_music != null)
            {
                float close = Mathf.Clamp01(1f - flatDist / 26f);
                float target;
                if (_phase == Phase.Chase) target = Mathf.Lerp(0.55f, 1f, close);
                else if (_phase == Phase.Climax) target = _climaxT < DarkEnd ? 0.04f : 0.4f;
                else target = 0f;
                if (_flkActive) target *= Mathf.Lerp(0.35f, 1f, _beamGlitch);
                // Fades in over 2.5 s of age; it rises at 0.6 per second and falls at 1.2, or
                // moves at 6 during the climax.
                float fadeIn = Mathf.Clamp01(_age / 2.5f);
                float rate = _phase == Phase.Climax ? 6f : target > _musicLevel ? 0.6f : 1.2f;
                _musicLevel = Mathf.MoveTowards(_musicLevel, target * fadeIn, rate * dt);
                _music.volume = MusicV(_musicLevel);
                // Pitch rises from 0.94 to 1.06 as he nears.
                _music.pitch = Mathf.Lerp(0.94f, 1.06f, close);
            }

            UpdateDistantRoars();

            // The breath loop runs from 0.25 far to 0.85 at 0 m over the 24 m beam range, 0.75 in
            // the climax, with a slow pitch drift.
            if (_hum != null && _phase != Phase.Gone && _phase != Phase.Away)
            {
                float close = Mathf.Clamp01(1f - flatDist / BeamRange);
                float level = 0.25f + 0.6f * close;
                if (_phase == Phase.Climax) level = 0.75f;
                _hum.volume = Mathf.Clamp01(level * Plugin.AvengerVolume.Value * Plugin.Volume.Value);
                _hum.pitch = 0.92f + 0.1f * Mathf.Sin(_clock * 0.6f);
            }

            // periodic voice while he hunts
            if (_phase == Phase.Chase && _aggro && _age > IdleSeconds && !_lit && Time.time >= _nextVoice)
            {
                // Periodic voices need aggro, the idle over and no light on him; spacing is the
                // configured range with floors of 3 and 4 s, stretched for pack clips so they do
                // not overlap.
                float min = Mathf.Min(Plugin.AvengerVoiceMin.Value, Plugin.AvengerVoiceMax.Value);
                float max = Mathf.Max(Plugin.AvengerVoiceMin.Value, Plugin.AvengerVoiceMax.Value);
                _nextVoice = Time.time + UnityEngine.Random.Range(Mathf.Max(3f, min), Mathf.Max(4f, max));
                float close = Mathf.Clamp01(1f - flatDist / 26f);
                AudioClip clip = PickPeriodicVoice(flatDist);
                if (clip != null && AvengerSoundPack.Owns(clip))
                    _nextVoice = Mathf.Max(_nextVoice, Time.time + clip.length * 0.85f + UnityEngine.Random.Range(2f, 4.5f));
                // With decoys on, 30% of voices try to play behind the player; when that fails the
                // voice plays at the figure.
                if (!Plugin.AvengerDecoys.Value || !(UnityEngine.Random.value < 0.3f) || !PlayDecoy(clip, close))
                    PlayVoice(clip, Mathf.Lerp(0.4f, 0.85f, close), UnityEngine.Random.Range(0.86f, 1.05f), Mathf.Lerp(1800f, 9000f, close));
            }

            // growls while held in the beam
            if (Pack() && _phase == Phase.Chase && _lit && _bodyOn && Time.time >= _nextLitGrowl)
            {
                // The first lit frame only arms the timer; growls then repeat after each clip plus
                // 3–6 s.
                if (_nextLitGrowl <= 0f) _nextLitGrowl = Time.time + UnityEngine.Random.Range(1.5f, 3f);
                else
                {
                    AudioClip clip = UnityEngine.Random.value < 0.7f ? AvengerSoundPack.Growl : AvengerSoundPack.Breath;
                    float close = Mathf.Clamp01(1f - flatDist / 22f);
                    if (clip != null)
                    {
                        PlayVoice(clip, Mathf.Lerp(0.55f, 0.9f, close), UnityEngine.Random.Range(0.92f, 1f), 0f);
                        _nextLitGrowl = Time.time + clip.length * 0.9f + UnityEngine.Random.Range(3f, 6f);
                    }
                    else _nextLitGrowl = Time.time + 6f;
                }
            }

            // footsteps
            if (_phase == Phase.Chase && _moved > 0f && (_rig == null || !Plugin.AvengerFootsteps.Value))
            {
                // A thud and rattle every 1.7 m moved, unless a rig is present with footsteps
                // enabled.
                _stepAcc += _moved;
                if (_stepAcc >= 1.7f)
                {
                    _stepAcc = 0f;
                    TestSounds.Play3D(TestSounds.Thud, _pos + Vector3.up * 0.1f, V3(0.9f), UnityEngine.Random.Range(0.48f, 0.6f), 1400f, 34f);
                    PlayRattle(Mathf.Lerp(0.35f, 0.6f, Mathf.Clamp01(_speedNow / 5f)), UnityEngine.Random.Range(0.85f, 1.1f));
                }
            }

            // chain rattle while lit
            if (_phase == Phase.Chase && _lit && _bodyOn && _rig == null && Time.time >= _nextRattle)
            {
                // A quiet rattle, and sometimes jaw chatter, every 1.6–3.4 s while lit.
                _nextRattle = Time.time + UnityEngine.Random.Range(1.6f, 3.4f);
                PlayRattle(0.22f, UnityEngine.Random.Range(1.05f, 1.25f));
                if (Raspy() && UnityEngine.Random.value < 0.45f) PlayChatter();
            }

            // idle mutters before he notices the player
            if ((Raspy() || Pack()) && _phase == Phase.Chase && !_aggro && _age > IdleSeconds && !_lit && _bodyOn)
            {
                // Idle mutters before he notices the player: the first 3–6 s after the conditions
                // hold, then every 10–18 s.
                if (_nextIdleVoice <= 0f) _nextIdleVoice = Time.time + UnityEngine.Random.Range(3f, 6f);
                else if (Time.time >= _nextIdleVoice)
                {
                    _nextIdleVoice = Time.time + UnityEngine.Random.Range(10f, 18f);
                    float roll = UnityEngine.Random.value;
                    AudioClip clip = roll < 0.45f ? AvengerVoiceClips.RaspLong : roll < 0.8f ? AvengerVoiceClips.Mutter : AvengerVoiceClips.Gurgle;
                    if (Pack())
                        clip = roll < 0.28f ? AvengerSoundPack.Click : roll < 0.5f ? AvengerSoundPack.Mutter : roll < 0.72f ? AvengerSoundPack.Growl
                             : roll < 0.86f ? AvengerSoundPack.Laugh : AvengerSoundPack.Reverse;
                    float close = Mathf.Clamp01(1f - flatDist / 26f);
                    if (clip != null && AvengerSoundPack.Owns(clip))
                        _nextIdleVoice = Mathf.Max(_nextIdleVoice, Time.time + clip.length * 0.85f + UnityEngine.Random.Range(3f, 6f));
                    if (clip != null)
                        PlayVoice(clip, Mathf.Lerp(0.3f, 0.6f, close), UnityEngine.Random.Range(0.9f, 1.04f), Mathf.Lerp(1500f, 7000f, close));
                }
            }

            // heartbeat
            if (_phase == Phase.Chase && _age > IdleSeconds)
            {
                // The heartbeat interval falls from 1 s at 16 m to 0.45 s at 0 m, growing louder
                // and faster; in the dark of the climax it is a steady 0.42 s.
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

        public void Dispose()
        {
            // Destroys the three roots (body, smoke with music, screen) and this instance's
            // materials and rag meshes; static assets and cached loft meshes stay. Setting
            // Finished and nulling _root makes later Tick calls return at once.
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
            if (_screenRoot != null)
            {
                UnityEngine.Object.Destroy(_screenRoot);
                _screenRoot = null;
            }
            _vignette = null;
            _jumpFace = null;
            _vig = 0f;
            _jumpT = -1f;
            if (_ramMat != null)
            {
                UnityEngine.Object.Destroy(_ramMat);
                _ramMat = null;
            }
            if (_jumpMat != null)
            {
                UnityEngine.Object.Destroy(_jumpMat);
                _jumpMat = null;
            }
            _jumpHead = null;
            _jumpJaw = null;
            _jumpEyes.Clear();
            _eyes.Clear();
            _ropes.Clear();
            _ram = false;
            _puffs.Clear();
            _bodyRenderers.Clear();
            for (int i = 0; i < _ownMeshes.Count; i++)
                if (_ownMeshes[i] != null) UnityEngine.Object.Destroy(_ownMeshes[i]);
            _ownMeshes.Clear();
            _rags.Clear();
            _fingers.Clear();
            _fingerBase.Clear();
            _jaw = null;
            _near = 1f;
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

        // ---- generated textures and sounds ----

        static void EyeField(float nx, float ny, float cx, float cy, float degrees, ref float alpha, ref float hot,
                             float axisLong = 0.22f, float axisShort = 0.075f)
        {
            // Distance field for a rotated ellipse: u and v are coordinates along its long and
            // short axes, so r = 1 is its edge. Inside fills with a soft 0.2 edge, outside glows
            // with exponential falloff, and heat peaks at the centre; results merge by max.
            float rad = degrees * Mathf.Deg2Rad;
            float cos = Mathf.Cos(rad);
            float sin = Mathf.Sin(rad);
            float dx = nx - cx;
            float dy = ny - cy;
            float u = (dx * cos + dy * sin) / axisLong;
            float v = (-dx * sin + dy * cos) / axisShort;
            float r = Mathf.Sqrt(u * u + v * v);
            float fill = Mathf.Clamp01((1.05f - r) / 0.2f);
            float glow = Mathf.Exp(-Mathf.Max(0f, r - 1f) * 2.4f) * 0.55f;
            alpha = Mathf.Max(alpha, Mathf.Max(fill, glow));
            hot = Mathf.Max(hot, fill * Mathf.Clamp01(1.2f - r));
        }

        static void SmileField(float nx, float ny, ref float alpha, ref float hot)
        {
            // A curved band y = −0.5 + 0.3q with q = (|x| / 0.64)², thinning toward its ends and
            // absent past |x| = 0.64; |sin(30x)| cuts gaps between teeth.
            float ax = Mathf.Abs(nx);
            float q = ax / 0.64f * (ax / 0.64f);
            float curveY = -0.5f + 0.3f * q;
            float thickness = 0.085f * Mathf.Sqrt(Mathf.Max(0f, 1f - q)) + 0.006f;
            float off = Mathf.Abs(ny - curveY);
            float r = ax <= 0.64f ? off / thickness : 3f + (ax - 0.64f) * 6f;
            float fill = Mathf.Clamp01((1f - r) / 0.25f);
            float glow = ax <= 0.68f ? Mathf.Exp(-Mathf.Max(0f, off - thickness) * 18f) * 0.45f : 0f;
            float teeth = Mathf.Abs(Mathf.Sin(nx * 30f));
            fill *= Mathf.Clamp01((teeth - 0.1f) / 0.22f);
            alpha = Mathf.Max(alpha, Mathf.Max(fill, glow));
            hot = Mathf.Max(hot, fill * 0.5f);
        }

        static void DripField(float nx, float ny, float cx, float top, float length, float width, ref float alpha)
        {
            // A stream from top down to top − length that narrows by up to 60% and wiggles
            // slightly, with a round drop at its lower end.
            if (ny > top || ny < top - length) return;
            float k = (top - ny) / length;
            float w = width * (1f - 0.6f * k);
            float r = Mathf.Abs(nx - cx - Mathf.Sin(k * 5f) * 0.008f) / w;
            float stream = Mathf.Clamp01((1f - r) / 0.4f) * (0.85f - 0.25f * k);
            float dx = (nx - cx) / (width * 1.5f);
            float dy = (ny - (top - length)) / (width * 2.2f);
            float drop = Mathf.Clamp01((1f - Mathf.Sqrt(dx * dx + dy * dy)) / 0.4f) * 0.8f;
            alpha = Mathf.Max(alpha, Mathf.Max(stream, drop));
        }

        static void ScreamMouthField(float nx, float ny, ref float alpha, ref float hot)
        {
            // An ellipse 0.3 wide and 0.42 tall centred 0.4 below the middle; near its top and
            // bottom edges sawtooth teeth cut the fill down to 6%.
            float u = nx / 0.3f;
            float v = (ny + 0.4f) / 0.42f;
            float r = Mathf.Sqrt(u * u + v * v);
            float fill = Mathf.Clamp01((1f - r) / 0.14f);
            float glow = Mathf.Exp(-Mathf.Max(0f, r - 1f) * 7f) * 0.5f;
            if (r < 1f)
            {
                float edge = Mathf.Sqrt(Mathf.Max(0f, 1f - u * u));
                float upperTeeth = Mathf.PingPong(nx * 20f + 0.5f, 1f);
                float lowerTeeth = Mathf.PingPong(nx * 20f, 1f);
                bool upper = v > edge * (1f - 0.5f * upperTeeth);
                bool lower = v < -edge * (1f - 0.42f * lowerTeeth);
                if (upper || lower) fill *= 0.06f;
            }
            alpha = Mathf.Max(alpha, Mathf.Max(fill, glow));
            hot = Mathf.Max(hot, fill * Mathf.Clamp01(1.1f - r) * 0.9f);
        }

        static Sprite MakeFaceSprite(bool scream)
        {
            // Each pixel maps to −1..1 on both axes and collects alpha and heat from the feature
            // fields; heat blends dark red to bright orange. Row 0 is the bottom of the texture,
            // so positive y is up.
            Texture2D tex = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            Color[] pixels = new Color[128 * 128];
            Color dark = new Color(0.75f, 0.01f, 0.01f, 1f);
            Color bright = new Color(1f, 0.38f, 0.28f, 1f);
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    float nx = (x + 0.5f) / 128f * 2f - 1f;
                    float ny = (y + 0.5f) / 128f * 2f - 1f;
                    float alpha = 0f;
                    float hot = 0f;
                    if (scream)
                    {
                        EyeField(nx, ny, -0.37f, 0.36f, -8f, ref alpha, ref hot, 0.17f, 0.125f);
                        EyeField(nx, ny, 0.37f, 0.36f, 8f, ref alpha, ref hot, 0.17f, 0.125f);
                        ScreamMouthField(nx, ny, ref alpha, ref hot);
                        DripField(nx, ny, -0.42f, 0.26f, 0.62f, 0.03f, ref alpha);
                        DripField(nx, ny, 0.4f, 0.26f, 0.5f, 0.028f, ref alpha);
                    }
                    else
                    {
                        EyeField(nx, ny, -0.36f, 0.2f, -24f, ref alpha, ref hot, 0.22f, 0.075f);
                        EyeField(nx, ny, 0.36f, 0.2f, 24f, ref alpha, ref hot, 0.22f, 0.075f);
                        SmileField(nx, ny, ref alpha, ref hot);
                        DripField(nx, ny, -0.44f, 0.14f, 0.42f, 0.026f, ref alpha);
                        DripField(nx, ny, -0.3f, 0.13f, 0.24f, 0.02f, ref alpha);
                        DripField(nx, ny, 0.4f, 0.14f, 0.34f, 0.026f, ref alpha);
                        DripField(nx, ny, 0.27f, 0.13f, 0.52f, 0.02f, ref alpha);
                    }
                    Color c = Color.Lerp(dark, bright, Mathf.Clamp01(hot));
                    c.a = Mathf.Clamp01(alpha);
                    pixels[y * 128 + x] = c;
                }
            }
            tex.SetPixels(pixels);
            tex.Apply();
            tex.hideFlags = HideFlags.HideAndDontSave;
            // The pixels-per-unit value makes the sprite FaceWorldSize wide.
            Sprite sprite = Sprite.Create(tex, new Rect(0f, 0f, 128f, 128f), new Vector2(0.5f, 0.5f), 128f / FaceWorldSize);
            sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }

        static Sprite MakeEyeSprite(bool core)
        {
            // Core: a gaussian disc with a pale hot centre. Halo: a wider red glow forced to zero
            // between radius 0.85 and 1 so it ends inside the square.
            Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            Color[] pixels = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float nx = (x + 0.5f) / 64f * 2f - 1f;
                    float ny = (y + 0.5f) / 64f * 2f - 1f;
                    float r2 = nx * nx + ny * ny;
                    Color c;
                    if (core)
                    {
                        float body = Mathf.Exp(-r2 * 7f);
                        float center = Mathf.Exp(-r2 * 30f);
                        c = new Color(1f, Mathf.Lerp(0.06f, 0.85f, center), Mathf.Lerp(0.03f, 0.6f, center), Mathf.Clamp01(body * 1.25f));
                    }
                    else
                    {
                        float glow = Mathf.Exp(-r2 * 3.2f) * (1f - Mathf.Clamp01((Mathf.Sqrt(r2) - 0.85f) / 0.15f));
                        c = new Color(1f, 0.05f, 0.02f, glow * 0.8f);
                    }
                    pixels[y * 64 + x] = c;
                }
            }
            tex.SetPixels(pixels);
            tex.Apply();
            tex.hideFlags = HideFlags.HideAndDontSave;
            Sprite sprite = Sprite.Create(tex, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 64f);
            sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }

        // A short burst of metallic clinks, synthesized from a seed.
        static AudioClip MakeChainClip(int seed)
        {
            // 26460 samples at 44.1 kHz is 0.6 s; the seeded generator makes the same clip for the
            // same seed.
            int samples = 26460;
            float[] data = new float[samples];
            System.Random rng = new System.Random(seed);
            // Five to eight hits start in the first 0.42 s; each rings for up to 7350 samples,
            // about 0.17 s, with five decaying partials and a short click.
            int hits = 5 + rng.Next(4);
            float[] partials = new float[] { 1f, 1.59f, 2.41f, 3.68f, 0.31f };
            float[] decays = new float[] { 0.045f, 0.03f, 0.022f, 0.014f, 0.035f };
            float[] gains = new float[] { 0.5f, 0.35f, 0.25f, 0.15f, 0.45f };
            for (int h = 0; h < hits; h++)
            {
                int start = (int)(rng.NextDouble() * 0.42 * 44100d);
                float loudness = 0.35f + (float)rng.NextDouble() * 0.65f;
                float freq = 1500f + (float)rng.NextDouble() * 1300f;
                for (int i = start; i < samples && i < start + 7350; i++)
                {
                    float t = (i - start) / 44100f;
                    float tone = 0f;
                    for (int p = 0; p < partials.Length; p++)
                        tone += Mathf.Sin(6.2831855f * freq * partials[p] * t) * Mathf.Exp(-t / decays[p]) * gains[p];
                    float click = ((float)rng.NextDouble() * 2f - 1f) * Mathf.Exp(-t / 0.0025f) * 0.6f;
                    data[i] += (tone + click) * loudness;
                }
            }

            // Normalised so the loudest sample is 0.85, with a 2000-sample fade at the end; the
            // tiny starting peak avoids a division by zero on silence.
            float peak = 0.0001f;
            for (int i = 0; i < samples; i++) peak = Mathf.Max(peak, Mathf.Abs(data[i]));
            float gain = 0.85f / peak;
            for (int i = 0; i < samples; i++)
            {
                float fade = i > samples - 2000 ? (samples - i) / 2000f : 1f;
                data[i] *= gain * fade;
            }

            AudioClip clip = AudioClip.Create("ParanoiaAvengerChains" + seed.ToString(), samples, 1, 44100, false);
            clip.SetData(data, 0);
            clip.hideFlags = HideFlags.HideAndDontSave;
            return clip;
        }

        static Sprite MakeVignetteSprite()
        {
            // Black, with alpha rising smoothly from clear at radius 0.38 to opaque at 1.05, so
            // the corners are solid.
            Texture2D tex = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            Color[] pixels = new Color[128 * 128];
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    float nx = (x + 0.5f) / 128f * 2f - 1f;
                    float ny = (y + 0.5f) / 128f * 2f - 1f;
                    float r = Mathf.Sqrt(nx * nx + ny * ny);
                    float a = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.38f, 1.05f, r));
                    pixels[y * 128 + x] = new Color(0f, 0f, 0f, a);
                }
            }
            tex.SetPixels(pixels);
            tex.Apply();
            tex.hideFlags = HideFlags.HideAndDontSave;
            Sprite sprite = Sprite.Create(tex, new Rect(0f, 0f, 128f, 128f), new Vector2(0.5f, 0.5f), 100f);
            sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }

        static Sprite MakeSmokeSprite()
        {
            // A smooth round falloff broken up by fixed Perlin noise; fully transparent beyond
            // radius 1.
            Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Bilinear;
            Color[] pixels = new Color[64 * 64];
            Color smoke = new Color(0.02f, 0f, 0f, 1f);
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float nx = (x + 0.5f) / 64f * 2f - 1f;
                    float ny = (y + 0.5f) / 64f * 2f - 1f;
                    float r = Mathf.Sqrt(nx * nx + ny * ny);
                    float k = Mathf.Clamp01(1f - r);
                    k = k * k * (3f - 2f * k);
                    float noise = Mathf.PerlinNoise(x * 0.11f + 3.1f, y * 0.11f + 7.7f);
                    float a = Mathf.Clamp01(k * (0.55f + 0.9f * noise) * 1.05f);
                    Color c = smoke;
                    c.a = a;
                    pixels[y * 64 + x] = c;
                }
            }
            tex.SetPixels(pixels);
            tex.Apply();
            tex.hideFlags = HideFlags.HideAndDontSave;
            Sprite sprite = Sprite.Create(tex, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 64f);
            sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }

        // Four seconds of breathy noise over a low two-tone drone.
        static AudioClip MakeHum()
        {
            // 176400 samples at 44.1 kHz is 4 s. The breath is white noise through a one-pole
            // low-pass that moves 0.06 of the way each sample.
            int samples = 176400;
            float[] data = new float[samples];
            System.Random rng = new System.Random(2024);
            float noise = 0f;
            for (int i = 0; i < samples; i++)
            {
                float t = i / 44100f;
                float white = (float)(rng.NextDouble() * 2d - 1d);
                noise += (white - noise) * 0.06f;
                // Breath envelope: sin² over a 2 s cycle, scaling the noise fully and the drone
                // from 40% to 100%; the sum is clamped and scaled to 0.8.
                float cycle = t % 2f / 2f;
                float breath = Mathf.Sin(3.1415927f * cycle);
                breath *= breath;
                float air = noise * 3.5f * breath;
                float drone = Mathf.Sin(345.5752f * t) * 0.22f + Mathf.Sin(518.3628f * t) * 0.1f;
                data[i] = Mathf.Clamp(air * 0.6f + drone * (0.4f + 0.6f * breath), -1f, 1f) * 0.8f;
            }
            AudioClip clip = AudioClip.Create("ParanoiaAvengerHum", samples, 1, 44100, false);
            clip.SetData(data, 0);
            clip.hideFlags = HideFlags.HideAndDontSave;
            return clip;
        }

        // ---- classic body shape ----

        static readonly Ring[] TorsoRings = new Ring[]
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
            new Ring(1.09f, 0f, 0.03f, 0.04f, 0.04f)
        };

        /// <summary>
        /// Ring arguments in every table here are height along Y, X offset, Z offset, X radius and
        /// Z radius; zero-radius end rings pinch the tube to a point.
        /// </summary>
        static readonly Ring[] HeadRings = new Ring[]
        {
            new Ring(-0.14f, 0f, 0.07f, 0.015f, 0.015f),
            new Ring(-0.08f, 0f, 0.05f, 0.05f, 0.05f),
            new Ring(0f, 0f, 0.03f, 0.09f, 0.09f),
            new Ring(0.1f, 0f, 0f, 0.12f, 0.12f),
            new Ring(0.22f, 0f, -0.01f, 0.13f, 0.13f),
            new Ring(0.32f, 0f, -0.02f, 0.115f, 0.12f),
            new Ring(0.4f, 0f, -0.03f, 0.07f, 0.08f),
            new Ring(0.44f, 0f, -0.03f, 0.02f, 0.02f)
        };

        static readonly Ring[] UpperArmRings = new Ring[]
        {
            new Ring(0.05f, 0f, 0f, 0.03f, 0.03f),
            new Ring(0f, 0f, 0f, 0.06f, 0.055f),
            new Ring(-0.1f, 0f, 0f, 0.055f, 0.05f),
            new Ring(-0.35f, 0f, 0f, 0.042f, 0.04f),
            new Ring(-0.62f, 0f, 0f, 0.034f, 0.032f)
        };

        static readonly Ring[] ForearmRings = new Ring[]
        {
            new Ring(0f, 0f, 0f, 0.034f, 0.032f),
            new Ring(-0.12f, 0f, 0f, 0.04f, 0.036f),
            new Ring(-0.4f, 0f, 0f, 0.03f, 0.028f),
            new Ring(-0.66f, 0f, 0f, 0.024f, 0.022f)
        };

        static readonly Ring[] PalmRings = new Ring[]
        {
            new Ring(0.01f, 0f, 0f, 0.025f, 0.014f),
            new Ring(-0.04f, 0f, 0f, 0.048f, 0.017f),
            new Ring(-0.1f, 0f, 0f, 0.05f, 0.015f),
            new Ring(-0.15f, 0f, 0f, 0.035f, 0.012f),
            new Ring(-0.17f, 0f, 0f, 0.02f, 0.01f)
        };

        static readonly Ring[] ThighRings = new Ring[]
        {
            new Ring(0.05f, 0f, 0f, 0.03f, 0.03f),
            new Ring(0f, 0f, 0f, 0.09f, 0.085f),
            new Ring(-0.2f, 0f, 0f, 0.085f, 0.08f),
            new Ring(-0.56f, 0f, 0f, 0.052f, 0.05f)
        };

        static readonly Ring[] ShinRings = new Ring[]
        {
            new Ring(0f, 0f, 0f, 0.052f, 0.05f),
            new Ring(-0.15f, 0f, 0f, 0.05f, 0.046f),
            new Ring(-0.52f, 0f, 0f, 0.02f, 0.02f)
        };

        static readonly Ring[] FootRings = new Ring[]
        {
            new Ring(0f, 0f, 0f, 0.04f, 0.03f),
            new Ring(-0.16f, 0f, 0f, 0.034f, 0.022f),
            new Ring(-0.34f, 0f, 0f, 0f, 0f)
        };

        static readonly Ring[] JawRings = new Ring[]
        {
            new Ring(0.02f, 0f, 0.02f, 0.08f, 0.075f),
            new Ring(-0.05f, 0f, 0.05f, 0.066f, 0.058f),
            new Ring(-0.12f, 0f, 0.075f, 0.04f, 0.036f),
            new Ring(-0.19f, 0f, 0.095f, 0f, 0f)
        };

        /// <summary>
        /// One swinging cloth: its pivot, base yaw and pitch, a random flutter phase, a drag factor
        /// for the speed swing, and whether its rotation is set in world space.
        /// </summary>
        class Rag
        {
            public Transform T;
            public float Yaw;
            public float BaseX;
            public float Phase;
            public bool World;
            public float Drag = 1f;
        }

        /// <summary>
        /// Core and halo sprites of one glowing eye, the pivot they ride on, their outward
        /// direction in pivot space and their size.
        /// </summary>
        class Eye
        {
            public Transform Core;
            public SpriteRenderer CoreR;
            public Transform Halo;
            public SpriteRenderer HaloR;
            public Transform Pivot;
            public Vector3 Out;
            public float Size;
        }

        /// <summary>
        /// One chain: the anchor, current and previous Verlet points (one more than the links), the
        /// link transforms, and a flag to lay it out again.
        /// </summary>
        class Rope
        {
            public Transform Anchor;
            public Vector3[] P;
            public Vector3[] Prev;
            public Transform[] Links;
            public bool Reset = true;
        }

        /// <summary>
        /// One pooled smoke sprite with its motion and fade state; Alive marks it as in use.
        /// </summary>
        class Puff
        {
            public Transform T;
            public SpriteRenderer R;
            public Vector3 Velocity;
            public float Age;
            public float Roll;
            public float Spin;
            public bool Alive;
            public float Life = 1f;
            public float Size0 = 0.3f;
            public float Size1 = 1f;
            public float MaxAlpha = 0.5f;
        }

        /// <summary>
        /// One cross-section of a loft: height Y, centre X and Z, and ellipse radii Rx and Rz.
        /// </summary>
        struct Ring
        {
            public float Y;
            public float X;
            public float Z;
            public float Rx;
            public float Rz;

            public Ring(float y, float x, float z, float rx, float rz)
            {
                Y = y;
                X = x;
                Z = z;
                Rx = rx;
                Rz = rz;
            }
        }
    }
}
