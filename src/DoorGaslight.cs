/*
 * Hides doors near a lone player inside the facility for a while, plugs each opening with a
 * generated slab textured like the wall beside it, then puts everything back. Update rescans the
 * scene every 8 s for door locks, entrances and connected doorway sockets. It also notes which
 * doors the player walks near and probes for door-less doorways; all of these land in one shared
 * list of Door records. AutoTick, TryAuto, TryStart and StartWave pick targets from that list and
 * start one coroutine at a time, which hides each target, fills it, holds, and restores.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace ParanoiaMod;

/// <summary>
/// One instance keeps every tracked door and doorway for the current level. IsRunning is tied to
/// _routine, so only one event, normal or wave, is active at a time, and every start method refuses
/// another while it runs.
/// </summary>
public class DoorGaslight : MonoBehaviour
{
    /// <summary>
    /// One target: either a real door found through its lock component (Root set, Passage false) or
    /// a frame-only doorway (Passage true, Way set, no Root). Hidden is true between Hide and
    /// Restore. Renderers and Colliders hold only what Hide itself switched off, so Restore turns
    /// back on exactly those.
    /// </summary>
    class Door
    {
        /// <summary>
        /// The lock component the door was built from; IsKnown compares against it so a rescan does
        /// not add the same door twice.
        /// </summary>
        public Component Source;
        public Transform Root;
        /// <summary>
        /// Render-bounds centre at first; BuildWall moves it to the slab's centre so InDoorway and
        /// SolidifyWall measure from the fill.
        /// </summary>
        public Vector3 Center;
        /// <summary>
        /// A real door is dead once its root object is destroyed. A frame-only doorway has no root
        /// and is never dead; it is only dropped by ClearPassages or by the 250 cap.
        /// </summary>
        public bool Dead => !Passage && Root == null;
        public Vector3 Size;
        public string Name;
        /// <summary>
        /// Time.time of the last pass within 2.4 m. Starting at -1000 means a new door counts as
        /// not passed, which keeps it out of automatic picks until the player comes near it.
        /// </summary>
        public float LastNear = -1000f;
        public bool Hidden;
        public readonly List<Renderer> Renderers = new List<Renderer>();
        public readonly List<Collider> Colliders = new List<Collider>();
        /// A doorway with no door in it, found by probing the walls around the player.
        public bool Passage;
        /// <summary>
        /// Measured opening, set at detection for frame-only doorways; real doors measure theirs in
        /// BuildWall each time they are filled.
        /// </summary>
        public Doorway Way;
        /// <summary>
        /// Slab object, its generated mesh and its box collider, present only while a fill is up;
        /// Restore destroys the first two and clears all three.
        /// </summary>
        public GameObject Wall;
        public Mesh WallMesh;
        public Collider WallCollider;
    }

    /// The opening in an existing wall, measured from its faces instead of guessed from
    /// bounds: free space found with overlap tests on a 0.10 m grid, flat wall faces on
    /// both sides of it.
    sealed class Doorway
    {
        /// <summary>
        /// Centre of the opening on the horizontal plane, with y left at 0; the wall plane and
        /// height are applied from PlaneMid and Floor wherever it is used.
        /// </summary>
        public Vector3 Center;
        /// <summary>
        /// Across runs along the wall and Normal through it. Both are world X or Z unit vectors, so
        /// only axis-aligned walls are found.
        /// </summary>
        public Vector3 Across;
        public Vector3 Normal;
        public float Width;
        public float Thickness;
        /// <summary>
        /// World height of the floor under the opening, from a downward ray, or the caller's guess
        /// when that ray hits nothing within 3 m.
        /// </summary>
        public float Floor;
        /// <summary>
        /// Depth of the wall's middle plane, measured as a dot product with Normal, the same
        /// measure ScanAxis uses for its rows and samples.
        /// </summary>
        public float PlaneMid;
        /// Material of the wall face beside the opening, and of the face on the other side.
        public Material Material;
        public Material FarMaterial;
        /// <summary>
        /// Layer of the wall collider that was sampled; the slab takes it so it renders and
        /// collides like that wall.
        /// </summary>
        public int Layer;
        /// Set once the wall planes beside the opening were measured.
        public bool Refined;
        /// NearHit and FarHit hold the two faces of the wall beside the opening.
        public bool HasHits;
        public RaycastHit NearHit;
        public RaycastHit FarHit;
        /// <summary>
        /// World height of the lintel, set only by ValidateFrame. Openings found for real doors
        /// leave it at 0, and BuildWall uses the door's height instead.
        /// </summary>
        public float Top;
        /// <summary>
        /// Log text only: the leading near-side materials with their votes, or the most frequent
        /// reason no wall sample worked.
        /// </summary>
        public string Votes;
        public string FailWhy;
    }

    /// <summary>
    /// Copies of a mesh's index, vertex and UV arrays, read once per mesh and reused by every
    /// triangle test and UV lookup.
    /// </summary>
    sealed class MeshData
    {
        public int[] Tris;
        public Vector3[] Verts;
        public Vector2[] Uvs;
    }

    /// Maps a world point to UV: barycentric on the wall mesh triangle a ray hit, or
    /// 2 m tiles along the wall when no mesh could be read.
    sealed class UvMap
    {
        public bool FromMesh;
        public Vector3 A, E1, E2;
        public Vector2 Ua, D1, D2;
        public float G11, G12, G22, Det;
        public Vector3 Across;

        /// <summary>
        /// Solves r = b·E1 + c·E2 for the offset r from corner A through the 2x2 Gram system, then
        /// blends the corner UVs with b and c. Points outside the triangle get extrapolated
        /// weights, so the wall's mapping carries on linearly across the slab; any part of r off
        /// the triangle's plane is dropped. In the fallback, a point 3 m along Across at 1 m height
        /// maps to (1.5, 0.5).
        /// </summary>
        public Vector2 Map(Vector3 p)
        {
            if (!FromMesh) return new Vector2(Vector3.Dot(p, Across) / 2f, p.y / 2f);
            var r = p - A;
            var d1 = Vector3.Dot(r, E1);
            var d2 = Vector3.Dot(r, E2);
            var b = (d1 * G22 - d2 * G12) / Det;
            var c = (d2 * G11 - d1 * G12) / Det;
            return Ua + D1 * b + D2 * c;
        }
    }

    /// One measurement of the wall beside an opening: a ray onto each of its faces.
    struct WallSample
    {
        public RaycastHit Near;
        public RaycastHit Far;
        /// <summary>
        /// A1 and A2 are the near and far hit points measured along the opening's Normal, so A2 -
        /// A1 is the wall's thickness; Offset is how far past the jamb the sample was taken.
        /// </summary>
        public float A1;
        public float A2;
        public float Offset;
    }

    /// <summary>
    /// Largest render-bounds extent, on any axis, that a door object may have; ResolveRoot stops
    /// climbing the hierarchy at the first object bigger than this.
    /// </summary>
    const float MaxDoorSize = 4.5f;
    /// <summary>
    /// Shortest door height accepted once the climb is done.
    /// </summary>
    const float MinDoorHeight = 1.4f;
    /// <summary>
    /// Horizontal radius around the player's feet within which a door counts as passed.
    /// </summary>
    const float PassRadius = 2.4f;

    /// Mesh arrays already read, so a mesh is not read again for every ray.
    static readonly Dictionary<Mesh, MeshData> MeshCache = new Dictionary<Mesh, MeshData>();

    /// <summary>
    /// Non-null exactly while Run or RunWave executes; both clear it in their finally blocks, and
    /// Abort clears it when it stops one.
    /// </summary>
    Coroutine _routine;
    readonly List<Door> _doors = new List<Door>();
    /// <summary>
    /// Positions of facility entrances, rebuilt on every refresh; no frame-only doorway is recorded
    /// within 5 m of one.
    /// </summary>
    readonly List<Vector3> _entrances = new List<Vector3>();
    /// <summary>
    /// _nextScan and _nextRoll pace the 8 s rescan and the 1 s roll. _startAfter holds off
    /// automatic events after this component wakes, and _lastEnd is when the last event ended,
    /// which the cooldown counts from.
    /// </summary>
    float _nextScan;
    float _nextRoll;
    float _startAfter;
    float _lastEnd;
    /// <summary>
    /// Each error flag limits its scan's failure warning to one per component lifetime.
    /// </summary>
    bool _scanErrorLogged;
    int _scans;

    float _nextPassScan;
    /// <summary>
    /// Starts far below any real position so the first movement check always passes.
    /// </summary>
    Vector3 _lastPassPos = new Vector3(0f, -9999f, 0f);
    bool _passErrorLogged;

    // Why the doorway scan turns candidates back, one line per 20 s at most.
    int _statCandidates;
    readonly Dictionary<string, int> _statRejects = new Dictionary<string, int>();
    int _statNoted;
    float _nextStatLog;

    public bool IsRunning => _routine != null;
    public int KnownDoors => _doors.Count;
    /// <summary>
    /// Counted afresh on each read by walking the whole list.
    /// </summary>
    public int KnownPassages { get { int n = 0; for (int i = 0; i < _doors.Count; i++) if (_doors[i].Passage) n++; return n; } }
    public string LastDoorName { get; private set; }

    /// <summary>
    /// Both timers start from creation, so the start delay and the cooldown each hold back the
    /// first automatic event.
    /// </summary>
    void Awake()
    {
        _startAfter = Time.unscaledTime + Plugin.DoorsStartDelay.Value;
        _lastEnd = Time.unscaledTime;
    }

    /// <summary>
    /// Puts back every hidden door and removes every slab when this component goes away, whether or
    /// not an event is still running.
    /// </summary>
    void OnDestroy() { RestoreAll(); }

    /// <summary>
    /// Nothing happens while disabled in config. In orbit, frame-only doorways are cleared on every
    /// frame before the early return, since they belong to the level just left.
    /// </summary>
    void Update()
    {
        if (!Plugin.DoorsEnabled.Value) return;
        var gmInst = GameNetworkManager.Instance;
        var local = gmInst != null ? gmInst.localPlayerController : null;
        var round = StartOfRound.Instance;
        if (round != null && round.inShipPhase) ClearPassages();
        if (local == null || round == null || round.inShipPhase) return;
        if (!local.isPlayerControlled || local.isPlayerDead || !local.isInsideFactory) return;

        // Rescan every 8 s of unscaled time, but only while the player is alive and inside.
        if (Time.unscaledTime >= _nextScan)
        {
            _nextScan = Time.unscaledTime + 8f;
            SafeRefresh();
        }

        // Note which doors the player passes near.
        var feet = local.transform.position;
        // Only horizontal distance counts, and only within 3 m of height, so a door on the floor
        // above or below is never marked as passed.
        for (int i = 0; i < _doors.Count; i++)
        {
            var d = _doors[i];
            if (d.Dead) continue;
            var off = d.Center - feet;
            if (Mathf.Abs(off.y) > 3f) continue;
            off.y = 0f;
            if (off.sqrMagnitude < PassRadius * PassRadius) d.LastNear = Time.time;
        }

        // Look for frame-only doorways every 0.3 s while the player moves.
        if (Plugin.DoorsFrames.Value && Plugin.DoorsFillWall.Value && !IsRunning && Time.unscaledTime >= _nextPassScan)
        {
            _nextPassScan = Time.unscaledTime + 0.3f;
            var dp = feet - _lastPassPos;
            // 0.0625 is 0.25 squared. The player must have moved more than 25 cm since the last
            // probe, or Update ends here.
            if (dp.sqrMagnitude <= 0.0625f) return;
            _lastPassPos = feet;
            SafeScanPassage(feet);
        }
    }

    /// Rolls once a second while the player is alone inside and the cooldown is over.
    public void AutoTick(float meter, bool isAlone, GameNetcodeStuff.PlayerControllerB local)
    {
        // Gates run in this order: config, one event at a time, a lone player inside, the start
        // delay, the minimum meter, the cooldown since _lastEnd, and finally one roll per second.
        if (!Plugin.DoorsEnabled.Value || !Plugin.DoorsAuto.Value) return;
        if (IsRunning || local == null || !isAlone || !local.isInsideFactory) return;
        if (Time.unscaledTime < _startAfter) return;
        if (meter < Plugin.DoorsMinParanoia.Value) return;
        if (Time.unscaledTime - _lastEnd < Plugin.DoorsCooldown.Value) return;
        if (Time.unscaledTime < _nextRoll) return;
        _nextRoll = Time.unscaledTime + 1f;
        // The chance grows as the meter rises.
        var chance = Plugin.DoorsChance.Value * Mathf.Lerp(0.5f, 2f, Mathf.Clamp01(meter / 100f));
        if (Random.value > chance) return;
        // Automatic picks use the strict rules: at least 4 m away and passed within the last 25 s.
        var behind = ChooseBehind(local, false, false);
        if (behind.Count == 0) return;
        Begin(behind, local, false, "auto: meter " + meter.ToString("F0"));
    }

    /// The director's way in: the same checks as AutoTick, without the roll and cooldown.
    public bool TryAuto(float meter, bool isAlone, GameNetcodeStuff.PlayerControllerB local)
    {
        if (!Plugin.DoorsEnabled.Value || !Plugin.DoorsAuto.Value) return false;
        if (IsRunning || local == null || !isAlone || !local.isInsideFactory) return false;
        if (Time.unscaledTime < _startAfter) return false;
        if (meter < Plugin.DoorsMinParanoia.Value) return false;
        var behind = ChooseBehind(local, false, false);
        if (behind.Count == 0) return false;
        Begin(behind, local, false, "director: meter " + meter.ToString("F0"));
        // Reports whether Begin left an event running, rather than a plain true.
        return IsRunning;
    }

    /// <summary>
    /// Manual start with the looser test rules (2 m minimum, no recent pass needed). A failure
    /// returns false with a message for the user in error.
    /// </summary>
    public bool TryStart(string reason, GameNetcodeStuff.PlayerControllerB local, out string error, bool framesOnly = false)
    {
        error = null;
        if (!Plugin.DoorsEnabled.Value) { error = "disabled in config"; return false; }
        if (IsRunning) { error = "already running"; return false; }
        if (local == null || local.gameplayCamera == null) { error = "no active player"; return false; }
        if (!local.isInsideFactory) { error = "go inside the facility first"; return false; }
        // Scans right away when nothing is known yet, rather than waiting for Update's next 8 s
        // pass.
        if (_doors.Count == 0) SafeRefresh();
        // Probes the player's current spot too, so a doorway they stand in can be picked at once.
        if (Plugin.DoorsFrames.Value && Plugin.DoorsFillWall.Value) SafeScanPassage(local.transform.position);
        var behind = ChooseBehind(local, true, framesOnly);
        if (behind.Count == 0)
        {
            // When nothing qualifies as behind the player, falls back to the single best-scored
            // door within 18 m, wherever it lies.
            var d0 = Choose(local, true, framesOnly);
            if (d0 != null) behind.Add(d0);
        }
        if (behind.Count == 0)
        {
            error = framesOnly
                ? "no frame-only doorway within 18 m (" + KnownPassages + " known; walk through a doorway first)"
                : "no door within 18 m (" + _doors.Count + " known, " + KnownPassages + " frame-only)";
            return false;
        }
        Begin(behind, local, true, reason);
        return true;
    }

    /// Director escalation: up to eight doors and doorways 2.5 to 25 m away close one
    /// after another, farthest first.
    public bool StartWave(GameNetcodeStuff.PlayerControllerB local, float holdSeconds)
    {
        // The 2.5 m minimum keeps out any door whose 1.8 m doorway radius the player is standing
        // in. Height must be within 4 m here, not the 3 m other picks use.
        if (IsRunning || local == null || !local.isInsideFactory) return false;
        if (_doors.Count == 0) SafeRefresh();
        var p = local.transform.position;
        var cand = new List<KeyValuePair<float, Door>>();
        for (int i = 0; i < _doors.Count; i++)
        {
            Door d = _doors[i];
            if (d.Dead || d.Hidden) continue;
            if (d.Passage && !Plugin.DoorsFillWall.Value) continue;
            Vector3 off = d.Center - p;
            if (Mathf.Abs(off.y) > 4f) continue;
            off.y = 0f;
            float dist = off.magnitude;
            if (dist < 2.5f || dist > 25f) continue;
            cand.Add(new KeyValuePair<float, Door>(dist, d));
        }
        if (cand.Count == 0) return false;
        cand.Sort((a, b) => b.Key.CompareTo(a.Key)); // farthest first
        var list = new List<Door>();
        // Up to eight, taken from the farthest end; unlike ChooseBehind, no minimum spacing
        // between them is enforced.
        for (int i = 0; i < cand.Count && list.Count < 8; i++) list.Add(cand[i].Value);
        LastDoorName = "wave of " + list.Count;
        _routine = StartCoroutine(RunWave(local, list, holdSeconds));
        return true;
    }

    /// Closes the doors 0.3 s apart, holds them, then keeps the last one shut while
    /// the player stands in it. A door that stops being valid comes back at once.
    System.Collections.IEnumerator RunWave(GameNetcodeStuff.PlayerControllerB local, List<Door> doors, float hold)
    {
        yield return null;
        // Holds only doors already hidden, so the finally block restores exactly those when the
        // wave ends or throws.
        var shut = new List<Door>();
        try
        {
            Plugin.Log.LogInfo("Doors: swallow wave, " + doors.Count + " doors/doorways close from far to near.");
            // Close far to near, doors and frame-only doorways alike.
            for (int i = 0; i < doors.Count; i++)
            {
                // A door destroyed while earlier ones were closing is skipped rather than hidden.
                if (doors[i].Dead) continue;
                // Hide before BuildWall. Hide switches off the door's colliders, so the doorway
                // probe finds the opening free, and it records the door's renderers, whose
                // materials the probe then refuses for the fill.
                Hide(doors[i]);
                BuildWall(doors[i], local);
                shut.Add(doors[i]);
                // 0.3 s until the next one, turning walls solid as the player leaves them.
                float spacing = 0f;
                while (spacing < 0.3f)
                {
                    for (int s = 0; s < shut.Count; s++) SolidifyWall(local, shut[s]);
                    yield return null;
                    spacing += Time.deltaTime;
                }
            }
            float t = 0f;
            // Hold phase, counted in frame time while walls turn solid. Death, leaving the
            // facility or the ship phase restores a door early; iterating backwards keeps indices
            // valid across RemoveAt.
            while (t < hold && shut.Count > 0)
            {
                for (int i = shut.Count - 1; i >= 0; i--)
                {
                    if (!StillValid(local, shut[i])) { Restore(shut[i]); shut.RemoveAt(i); continue; }
                    SolidifyWall(local, shut[i]);
                }
                yield return null;
                t += Time.deltaTime;
            }
            // Stay while the last door is being entered; leave only when walked away.
            float extra = 0f;
            while (shut.Count > 0 && extra < 30f)
            {
                // Only the nearest door, last in the far-to-near list, waits for the player. Once
                // it goes, the next nearest becomes last, so doors come back near to far, at least
                // 0.2 s apart. After 30 s of waiting, the rest are left to the finally block.
                int last = shut.Count - 1;
                if (!StillValid(local, shut[last]) || !InDoorway(local, shut[last]))
                {
                    Restore(shut[last]);
                    shut.RemoveAt(last);
                    // Wait 0.2 s before the next one comes back.
                    float gap = 0f;
                    while (gap < 0.2f)
                    {
                        for (int j = 0; j < shut.Count; j++) SolidifyWall(local, shut[j]);
                        yield return null;
                        gap += Time.deltaTime;
                    }
                    continue;
                }
                SolidifyWall(local, shut[last]);
                extra += Time.deltaTime;
                yield return null;
            }
        }
        finally
        {
            // Restores what this wave hid whenever the loop finishes or throws, then restarts the
            // cooldown clock and frees the single event slot.
            for (int i = 0; i < shut.Count; i++) Restore(shut[i]);
            _lastEnd = Time.unscaledTime;
            _routine = null;
        }
    }

    /// <summary>
    /// Stops the running event and starts the cooldown, then restores every tracked door, whether
    /// or not it belonged to that event.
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

    void Begin(List<Door> doors, GameNetcodeStuff.PlayerControllerB local, bool test, string reason)
    {
        // With three doors picked this reads like "name +2".
        LastDoorName = doors[0].Name + (doors.Count > 1 ? " +" + (doors.Count - 1) : "");
        _routine = StartCoroutine(Run(local, doors, test, reason));
    }

    /// Doors behind the player, nearest first, up to DoorsAtOnce of them and never two
    /// within 1.5 m of each other.
    List<Door> ChooseBehind(GameNetcodeStuff.PlayerControllerB local, bool test, bool framesOnly)
    {
        var list = new List<Door>();
        var cam = local.gameplayCamera.transform;
        Vector3 pos = local.transform.position;
        // Uses the horizontal view direction. When the camera looks nearly straight up or down,
        // its flat part is under 0.1 long, so the body's facing is used instead.
        Vector3 fwd = cam.forward; fwd.y = 0f;
        if (fwd.sqrMagnitude < 0.01f) fwd = local.transform.forward;
        fwd.Normalize();
        var cand = new List<KeyValuePair<float, Door>>();
        for (int i = 0; i < _doors.Count; i++)
        {
            Door d = _doors[i];
            if (d.Dead || d.Hidden) continue;
            if (d.Passage && !Plugin.DoorsFillWall.Value) continue;
            if (framesOnly && !d.Passage) continue;
            Vector3 off = d.Center - pos;
            if (Mathf.Abs(off.y) > 3f) continue;
            off.y = 0f;
            float dist = off.magnitude;
            // Test starts accept 2 m and up, automatic ones 4 m; 18 m is the outer limit for both.
            if (dist < (test ? 2f : 4f) || dist > 18f) continue;
            // A dot product above 0.2 means the door lies within about 78 degrees of where the
            // player looks, which does not count as behind.
            if (Vector3.Dot(fwd, off / dist) > 0.2f) continue;
            // Automatic picks also need a pass within the last 25 s, that is, a door the player
            // has just walked by.
            if (!test && Time.time - d.LastNear > 25f) continue;
            cand.Add(new KeyValuePair<float, Door>(dist, d));
        }
        cand.Sort((a, b) => a.Key.CompareTo(b.Key));
        // DoorsAtOnce is clamped to 1..4, whatever the config holds.
        int limit = Mathf.Clamp(Plugin.DoorsAtOnce.Value, 1, 4);
        for (int i = 0; i < cand.Count && list.Count < limit; i++)
        {
            Door d = cand[i].Value;
            bool nearPicked = false;
            // Candidates are sorted nearest first, so a door is skipped when a nearer one already
            // picked lies within 1.5 m of it.
            for (int j = 0; j < list.Count; j++)
                if ((list[j].Center - d.Center).sqrMagnitude < 1.5f * 1.5f) nearPicked = true;
            if (!nearPicked) list.Add(d);
        }
        return list;
    }

    /// <summary>
    /// Any exception from the scan is swallowed and logged once; the next 8 s pass tries again.
    /// </summary>
    void SafeRefresh()
    {
        try { RefreshDoors(); }
        catch (System.Exception e) { if (!_scanErrorLogged) { _scanErrorLogged = true; Plugin.Log.LogWarning("Doors: scan failed: " + e.Message); } }
    }

    void RefreshDoors()
    {
        // Real doors whose objects were destroyed are dropped; frame-only doorways never count as
        // dead and stay.
        for (int i = _doors.Count - 1; i >= 0; i--) if (_doors[i].Dead) _doors.RemoveAt(i);
        _entrances.Clear();
        var connected = new List<Vector3>();
        // Objects are matched by type name string, so these game types need no compile-time
        // reference here.
        MonoBehaviour[] all = FindObjectsOfType<MonoBehaviour>();
        int locks = 0, added = 0, skipped = 0;
        for (int i = 0; i < all.Length; i++)
        {
            MonoBehaviour mb = all[i];
            if (mb == null) continue;
            string n = mb.GetType().Name;
            if (n == "EntranceTeleport") { _entrances.Add(mb.transform.position); continue; }
            if (n == "Doorway")
            {
                // Only sockets connected to another room.
                object other = GameReflection.Get(mb, "ConnectedDoorway") ?? GameReflection.Get(mb, "connectedDoorway");
                // Equals(null) also catches a destroyed Unity object that is still a non-null
                // reference.
                if (other != null && !other.Equals(null)) connected.Add(mb.transform.position);
                continue;
            }
            if (n != "DoorLock") continue;
            locks++;
            // Each lock becomes at most one Door, keyed on the lock component itself.
            if (IsKnown(mb)) continue;
            Door door = BuildDoor(mb);
            if (door == null) { skipped++; continue; }
            _doors.Add(door);
            added++;
            if (_doors.Count <= 4) Plugin.Log.LogInfo("Doors: tracking '" + door.Name + "', size " + door.Size.x.ToString("F1") + " x " + door.Size.y.ToString("F1") + " x " + door.Size.z.ToString("F1") + " m.");
        }
        // Scan every connected doorway socket once per level.
        if (!_layoutScanned && connected.Count > 0 && Plugin.DoorsFrames.Value && Plugin.DoorsFillWall.Value)
        {
            _layoutScanned = true;
            int before = KnownPassages;
            // With walkedThrough false, these doorways start with LastNear at -1000 and no log
            // line, so automatic events can use one only after the player has passed near it.
            for (int i = 0; i < connected.Count; i++) SafeScanPassage(connected[i], false);
            Plugin.Log.LogInfo("Doors: level layout has " + connected.Count + " connected doorway sockets, " + (KnownPassages - before) + " frame-only doorways added from it.");
        }
        _scans++;
        // Logged on the first scan and whenever the tracked set changed.
        if (added > 0 || skipped > 0 || _scans == 1)
            Plugin.Log.LogInfo("Doors: " + locks + " DoorLock found, " + _doors.Count + " tracked (" + added + " new, " + skipped + " skipped as not door-sized).");
    }

    bool IsKnown(Component source)
    {
        for (int i = 0; i < _doors.Count; i++) if (_doors[i].Source == source) return true;
        return false;
    }

    /// <summary>
    /// Returns null, counted as skipped, when no ancestor within reach is door-sized or when the
    /// result has no visible renderers.
    /// </summary>
    static Door BuildDoor(MonoBehaviour source)
    {
        Transform root = ResolveRoot(source.transform);
        if (root == null) return null;
        if (!RenderBounds(root, out Bounds b)) return null;
        return new Door { Source = source, Root = root, Center = b.center, Size = b.size, Name = root.name };
    }

    /// Walk up until the parent stops being a plausible single door: bigger than a
    /// door, or already holding another lock (that's the main gate).
    internal static Transform ResolveRoot(Transform start)
    {
        // Climbs from the lock's own transform through at most three parents. A level with no
        // visible renderers is skipped but does not end the climb, and the last level that passed
        // becomes the root. Example: lock 0.2 m, door 1.2 × 2.2 m, frame 1.6 × 2.5 m, room 20 m:
        // the frame is returned.
        Transform best = null;
        var t = start;
        for (int i = 0; i < 4 && t != null; t = t.parent, i++)
        {
            if (!RenderBounds(t, out Bounds b)) continue;
            if (b.size.x > MaxDoorSize || b.size.y > MaxDoorSize || b.size.z > MaxDoorSize) break;
            if (CountLocks(t) > 1) break;
            best = t;
        }
        if (best == null) return null;
        if (!RenderBounds(best, out Bounds fb)) return null;
        // The chosen root must also be at least 1.4 m tall.
        if (fb.size.y < MinDoorHeight) return null;
        return best;
    }

    static int CountLocks(Transform t)
    {
        // Includes inactive children, so a disabled second lock still marks the object as holding
        // more than one door.
        int n = 0;
        MonoBehaviour[] mbs = t.GetComponentsInChildren<MonoBehaviour>(true);
        for (int i = 0; i < mbs.Length; i++)
            if (mbs[i] != null && mbs[i].GetType().Name == "DoorLock") n++;
        return n;
    }

    // Particle/trail/line renderers would bloat the bounds.
    internal static bool IsEffect(Renderer r)
    {
        // Matched by name substring, so any renderer type whose name contains Particle, Trail or
        // Line is left out.
        string n = r.GetType().Name;
        return n.Contains("Particle") || n.Contains("Trail") || n.Contains("Line");
    }

    internal static bool IsForeign(Component c)
    {
        // Anything under a grabbable item or a player is not part of the level, so it is left out
        // of bounds, hiding and material sampling alike.
        return c.GetComponentInParent<GrabbableObject>() != null || c.GetComponentInParent<GameNetcodeStuff.PlayerControllerB>() != null;
    }

    internal static bool RenderBounds(Transform root, out Bounds bounds)
    {
        // With no qualifying renderer, bounds stay a zero-size box at the root and false is
        // returned. Only active objects with enabled renderers count.
        bounds = new Bounds(root.position, Vector3.zero);
        bool any = false;
        Renderer[] rs = root.GetComponentsInChildren<Renderer>(false);
        for (int i = 0; i < rs.Length; i++)
        {
            Renderer r = rs[i];
            if (r == null || !r.enabled || IsEffect(r) || IsForeign(r)) continue;
            if (!any) { bounds = r.bounds; any = true; }
            else bounds.Encapsulate(r.bounds);
        }
        return any;
    }

    // ── selection ──────────────────────────────────────────────

    Door Choose(GameNetcodeStuff.PlayerControllerB local, bool test, bool framesOnly)
    {
        var cam = local.gameplayCamera.transform;
        Vector3 pos = local.transform.position;
        Vector3 fwd = cam.forward; fwd.y = 0f;
        if (fwd.sqrMagnitude < 0.01f) fwd = local.transform.forward;
        fwd.Normalize();

        // Lowest score wins. Test mode scores by distance and direction, automatic mode by how
        // recently the door was passed.
        Door best = null;
        float bestScore = float.MaxValue;
        for (int i = 0; i < _doors.Count; i++)
        {
            Door d = _doors[i];
            if (d.Dead || d.Hidden) continue;
            if (d.Passage && !Plugin.DoorsFillWall.Value) continue;
            if (framesOnly && !d.Passage) continue;
            Vector3 off = d.Center - pos;
            if (Mathf.Abs(off.y) > 3f) continue;
            off.y = 0f;
            float dist = off.magnitude;

            float score;
            if (test)
            {
                // Prefer what is behind the player, but fall back to anything near.
                if (dist > 18f) continue;
                // Guards against dividing by a zero distance when the player stands on the door's
                // centre.
                float behind = dist > 0.01f ? Vector3.Dot(fwd, off / dist) : 1f;
                score = behind > 0.5f ? dist * (2f - behind) : 100f + dist;
            }
            else
            {
                // strictly behind, 5 to 18 m away, passed within the last 25 s
                if (Time.time - d.LastNear > 25f || dist < 5f || dist > 18f || Vector3.Dot(fwd, off / dist) > 0.25f) continue;
                score = Time.time - d.LastNear; // the one passed most recently
            }
            if (score < bestScore) { bestScore = score; best = d; }
        }
        return best;
    }

    // ── the event ──────────────────────────────────────────────

    IEnumerator Run(GameNetcodeStuff.PlayerControllerB local, List<Door> list, bool test, string reason)
    {
        yield return null;  // let the caller finish assigning the return value first
        // Works on a copy, so removing finished doors does not change the caller's list.
        var doors = new List<Door>(list);
        try
        {
        // Doors destroyed during the one-frame delay are dropped. With none left, the finally
        // block still resets the state.
        doors.RemoveAll(d => d.Dead);
        if (doors.Count == 0) yield break;

        // One duration is rolled for all doors: the minimum is at least 1 s, and the maximum is
        // never below the minimum. With settings 5 and 3, both bounds become 5.
        float lo = Mathf.Max(1f, Plugin.DoorsMinSeconds.Value);
        float hi = Mathf.Max(lo, Plugin.DoorsMaxSeconds.Value);
        float duration = Random.Range(lo, hi);

        for (int k = 0; k < doors.Count; k++)
        {
            Door d = doors[k];
            Hide(d);
            // Same order as in the wave: Hide first, so the doorway probe does not see the door.
            BuildWall(d, local);
            Plugin.Log.LogInfo("Door vanishes (" + reason + ", " + (k + 1) + "/" + doors.Count + "): '" + d.Name + "' for " + duration.ToString("F1") + " s, "
                + d.Renderers.Count + " renderers and " + d.Colliders.Count + " colliders hidden"
                + (d.Wall != null ? ", wall filled." : ", empty doorway."));
        }

        // Hold for the rolled duration; a door that is no longer valid comes back early.
        float t = 0f;
        while (t < duration)
        {
            if (doors.Count == 0) break;
            for (int i = doors.Count - 1; i >= 0; i--)
            {
                if (!StillValid(local, doors[i])) { Restore(doors[i]); doors.RemoveAt(i); continue; }
                SolidifyWall(local, doors[i]);
            }
            t += Time.deltaTime;
            yield return null;
        }

        // Stay while any target door has the player in it; leave only once walked away.
        float extra = 0f;
        // Overtime lasts at most 45 s. Each door stays while the player stands within 1.8 m of it
        // or, in automatic events, while the player looks at it from within 28 m; the others come
        // back as soon as neither holds.
        while (extra < 45f && doors.Count > 0)
        {
            for (int i = doors.Count - 1; i >= 0; i--)
            {
                Door d = doors[i];
                if (StillValid(local, d) && (InDoorway(local, d) || (!test && Watching(local, d))))
                {
                    SolidifyWall(local, d);
                    continue;
                }
                Restore(d);
                doors.RemoveAt(i);
            }

            extra += Time.deltaTime;
            yield return null;
        }
        }
        finally
        {
            // Runs on any exit: door destroyed mid-event, scene change, object disable.
            for (int i = 0; i < doors.Count; i++) Restore(doors[i]);
            // The cooldown for the next automatic event counts from here.
            _lastEnd = Time.unscaledTime;
            _routine = null;
            Plugin.Log.LogInfo("Doors are back.");
        }
    }

    static bool StillValid(GameNetcodeStuff.PlayerControllerB local, Door door)
    {
        // A door ends early when the player dies, loses the camera or leaves the facility, when
        // the door object is gone, or once the ship phase begins.
        if (local == null || local.isPlayerDead || local.gameplayCamera == null) return false;
        if (!local.isInsideFactory || door.Dead) return false;
        var round = StartOfRound.Instance;
        return round == null || !round.inShipPhase;
    }

    static bool InDoorway(GameNetcodeStuff.PlayerControllerB local, Door door)
    {
        // Within 1.8 m horizontally and 3 m vertically of the door's centre, which after BuildWall
        // is the slab's centre.
        var off = door.Center - local.transform.position;
        if (Mathf.Abs(off.y) > 3f) return false;
        off.y = 0f;
        return off.sqrMagnitude < 1.8f * 1.8f;
    }

    /// The player looks toward the door: within 28 m and 50 degrees of the view, with
    /// nothing in between.
    static bool Watching(GameNetcodeStuff.PlayerControllerB local, Door door)
    {
        var cam = local.gameplayCamera.transform;
        Vector3 to = door.Center - cam.position;
        if (to.magnitude > 28f) return false;
        // Beyond 50 degrees from the view direction, the door is off to the side. The line test
        // below uses all layers and ignores triggers. A hit more than 1.5 m before the door's
        // centre counts as blocked, while a hit on the slab itself lies nearer the centre and
        // still counts as watched.
        if (Vector3.Angle(cam.forward, to) > 50f) return false;
        // Line of sight: a door behind a wall still counts as watched otherwise.
        if (Physics.Linecast(cam.position, door.Center, out RaycastHit des, ~0, QueryTriggerInteraction.Ignore))
            if ((des.point - door.Center).sqrMagnitude > 1.5f * 1.5f) return false;
        return true;
    }

    static void Hide(Door door)
    {
        door.Renderers.Clear();
        door.Colliders.Clear();
        if (door.Passage) { door.Hidden = true; return; }  // frame only: renderers are never collected
        // Includes inactive children but records only renderers that were enabled, so Restore
        // never turns on one that was off before.
        Renderer[] rs = door.Root.GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < rs.Length; i++)
        {
            Renderer r = rs[i];
            if (r == null || !r.enabled || IsEffect(r) || IsForeign(r)) continue;
            door.Renderers.Add(r);
            r.enabled = false;
        }

        // The door's colliders go too when configured, and whenever a wall fill takes
        // their place in the doorway.
        if (Plugin.DoorsNoCollision.Value || Plugin.DoorsFillWall.Value)
        {
            Collider[] cs = door.Root.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < cs.Length; i++)
            {
                // Same rule for colliders: only enabled ones are recorded and switched off.
                if (cs[i] == null || !cs[i].enabled || IsForeign(cs[i])) continue;
                door.Colliders.Add(cs[i]);
                cs[i].enabled = false;
            }
        }

        door.Hidden = true;
    }

    // ── doorway detection ──────────────────────────────────────

    static int SolidMask()
    {
        // Layers treated as solid level geometry by every probe and ray in the doorway code.
        return LayerMask.GetMask("Default", "Room", "Colliders", "MiscLevelGeometry", "Terrain");
    }

    static Doorway FindDoorway(Door door)
    {
        int mask = SolidMask();
        // The bottom of the door's render bounds; ScanAxis replaces it with a raycast floor when
        // one is found.
        float floorGuess = door.Center.y - door.Size.y * 0.5f;
        float seedY = floorGuess + 1.1f; // chest height, inside the door block
        // Two seeds, the bounds centre and the root's pivot, are each tried on both axes, and the
        // first opening found wins. An opening whose wall could not be measured is still returned;
        // BuildWall then fills it with the grid estimates and the plain material.
        var seeds = new Vector3[] { door.Center,
            door.Root != null ? door.Root.position : door.Center };
        // The door's own materials are never used for the fill.
        var exclude = new HashSet<Material>();
        // Uses the renderers Hide recorded, which is why Hide must run first.
        for (int s = 0; s < door.Renderers.Count; s++)
        {
            if (door.Renderers[s] == null) continue;
            Material[] doorMats = door.Renderers[s].sharedMaterials;
            for (int m = 0; m < doorMats.Length; m++)
                if (doorMats[m] != null) exclude.Add(doorMats[m]);
        }
        for (int s = 0; s < seeds.Length; s++)
        {
            Vector3 seed = new Vector3(seeds[s].x, seedY, seeds[s].z);
            for (int a = 0; a < 2; a++)
            {
                Vector3 normal = a == 0 ? Vector3.right : Vector3.forward; // x face when looking along z
                Vector3 across = a == 0 ? Vector3.forward : Vector3.right;
                var way = ScanAxis(seed, normal, across, mask, floorGuess, exclude);
                if (way != null) return way;
            }
        }
        return null;
    }

    const float ProbeStep = 0.1f;    // grid spacing, in depth and across
    const float ProbeRadius = 0.07f; // radius of one overlap probe
    const int RowsHalf = 12;         // rows either side of the seed, along the normal
    const int ColsHalf = 30;         // columns either side of the seed, across
    /// <summary>
    /// Accepted gap widths in metres, probe radius included.
    /// </summary>
    const float MinOpening = 0.8f;
    const float MaxOpening = 3f;

    /// Probes a grid of 25 depths by 61 columns, 0.1 m apart, for free gaps with solid
    /// cells on both ends, takes the shallowest run of rows holding the narrowest gap,
    /// then measures the wall beside it with rays onto both faces.
    static Doorway ScanAxis(Vector3 seed, Vector3 normal, Vector3 across, int mask, float floorGuess, HashSet<Material> exclude)
    {
        int rows = 2 * RowsHalf + 1;
        int cols = 2 * ColsHalf + 1;
        var candFound = new bool[rows];
        var candGap = new float[rows];
        var candMin = new float[rows];
        float minMin = float.MaxValue;
        var free = new bool[cols];
        // Each row is a line of 61 sphere probes at one depth along the normal, from -1.2 m to
        // +1.2 m around the seed.
        for (int r = 0; r < rows; r++)
        {
            float depth = (r - RowsHalf) * ProbeStep;
            Vector3 at = seed + normal * depth;

            // which columns of this row are free
            for (int c = 0; c < cols; c++)
            {
                float sideways = (c - ColsHalf) * ProbeStep;
                free[c] = !Physics.CheckSphere(at + across * sideways, ProbeRadius, mask, QueryTriggerInteraction.Ignore);
            }

            // inside runs only: a free gap with solid cells on both sides of it; of
            // those, the one closest to the seed.
            float rowMin = float.MaxValue;
            // Worked example: columns 28 to 35 free, with 27 and 36 solid, give width 8 × 0.1 +
            // 0.14 = 0.94 m and centre (31.5 - 30) × 0.1 = 0.15 m. A run touching the grid's edge
            // is ignored, since there is no solid cell beyond it.
            int c0 = 0;
            while (c0 < cols)
            {
                if (!free[c0]) { c0++; continue; }
                int c1 = c0;
                while (c1 + 1 < cols && free[c1 + 1]) c1++;
                if (c0 > 0 && c1 < cols - 1)
                {
                    float width = (c1 - c0 + 1) * ProbeStep + 0.14f; // + the probe radius at both ends
                    float center = ((c0 + c1) * 0.5f - ColsHalf) * ProbeStep;
                    // The gap must also be centred within 1.8 m of the seed; of several valid gaps
                    // in one row, the one nearest the seed is kept.
                    if (width >= MinOpening && width <= MaxOpening && Mathf.Abs(center) <= 1.8f && Mathf.Abs(center) < rowMin)
                    {
                        rowMin = Mathf.Abs(center);
                        candFound[r] = true;
                        candGap[r] = center;
                        candMin[r] = width;
                    }
                }
                c0 = c1 + 1;
            }
            // minMin is the narrowest accepted gap over all rows; rows within 5 cm of it are taken
            // as the opening itself.
            if (candFound[r] && candMin[r] < minMin) minMin = candMin[r];
        }

        if (minMin == float.MaxValue) return null; // no free gap on this axis

        // The opening is the shallowest depth holding a gap at least as narrow as the
        // narrowest gap found anywhere.
        int row = -1;
        for (int r = 0; r < rows; r++)
            if (candFound[r] && candMin[r] <= minMin + 0.05f) { row = r; break; }
        if (row < 0) return null;

        // The run grows both ways over rows within 25 cm of that width whose gap centre stays
        // within 30 cm. More than 9 rows, 0.9 m of depth, is rejected.
        int r0 = row;
        while (r0 - 1 >= 0 && candFound[r0 - 1] && candMin[r0 - 1] <= minMin + 0.25f)
        {
            if (Mathf.Abs(candGap[r0 - 1] - candGap[row]) >= 0.3f) break; // another doorway beside this one
            r0--;
        }
        int r1 = row;
        while (r1 + 1 < rows && candFound[r1 + 1] && candMin[r1 + 1] <= minMin + 0.25f
            && Mathf.Abs(candGap[r1 + 1] - candGap[row]) < 0.3f) r1++;
        int runRows = r1 - r0 + 1;
        if (runRows > 9) return null; // depth too long for a door opening: something else is open

        float sum = 0f;
        float widthSum = 0f;
        for (int r = r0; r <= r1; r++) { sum += candGap[r]; widthSum += candMin[r]; }
        var way = new Doorway();
        way.Normal = normal;
        way.Across = across;
        way.Width = widthSum / runRows;
        way.Center = new Vector3(seed.x, 0f, seed.z) + across * (sum / runRows);
        // Half a probe step is added at each end. Example: rows 10 to 13 give front -0.25 m and
        // back +0.15 m, so a first thickness of 0.4 m and a mid-plane 0.05 m toward -normal from
        // the seed. The samples below usually replace both.
        float front = (r0 - RowsHalf) * ProbeStep - 0.05f;
        float back = (r1 - RowsHalf) * ProbeStep + 0.05f;
        float seedDepth = Vector3.Dot(seed, normal);
        way.PlaneMid = seedDepth + (front + back) * 0.5f;
        way.Thickness = Mathf.Max(0.12f, back - front);
        var probeAt = new Vector3(way.Center.x, seed.y, way.Center.z);
        probeAt += normal * (way.PlaneMid - Vector3.Dot(probeAt, normal));
        // The floor ray starts at seed height on the mid-plane and reaches 3 m down.
        way.Floor = Physics.Raycast(probeAt, Vector3.down, out RaycastHit fh, 3f, mask, QueryTriggerInteraction.Ignore) ? fh.point.y : floorGuess;

        // 15 samples either side of the opening, each a ray onto both faces of the wall:
        // both faces flat and facing out, 4 cm to 1.2 m apart.
        var offsets = new[] { 0.45f, 0.9f, 1.5f, 2.3f, 3.2f };
        var heights = new[] { 0.7f, 1.4f, 2f };
        var nearMats = new List<Material>();
        var nearVotes = new List<float>();
        var nearSamples = new List<WallSample>();
        var farMats = new List<Material>();
        var farVotes = new List<float>();
        int noHitCount = 0, notFlatCount = 0, thicknessCount = 0, rejectedCount = 0;
        bool fallbackMade = false;
        WallSample fallbackSample = default(WallSample);
        // Two sides × 5 offsets × 3 heights gives 30 samples. Each casts 2.8 m along the normal
        // from 1.4 m in front of the mid-plane, and 2.8 m against it from 1.4 m behind, so both
        // faces are found wherever the wall sits within reach.
        for (int side = -1; side <= 1; side += 2)
        {
            for (int o = 0; o < offsets.Length; o++)
            {
                for (int hgt = 0; hgt < heights.Length; hgt++)
                {
                    Vector3 spot = probeAt + across * (side * (way.Width * 0.5f + offsets[o]));
                    spot.y = way.Floor + heights[hgt];
                    if (!Physics.Raycast(spot - normal * 1.4f, normal, out RaycastHit nearHit, 2.8f, mask, QueryTriggerInteraction.Ignore)
                        || !Physics.Raycast(spot + normal * 1.4f, -normal, out RaycastHit farHit, 2.8f, mask, QueryTriggerInteraction.Ignore))
                    {
                        noHitCount++;
                        continue;
                    }
                    // Both hit normals must face outward within about 37 degrees of the axis, a
                    // dot product of 0.8.
                    if (Vector3.Dot(nearHit.normal, -normal) < 0.8f || Vector3.Dot(farHit.normal, normal) < 0.8f)
                    {
                        notFlatCount++;
                        continue;
                    }
                    float a1 = Vector3.Dot(nearHit.point, normal);
                    float a2 = Vector3.Dot(farHit.point, normal);
                    float thick = a2 - a1;
                    // Accepted thickness is 4 cm to 1.2 m. A negative value, with the far face in
                    // front of the near one, is rejected too.
                    if (thick < 0.04f || thick > 1.2f)
                    {
                        thicknessCount++;
                        continue;
                    }
                    var sample = new WallSample { Near = nearHit, Far = farHit, A1 = a1, A2 = a2, Offset = offsets[o] };
                    // The sample closest to 1.2 m from the opening is the best one.
                    if (!fallbackMade || Mathf.Abs(offsets[o] - 1.2f) < Mathf.Abs(fallbackSample.Offset - 1.2f))
                    {
                        // Offsets 0.9 and 1.5 m are equally close to 1.2 m; the strict comparison
                        // keeps whichever came first, and the -1 side is sampled first.
                        fallbackSample = sample;
                        fallbackMade = true;
                    }
                    // Farther samples weigh more: 0.45 m votes 1.05 and 3.2 m votes 3.8, so
                    // surfaces farther from the opening outweigh those right beside it.
                    float vote = 0.6f + offsets[o];
                    // The far side is voted on before the near-side check, so a sample whose near
                    // material is rejected still counts toward FarMaterial.
                    Material farMat = WallMaterial(farHit);
                    if (farMat != null && (exclude == null || !exclude.Contains(farMat)))
                    {
                        int fi = farMats.IndexOf(farMat);
                        if (fi < 0) { farMats.Add(farMat); farVotes.Add(vote); }
                        else farVotes[fi] += vote;
                    }
                    Material nearMat = WallMaterial(nearHit);
                    if (nearMat == null || (exclude != null && exclude.Contains(nearMat)))
                    {
                        rejectedCount++;
                        continue;
                    }
                    int ni = nearMats.IndexOf(nearMat);
                    if (ni < 0) { nearMats.Add(nearMat); nearVotes.Add(vote); nearSamples.Add(sample); }
                    else
                    {
                        nearVotes[ni] += vote;
                        // Each near material keeps its sample nearest 1.2 m; that sample later
                        // defines the wall plane and UV source if the material wins.
                        if (Mathf.Abs(offsets[o] - 1.2f) < Mathf.Abs(nearSamples[ni].Offset - 1.2f)) nearSamples[ni] = sample;
                    }
                }
            }
        }

        if (farMats.Count > 0)
        {
            int bf = 0;
            // Highest vote wins; on a tie the material seen first stays.
            for (int i = 1; i < farMats.Count; i++) if (farVotes[i] > farVotes[bf]) bf = i;
            way.FarMaterial = farMats[bf];
        }

        if (nearMats.Count > 0)
        {
            // The material with the most votes, measured from its best sample.
            int bestMat = 0;
            for (int i = 1; i < nearMats.Count; i++)
                if (nearVotes[i] > nearVotes[bestMat]) bestMat = i;
            var wb = nearSamples[bestMat];
            // Plane and thickness are replaced by the measured faces of the winning material's
            // sample, overriding the grid estimate.
            way.PlaneMid = (wb.A1 + wb.A2) * 0.5f;
            way.Thickness = wb.A2 - wb.A1;
            way.Layer = wb.Near.collider.gameObject.layer;
            way.Material = nearMats[bestMat];
            way.NearHit = wb.Near;
            way.FarHit = wb.Far;
            way.HasHits = true;
            way.Refined = true;
            var sb = new StringBuilder();
            for (int i = 0; i < nearMats.Count && i < 5; i++)
            {
                if (i > 0) sb.Append(", ");
                sb.Append(nearMats[i].name).Append('=').Append(nearVotes[i].ToString("F1"));
            }
            way.Votes = sb.ToString();
        }
        else if (fallbackMade)
        {
            // No sample gave a usable wall material: the best sample still gives the
            // plane and thickness of the wall.
            way.PlaneMid = (fallbackSample.A1 + fallbackSample.A2) * 0.5f;
            way.Thickness = fallbackSample.A2 - fallbackSample.A1;
            way.Layer = fallbackSample.Near.collider.gameObject.layer;
            way.NearHit = fallbackSample.Near;
            way.FarHit = fallbackSample.Far;
            way.HasHits = true;
            way.Refined = true;
            way.Votes = "no usable wall material (" + rejectedCount + " samples rejected)";
        }
        else
        {
            // The most frequent failure names the reason; ties favour no-hit, then not-flat.
            way.FailWhy = noHitCount >= notFlatCount && noHitCount >= thicknessCount ? "no wall hit beside the opening"
                : (notFlatCount >= thicknessCount ? "wall beside the opening is not flat" : "wall thickness out of range");
        }
        return way;
    }

    /// Material of the surface a ray hit, or null when it is no wall or the material
    /// slot under the ray cannot be told.
    static Material WallMaterial(RaycastHit hit)
    {
        Collider c = hit.collider;
        if (c == null) return null;
        Renderer r = c.GetComponent<Renderer>();
        // The renderer may sit on the collider's object or on a parent.
        if (r == null || !r.enabled) r = c.GetComponentInParent<Renderer>();
        if (r == null || !r.enabled || IsEffect(r)) return null;
        Material[] mats = r.sharedMaterials;
        if (mats == null || mats.Length == 0) return null;
        Material m;
        // A single material needs no triangle lookup. With several, the submesh under the hit
        // picks the slot, and an unresolved hit gives null rather than a guess.
        if (mats.Length == 1) m = mats[0];
        else
        {
            int slot = SubmeshOfHit(hit, r);
            if (slot < 0 || slot >= mats.Length) return null;
            m = mats[slot];
        }
        if (!IsWallLike(m)) return null;
        return m;
    }

    static bool IsWallLike(Material m)
    {
        if (m == null) return false;
        string named = m.name != null ? m.name.ToLowerInvariant() : string.Empty;
        // Name filter, applied case-insensitively.
        if (named.Contains("floor") || named.Contains("trigger") || named.Contains("carpet")) return false;
        // Unity's transparent render queues lie above 2500, so see-through materials are refused;
        // a failing property read leaves the material accepted.
        try { if (m.renderQueue > 2500) return false; } catch { }
        return true;
    }

    static MeshData GetMeshData(Mesh mesh)
    {
        // Dropped every 30 s or past 24 meshes, so a changed mesh is read again.
        if (Time.time - _meshCacheStamp > 30f || MeshCache.Count > 24) { MeshCache.Clear(); _meshCacheStamp = Time.time; }
        MeshData d;
        if (MeshCache.TryGetValue(mesh, out d)) return d;
        // Unity's mesh array properties return fresh copies, so reading them once per mesh saves
        // an allocation for every ray.
        d = new MeshData { Tris = mesh.triangles, Verts = mesh.vertices, Uvs = mesh.uv };
        MeshCache[mesh] = d;
        return d;
    }

    static float _meshCacheStamp;

    static bool PointInTriangle(Vector3 p, MeshData d, int tri)
    {
        Vector3 a = d.Verts[d.Tris[tri * 3]], b = d.Verts[d.Tris[tri * 3 + 1]], c = d.Verts[d.Tris[tri * 3 + 2]];
        Vector3 v0 = b - a, v1 = c - a, v2 = p - a;
        float d00 = Vector3.Dot(v0, v0), d01 = Vector3.Dot(v0, v1), d11 = Vector3.Dot(v1, v1);
        float d20 = Vector3.Dot(v2, v0), d21 = Vector3.Dot(v2, v1);
        float den = d00 * d11 - d01 * d01;
        if (Mathf.Abs(den) < 1e-10f) return false;
        // Barycentric weights of p projected onto the triangle. The 3% tolerance lets a point on a
        // shared edge match either triangle, and because coordinates are in the mesh's local
        // space, both this and the 6 cm plane test scale with the object's transform.
        float v = (d11 * d20 - d01 * d21) / den;
        float w = (d00 * d21 - d01 * d20) / den;
        float u = 1f - v - w;
        if (u < -0.03f || v < -0.03f || w < -0.03f) return false;
        Vector3 n = Vector3.Cross(v0, v1).normalized;
        return Mathf.Abs(Vector3.Dot(v2, n)) < 0.06f; // on the plane, within 6 cm
    }

    /// Resolve the hit to a triangle of the exact mesh the collider carries. Returns false
    /// with a reason in 'why' whenever any of that cannot be proven. Shared by the UV
    /// lookup and the submesh lookup so both sit on the same single guard.
    static bool ResolveTriangle(RaycastHit hit, out MeshCollider mc, out MeshData data, out int tri, out string why)
    {
        why = null; data = null; tri = -1;
        mc = hit.collider as MeshCollider;
        if (mc == null) { why = "collider is " + (hit.collider != null ? hit.collider.GetType().Name : "null"); return false; }
        // The collider mesh must be the render mesh, or the UV and submesh would belong
        // to another surface.
        Mesh mesh = mc.sharedMesh;
        if (mesh == null) { why = "no collider mesh"; return false; }
        MeshFilter mf = mc.GetComponent<MeshFilter>();
        if (mf == null || mf.sharedMesh != mesh) { why = "collider mesh is not the render mesh"; return false; }
        if (!mesh.isReadable) { why = "mesh '" + mesh.name + "' is not readable"; return false; }
        data = GetMeshData(mesh);
        int triCount = data.Tris.Length / 3;
        // Check that the reported triangle lies under the hit point; otherwise search
        // all of them for one that does.
        Vector3 lp = mc.transform.InverseTransformPoint(hit.point);
        // The triangle physics reports is used only if the point really lies on it. Otherwise
        // every triangle is scanned, and the first match wins.
        if (hit.triangleIndex >= 0 && hit.triangleIndex < triCount && PointInTriangle(lp, data, hit.triangleIndex)) { tri = hit.triangleIndex; return true; }
        for (int i = 0; i < triCount; i++) if (PointInTriangle(lp, data, i)) { tri = i; return true; }
        why = "triangle not found in mesh '" + mesh.name + "'";
        return false;
    }

    /// Render-mesh submesh the ray struck, or -1 when the hit cannot be resolved to a
    /// triangle of that mesh.
    static int SubmeshOfHit(RaycastHit hit, Renderer r)
    {
        // Any exception also becomes -1.
        try
        {
            if (!ResolveTriangle(hit, out MeshCollider mc, out MeshData data, out int tri, out _)) return -1;
            Mesh mesh = mc.sharedMesh;
            // Index-buffer position of the triangle's first corner; the submesh whose index range
            // contains it owns the triangle.
            int first = tri * 3;
            for (int s = 0; s < mesh.subMeshCount; s++)
            {
                var sub = mesh.GetSubMesh(s);
                if (first >= sub.indexStart && first < sub.indexStart + sub.indexCount) return s;
            }
        }
        catch { }
        return -1;
    }

    // ── frame-only doorways ────────────────────────────────────

    /// Frame-only doorways belong to one level; they are dropped in orbit.
    void ClearPassages()
    {
        // Also re-arms the once-per-level socket scan, so the next level's sockets get probed.
        _layoutScanned = false;
        // Runs every frame in orbit. A hidden doorway is restored before it is dropped.
        for (int i = _doors.Count - 1; i >= 0; i--)
            if (_doors[i].Passage) { Restore(_doors[i]); _doors.RemoveAt(i); }
    }

    void SafeScanPassage(Vector3 feet, bool walkedThrough = true)
    {
        try { ScanPassage(feet, walkedThrough); }
        catch (System.Exception e) { if (!_passErrorLogged) { _passErrorLogged = true; Plugin.Log.LogWarning("Doors: doorway scan failed: " + e.Message); } }
    }

    const int MaxPassages = 250;

    /// Set once the level's connected doorway sockets were scanned.
    bool _layoutScanned;

    void ScanPassage(Vector3 feet, bool walkedThrough = true)
    {
        int mask = SolidMask();
        // Seed 1.1 m above the feet. The X-normal axis is tried first, and the Z axis only if that
        // gave no valid frame.
        Vector3 seed = new Vector3(feet.x, feet.y + 1.1f, feet.z);
        Doorway way = null;
        for (int a = 0; a < 2 && way == null; a++)
        {
            Vector3 normal = a == 0 ? Vector3.right : Vector3.forward; // x face when looking along z
            Vector3 across = a == 0 ? Vector3.forward : Vector3.right;
            // No material exclusions: a frame-only doorway has no door of its own.
            Doorway w = ScanAxis(seed, normal, across, mask, feet.y, null);
            if (w == null) continue;
            _statCandidates++;
            string why = ValidateFrame(w, mask);
            // Rejections are tallied by reason for the periodic stats line.
            if (why != null) { _statRejects.TryGetValue(why, out int count); _statRejects[why] = count + 1; continue; }
            way = w;
        }
        LogPassageStats();
        if (way == null) return;

        // centre on the wall plane, at half the opening's height
        Vector3 c = way.Center + way.Normal * (way.PlaneMid - Vector3.Dot(way.Center, way.Normal));
        // Lintel height above the floor, clamped to 2.0..4.2 m; the centre sits halfway up on the
        // wall's mid-plane. Example: floor 0 and lintel 2.3 give height 2.3 and centre y 1.15.
        float oh = Mathf.Clamp(way.Top - way.Floor, 2.0f, 4.2f);
        c.y = way.Floor + oh * 0.5f;

        // already known here?
        for (int i = 0; i < _doors.Count; i++)
        {
            Door d = _doors[i];
            if (d.Dead) continue;
            var off = d.Center - c; off.y = 0f;
            if (Mathf.Abs(d.Center.y - c.y) > 3f) continue;
            // No doorway is added within 2.6 m of a tracked real door. Within 1.6 m of a known
            // doorway, the existing one is kept and, if the player walked through, marked as just
            // passed.
            if (!d.Passage && off.sqrMagnitude < 2.6f * 2.6f) return; // a real door is here
            if (d.Passage && off.sqrMagnitude < 1.6f * 1.6f)
            {
                if (walkedThrough) d.LastNear = Time.time;
                return;
            }
        }

        // never near an entrance to the facility
        for (int i = 0; i < _entrances.Count; i++)
            if (Mathf.Abs(_entrances[i].y - c.y) < 4f)
            {
                var off = _entrances[i] - c; off.y = 0f;
                if (off.sqrMagnitude < 5f * 5f) return;
            }

        int existing = 0;
        for (int i = 0; i < _doors.Count; i++) if (_doors[i].Passage) existing++;
        // At 250 doorways, the first one in the list that is not hidden is removed. Passages are
        // appended, so that is the earliest one still idle, and an unhidden doorway has nothing to
        // restore.
        if (existing >= MaxPassages)
            // drop the oldest one that is not in use
            for (int i = 0; i < _doors.Count; i++)
                if (_doors[i].Passage && !_doors[i].Hidden) { _doors.RemoveAt(i); break; }

        // LastNear is set to now only when the doorway was found where the player stands; socket
        // scans leave it unpassed.
        var door = new Door
        {
            Passage = true,
            Way = way,
            Center = c,
            Size = new Vector3(way.Width, oh, way.Thickness),
            Name = "doorway (frame only)",
            LastNear = walkedThrough ? Time.time : -1000f
        };
        _doors.Add(door);
        _statNoted++;
        if (!walkedThrough) return;
        Plugin.Log.LogInfo("Doors: frame-only doorway noted, " + way.Width.ToString("F2") + " m wide, "
            + way.Thickness.ToString("F2") + " m thick, height " + oh.ToString("F2") + " m, material '"
            + (way.Material != null ? way.Material.name : "?") + "'.");
    }

    /// <summary>
    /// Counters collect between log lines and are reset after each one. With no candidates nothing
    /// is logged, and the 20 s clock does not restart.
    /// </summary>
    void LogPassageStats()
    {
        if (_statCandidates == 0 || Time.unscaledTime < _nextStatLog) return;
        _nextStatLog = Time.unscaledTime + 20f;
        var sb = new StringBuilder();
        foreach (var kv in _statRejects) { if (sb.Length > 0) sb.Append(", "); sb.Append(kv.Key).Append(" x").Append(kv.Value); }
        Plugin.Log.LogInfo("Doors: frame scan: " + _statCandidates + " openings found, " + _statNoted + " noted"
            + (sb.Length > 0 ? ", rejected: " + sb : "") + ".");
        _statCandidates = 0; _statNoted = 0; _statRejects.Clear();
    }

    /// The doorway has to look like one someone built: wall right beside the opening,
    /// empty at body level through the middle, lintel above. Returns the rejection
    /// reason or null, and on success stores the height of the lintel.
    static string ValidateFrame(Doorway way, int mask)
    {
        // An unmeasured wall fails first, with the reason ScanAxis recorded.
        if (!way.Refined)
            return way.FailWhy ?? "no wall surface found beside the opening";
        const float minWidth = 0.8f, maxWidth = 2.8f;
        // Stricter than the scan's 3 m limit: 0.8 to 2.8 m.
        if (way.Width < minWidth || way.Width > maxWidth) return "width " + (way.Width < minWidth ? "<0.8" : ">2.8");
        if (way.Thickness > 1.0f) return "wall too thick";

        Vector3 c = way.Center + way.Normal * (way.PlaneMid - Vector3.Dot(way.Center, way.Normal));
        // Three 0.15 m spheres at 0.5, 1.0 and 1.6 m above the floor, on the mid-plane at the
        // centre, must all be clear.
        float[] ys = { 0.5f, 1.0f, 1.6f };
        for (int i = 0; i < ys.Length; i++)
            if (Physics.CheckSphere(new Vector3(c.x, way.Floor + ys[i], c.z), 0.15f, mask, QueryTriggerInteraction.Ignore))
                return "opening is not free";
        for (int s = -1; s <= 1; s += 2)
        {
            // At 1.8 m height and 25 cm beyond each jamb, a 2.6 m ray through the wall plane must
            // hit something on both sides.
            Vector3 aw = new Vector3(c.x, way.Floor + 1.8f, c.z) + way.Across * (s * (way.Width * 0.5f + 0.25f));
            if (!Physics.Raycast(aw - way.Normal * 1.3f, way.Normal, 2.6f, mask, QueryTriggerInteraction.Ignore))
                return "no tall wall beside the opening";
        }
        // The upward ray starts 1.6 m up and reaches 4.4 m above the floor. A hit at 2.25 m
        // passes; one at 1.9 m is too low.
        if (!Physics.Raycast(new Vector3(c.x, way.Floor + 1.6f, c.z), Vector3.up, out RaycastHit up, 2.8f, mask, QueryTriggerInteraction.Ignore))
            return "no lintel above";
        float oh = up.point.y - way.Floor;
        if (oh < 2.0f || oh > 4.3f) return "lintel at " + (oh < 2.0f ? "<2.0" : ">4.3") + " m";
        // Height of the wall fill.
        way.Top = up.point.y;
        return null;
    }

    // ── wall fill ──────────────────────────────────────────────

    /// Fills the doorway with a generated slab textured like the wall around it. Its
    /// collider starts disabled and turns solid once the player is out of the doorway.
    static void BuildWall(Door door, GameNetcodeStuff.PlayerControllerB local)
    {
        // With the fill option off, the door just stays hidden and the opening empty.
        if (!Plugin.DoorsFillWall.Value) return;
        try
        {
            // Real doors measure their opening now, after Hide has switched off the door's
            // colliders; frame-only doorways reuse the one found at detection.
            Doorway way = door.Passage ? door.Way : FindDoorway(door);
            if (way == null) { Plugin.Log.LogInfo("Door wall: doorway not found for '" + door.Name + "', leaving the opening empty."); return; }
            // Slab height is the lintel height, or the door's bounds height for a real door,
            // clamped to 2.0..4.2 m, plus 5 or 3 cm. Example: a lintel 2.3 m above the floor gives
            // 2.35 m, centred 1.175 m up and then sunk 2 cm.
            float oh = door.Passage
                ? Mathf.Clamp(way.Top - way.Floor, 2.0f, 4.2f) + 0.05f
                : Mathf.Clamp(door.Size.y, 2.0f, 4.2f) + 0.03f;
            float trim = 0.004f; // just enough that the slab never coplanars with the wall faces
            var wallObj = new GameObject("ParanoiaDoorWall");
            wallObj.layer = way.Layer;
            Vector3 c = way.Center + way.Normal * (way.PlaneMid - Vector3.Dot(way.Center, way.Normal));
            c.y = way.Floor + oh * 0.5f - 0.02f; // sank 2 cm: no seam at the sill
            wallObj.transform.position = c;
            // Local +z points along Normal, so the box's +z face is the far side and its -z face
            // the near side.
            wallObj.transform.rotation = Quaternion.LookRotation(way.Normal, Vector3.up);
            // Adds 5 cm of overlap into each jamb. The depth is 8 mm short of the wall, but never
            // under 5 cm.
            wallObj.transform.localScale = new Vector3(way.Width + 0.1f, oh,
                Mathf.Max(0.05f, way.Thickness - trim * 2f));
            // Must run after position, rotation and scale are set, because the UVs are computed
            // from the corners' world positions.
            var mesh = MakeSlabMesh(wallObj.transform, way, out string wallInfo);
            wallObj.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = wallObj.AddComponent<MeshRenderer>();
            // Submesh 0 gets the near side's material, submesh 1 (the far face) the other
            // side's, falling back on each other and finally on a plain material.
            Material nearMat = way.Material != null ? way.Material : (way.FarMaterial != null ? way.FarMaterial : FallbackMaterial());
            Material farMat = way.FarMaterial != null ? way.FarMaterial : nearMat;
            mr.sharedMaterials = new[] { nearMat, farMat };
            var box = wallObj.AddComponent<BoxCollider>();
            // A unit box collider matches the unit mesh through the object's scale.
            box.size = Vector3.one;
            door.Wall = wallObj;
            door.WallMesh = mesh;
            door.WallCollider = box;
            // Starts off so a player standing in the doorway is not caught inside; SolidifyWall
            // turns it on later.
            box.enabled = false;
            // The door's centre moves to the slab, so later doorway and watching checks measure
            // from the fill.
            door.Center = c;
            Plugin.Log.LogInfo("Door wall: '" + door.Name + "' opening " + way.Width.ToString("F2") + " m wide, wall "
                + way.Thickness.ToString("F2") + " m thick, " + (way.Material != null ? "material '" + way.Material.name + "' " + MaterialInfo(way.Material) : "fallback material")
                + (way.FarMaterial != null && way.FarMaterial != way.Material ? ", other side '" + way.FarMaterial.name + "'" : "")
                + (way.Votes != null ? ", votes: " + way.Votes : "")
                + ", axis " + (Mathf.Abs(way.Normal.x) > 0.5f ? "X" : "Z") + ", " + wallInfo + ".");
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogWarning("Door wall failed: " + e.Message);
            // On failure the half-built slab is destroyed and the opening left empty; the door
            // itself stays hidden until Restore.
            if (door.Wall != null) Destroy(door.Wall);
            door.Wall = null;
            door.WallCollider = null;
        }
    }

    /// UV mapping from the triangle the ray hit, in world space. Returns null with a
    /// reason when it cannot be built; never throws.
    static UvMap TryMeshUv(RaycastHit hit, out string reason)
    {
        reason = null;
        if (!ResolveTriangle(hit, out MeshCollider mc, out MeshData data, out int tri, out reason)) return null;

        // A UV is needed for every vertex, or corner indices could run past the array.
        Vector2[] uv = data.Uvs;
        if (uv == null || uv.Length != data.Verts.Length) { reason = "mesh has no usable UVs"; return null; }
        int[] tris = data.Tris;
        Vector3[] verts = data.Verts;

        // Triangle in world space, the same space the wall is built in.
        Transform m = mc.transform;
        var doorwayUv = new UvMap { FromMesh = true };
        // Corners go to world space because the slab corners passed to Map are world points too.
        doorwayUv.A = m.TransformPoint(verts[tris[tri * 3]]);
        Vector3 pb = m.TransformPoint(verts[tris[tri * 3 + 1]]);
        Vector3 pc = m.TransformPoint(verts[tris[tri * 3 + 2]]);
        doorwayUv.E1 = pb - doorwayUv.A;
        doorwayUv.E2 = pc - doorwayUv.A;
        doorwayUv.Ua = uv[tris[tri * 3]];
        doorwayUv.D1 = uv[tris[tri * 3 + 1]] - doorwayUv.Ua;
        doorwayUv.D2 = uv[tris[tri * 3 + 2]] - doorwayUv.Ua;
        doorwayUv.G11 = Vector3.Dot(doorwayUv.E1, doorwayUv.E1);
        doorwayUv.G12 = Vector3.Dot(doorwayUv.E1, doorwayUv.E2);
        doorwayUv.G22 = Vector3.Dot(doorwayUv.E2, doorwayUv.E2);
        // Det is |E1|²|E2|² - (E1·E2)². It nears zero when the edges are almost parallel, and Map
        // divides by it.
        doorwayUv.Det = doorwayUv.G11 * doorwayUv.G22 - doorwayUv.G12 * doorwayUv.G12;
        if (Mathf.Abs(doorwayUv.Det) < 1e-8f) { reason = "degenerate triangle"; return null; }

        return doorwayUv;
    }

    /// Unit box whose UVs continue the wall's own mapping where the wall mesh could be
    /// read, and tile every 2 m otherwise. Submesh 0 holds the five faces mapped from the
    /// near-side hit, submesh 1 the +z face mapped from the far-side hit.
    static Mesh MakeSlabMesh(Transform tr, Doorway way, out string info)
    {
        UvMap noHit = null, farHit = null;
        string noWhy = "no wall hit", farWhy = "no wall hit";
        if (way.HasHits)
        {
            noHit = TryMeshUv(way.NearHit, out noWhy);
            farHit = TryMeshUv(way.FarHit, out farWhy);
        }
        var guess = new UvMap { FromMesh = false, Across = way.Across }; // 1 texture tile every 2 m
        // A failed side falls back on the other side's mapping, then on 2 m tiles; info reports
        // only the near side's reason.
        if (noHit == null) noHit = farHit ?? guess;
        if (farHit == null) farHit = noHit;
        info = noHit.FromMesh ? "uv from the wall mesh" : "uv guessed with 2 m tiles (" + noWhy + ")";

        // There are 24 vertices, four per face, so every face has its own normals and UVs. The 30
        // indices hold the five near-mapped faces, and 6 hold the far face.
        var verts0 = new Vector3[24];
        var normal0 = new Vector3[24];
        var uv0 = new Vector2[24];
        var tris = new int[30];
        var trisFar = new int[6];
        var faceN = new[] { new Vector3(0f, 0f, 1f), new Vector3(0f, 0f, -1f),
            new Vector3(1f, 0f, 0f), new Vector3(-1f, 0f, 0f),
            new Vector3(0f, 1f, 0f), new Vector3(0f, -1f, 0f) };
        var corners = new[]
        {
            // 4 corners per face, in local space
            new[] { new Vector3(-.5f,-.5f, .5f), new Vector3(-.5f,.5f, .5f), new Vector3(.5f,.5f, .5f), new Vector3(.5f,-.5f, .5f) },
            new[] { new Vector3(.5f,-.5f,-.5f), new Vector3(.5f,.5f,-.5f), new Vector3(-.5f,.5f,-.5f), new Vector3(-.5f,-.5f,-.5f) },
            new[] { new Vector3(.5f,-.5f, .5f), new Vector3(.5f,.5f, .5f), new Vector3(.5f,.5f,-.5f), new Vector3(.5f,-.5f,-.5f) },
            new[] { new Vector3(-.5f,-.5f,-.5f), new Vector3(-.5f,.5f,-.5f), new Vector3(-.5f,.5f,.5f), new Vector3(-.5f,-.5f,.5f) },
            new[] { new Vector3(-.5f,.5f, .5f), new Vector3(-.5f,.5f,-.5f), new Vector3(.5f,.5f,-.5f), new Vector3(.5f,.5f, .5f) },
            new[] { new Vector3(-.5f,-.5f,-.5f), new Vector3(-.5f,-.5f, .5f), new Vector3(.5f,-.5f, .5f), new Vector3(.5f,-.5f,-.5f) },
        };
        for (int f = 0; f < 6; f++)
        {
            // Face 0 is local +z, the side Normal points to, and is mapped from the far hit; every
            // other face is mapped from the near hit.
            UvMap uvMap = f == 0 ? farHit : noHit;
            for (int i = 0; i < 4; i++)
            {
                int bi = f * 4 + i;
                verts0[bi] = corners[f][i];
                normal0[bi] = faceN[f];
                Vector3 wv = tr.TransformPoint(corners[f][i]);
                uv0[bi] = uvMap.Map(wv);
            }
            // which winding is outward, from the local corner order
            bool cw = Vector3.Dot(Vector3.Cross(corners[f][1] - corners[f][0], corners[f][2] - corners[f][0]), faceN[f]) < 0f;
            int[] dest = f == 0 ? trisFar : tris; // submesh 1 = the far face only
            // Face 0 writes into trisFar from index 0; faces 1 to 5 write into tris at 0, 6, 12,
            // 18 and 24.
            int dc = f == 0 ? 0 : (f - 1) * 6;
            int vi = f * 4;
            dest[dc + 0] = vi; dest[dc + 1] = cw ? vi + 2 : vi + 1; dest[dc + 2] = cw ? vi + 1 : vi + 2;
            dest[dc + 3] = vi; dest[dc + 4] = cw ? vi + 3 : vi + 2; dest[dc + 5] = cw ? vi + 2 : vi + 3;
        }
        var mesh = new Mesh();
        mesh.name = "ParanoiaDoorWall";
        mesh.vertices = verts0;
        mesh.normals = normal0;
        mesh.uv = uv0;
        mesh.subMeshCount = 2;
        mesh.SetTriangles(tris, 0);
        mesh.SetTriangles(trisFar, 1);
        mesh.RecalculateBounds();
        // Tangents are derived from the UVs and normals set above, and normal-mapped wall
        // materials need them.
        mesh.RecalculateTangents();
        return mesh;
    }

    static string MaterialInfo(Material m)
    {
        // Any failure while reading shader or texture gives an empty string, leaving the log line
        // intact.
        try
        {
            string shader = m.shader != null ? m.shader.name : "?";
            Texture t = m.mainTexture;
            return "(shader " + shader + ", texture " + (t != null ? t.name : "none") + ")";
        }
        catch { return ""; }
    }

    static Material _fallbackWall;

    static Material FallbackMaterial()
    {
        if (_fallbackWall == null)
        {
            // Created once and shared by every slab. HideAndDontSave keeps it across scene loads
            // and out of saving and unused-asset unloading, and Restore never destroys it.
            Shader s = Shader.Find("Sprites/Default");
            _fallbackWall = new Material(s != null ? s : Shader.Find("Hidden/InternalErrorShader"));
            _fallbackWall.color = new Color(0.16f, 0.15f, 0.14f, 1f);
            _fallbackWall.hideFlags = HideFlags.HideAndDontSave;
        }
        return _fallbackWall;
    }

    /// The wall turns solid once the player is out of the doorway, so nobody gets
    /// stuck inside it.
    static void SolidifyWall(GameNetcodeStuff.PlayerControllerB local, Door door)
    {
        // Once on, a collider is never turned off here again; only Restore removes it with the
        // slab.
        if (door.WallCollider == null || door.WallCollider.enabled) return;
        if (!InDoorway(local, door)) door.WallCollider.enabled = true;
    }

    // ── cleanup ────────────────────────────────────────────────

    static void Restore(Door door)
    {
        // Returns at once for a door that is not hidden, so a second call, or a call on an
        // untouched door, does nothing.
        if (!door.Hidden) return;
        // Objects destroyed in the meantime are skipped.
        for (int i = 0; i < door.Renderers.Count; i++)
            if (door.Renderers[i] != null) door.Renderers[i].enabled = true;
        for (int i = 0; i < door.Colliders.Count; i++)
            if (door.Colliders[i] != null) door.Colliders[i].enabled = true;
        if (door.Wall != null) Destroy(door.Wall);
        // The generated mesh is an asset separate from the object and is destroyed on its own.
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
        // Restores every tracked door, real and frame-only, but leaves them all in the list.
        for (int i = 0; i < _doors.Count; i++) Restore(_doors[i]);
    }
}
