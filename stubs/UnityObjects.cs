// Stand-in for Unity's object model (the engine can't be had here): GameObject, Component, Transform,
// Behaviour and MonoBehaviour with only the members the plug-in calls, and Engine, the frame driver a
// host calls in place of the game loop. It really runs the life cycle: Awake on AddComponent, OnEnable,
// Start before a component's first Update, Update and LateUpdate each frame, coroutines (null,
// WaitForSeconds, nested IEnumerator and Coroutine), delayed Destroy and OnDestroy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>The game loop. A host calls Frame(dt) once per frame.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        private static readonly List<Coroutine> _routines = new List<Coroutine>();
        private static readonly List<(float at, Action act)> _later = new List<(float, Action)>();

        /// <summary>Runs one frame of dt seconds: Start, Update, coroutines, LateUpdate, then timed actions.</summary>
        public static void Frame(float dt)
        {
            Time.deltaTime = dt; Time.unscaledDeltaTime = dt;
            Time.time += dt; Time.unscaledTime += dt; Time.frameCount++;
            foreach (MonoBehaviour mb in Live()) { if (!mb.started) { mb.started = true; Call(mb, "Start"); } }
            foreach (MonoBehaviour mb in Live()) Call(mb, "Update");
            foreach (Coroutine c in _routines.ToArray()) Step(c);
            _routines.RemoveAll(c => c.done);
            foreach (MonoBehaviour mb in Live()) Call(mb, "LateUpdate");
            var due = _later.Where(l => l.at <= Time.time).ToList();
            _later.RemoveAll(l => l.at <= Time.time);
            foreach (var l in due) l.act();
        }

        /// <summary>Runs frames of dt seconds until the given seconds of game time have passed.</summary>
        public static void Run(float seconds, float dt = 1f / 30f)
        {
            float end = Time.time + seconds;
            while (Time.time < end) Frame(dt);
        }

        /// <summary>Destroys every object and leaves the lobby, as when the game quits.</summary>
        public static void Reset()
        {
            foreach (GameObject go in Objects.ToArray()) Destroy(go);
            Objects.Clear(); _routines.Clear(); _later.Clear(); Assets.Clear();
            Unity.Netcode.NetworkManager.Lobby.Clear();
            Unity.Netcode.NetworkManager.Singleton = null;
        }

        private static List<MonoBehaviour> Live() =>
            Objects.ToArray().Where(g => g && g.activeInHierarchy).SelectMany(g => g.components.ToArray())
                .OfType<MonoBehaviour>().Where(m => m && m.enabled).ToList();

        internal static void Call(Component c, string method)
        {
            for (Type t = c.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                object r = m.Invoke(c, null);
                if (r is IEnumerator e && c is MonoBehaviour mb) mb.StartCoroutine(e);
                return;
            }
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { owner = owner, routine = routine };
            Step(c);
            if (!c.done) _routines.Add(c);
            return c;
        }

        private static void Step(Coroutine c)
        {
            if (c.done) return;
            if (!c.owner || !c.owner.gameObject.activeInHierarchy) { c.done = true; return; }
            switch (c.waiting)
            {
                case float until when Time.time < until: return;
                case Coroutine inner when !inner.done: return;
            }
            c.waiting = null;
            while (true)
            {
                IEnumerator top = c.stack.Count > 0 ? c.stack.Peek() : c.routine;
                if (!top.MoveNext())
                {
                    if (c.stack.Count == 0) { c.done = true; return; }
                    c.stack.Pop();
                    continue;
                }
                switch (top.Current)
                {
                    case IEnumerator nested: c.stack.Push(nested); continue;
                    case WaitForSeconds w: c.waiting = Time.time + w.seconds; return;
                    // This stub waits on game time, whereas Unity's WaitForSecondsRealtime counts
                    // real, unscaled time.
                    case WaitForSecondsRealtime w: c.waiting = Time.time + w.seconds; return;
                    case Coroutine inner: if (!inner.done) { c.waiting = inner; return; } continue;
                    // Any other yielded value resumes at the next frame's coroutine pass in this
                    // stub, whereas Unity resumes WaitForEndOfFrame at the end of the current
                    // frame and WaitForFixedUpdate after the next physics step.
                    default: return;
                }
            }
        }

        internal static void Stop(Coroutine c) { if (c != null) c.done = true; }
        internal static void StopAll(MonoBehaviour owner) { foreach (Coroutine c in _routines) if (c.owner == (object)owner) c.done = true; }
        internal static void Later(float at, Action act) { _later.Add((at, act)); }

        internal static void Destroy(Object obj)
        {
            if (obj.destroyed) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (Component c in go.components.ToArray()) if (!(c is Transform)) Destroy(c);
                go.transform.SetParent(null);
                go.transform.destroyed = true;
                Objects.Remove(go);
            }
            else if (obj is Component comp)
            {
                if (comp is Transform && !comp.gameObject.destroyed) { Destroy(comp.gameObject); return; }
                // This stub runs only OnDestroy, whereas Unity first calls OnDisable on an enabled
                // behaviour of an active object and then OnDestroy.
                if (comp is MonoBehaviour mb) { StopAll(mb); Call(mb, "OnDestroy"); }
                comp.gameObject.components.Remove(comp);
            }
            else Assets.Remove(obj);
            obj.destroyed = true;
        }

        internal static Object Clone(Object original)
        {
            if (original is GameObject go)
            {
                var copy = new GameObject(go.name + "(Clone)");
                copy.transform.position = go.transform.position;
                copy.transform.rotation = go.transform.rotation;
                // Unlike Unity's Instantiate, this stub gives the copy fresh components with
                // default field values and no children, and it does not carry over the original's
                // scale, tag, layer or active state.
                foreach (Component c in go.components) if (!(c is Transform)) copy.AddComponent(c.GetType());
                return copy;
            }
            if (original is Component comp) return ((GameObject)Clone(comp.gameObject)).GetComponent(comp.GetType());
            var clone = (Object)Activator.CreateInstance(original.GetType(), true);
            clone.name = original.name;
            return clone;
        }

        internal static T[] Find<T>(bool includeInactive) where T : Object => Find(typeof(T), includeInactive).Cast<T>().ToArray();

        internal static Object[] Find(Type type, bool includeInactive)
        {
            var found = new List<Object>();
            foreach (GameObject go in Objects.ToArray())
            {
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) found.Add(go);
                found.AddRange(go.components.Where(type.IsInstanceOfType));
            }
            found.AddRange(Assets.Where(type.IsInstanceOfType));
            return found.ToArray();
        }

        /// <summary>Loaded assets (clips, materials) the engine can find, as Resources.FindObjectsOfTypeAll does.</summary>
        public static readonly List<Object> Assets = new List<Object>();
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool _active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, typeof(Transform), (Type[])null) { }
        public GameObject(string name, params Type[] types)
            : this(name, Array.Find(types, typeof(Transform).IsAssignableFrom) ?? typeof(Transform), types) { }
        private GameObject(string name, Type transformType, Type[] types)
        {
            this.name = name;
            transform = (Transform)Activator.CreateInstance(transformType, true);
            transform.gameObject = this;
            components.Add(transform);
            Engine.Objects.Add(this);
            if (types != null) foreach (Type t in types) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform { get; private set; }
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_active == value) return;
            _active = value;
            // Unity sends OnEnable or OnDisable only to behaviours whose activeInHierarchy
            // actually changes, and it calls Awake on their first activation. This stub notifies
            // every enabled behaviour below, even under inactive children or an inactive parent.
            // It never calls Awake for components that were added while the object was inactive.
            foreach (MonoBehaviour mb in GetComponentsInChildren<MonoBehaviour>(true))
                if (mb.enabled) Engine.Call(mb, value ? "OnEnable" : "OnDisable");
        }

        public bool CompareTag(string t) => tag == t;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            if ((c is Canvas || c is UI.Image || c is TMPro.TextMeshProUGUI) && !(transform is RectTransform)) UseRectTransform();
            components.Add(c);
            if (c is MonoBehaviour mb && activeInHierarchy) { Engine.Call(mb, "Awake"); if (mb) Engine.Call(mb, "OnEnable"); }
            return c;
        }

        /// <summary>A UI element (canvas, image, text) gets a RectTransform in place of its plain Transform, as in Unity.</summary>
        private void UseRectTransform()
        {
            Transform old = transform;
            var rt = new RectTransform { gameObject = this, localPosition = old.localPosition, localRotation = old.localRotation, localScale = old.localScale };
            foreach (Transform child in old.children.ToList()) child.SetParent(rt, false);
            rt.SetParent(old.parent, false);
            old.SetParent(null, false);
            components[components.IndexOf(old)] = transform = rt;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            if (includeInactive || activeInHierarchy) list.AddRange(components.OfType<T>());
            foreach (Transform child in transform.children) list.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
            return list.ToArray();
        }
        public T GetComponentInParent<T>()
        {
            // This stub also walks inactive objects, whereas Unity's parameterless
            // GetComponentInParent returns only components on active GameObjects.
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            // This stub gives every shape a BoxCollider, whereas Unity gives Sphere a
            // SphereCollider, Capsule and Cylinder a CapsuleCollider, and Plane and Quad a
            // MeshCollider.
            go.AddComponent<BoxCollider>();
            return go;
        }

        public static GameObject[] FindGameObjectsWithTag(string tag) =>
            Engine.Objects.Where(g => g.activeInHierarchy && g.tag == tag).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        /// <summary>A component's name is its GameObject's.</summary>
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public bool CompareTag(string t) => gameObject.CompareTag(t);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour && gameObject.activeInHierarchy) Engine.Call(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => _enabled && gameObject.activeInHierarchy;
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        public Vector2 anchoredPosition { get; set; }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.Start(this, routine);
        public void StopCoroutine(Coroutine routine) { Engine.Stop(routine); }
        public void StopAllCoroutines() { Engine.StopAll(this); }
    }

    public class Transform : Component, IEnumerable
    {
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        internal readonly List<Transform> children = new List<Transform>();
        private Transform _parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value); }
        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public bool IsChildOf(Transform p) => this == p || (_parent != null && _parent.IsChildOf(p));
        /// <summary>
        /// This stub matches only direct children by exact name, whereas Unity's Transform.Find
        /// also accepts a slash-separated path to deeper descendants.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.gameObject.name == n);
        public void SetAsLastSibling() { if (_parent != null) { _parent.children.Remove(this); _parent.children.Add(this); } }

        public void SetParent(Transform p) { SetParent(p, true); }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position; Quaternion rot = rotation;
            _parent?.children.Remove(this);
            _parent = p;
            p?.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 s = lossyScale, v = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(s.x != 0f ? v.x / s.x : 0f, s.y != 0f ? v.y / s.y : 0f, s.z != 0f ? v.z / s.z : 0f);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public void LookAt(Vector3 target) { Vector3 d = target - position; if (d.sqrMagnitude > 0f) rotation = Quaternion.LookRotation(d); }
        public void LookAt(Transform target) { LookAt(target.position); }
        public void Rotate(float x, float y, float z) { localRotation = localRotation * Quaternion.Euler(x, y, z); }
    }
}
