// Stand-in for Unity's physics, navigation, animation and asset loading (the engine can't be had here).
// Physics answers queries against the enabled colliders as world-aligned boxes; the NavMesh is the
// open floor, so a sample keeps the point and a path is the straight line; an Animator keeps its
// parameters and current state; an AssetBundle holds the objects it was made with.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        /// <summary>
        /// These bounds come from position and lossyScale with no rotation, unlike Unity's
        /// Collider.bounds, which encloses the collider as it is rotated in the world.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, transform.lossyScale);
    }

    public class BoxCollider : Collider
    {
        public Vector3 size { get; set; } = Vector3.one;
        public Vector3 center { get; set; }
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.Scale(transform.lossyScale, size));
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public override Bounds bounds
        {
            get
            {
                if (sharedMesh == null || sharedMesh.vertexCount == 0) return base.bounds;
                sharedMesh.RecalculateBounds();
                return new Bounds(transform.TransformPoint(sharedMesh.bounds.center), Vector3.Scale(transform.lossyScale, sharedMesh.bounds.size));
            }
        }
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public Vector3 velocity { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public int triangleIndex { get; set; }
    }

    public struct LayerMask
    {
        private static readonly List<string> _names = new List<string> { "Default" };
        /// <summary>
        /// An unknown name is added as a new layer and its index is returned, unlike Unity, which
        /// returns -1 for a layer name that is not defined.
        /// </summary>
        public static int NameToLayer(string name) { int i = _names.IndexOf(name); if (i < 0) { _names.Add(name); i = _names.Count - 1; } return i; }
        public static string LayerToName(int layer) => layer >= 0 && layer < _names.Count ? _names[layer] : "";
        public static int GetMask(params string[] names) { int m = 0; foreach (string n in names) m |= 1 << NameToLayer(n); return m; }
    }

    public static class Physics
    {
        public const int AllLayers = -1;

        private static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction q) =>
            Object.FindObjectsOfType<Collider>().Where(c => c.enabled && (mask & (1 << c.gameObject.layer)) != 0
                && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            hit = default;
            float best = maxDistance;
            Vector3 dir = direction.normalized;
            foreach (Collider c in Colliders(layerMask, q))
            {
                if (RayBox(origin, dir, c.bounds, out float t, out Vector3 n) && t <= best)
                {
                    best = t;
                    hit = new RaycastHit { point = origin + dir * t, normal = n, distance = t, collider = c, triangleIndex = -1 };
                }
            }
            return hit.collider != null;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, q);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hit, int layerMask, QueryTriggerInteraction q) =>
            Raycast(start, end - start, out hit, (end - start).magnitude, layerMask, q);
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction q) =>
            Linecast(start, end, out _, layerMask, q);
        public static Collider[] OverlapSphere(Vector3 at, float radius, int layerMask, QueryTriggerInteraction q) =>
            Colliders(layerMask, q).Where(c => (c.bounds.ClosestPoint(at) - at).sqrMagnitude <= radius * radius).ToArray();
        public static bool CheckSphere(Vector3 at, float radius, int layerMask, QueryTriggerInteraction q) =>
            OverlapSphere(at, radius, layerMask, q).Length > 0;

        /// <summary>Slab test of a ray against a box; t is the entry distance, n the face normal there.</summary>
        private static bool RayBox(Vector3 o, Vector3 d, Bounds b, out float t, out Vector3 n)
        {
            // With tMin starting at 0, a ray whose origin lies inside a box hits it at distance 0,
            // unlike Unity, whose raycasts don't detect a collider that contains the ray's origin.
            float tMin = 0f, tMax = float.MaxValue; n = Vector3.zero; t = 0f;
            for (int axis = 0; axis < 3; axis++)
            {
                float oa = o[axis], da = d[axis], lo = b.min[axis], hi = b.max[axis];
                if (Math.Abs(da) < 1e-8f) { if (oa < lo || oa > hi) return false; continue; }
                float t1 = (lo - oa) / da, t2 = (hi - oa) / da;
                float sign = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); sign = 1f; }
                if (t1 > tMin) { tMin = t1; n = Vector3.zero; n[axis] = sign; }
                tMax = Math.Min(tMax, t2);
                if (tMin > tMax) return false;
            }
            t = tMin;
            return true;
        }
    }

    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
    }

    public class RuntimeAnimatorController : Object { }

    public struct AnimatorStateInfo
    {
        internal string state;
        public float normalizedTime { get; internal set; }
        public bool IsName(string name) => state == name;
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, AnimatorControllerParameter> _params = new Dictionary<string, AnimatorControllerParameter>();
        private readonly Dictionary<string, float> _values = new Dictionary<string, float>();
        private string _state = "";
        private float _stateStart;

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public float speed { get; set; } = 1f;
        public AnimatorControllerParameter[] parameters => _params.Values.ToArray();

        private void Set(string name, AnimatorControllerParameterType type, float value)
        {
            // A parameter that is not defined is created on its first set, unlike Unity, which
            // warns and ignores a parameter the controller lacks.
            if (!_params.ContainsKey(name)) _params[name] = new AnimatorControllerParameter { name = name, type = type };
            _values[name] = value;
        }
        public void SetBool(string name, bool value) { Set(name, AnimatorControllerParameterType.Bool, value ? 1f : 0f); }
        public bool GetBool(string name) => _values.TryGetValue(name, out float v) && v != 0f;
        public void SetFloat(string name, float value) { Set(name, AnimatorControllerParameterType.Float, value); }
        public float GetFloat(string name) => _values.TryGetValue(name, out float v) ? v : 0f;
        /// <summary>
        /// The state switches at once and duration and layer are ignored, unlike Unity, which
        /// blends over duration seconds on the given layer.
        /// </summary>
        public void CrossFadeInFixedTime(string state, float duration, int layer = -1, float fixedTime = 0f) { _state = state; _stateStart = Time.time - fixedTime; }
        /// <summary>
        /// normalizedTime here is elapsed seconds times speed, unlike Unity, where it is counted in
        /// lengths of the state's clip.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) =>
            new AnimatorStateInfo { state = _state, normalizedTime = (Time.time - _stateStart) * speed };
    }

    public class ScriptableObject : Object { }

    public static class Resources
    {
        /// <summary>Every object of the type, loaded assets and inactive ones included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.Find<T>(true);
    }

    public class AssetBundle : Object
    {
        private Object[] _assets = new Object[0];
        /// <summary>Bundles are built by Unity's editor, which can't be had here: no bytes make one.</summary>
        public static AssetBundle LoadFromMemory(byte[] binary) => null;
        public string[] GetAllAssetNames() => _assets.Select(a => a.name.ToLowerInvariant()).ToArray();
        public T[] LoadAllAssets<T>() where T : Object => _assets.OfType<T>().ToArray();
    }
}

namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public struct NavMeshHit { public Vector3 position { get; set; } }

    public class NavMeshPath
    {
        public Vector3[] corners { get; internal set; } = new Vector3[0];
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    }

    /// <summary>An open floor: every point is on it and every path is the straight line.</summary>
    public static class NavMesh
    {
        public const int AllAreas = -1;
        public static bool SamplePosition(Vector3 source, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = source };
            return true;
        }
        public static bool CalculatePath(Vector3 source, Vector3 target, int areaMask, NavMeshPath path)
        {
            path.corners = new[] { source, target };
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }
    }
}
