/*
 * Hides a door near the local player inside the facility for a while and, where the doorway can be
 * measured, fills the opening with a box textured like the wall beside it. Update keeps one shared
 * list of entries current while the player is inside: it rescans DoorLock-based doors every 8 s,
 * records when the player was near each entry, and probes around the player's feet for door-less
 * openings, which are dropped on return to the ship. AutoTick or TryStart picks one entry through
 * Choose, and Begin starts the Run coroutine; no second run can start while _routine is set. Run
 * hides the door, builds the wall, and holds it for a random time plus any time the player stands
 * in or watches the doorway. Its finally block then restores everything, and Abort and OnDestroy
 * restore all entries as well.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Rendering;

namespace ParanoiaMod
{
    // While the player is alone inside the facility, a door they passed recently
    // and are not facing can vanish, and its doorway can be filled with a wall
    // that matches the wall beside it. The wall's collider is only enabled once
    // the player has left the doorway.
    public class DoorGaslight : MonoBehaviour
    {
        /// <summary>
        /// ResolveRoot stops climbing at any ancestor whose render bounds exceed 4.5 m on any axis,
        /// and rejects a final root whose bounds are under 1.4 m tall.
        /// </summary>
        private const float MaxDoorSize = 4.5f;
        private const float MinDoorHeight = 1.4f;
        private const float PassRadius = 2.4f;

        /// <summary>
        /// Holds both DoorLock-based doors and frame-only passages. Passages have no Root, so
        /// Door.Dead is false for them, and only ClearPassages or the 80-passage cap removes them.
        /// </summary>
        private readonly List<Door> _doors = new List<Door>();
        /// <summary>
        /// Static, so it is shared by every instance. GetMeshData empties it by age or size before
        /// each lookup.
        /// </summary>
        static readonly Dictionary<Mesh, MeshData> MeshCache = new Dictionary<Mesh, MeshData>();
        /// <summary>
        /// Starts far below any reachable position, so the first passage scan in Update always
        /// passes the 0.25 m movement test.
        /// </summary>
        private Vector3 _lastPassPos = new Vector3(0f, -9999f, 0f);
        /// <summary>
        /// EntranceTeleport positions, rebuilt on every RefreshDoors. ScanPassage ignores openings
        /// within 5 m of one of them.
        /// </summary>
        private readonly List<Vector3> _entrances = new List<Vector3>();
        /// <summary>
        /// Non-null exactly while a Run coroutine is active. IsRunning reads it, and it is cleared
        /// by Run's finally block and by Abort.
        /// </summary>
        private Coroutine _routine;
        /// <summary>
        /// _nextScan, _nextRoll, _startAfter, _lastEnd, _nextPassScan and _nextStatLog use unscaled
        /// time, while Door.LastNear and the mesh cache stamp use scaled Time.time.
        /// </summary>
        private float _nextScan;
        private float _nextRoll;
        private float _startAfter;
        private float _lastEnd;
        private bool _scanErrorLogged;
        private int _scans;
        private float _nextPassScan;
        private bool _passErrorLogged;
        /// <summary>
        /// Counters for LogPassageStats, reset each time it logs. _statRejects counts rejected
        /// openings by the reason string from ValidateFrame.
        /// </summary>
        private int _statCandidates;
        private int _statNoted;
        private readonly Dictionary<string, int> _statRejects = new Dictionary<string, int>();
        private float _nextStatLog;

        const float ProbeStep = 0.1f;
        const float ProbeRadius = 0.07f;
        const int RowsHalf = 12;
        const int ColsHalf = 30;
        /// <summary>
        /// Bounds on the width of a free run that ScanAxis accepts as an opening. ValidateFrame
        /// applies MinOpening again with a tighter upper limit of 2.8 m.
        /// </summary>
        const float MinOpening = 0.8f;
        const float MaxOpening = 3.0f;
        /// <summary>
        /// Scaled time of the last mesh-cache clear.
        /// </summary>
        static float _meshCacheStamp;
        const int MaxPassages = 80;

        public bool IsRunning { get { return _routine != null; } }
        public int KnownDoors { get { return _doors.Count; } }
        /// <summary>
        /// Counts passages by walking the whole list on each read.
        /// </summary>
        public int KnownPassages { get { int n = 0; for (int i = 0; i < _doors.Count; i++) if (_doors[i].Passage) n++; return n; } }
        public string LastDoorName { get; private set; }

        /// <summary>
        /// Automatic runs wait DoorsStartDelay seconds after creation. Setting _lastEnd to now also
        /// makes the first cooldown count from creation.
        /// </summary>
        void Awake()
        {
            _startAfter = Time.unscaledTime + Plugin.DoorsStartDelay.Value;
            _lastEnd = Time.unscaledTime;
        }

        /// <summary>
        /// Re-enables anything still hidden and destroys any filler wall when this component goes
        /// away.
        /// </summary>
        void OnDestroy() { RestoreAll(); }

        /// <summary>
        /// One tracked doorway. Real doors have Source and Root; passages have Passage set, a
        /// measured Way and no Root. Renderers and Colliders record exactly what Hide disabled, so
        /// Restore can undo only those.
        /// </summary>
        sealed class Door
        {
            public Component Source;
            public Transform Root;
            /// <summary>
            /// Set from render bounds when the entry is built. For a passage it is the point on the
            /// wall plane at mid-height, and BuildWall later moves it to the wall's position.
            /// </summary>
            public Vector3 Center;
            public Vector3 Size;
            public string Name;
            public bool Hidden;
            public bool Passage;
            public Doorway Way;
            public GameObject Wall;
            public Mesh WallMesh;
            public Collider WallCollider;
            /// <summary>
            /// Uses Unity's null test, so a destroyed Root makes a real door dead while passages
            /// never are.
            /// </summary>
            public bool Dead { get { return !Passage && Root == null; } }
            /// <summary>
            /// Starts far in the past, so a door the player was never near fails Choose's 25 s
            /// recency test.
            /// </summary>
            public float LastNear = -1000f;
            public readonly List<Renderer> Renderers = new List<Renderer>();
            public readonly List<Collider> Colliders = new List<Collider>();
        }

        void Update()
        {
            // Ship-phase cleanup below runs even when no player is controlled, so passages are
            // forgotten on every return to the ship.
            if (!Plugin.DoorsEnabled.Value) return;
            GameNetworkManager net = GameNetworkManager.Instance;
            PlayerControllerB local = net != null ? net.localPlayerController : null;
            StartOfRound sor = StartOfRound.Instance;
            if (sor != null && sor.inShipPhase) ClearPassages();
            if (local == null || sor == null || sor.inShipPhase) return;
            if (!local.isPlayerControlled || local.isPlayerDead || !local.isInsideFactory) return;

            // Rescans for new DoorLock objects at most every 8 s, and only while the player is
            // inside.
            if (Time.unscaledTime >= _nextScan)
            {
                _nextScan = Time.unscaledTime + 8f;
                SafeRefresh();
            }

            Vector3 feet0 = local.transform.position;
            // Stamps LastNear on each live entry within 3 m vertically and 2.4 m horizontally of
            // the feet. A door offset by (2, 0.5, 1) m gives a squared horizontal distance of 5,
            // which is under 5.76, so it is stamped.
            for (int i = 0; i < _doors.Count; i++)
            {
                Door door = _doors[i];
                if (door.Dead) continue;
                Vector3 d = door.Center - feet0;
                if (Mathf.Abs(d.y) > 3f) continue;
                d.y = 0f;
                if (d.sqrMagnitude < 2.4f * 2.4f)
                    door.LastNear = Time.time;
            }

            // Passage probing needs both frame and fill-wall options, no active run, at least 0.3
            // s since the last probe, and at least 0.25 m of movement since the last probed spot,
            // so a player standing still does not repeat the physics-heavy scan.
            if (Plugin.DoorsFrames.Value && Plugin.DoorsFillWall.Value && !IsRunning && Time.unscaledTime >= _nextPassScan)
            {
                _nextPassScan = Time.unscaledTime + 0.3f;
                Vector3 feet = local.transform.position;
                if ((feet - _lastPassPos).sqrMagnitude > 0.25f * 0.25f)
                {
                    _lastPassPos = feet;
                    SafeScanPassage(feet);
                }
            }
        }

        /// <summary>
        /// Called from outside with the current meter. The gates are checked in order and each
        /// returns early, and the random roll happens at most once per second.
        /// </summary>
        public void AutoTick(float meter, bool isAlone, PlayerControllerB local)
        {
            if (!Plugin.DoorsEnabled.Value || !Plugin.DoorsAuto.Value) return;
            if (IsRunning || local == null || !isAlone) return;
            if (!local.isInsideFactory) return;
            if (Time.unscaledTime < _startAfter) return;
            if (meter < Plugin.DoorsMinParanoia.Value) return;
            if (Time.unscaledTime - _lastEnd < Plugin.DoorsCooldown.Value) return;
            if (Time.unscaledTime < _nextRoll) return;
            _nextRoll = Time.unscaledTime + 1f;
            // The configured chance is scaled from 0.5x at meter 0 to 2x at meter 100. With
            // DoorsChance 0.05 and meter 60, Lerp gives 0.5 + 1.5 × 0.6 = 1.4, so the chance is
            // 0.07 per roll.
            float chance = Plugin.DoorsChance.Value * Mathf.Lerp(0.5f, 2.0f, Mathf.Clamp01(meter / 100f));
            if (UnityEngine.Random.value > chance) return;
            // Non-test selection: only doors passed within the last 25 s, 5 to 18 m away, and not
            // in front of the player.
            Door door = Choose(local, false, false);
            if (door == null) return;
            Begin(door, local, false, "auto: meter " + meter.ToString("F0"));
        }

        /// <summary>
        /// A manual start, which returns a readable error instead of silently doing nothing. It
        /// uses test-mode selection: the nearest entry within 18 m, with no recency or view checks.
        /// </summary>
        public bool TryStart(string reason, PlayerControllerB local, out string error, bool framesOnly = false)
        {
            error = null;
            if (!Plugin.DoorsEnabled.Value) { error = "disabled in config"; return false; }
            if (IsRunning) { error = "already running"; return false; }
            if (local == null || local.gameplayCamera == null) { error = "no active player"; return false; }
            if (!local.isInsideFactory) { error = "go inside the facility first"; return false; }
            // Fills the list on demand if the periodic scan has not run yet.
            if (_doors.Count == 0) SafeRefresh();
            // Probes the current position first, so a doorway the player is standing in can be
            // registered and chosen at once.
            if (Plugin.DoorsFrames.Value && Plugin.DoorsFillWall.Value) SafeScanPassage(local.transform.position);
            Door door = Choose(local, true, framesOnly);
            if (door == null) { error = framesOnly ? "no frame-only doorway within 18 m (" + KnownPassages + " known; walk through a doorway first)" : "no door within 18 m (" + _doors.Count + " known, " + KnownPassages + " frame-only)"; return false; }
            Begin(door, local, true, reason);
            return true;
        }

        /// <summary>
        /// Clears _routine and stamps _lastEnd itself, then restores every entry, including the one
        /// the stopped run had hidden.
        /// </summary>
        public void Abort()
        {
            if (_routine != null)
            {
                StopCoroutine(_routine);
                _routine = null;
                _lastEnd = Time.unscaledTime;
            }
            RestoreAll();
        }

        /// <summary>
        /// Records the name before the coroutine starts. Run waits one frame before touching the
        /// door.
        /// </summary>
        void Begin(Door door, PlayerControllerB local, bool test, string reason)
        {
            LastDoorName = door.Name;
            _routine = StartCoroutine(Run(local, door, test, reason));
        }

        /// <summary>
        /// Only the first failure is logged for the lifetime of this component; later failures are
        /// swallowed silently.
        /// </summary>
        void SafeRefresh()
        {
            try { RefreshDoors(); }
            catch (Exception e)
            {
                if (!_scanErrorLogged) { _scanErrorLogged = true; Plugin.Log.LogWarning("Doors: scan failed: " + e.Message); }
            }
        }

        /// <summary>
        /// Drops dead doors, then walks every MonoBehaviour in the scene and matches types by name.
        /// EntranceTeleport contributes only a position, and DoorLock becomes a tracked door unless
        /// already known.
        /// </summary>
        void RefreshDoors()
        {
            for (int i = _doors.Count - 1; i >= 0; i--) if (_doors[i].Dead) _doors.RemoveAt(i);
            _entrances.Clear();

            MonoBehaviour[] all = FindObjectsOfType<MonoBehaviour>();
            int locks = 0, added = 0, failed = 0;
            for (int i = 0; i < all.Length; i++)
            {
                MonoBehaviour mb = all[i];
                if (mb == null) continue;
                string n = mb.GetType().Name;
                if (n == "EntranceTeleport") { _entrances.Add(mb.transform.position); continue; }
                if (n != "DoorLock") continue;
                locks++;
                // Without this check, each 8 s rescan would add the same DoorLock again.
                if (IsKnown(mb)) continue;
                Door door = BuildDoor(mb);
                if (door == null) { failed++; continue; }
                _doors.Add(door);
                added++;
                // Logs the size of only the first four tracked doors, to keep the log short.
                if (_doors.Count <= 4) Plugin.Log.LogInfo("Doors: tracking '" + door.Name + "', size " + door.Size.x.ToString("F1") + " x " + door.Size.y.ToString("F1") + " x " + door.Size.z.ToString("F1") + " m.");
            }
            _scans++;
            // Logs the summary on the first scan and afterwards only when something was added or
            // rejected.
            if (added > 0 || failed > 0 || _scans == 1)
                Plugin.Log.LogInfo("Doors: " + locks + " DoorLock found, " + _doors.Count + " tracked (" + added + " new, " + failed + " skipped as not door-sized).");
        }

        bool IsKnown(Component source)
        {
            // Compares by component reference, in linear time.
            for (int i = 0; i < _doors.Count; i++) if (_doors[i].Source == source) return true;
            return false;
        }

        // A DoorLock usually sits on its own small child, not on the moving
        // door. Climb a few ancestors while the render bounds stay door-sized.
        // The root is that body, so hidden colliders are on the door itself and
        // not on the wall around it.
        static Door BuildDoor(MonoBehaviour source)
        {
            // Center and Size are taken once here from the root's enabled renderers and are not
            // refreshed later, apart from BuildWall moving Center.
            Transform root = ResolveRoot(source.transform);
            if (root == null) return null;
            Bounds b;
            if (!RenderBounds(root, out b)) return null;
            return new Door { Source = source, Root = root, Center = b.center, Size = b.size, Name = root.name };
        }

        // Climb while the ancestor still looks door-sized and holds only one
        // lock, then keep the last such ancestor if it is tall enough.
        internal static Transform ResolveRoot(Transform start)
        {
            // Checks the start and up to three ancestors. A level with no renderer is skipped but
            // climbing continues. For example, a 0.3 m lock child under a 1.2 x 2.2 x 0.1 m door
            // under a 5 m wide frame yields the door: the frame breaks the loop.
            Transform best = null;
            Transform t = start;
            for (int i = 0; i < 4 && t != null; i++, t = t.parent)
            {
                Bounds b;
                if (!RenderBounds(t, out b)) continue;
                if (b.size.x > MaxDoorSize || b.size.y > MaxDoorSize || b.size.z > MaxDoorSize) break;
                if (CountLocks(t) > 1) break;
                best = t;
            }
            if (best == null) return null;
            Bounds bb;
            // The height check is on the last accepted level, so a door-sized but short object
            // such as a 1 m panel is rejected.
            if (!RenderBounds(best, out bb) || bb.size.y < MinDoorHeight) return null;
            return best;
        }

        static int CountLocks(Transform t)
        {
            // Includes inactive children, so a parent holding two doors' locks stops the climb
            // even if one door is disabled.
            int n = 0;
            MonoBehaviour[] all = t.GetComponentsInChildren<MonoBehaviour>(true);
            for (int i = 0; i < all.Length; i++) if (all[i] != null && all[i].GetType().Name == "DoorLock") n++;
            return n;
        }

        internal static bool IsEffect(Renderer r)
        {
            // Matches renderer types such as ParticleSystemRenderer, TrailRenderer and
            // LineRenderer by type name.
            string n = r.GetType().Name;
            return n.Contains("Particle") || n.Contains("Trail") || n.Contains("Line");
        }

        // Skip anything whose parent chain carries an item or a player, so an
        // item or a player does not vanish with the door.
        internal static bool IsForeign(Component c)
        {
            // Searches from the component itself upwards, so a renderer on the item or player
            // object counts too.
            return c.GetComponentInParent<GrabbableObject>() != null
                || c.GetComponentInParent<PlayerControllerB>() != null;
        }

        internal static bool RenderBounds(Transform root, out Bounds bounds)
        {
            // The seed bounds are replaced by the first accepted renderer's bounds, so the root's
            // own position is not enclosed unless a renderer covers it. Returns false when no
            // renderer qualifies.
            bounds = new Bounds(root.position, Vector3.zero);
            bool any = false;
            // Only enabled renderers count; collider bounds are never used.
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(false))
            {
                if (r == null || !r.enabled || IsEffect(r) || IsForeign(r)) continue;
                if (!any) { bounds = r.bounds; any = true; }
                else bounds.Encapsulate(r.bounds);
            }
            return any;
        }

        Door Choose(PlayerControllerB local, bool test, bool framesOnly)
        {
            // The look direction is flattened to the horizontal. When the camera points almost
            // straight up or down, the body's forward is used instead.
            Transform cam = local.gameplayCamera.transform;
            Vector3 feet = local.transform.position;
            Vector3 fwd = cam.forward;
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.01f) fwd = local.transform.forward;
            fwd.Normalize();

            Door best = null;
            float bestScore = float.MaxValue;
            for (int i = 0; i < _doors.Count; i++)
            {
                Door door = _doors[i];
                if (door.Dead || door.Hidden) continue;
                if (door.Passage && !Plugin.DoorsFillWall.Value) continue;
                if (framesOnly && !door.Passage) continue;
                Vector3 d = door.Center - feet;
                // Entries on another floor, more than 3 m above or below the feet, are never
                // chosen.
                if (Mathf.Abs(d.y) > 3f) continue;
                d.y = 0f;
                float dist = d.magnitude;
                if (test)
                {
                    if (dist > 18f) continue;
                }
                else
                {
                    if (Time.time - door.LastNear > 25f || dist < 5f || dist > 18f) continue;
                    // A dot product above 0.25 means the door is within about 75.5 degrees of
                    // where the player faces, so only doors well to the side or behind qualify.
                    if (Vector3.Dot(fwd, d / dist) > 0.25f) continue;
                }
                // In a test the nearest door wins; otherwise the one the player
                // passed most recently.
                float score = test ? dist : Time.time - door.LastNear;
                if (score < bestScore) { bestScore = score; best = door; }
            }
            return best;
        }

        IEnumerator Run(PlayerControllerB local, Door door, bool test, string reason)
        {
            // The one-frame wait puts all work after the call to Begin has returned and _routine
            // has been assigned.
            yield return null;
            try
            {
                if (door.Dead) yield break;
                // Hide must run before BuildWall, because FindDoorway reads the renderers Hide
                // recorded to keep the door's own materials out of the vote.
                Hide(door);
                BuildWall(door, local);

                // Both bounds are forced to at least 1 s and ordered. With a minimum of 0.5 and a
                // maximum of 3 the range is 1 to 3 s; with a minimum of 6 and a maximum of 4 it is
                // exactly 6 s.
                float a = Mathf.Max(1f, Plugin.DoorsMinSeconds.Value);
                float b = Mathf.Max(a, Plugin.DoorsMaxSeconds.Value);
                float duration = UnityEngine.Random.Range(a, b);
                Plugin.Log.LogInfo("Door vanishes (" + reason + "): '" + door.Name + "' for " + duration.ToString("F1") + " s, "
                    + door.Renderers.Count + " renderers and " + door.Colliders.Count + " colliders hidden"
                    + (door.Wall != null ? ", wall filled." : ", empty doorway."));

                float t = 0f;
                // Counted with scaled delta time while other timers use unscaled time. The loop
                // exits early if the player dies, leaves, or the ship phase begins.
                while (t < duration)
                {
                    if (!StillValid(local, door)) yield break;
                    SolidifyWall(local, door);
                    t += Time.deltaTime;
                    yield return null;
                }

                float extra = 0f;
                // Holds the door away for up to 45 more seconds while the player stands in the
                // doorway or, outside test mode, is looking at it, so the door does not reappear
                // in view or on top of the player.
                while (extra < 45f && StillValid(local, door) && (InDoorway(local, door) || (!test && Watching(local, door))))
                {
                    SolidifyWall(local, door);
                    extra += Time.deltaTime;
                    yield return null;
                }
            }
            finally
            {
                // Runs on normal completion, on early exits from the loops, and on exceptions
                // thrown inside the try.
                Restore(door);
                _lastEnd = Time.unscaledTime;
                _routine = null;
                Plugin.Log.LogInfo("Door is back.");
            }
        }

        static bool StillValid(PlayerControllerB local, Door door)
        {
            // Any false result ends Run, and its finally block restores the door.
            if (local == null || local.isPlayerDead || local.gameplayCamera == null) return false;
            if (!local.isInsideFactory || door.Dead) return false;
            StartOfRound sor = StartOfRound.Instance;
            return sor == null || !sor.inShipPhase;
        }

        static bool InDoorway(PlayerControllerB local, Door door)
        {
            // A 1.8 m horizontal radius and 3 m vertical window. After BuildWall moves Center,
            // this measures from the filler wall.
            Vector3 d = door.Center - local.transform.position;
            if (Mathf.Abs(d.y) > 3f) return false;
            d.y = 0f;
            return d.sqrMagnitude < (door.Passage ? 1.8f * 1.8f : 1.8f * 1.8f);
        }

        static bool Watching(PlayerControllerB local, Door door)
        {
            // Visible means within 28 m, within 50 degrees of the camera's forward axis, and
            // either nothing blocks the line or the first hit lies within 1.5 m of Center, which
            // lets a hit on the door's own frame or wall count.
            Transform cam = local.gameplayCamera.transform;
            Vector3 d = door.Center - cam.position;
            if (d.magnitude > 28f) return false;
            if (Vector3.Angle(cam.forward, d) > 50f) return false;
            RaycastHit hit;
            if (Physics.Linecast(cam.position, door.Center, out hit, -1, QueryTriggerInteraction.Ignore))
            {
                if ((hit.point - door.Center).sqrMagnitude > 1.5f * 1.5f) return false;
            }
            return true;
        }

        static void Hide(Door door)
        {
            // Clearing first keeps the lists holding only what this call disables. For a passage
            // they stay empty, so Restore has only a wall to remove.
            door.Renderers.Clear();
            door.Colliders.Clear();
            if (door.Passage) { door.Hidden = true; return; } // a frame-only doorway has nothing to hide
            // Includes inactive children, but only renderers already enabled are recorded and
            // switched off, so Restore does not turn on anything that was off before.
            foreach (Renderer r in door.Root.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || !r.enabled || IsEffect(r) || IsForeign(r)) continue;
                door.Renderers.Add(r);
                r.enabled = false;
            }
            // The door's colliders go too when collision is off or a wall
            // takes the door's place.
            if (Plugin.DoorsNoCollision.Value || Plugin.DoorsFillWall.Value)
            foreach (Collider c in door.Root.GetComponentsInChildren<Collider>(true))
            {
                if (c == null || !c.enabled || IsForeign(c)) continue;
                door.Colliders.Add(c);
                c.enabled = false;
            }
            door.Hidden = true;
        }

        // ------------------------------------------------------------------
        // Doorway search. Probe around the door for an opening in the wall and
        // sample the wall beside it for its plane, thickness and material.
        // ------------------------------------------------------------------
        static int SolidMask()
        {
            // Layers treated as solid by every probe and ray in the doorway search and passage
            // validation.
            return LayerMask.GetMask("Default", "Room", "Colliders", "MiscLevelGeometry", "Terrain");
        }

        sealed class Doorway
        {
            /// <summary>
            /// Horizontal position of the opening's middle, with y left at zero. The wall plane is
            /// located separately by PlaneMid.
            /// </summary>
            public Vector3 Center;
            /// <summary>
            /// World axis running along the width of the opening; Normal is the world axis through
            /// the wall.
            /// </summary>
            public Vector3 Across;
            public Vector3 Normal;
            public float Width;
            public float Thickness;
            public float Floor;
            /// <summary>
            /// Coordinate along Normal of the wall's middle plane. The grid estimate is replaced by
            /// ray-measured faces when a wall sample is found.
            /// </summary>
            public float PlaneMid;
            public Material Material;
            public int Layer;
            /// <summary>
            /// True once a wall sample beside the opening was found. ValidateFrame rejects openings
            /// without it.
            /// </summary>
            public bool Refined;
            public bool HasHits;
            public RaycastHit NearHit;
            public RaycastHit FarHit;
            public float Top;         // refined passages only
            public string Votes;
            public string FailWhy;
        }

        sealed class MeshData
        {
            /// <summary>
            /// Copies of a mesh's triangle, vertex and UV arrays in mesh-local space.
            /// </summary>
            public int[] Tris;
            public Vector3[] Verts;
            public Vector2[] Uvs;
        }

        struct WallSample
        {
            /// <summary>
            /// A wall probe pair beside the opening: A1 and A2 are the coordinates of the near and
            /// far faces along the normal, and Offset is how far beyond the opening's edge it was
            /// taken.
            /// </summary>
            public RaycastHit Near;
            public RaycastHit Far;
            public float A1;
            public float A2;
            public float Offset;
        }

        static Doorway FindDoorway(Door door)
        {
            // The floor is the bottom of the door's render bounds, and probes run 1.1 m above it,
            // around door-handle height.
            int mask = SolidMask();
            float floor = door.Center.y - door.Size.y * 0.5f;
            float probeY = floor + 1.1f;
            // Tries the bounds centre first and then the root's pivot, each with the wall across X
            // and then across Z. The first axis that yields a Doorway wins, even one whose wall
            // sampling failed.
            Vector3[] seeds = { door.Center, door.Root != null ? door.Root.position : door.Center };
            // The door's own materials are kept out of the wall material vote.
            HashSet<Material> owner = new HashSet<Material>();
            for (int k = 0; k < door.Renderers.Count; k++)
            {
                if (door.Renderers[k] == null) continue;
                Material[] ms = door.Renderers[k].sharedMaterials;
                for (int m = 0; m < ms.Length; m++) if (ms[m] != null) owner.Add(ms[m]);
            }

            for (int s = 0; s < seeds.Length; s++)
            {
                Vector3 seed = new Vector3(seeds[s].x, probeY, seeds[s].z);
                for (int axis = 0; axis < 2; axis++)
                {
                    Vector3 normal = axis == 0 ? Vector3.right : Vector3.forward;
                    Vector3 across = axis == 0 ? Vector3.forward : Vector3.right;
                    Doorway way = ScanAxis(seed, normal, across, mask, floor, owner);
                    if (way != null) return way;
                }
            }
            return null;
        }

        // Probe a grid of small spheres around the seed, one row per step along
        // the normal. Each row looks for a free run of door width near the seed;
        // the run of rows with the narrowest such opening gives the doorway and
        // the wall thickness. The wall beside it is then sampled with rays.
        static Doorway ScanAxis(Vector3 seed, Vector3 normal, Vector3 across, int mask, float floorGuess, HashSet<Material> exclude)
        {
            // The grid covers 25 rows from -1.2 to +1.2 m along the normal and 61 columns from -3
            // to +3 m across. Row index 0 is at -1.2 m, 12 at the seed, and 24 at +1.2 m.
            const int rows = 12, cols = 30;    // 0.1 m grid
            const float step = 0.1f;
            const float radius = 0.07f;

            const int ArcRows = 25;
            bool[] open = new bool[ArcRows];
            float[] mid = new float[ArcRows];
            float[] width = new float[ArcRows];
            float best = float.MaxValue;

            for (int r = 0; r < ArcRows; r++)
            {
                float depth = (r - rows) * step;
                Vector3 p = seed + normal * depth;
                const int W = 2 * cols + 1;  // every column between -cols and +cols
                bool[] free = new bool[W];
                for (int c = 0, col = -cols; c < W; c++, col++)
                {
                    Vector3 o = p + across * (col * step);
                    // A cell is free when a 7 cm sphere there touches no solid-layer collider,
                    // triggers excluded.
                    free[c] = !Physics.CheckSphere(o, radius, mask, QueryTriggerInteraction.Ignore);
                }

                float bestGap = float.MaxValue;
                for (int i = 0; i < W; )
                {
                    if (!free[i]) { i++; continue; }
                    int j = i;
                    while (j + 1 < W && free[j + 1]) j++;
                    // A free run touching either end of the row has no wall on that side, so it
                    // cannot be an opening and is skipped.
                    if (i > 0 && j < W - 1)
                    {
                        // The run's cell count times 0.1 m, plus twice the probe radius for the
                        // space between the last free centres and the jambs. Cells 25 to 34 give
                        // 10 × 0.1 + 0.14 = 1.14 m wide, centred at (29.5 − 30) × 0.1 = −0.05 m.
                        float w = (j - i + 1) * step + 0.14f;
                        float oc = ((i + j) * 0.5f - cols) * step;
                        // Among qualifying runs in a row, the one whose centre lies closest to the
                        // seed wins, within 1.8 m.
                        if (w >= MinOpening && w <= MaxOpening && Mathf.Abs(oc) <= 1.8f && Mathf.Abs(oc) < bestGap)
                        {
                            bestGap = Mathf.Abs(oc);
                            open[r] = true;
                            mid[r] = oc;
                            width[r] = w;
                        }
                    }
                    i = j + 1;
                }

                // best ends as the narrowest opening over all rows. Rows outside the wall tend to
                // show wider runs or runs that reach the grid edge.
                if (open[r] && width[r] < best) best = width[r];
            }
            if (best == float.MaxValue) return null;

            // Start at the first row of the narrowest width and extend over the
            // neighbouring rows of similar width and centre.
            int seedRow = -1;
            // The seed row is the first row within 5 cm of the narrowest width. Neighbours join
            // while they stay within 25 cm of that width and their centre is within 30 cm of the
            // seed row's.
            for (int r = 0; r < ArcRows; r++)
                if (open[r] && width[r] <= best + 0.05f) { seedRow = r; break; }
            if (seedRow < 0) return null;
            int from = seedRow, to = seedRow;
            while (from - 1 >= 0 && open[from - 1] && width[from - 1] <= best + 0.25f && Mathf.Abs(mid[from - 1] - mid[seedRow]) < 0.3f) from--;
            while (to + 1 < ArcRows && open[to + 1] && width[to + 1] <= best + 0.25f && Mathf.Abs(mid[to + 1] - mid[seedRow]) < 0.3f) to++;

            int tallest = to - from + 1;
            // More than 9 joined rows, about 0.9 m of depth, is treated as a corridor rather than
            // a wall.
            if (tallest > 9) return null;                     // too deep for a wall
            float gapCenter = 0f, gapWidth = 0f;
            for (int r = from; r <= to; r++) { gapCenter += mid[r]; gapWidth += width[r]; }

            Doorway way = new Doorway();
            way.Normal = normal;
            way.Across = across;
            // Width and centre are averages over the joined rows.
            way.Width = gapWidth / tallest;
            way.Center = new Vector3(seed.x, 0f, seed.z) + across * (gapCenter / tallest);
            // Row depths are widened by half a step on each side. Rows 10 to 13 give first −0.25
            // and last 0.15, so the thickness is 0.4 m and the mid-plane sits 0.05 m behind the
            // seed.
            float first = (from - rows) * step - 0.05f;
            float last = (to - rows) * step + 0.05f;
            // The seed's coordinate along the normal, which anchors PlaneMid in world terms.
            float furthest = Vector3.Dot(seed, normal);
            way.PlaneMid = furthest + (first + last) * 0.5f;
            way.Thickness = Mathf.Max(0.12f, last - first);

            Vector3 flat = new Vector3(way.Center.x, seed.y, way.Center.z);
            // Moves the opening centre, at probe height, onto the estimated mid-plane of the wall.
            flat += normal * (way.PlaneMid - Vector3.Dot(flat, normal));
            RaycastHit fl;
            // The floor is found with a 3 m downward ray from that point, falling back to the
            // caller's guess if nothing is hit.
            way.Floor = Physics.Raycast(flat, Vector3.down, out fl, 3f, mask, QueryTriggerInteraction.Ignore)
                ? fl.point.y : floorGuess;
            // Each side gets 5 offsets × 3 heights, so 30 probe positions in all.
            float[] offs = { 0.45f, 0.9f, 1.5f, 2.3f, 3.2f };
            float[] heights = { 0.7f, 1.4f, 2.0f };
            // Sample the wall on both sides of the opening with a ray from each
            // side. Each material collects votes weighted by its distance from the
            // opening, and keeps the sample nearest to 1.2 m out.
            List<Material> mats = new List<Material>();
            List<float> votes = new List<float>();
            List<WallSample> best2 = new List<WallSample>();
            int rejFar = 0, rejSlope = 0, rejThick = 0, rejNoMesh = 0;
            bool haveBest = false;
            WallSample fallback = default(WallSample);
            for (int sgn = -1; sgn <= 1; sgn += 2)
            {
                for (int i = 0; i < offs.Length; i++)
                {
                    for (int h = 0; h < heights.Length; h++)
                    {
                        Vector3 o = flat + across * (sgn * (way.Width * 0.5f + offs[i]));
                        o.y = way.Floor + heights[h];
                        RaycastHit n, f;
                        // Fires one ray from 1.4 m in front and one from 1.4 m behind, towards
                        // each other. Each is 2.8 m long, so it can reach the other's start and
                        // both faces of a wall centred near the plane are found.
                        if (!Physics.Raycast(o - normal * 1.4f, normal, out n, 2.8f, mask, QueryTriggerInteraction.Ignore)
                            || !Physics.Raycast(o + normal * 1.4f, -normal, out f, 2.8f, mask, QueryTriggerInteraction.Ignore)) { rejFar++; continue; }
                        // Both faces must look straight along the axis.
                        if (Vector3.Dot(n.normal, -normal) < 0.8f || Vector3.Dot(f.normal, normal) < 0.8f) { rejSlope++; continue; }
                        // Face coordinates along the normal. Their difference is the wall's
                        // measured thickness there.
                        float a1 = Vector3.Dot(n.point, normal), a2 = Vector3.Dot(f.point, normal);
                        float thick = a2 - a1;
                        // Walls are thin; anything much thicker is not one.
                        if (thick < 0.04f || thick > 1.2f) { rejThick++; continue; }
                        WallSample cand = new WallSample { Near = n, Far = f, A1 = a1, A2 = a2, Offset = offs[i] };
                        // The fallback keeps the sample taken nearest 1.2 m beyond the edge,
                        // whatever its material. On a tie the earlier one stays.
                        if (!haveBest || Mathf.Abs(offs[i] - 1.2f) < Mathf.Abs(fallback.Offset - 1.2f))
                        {
                            fallback = cand; haveBest = true;
                        }
                        Material m = WallMaterial(n);
                        if (m == null || (exclude != null && exclude.Contains(m))) { rejNoMesh++; continue; }
                        // Vote weight grows with distance from the edge: 0.45 m counts 1.05 and
                        // 3.2 m counts 3.8, so samples on the wall proper outweigh ones on the
                        // frame.
                        float w = 0.6f + offs[i];
                        int at = mats.IndexOf(m);
                        if (at < 0) { mats.Add(m); votes.Add(w); best2.Add(cand); }
                        else { votes[at] += w; if (Mathf.Abs(offs[i] - 1.2f) < Mathf.Abs(best2[at].Offset - 1.2f)) best2[at] = cand; }
                    }
                }
            }

            if (mats.Count > 0)
            {
                int bi = 0;
                // The material with the most weight wins; on a tie the one seen first does.
                for (int i = 1; i < mats.Count; i++) if (votes[i] > votes[bi]) bi = i;
                // The winning material's sample gives the wall plane and thickness.
                WallSample w = best2[bi];
                // The winning sample's faces replace the grid's plane and thickness with
                // ray-measured values.
                way.PlaneMid = (w.A1 + w.A2) * 0.5f;
                way.Thickness = w.A2 - w.A1;
                way.Layer = w.Near.collider.gameObject.layer;
                way.Material = mats[bi];
                way.NearHit = w.Near;
                way.FarHit = w.Far;
                way.HasHits = true;
                way.Refined = true;
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < mats.Count && i < 5; i++) { if (i > 0) sb.Append(", "); sb.Append(mats[i].name).Append('=').Append(votes[i].ToString("F1")); }
                way.Votes = sb.ToString();
            }
            else if (haveBest)
            {
                // No usable material: the plane still comes from the best sample,
                // and the wall is drawn with the fallback material.
                WallSample w = fallback;
                way.PlaneMid = (w.A1 + w.A2) * 0.5f;
                way.Thickness = w.A2 - w.A1;
                way.Layer = w.Near.collider.gameObject.layer;
                way.NearHit = w.Near;
                way.FarHit = w.Far;
                way.HasHits = true;
                way.Refined = true;
                way.Votes = "no usable wall material (" + rejNoMesh + " samples rejected)";
            }
            else way.FailWhy = rejFar >= rejSlope && rejFar >= rejThick ? "no wall hit beside the opening"
                : (rejSlope >= rejThick ? "wall beside the opening is not flat" : "wall thickness out of range");
            return way;
        }

        static Material WallMaterial(RaycastHit hit)
        {
            // Returns null whenever the material cannot be tied to the hit with certainty, which
            // keeps that sample out of the vote.
            Collider c = hit.collider;
            if (c == null) return null;
            // The renderer on the hit collider, or else the nearest one above it.
            Renderer r = c.GetComponent<Renderer>();
            if (r == null || !r.enabled) r = c.GetComponentInParent<Renderer>();
            if (r == null || !r.enabled || IsEffect(r)) return null;
            Material[] ms = r.sharedMaterials;
            if (ms == null || ms.Length == 0) return null;
            Material m;
            if (ms.Length == 1) m = ms[0];
            else
            {
                // A renderer with several materials needs the submesh of the triangle that was
                // hit. If it cannot be resolved, the sample is dropped.
                int si = SubmeshOfHit(hit, r);
                if (si < 0 || si >= ms.Length) return null;
                m = ms[si];
            }
            if (!IsWallLike(m)) return null;
            return m;
        }

        // Floors, triggers and carpet are not walls, nor is anything drawn
        // after the opaque geometry.
        static bool IsWallLike(Material m)
        {
            // Matched on the lower-cased material name. Queues above GeometryLast, 2500, cover
            // alpha-tested and transparent materials.
            if (m == null) return false;
            string n = m.name != null ? m.name.ToLowerInvariant() : string.Empty;
            if (n.Contains("floor") || n.Contains("trigger") || n.Contains("carpet")) return false;
            try
            {
                if (m.renderQueue > (int)RenderQueue.GeometryLast) return false;
            }
            catch { }
            return true;
        }

        // Mesh arrays are cached for a short while, since reading them copies
        // the whole mesh.
        static MeshData GetMeshData(Mesh mesh)
        {
            // The cache is cleared when 30 s have passed or it holds more than 24 meshes, before
            // the lookup, so a hit may rebuild an entry it would otherwise have found.
            if (Time.time - _meshCacheStamp > 30f || MeshCache.Count > 24) { MeshCache.Clear(); _meshCacheStamp = Time.time; }
            MeshData data;
            if (MeshCache.TryGetValue(mesh, out data)) return data;
            data = new MeshData { Tris = mesh.triangles, Verts = mesh.vertices, Uvs = mesh.uv };
            MeshCache[mesh] = data;
            return data;
        }

        static bool PointInTriangle(Vector3 p, MeshData d, int tri)
        {
            // Barycentric test in mesh-local units. A point counts as inside with up to 0.03 of
            // slack on each coordinate and within 0.06 of the triangle's plane. At p = a both
            // coordinates are 0, so it is inside when on the plane.
            Vector3 a = d.Verts[d.Tris[tri * 3]], b = d.Verts[d.Tris[tri * 3 + 1]], c = d.Verts[d.Tris[tri * 3 + 2]];
            Vector3 v0 = b - a, v1 = c - a, v2 = p - a;
            float d00 = Vector3.Dot(v0, v0), d01 = Vector3.Dot(v0, v1), d11 = Vector3.Dot(v1, v1);
            float d20 = Vector3.Dot(v2, v0), d21 = Vector3.Dot(v2, v1);
            float den = d00 * d11 - d01 * d01;
            // A zero-area triangle yields a zero denominator and is never matched.
            if (Mathf.Abs(den) < 1e-10f) return false;
            float bv = (d11 * d20 - d01 * d21) / den, cv = (d00 * d21 - d01 * d20) / den;
            if (1f - bv - cv < -0.03f || bv < -0.03f || cv < -0.03f) return false;
            Vector3 normal = Vector3.Cross(v0, v1).normalized;
            return Mathf.Abs(Vector3.Dot(v2, normal)) < 0.06f;     // close to the triangle's plane
        }

        // The triangle a hit landed on, when the collider's mesh is the readable
        // render mesh; otherwise false, with the reason.
        static bool ResolveTriangle(RaycastHit hit, out MeshCollider mc, out MeshData data, out int tri, out string why)
        {
            // All outputs are reset first, so callers see null data and a triangle index of −1 on
            // any failure.
            why = null;
            data = null;
            tri = -1;
            mc = hit.collider as MeshCollider;
            if (mc == null) { why = "collider is " + (hit.collider != null ? hit.collider.GetType().Name : "null"); return false; }
            Mesh mesh = mc.sharedMesh;
            if (mesh == null) { why = "no collider mesh"; return false; }
            MeshFilter mf = mc.GetComponent<MeshFilter>();
            // The triangle must come from a mesh that is also drawn, so its UVs and submesh match
            // what is on screen.
            if (mf == null || mf.sharedMesh != mesh) { why = "collider mesh is not the render mesh"; return false; }
            if (!mesh.isReadable) { why = "mesh '" + mesh.name + "' is not readable"; return false; }
            data = GetMeshData(mesh);
            int n = data.Tris.Length / 3;
            Vector3 local = mc.transform.InverseTransformPoint(hit.point);
            // Check the reported triangle against the hit position first, then
            // search the whole mesh.
            if (hit.triangleIndex >= 0 && hit.triangleIndex < n && PointInTriangle(local, data, hit.triangleIndex)) tri = hit.triangleIndex;
            else for (int t = 0; t < n; t++) if (PointInTriangle(local, data, t)) { tri = t; break; }
            if (tri < 0) { why = "triangle not found in mesh '" + mesh.name + "'"; return false; }
            return true;
        }

        static int SubmeshOfHit(RaycastHit hit, Renderer r)
        {
            // Returns −1 on any failure, including exceptions from mesh access.
            try
            {
                MeshCollider mc; MeshData data; int tri; string why;
                if (!ResolveTriangle(hit, out mc, out data, out tri, out why)) return -1;
                Mesh mesh = mc.sharedMesh;
                // Position of the triangle's first index in the index buffer. For triangle 250
                // that is 750, which lies in a submesh starting at 600 with 300 indices, so
                // submesh 1 in that case.
                int first = tri * 3;
                for (int s = 0; s < mesh.subMeshCount; s++)
                {
                    SubMeshDescriptor d = mesh.GetSubMesh(s);
                    if (first >= d.indexStart && first < d.indexStart + d.indexCount) return s;
                }
            }
            catch { }
            return -1;
        }

        // ------------------------------------------------------------------
        // Frame-only passages: doorways without a door, noted as the player
        // walks through them and forgotten once back on the ship.
        // ------------------------------------------------------------------
        void ClearPassages()
        {
            // Walks backwards so RemoveAt does not skip entries, and restores each passage before
            // dropping it in case its wall is showing.
            for (int i = _doors.Count - 1; i >= 0; i--)
                if (_doors[i].Passage) { Restore(_doors[i]); _doors.RemoveAt(i); }
        }

        void SafeScanPassage(Vector3 feet)
        {
            // As with the door scan, only the first failure is logged.
            try { ScanPassage(feet); }
            catch (Exception e)
            {
                if (!_passErrorLogged) { _passErrorLogged = true; Plugin.Log.LogWarning("Doors: doorway scan failed: " + e.Message); }
            }
        }

        void ScanPassage(Vector3 feet)
        {
            // The seed is 1.1 m above the feet, and no material is excluded since there is no
            // door. The X-normal axis is tried before Z, and the first candidate that passes
            // ValidateFrame is used.
            int mask = SolidMask();
            Vector3 seed = new Vector3(feet.x, feet.y + 1.1f, feet.z);
            Doorway way = null;
            for (int axis = 0; axis < 2 && way == null; axis++)
            {
                Doorway cand = ScanAxis(seed, axis == 0 ? Vector3.right : Vector3.forward, axis == 0 ? Vector3.forward : Vector3.right, mask, feet.y, null);
                if (cand == null) continue;
                _statCandidates++;
                string why = ValidateFrame(cand, mask);
                if (why == null) { way = cand; break; }
                // Tallies the rejection by its reason text for the periodic stats line.
                int n; _statRejects.TryGetValue(why, out n); _statRejects[why] = n + 1;
            }
            LogPassageStats();
            if (way == null) return;

            // Projects the opening centre onto the wall plane and lifts it to mid-height. Height
            // relies on Top, which only ValidateFrame sets, and is clamped to 2 to 4.2 m.
            Vector3 center = way.Center + way.Normal * (way.PlaneMid - Vector3.Dot(way.Center, way.Normal));
            float height = Mathf.Clamp(way.Top - way.Floor, 2.0f, 4.2f);
            center.y = way.Floor + height * 0.5f;
            for (int i = 0; i < _doors.Count; i++)
            {
                Door d = _doors[i];
                if (d.Dead) continue;
                Vector3 dd = d.Center - center;
                if (Mathf.Abs(dd.y) > 3f) continue;
                dd.y = 0f;
                // An opening within 2.6 m of a real door is that door's frame and is not added.
                if (!d.Passage && dd.sqrMagnitude < 2.6f * 2.6f) return;
                // Walking through a known passage again refreshes its LastNear, keeping it
                // eligible for Choose's 25 s window.
                if (d.Passage && dd.sqrMagnitude < 1.6f * 1.6f) { d.LastNear = Time.time; return; }
            }
            for (int i = 0; i < _entrances.Count; i++)
            {
                Vector3 d = _entrances[i] - center;
                // Openings within 5 m horizontally and 4 m vertically of an entrance are never
                // noted.
                if (Mathf.Abs(d.y) < 4f && new Vector2(d.x, d.z).sqrMagnitude < 5f * 5f) return;
            }

            int total = 0;
            for (int i = 0; i < _doors.Count; i++) if (_doors[i].Passage) total++;
            // At 80 passages, the earliest listed passage that is not currently hidden is removed
            // before adding, so an active one is not dropped mid-run.
            if (total >= MaxPassages)
            {
                for (int i = 0; i < _doors.Count; i++) if (_doors[i].Passage && !_doors[i].Hidden) { _doors.RemoveAt(i); break; }
            }

            // Size holds width, height and thickness, and LastNear is set to now, since the player
            // is standing in the opening.
            Door door = new Door { Passage = true, Way = way, Center = center, Size = new Vector3(way.Width, height, way.Thickness), Name = "doorway (frame only)", LastNear = Time.time };
            _doors.Add(door);
            _statNoted++;
            Plugin.Log.LogInfo("Doors: frame-only doorway noted, " + way.Width.ToString("F2") + " m wide, " + way.Thickness.ToString("F2") + " m thick, height " + height.ToString("F2") + " m, material '" + (way.Material != null ? way.Material.name : "?") + "'.");
        }

        // The opening must be free up to head height, a wall must stand on both
        // sides of it, and a lintel must sit between 2.0 and 4.3 m above the floor.
        static string ValidateFrame(Doorway way, int mask)
        {
            // Checks run from cheapest to most expensive and return the first failure's reason,
            // with null meaning accepted.
            const float clearance = 0.15f;
            if (!way.Refined) return way.FailWhy ?? "no wall surface found beside the opening";
            // The upper width limit of 2.8 m is tighter than ScanAxis's 3.0 m.
            if (way.Width < MinOpening || way.Width > 2.8f) return "width " + (way.Width < MinOpening ? "<0.8" : ">2.8");
            if (way.Thickness > 1.0f) return "wall too thick";
            Vector3 pp = way.Center + way.Normal * (way.PlaneMid - Vector3.Dot(way.Center, way.Normal));
            // Spheres of 0.15 m radius at 0.5, 1.0 and 1.6 m above the floor on the wall plane
            // must all be free.
            float[] zs = { 0.5f, 1.0f, 1.6f };
            for (int z = 0; z < zs.Length; z++)
                if (Physics.CheckSphere(new Vector3(pp.x, way.Floor + zs[z], pp.z), clearance, mask, QueryTriggerInteraction.Ignore))
                    return "opening is not free";
            for (int sgn = -1; sgn <= 1; sgn += 2)
            {
                // At 1.8 m height and 0.25 m beyond each edge, a ray starts 1.3 m in front of the
                // plane and runs 2.6 m along the normal. It must hit something on both sides.
                Vector3 o = new Vector3(pp.x, way.Floor + 1.8f, pp.z) + way.Across * (sgn * (way.Width * 0.5f + 0.25f)) - way.Normal * 1.3f;
                if (!Physics.Raycast(o, way.Normal, 2.6f, mask, QueryTriggerInteraction.Ignore)) return "no tall wall beside the opening";
            }
            RaycastHit h;
            // An upward ray from 1.6 m can reach 4.4 m above the floor. Hits are accepted between
            // 2.0 and 4.3 m.
            if (!Physics.Raycast(new Vector3(pp.x, way.Floor + 1.6f, pp.z), Vector3.up, out h, 2.8f, mask, QueryTriggerInteraction.Ignore))
                return "no lintel above";
            float top = h.point.y - way.Floor;
            if (top < 2.0f || top > 4.3f) return "lintel at " + (top < 2f ? "<2.0" : ">4.3") + " m";
            // Stored only on success; ScanPassage and BuildWall both read Top afterwards.
            way.Top = h.point.y;
            return null;
        }

        void LogPassageStats()
        {
            // Logs at most every 20 s and only after at least one candidate, then resets the
            // counters so each line covers one interval.
            if (_statCandidates == 0 || Time.unscaledTime < _nextStatLog) return;
            _nextStatLog = Time.unscaledTime + 20f;
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, int> kv in _statRejects) { if (sb.Length > 0) sb.Append(", "); sb.Append(kv.Key).Append(" x").Append(kv.Value); }
            Plugin.Log.LogInfo("Doors: frame scan: " + _statCandidates + " openings found, " + _statNoted + " noted" + (sb.Length > 0 ? ", rejected: " + sb.ToString() : "") + ".");
            _statCandidates = 0; _statNoted = 0; _statRejects.Clear();
        }

        // ------------------------------------------------------------------
        // The wall: a box in the doorway's plane, sized to the opening and to
        // the wall's thickness. Its UVs are mapped through the sampled wall's own
        // triangle where that mesh can be read, and tiled in metres otherwise.
        // ------------------------------------------------------------------
        static void BuildWall(Door door, PlayerControllerB local)
        {
            // Passages reuse the Doorway measured when they were noted; real doors are measured
            // now. Any failure leaves the doorway open rather than stopping the run.
            if (!Plugin.DoorsFillWall.Value) return;
            try
            {
                Doorway way = door.Passage ? door.Way : FindDoorway(door);
                if (way == null)
                {
                    Plugin.Log.LogInfo("Door wall: doorway not found for '" + door.Name + "', leaving the opening empty.");
                    return;
                }
                // Height is clamped to 2 to 4.2 m, plus a few centimetres to overlap the lintel. A
                // door 2.2 m tall gives a 2.23 m wall.
                float height = door.Passage
                    ? Mathf.Clamp(way.Top - way.Floor, 2f, 4.2f) + 0.05f
                    : Mathf.Clamp(door.Size.y, 2f, 4.2f) + 0.03f;
                // Thickness shrinks by 4 mm per face, with a minimum of 5 cm. A 0.30 m wall gives
                // a 0.292 m slab, so its faces sit just inside the real wall's faces.
                float outDepth = 0.004f;

                GameObject wall = new GameObject("ParanoiaDoorWall");
                wall.layer = way.Layer;                          // layer of the sampled wall
                // The same plane projection as ScanPassage. The 2 cm sink lowers the slab's
                // middle, so its bottom goes below the floor.
                Vector3 pos = way.Center + way.Normal * (way.PlaneMid - Vector3.Dot(way.Center, way.Normal));
                pos.y = way.Floor + height * 0.5f - 0.02f;       // tiny sink into the floor so seam artefacts vanish
                wall.transform.position = pos;
                // Local Z points along the wall normal, so the unit box's depth becomes thickness
                // and its X runs along the opening's width.
                wall.transform.rotation = Quaternion.LookRotation(way.Normal, Vector3.up);
                // Position, rotation and scale must be set before MakeSlabMesh, which maps each
                // corner to world space through this transform to pick its UVs. The width adds 5
                // cm of overlap on each side.
                wall.transform.localScale = new Vector3(way.Width + 0.1f, height, Mathf.Max(0.05f, way.Thickness - outDepth * 2f));
                string info;
                Mesh mesh = MakeSlabMesh(wall.transform, way, out info);
                wall.AddComponent<MeshFilter>().sharedMesh = mesh;
                Renderer r = wall.AddComponent<MeshRenderer>();
                r.sharedMaterial = way.Material != null ? way.Material : FallbackMaterial();
                BoxCollider bc = wall.AddComponent<BoxCollider>();
                // A unit box matches the unit mesh under the wall's scale.
                bc.size = Vector3.one;

                door.Wall = wall;
                door.WallMesh = mesh;
                door.WallCollider = bc;
                // Starts off so a player inside the doorway is not caught in the box; Run's loops
                // turn it on through SolidifyWall.
                bc.enabled = false;                               // solidified when the player steps away
                // From here on, InDoorway and Watching measure from the wall's position.
                door.Center = pos;

                Plugin.Log.LogInfo("Door wall: '" + door.Name + "' opening " + way.Width.ToString("F2")
                    + " m wide, wall " + way.Thickness.ToString("F2") + " m thick, "
                    + (way.Material != null ? "material '" + way.Material.name + "' " + MaterialInfo(way.Material) : "fallback material")
                    + (way.Votes != null ? ", votes: " + way.Votes : "")
                    + ", axis " + (Mathf.Abs(way.Normal.x) > 0.5f ? "X" : "Z") + ", " + info + ".");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Door wall failed: " + e.Message);
                // Removes a half-built wall so the run continues with the doorway simply empty.
                if (door.Wall != null) Destroy(door.Wall);
                door.Wall = null;
                door.WallCollider = null;
            }
        }

        // One triangle's mapping from world space into the UV space it occupies,
        // so any other point of the wall reads the texture at the same scale.
        sealed class UvMap
        {
            /// <summary>
            /// When false, Map tiles by world position instead, using Across and height.
            /// </summary>
            public bool FromMesh;
            public Vector3 A, E1, E2;
            public Vector2 Ua, D1, D2;
            public float G11, G12, G22, Det;
            public Vector3 Across;

            /// <summary>
            /// Solves for coordinates a and b of p in the plane of E1 and E2 through their Gram
            /// matrix, then applies them to the UV edges. At p = A + E1, dotE1 equals G11 and dotE2
            /// equals G12, giving a = 1 and b = 0, hence Ua + D1.
            /// </summary>
            public Vector2 Map(Vector3 p)
            {
                // Without a mesh, the texture repeats every 2 m.
                if (!FromMesh) return new Vector2(Vector3.Dot(p, Across) / 2f, p.y / 2f);
                Vector3 d = p - A;
                float dotE1 = Vector3.Dot(d, E1), dotE2 = Vector3.Dot(d, E2);
                float a = (dotE1 * G22 - dotE2 * G12) / Det, b = (dotE2 * G11 - dotE1 * G12) / Det;
                return Ua + D1 * a + D2 * b;
            }
        }

        // World-space mapping of one hit's triangle. Null whenever the mesh or
        // the triangle cannot be identified.
        static UvMap TryMeshUv(RaycastHit hit, out string reason)
        {
            // The hit triangle's corners are taken to world space through the collider's
            // transform, so Map can work directly on world points of the wall.
            reason = null;
            MeshCollider mc; MeshData data; int tri;
            if (!ResolveTriangle(hit, out mc, out data, out tri, out reason)) return null;
            Vector2[] uv = data.Uvs;
            if (uv == null || uv.Length != data.Verts.Length) { reason = "mesh has no usable UVs"; return null; }
            int[] ti = data.Tris;
            Vector3[] vt = data.Verts;
            Transform tr = mc.transform;
            UvMap map = new UvMap { FromMesh = true };
            map.A = tr.TransformPoint(vt[ti[tri * 3]]);
            Vector3 b = tr.TransformPoint(vt[ti[tri * 3 + 1]]), c = tr.TransformPoint(vt[ti[tri * 3 + 2]]);
            map.E1 = b - map.A; map.E2 = c - map.A;
            map.Ua = uv[ti[tri * 3]];
            map.D1 = uv[ti[tri * 3 + 1]] - map.Ua; map.D2 = uv[ti[tri * 3 + 2]] - map.Ua;
            map.G11 = Vector3.Dot(map.E1, map.E1); map.G12 = Vector3.Dot(map.E1, map.E2); map.G22 = Vector3.Dot(map.E2, map.E2);
            map.Det = map.G11 * map.G22 - map.G12 * map.G12;
            // A near-zero determinant means the edges are parallel, and Map would divide by almost
            // nothing.
            if (Mathf.Abs(map.Det) < 1e-8f) { reason = "degenerate triangle"; return null; }
            return map;
        }

        static Mesh MakeSlabMesh(Transform tr, Doorway way, out string info)
        {
            // The near face takes its mapping from the near hit and the far face from the far hit.
            // If one is missing, the other stands in, and if both are missing, 2 m world tiling is
            // used.
            UvMap nearUv = null, farUv = null;
            string nearWhy = "no wall hit", farWhy = "no wall hit";
            if (way.HasHits)
            {
                nearUv = TryMeshUv(way.NearHit, out nearWhy);
                farUv = TryMeshUv(way.FarHit, out farWhy);
            }
            UvMap across = new UvMap { FromMesh = false, Across = way.Across };
            if (nearUv == null) nearUv = farUv ?? across;
            if (farUv == null) farUv = nearUv;
            info = nearUv.FromMesh ? "uv from the wall mesh" : "uv guessed with 2 m tiles (" + nearWhy + ")";

            // A unit box, one quad per face.
            Vector3[] n = { new Vector3(0, 0, 1), new Vector3(0, 0, -1), new Vector3(1, 0, 0), new Vector3(-1, 0, 0),
                new Vector3(0, 1, 0), new Vector3(0, -1, 0) };
            // Corners per face, in order: +Z, −Z, +X, −X, +Y, −Y, matching the normals above.
            Vector3[][] face = {
                new Vector3[] { new Vector3(-0.5f, -0.5f, 0.5f), new Vector3(-0.5f, 0.5f, 0.5f), new Vector3(0.5f, 0.5f, 0.5f), new Vector3(0.5f, -0.5f, 0.5f) },
                new Vector3[] { new Vector3(0.5f, -0.5f, -0.5f), new Vector3(0.5f, 0.5f, -0.5f), new Vector3(-0.5f, 0.5f, -0.5f), new Vector3(-0.5f, -0.5f, -0.5f) },
                new Vector3[] { new Vector3(0.5f, -0.5f, 0.5f), new Vector3(0.5f, 0.5f, 0.5f), new Vector3(0.5f, 0.5f, -0.5f), new Vector3(0.5f, -0.5f, -0.5f) },
                new Vector3[] { new Vector3(-0.5f, -0.5f, -0.5f), new Vector3(-0.5f, 0.5f, -0.5f), new Vector3(-0.5f, 0.5f, 0.5f), new Vector3(-0.5f, -0.5f, 0.5f) },
                new Vector3[] { new Vector3(-0.5f, 0.5f, 0.5f), new Vector3(-0.5f, 0.5f, -0.5f), new Vector3(0.5f, 0.5f, -0.5f), new Vector3(0.5f, 0.5f, 0.5f) },
                new Vector3[] { new Vector3(-0.5f, -0.5f, -0.5f), new Vector3(-0.5f, -0.5f, 0.5f), new Vector3(0.5f, -0.5f, 0.5f), new Vector3(0.5f, -0.5f, -0.5f) } };

            Vector3[] vx = new Vector3[24];
            Vector3[] vn = new Vector3[24];
            Vector2[] vu = new Vector2[24];
            int[] tris = new int[36];
            for (int k = 0; k < 6; k++)
            {
                // The +Z face looks at the far side of the wall; the others take
                // the near side's mapping.
                UvMap map = k == 0 ? farUv : nearUv;
                for (int c = 0; c < 4; c++)
                {
                    int i = k * 4 + c;
                    vx[i] = face[k][c];
                    vn[i] = n[k];
                    // UVs are computed from each corner's world position, so the slab continues
                    // the real wall's texture at the same scale and offset.
                    vu[i] = map.Map(tr.TransformPoint(face[k][c]));
                }
                // Flips the winding when the corner order's cross product points against the face
                // normal, so every face is wound the same way relative to its normal.
                bool flip = Vector3.Dot(Vector3.Cross(face[k][1] - face[k][0], face[k][2] - face[k][0]), n[k]) < 0f;
                int v = k * 6, ii = k * 4;
                tris[v] = ii;
                tris[v + 1] = flip ? ii + 2 : ii + 1;
                tris[v + 2] = flip ? ii + 1 : ii + 2;
                tris[v + 3] = ii;
                tris[v + 4] = flip ? ii + 3 : ii + 2;
                tris[v + 5] = flip ? ii + 2 : ii + 3;
            }

            Mesh m = new Mesh();
            m.name = "ParanoiaDoorWall";
            m.vertices = vx; m.normals = vn; m.uv = vu; m.triangles = tris;
            m.RecalculateBounds();
            // Tangents need the normals and UVs, which are assigned above.
            m.RecalculateTangents();
            return m;
        }

        static string MaterialInfo(Material m)
        {
            // Used only for the log line. Any exception from the material yields an empty string.
            try
            {
                string shader = m.shader != null ? m.shader.name : "?";
                Texture tex = m.mainTexture;
                return "(shader " + shader + ", texture " + (tex != null ? tex.name : "none") + ")";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Built once on first need and reused for every wall. Restore does not destroy it.
        /// </summary>
        static Material _fallbackWall;
        static Material FallbackMaterial()
        {
            if (_fallbackWall == null)
            {
                // The second shader is the fallback when the first cannot be found.
                Shader sh = Shader.Find("Sprites/Default") ?? Shader.Find("Hidden/InternalErrorShader");
                _fallbackWall = new Material(sh);
                _fallbackWall.color = new Color(0.16f, 0.15f, 0.14f, 1f);
                _fallbackWall.hideFlags = HideFlags.HideAndDontSave;
            }
            return _fallbackWall;
        }

        // Once the player is no longer inside the doorway the wall gets a solid
        // collider, so walking back does not just walk through it.
        static void SolidifyWall(PlayerControllerB local, Door door)
        {
            // Only switches the collider on, once. Nothing switches it off again before Restore
            // destroys the wall.
            if (door.WallCollider == null || door.WallCollider.enabled) return;
            if (!InDoorway(local, door)) door.WallCollider.enabled = true;
        }

        static void Restore(Door door)
        {
            // Does nothing for an entry that is not hidden, so repeated calls from Run, Abort,
            // OnDestroy or ClearPassages are harmless.
            if (!door.Hidden) return;
            // Skips entries destroyed while hidden, and turns back on only what Hide recorded.
            for (int i = 0; i < door.Renderers.Count; i++) if (door.Renderers[i] != null) door.Renderers[i].enabled = true;
            for (int i = 0; i < door.Colliders.Count; i++) if (door.Colliders[i] != null) door.Colliders[i].enabled = true;
            if (door.Wall != null) Destroy(door.Wall);
            // The mesh was created at run time, so it is destroyed along with the wall object.
            if (door.WallMesh != null) Destroy(door.WallMesh);
            door.Wall = null;
            door.WallMesh = null;
            door.WallCollider = null;
            door.Renderers.Clear();
            door.Colliders.Clear();
            door.Hidden = false;
        }

        void RestoreAll()
        {
            // Restores every entry, passages included, without removing any from the list.
            for (int i = 0; i < _doors.Count; i++) Restore(_doors[i]);
        }
    }
}
