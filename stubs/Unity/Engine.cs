/*
 * Stand-in for the Unity engine's object model: Object, GameObject, Component, Transform,
 * RectTransform, Behaviour and MonoBehaviour, with Time and a small frame loop (Loop) that calls
 * the MonoBehaviour messages the way the engine does. A game object holds its components and an
 * active flag; a rect keeps its anchors, pivot, position and size; nothing is drawn.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, DontSave = 52, HideAndDontSave = 61 }

    public enum FindObjectsInactive { Exclude, Include }

    public enum FindObjectsSortMode { None }

    public class Object
    {
        public string name;
        public HideFlags hideFlags;
        internal bool destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool noA = a is null || a.destroyed, noB = b is null || b.destroyed;
            return noA || noB ? noA && noB : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// This stub destroys at once, so OnDisable and OnDestroy run inside the call, while
        /// Unity's Destroy waits until the end of the current frame.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (target is null || target.destroyed) return;
            if (target is GameObject go) go.Tear();
            else if (target is Component c) c.gameObject.Drop(c);
            else target.destroyed = true;
        }

        /// <summary>
        /// Only components are searched, so asking for GameObject gives an empty array, unlike
        /// Unity, which returns the game objects themselves.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive) where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject go in GameObject.Live.ToArray())
            {
                if (inactive == FindObjectsInactive.Exclude && !go.activeInHierarchy) continue;
                foreach (Component c in go.Parts) if (c is T t) found.Add(t);
            }
            return found.ToArray();
        }

        public static T FindAnyObjectByType<T>() where T : Object
        {
            T[] all = FindObjectsByType<T>(FindObjectsInactive.Exclude);
            return all.Length > 0 ? all[0] : null;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> Parts = new List<Component>();
        private bool _active = true;
        public int layer;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Live.Add(this);
            // Every game object gets a RectTransform here, unlike Unity, which gives a plain
            // Transform unless a RectTransform is asked for; any Transform type passed in is
            // skipped below.
            Add(new RectTransform());
            foreach (Type type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public Transform transform => (Transform)Parts[0];

        /// <summary>
        /// Only the exact name is compared, so a path with slashes finds nothing, whereas Unity's
        /// Find walks such a path through the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => Live.Find(go => go.name == name && go.activeInHierarchy);
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            Add(c);
            if (c is Behaviour b && activeInHierarchy) b.Wake();
            return c;
        }

        private void Add(Component c)
        {
            c.gameObject = this;
            // The name is copied once, so renaming the game object later leaves its components'
            // names behind; in Unity a component's name is the game object's name.
            c.name = name;
            Parts.Add(c);
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (Component c in Parts) if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            T own = GetComponent<T>();
            if (own != null) return own;
            foreach (Transform child in transform.Children)
            {
                T found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        public void SetActive(bool value)
        {
            if (_active == value) return;
            bool was = activeInHierarchy;
            _active = value;
            if (was != activeInHierarchy) Spread(activeInHierarchy);
        }

        // Tells every behaviour below whose hierarchy state just changed.
        internal void Spread(bool on)
        {
            if (!_active) return;
            foreach (Component c in Parts.ToArray())
                if (c is Behaviour b) { if (on) b.Wake(); else b.Sleep(); }
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.Spread(on);
        }

        internal void Drop(Component c)
        {
            if (c is Behaviour b)
            {
                if (activeInHierarchy) b.Sleep();
                if (b.awoken) b.Call("OnDestroy");
            }
            c.destroyed = true;
            Parts.Remove(c);
        }

        internal void Tear()
        {
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.Tear();
            foreach (Component c in Parts.ToArray()) if (!(c is Transform)) Drop(c);
            transform.SetParent(null, false);
            transform.destroyed = true;
            destroyed = true;
            Live.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Transform : Component, System.Collections.IEnumerable
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent => _parent;
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];
        public System.Collections.IEnumerator GetEnumerator() => Children.ToArray().GetEnumerator();

        public Vector3 position
        {
            // Scale is ignored in both directions here, unlike Unity, whose world position also
            // applies each parent's scale.
            get => _parent is null ? localPosition : _parent.position + _parent.rotation * localPosition;
            set => localPosition = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * (value - _parent.position);
        }

        public Quaternion rotation
        {
            get => _parent is null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 localEulerAngles
        {
            get => localRotation.eulerAngles;
            set => localRotation = Quaternion.Euler(value.x, value.y, value.z);
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 InverseTransformPoint(Vector3 point) => Quaternion.Inverse(rotation) * (point - position);

        /// <summary>
        /// worldPositionStays is ignored: local values are kept, so the world pose moves with the
        /// new parent, while Unity with true rewrites the local values to keep the world pose.
        /// </summary>
        public void SetParent(Transform next, bool worldPositionStays)
        {
            bool was = gameObject.activeInHierarchy;
            _parent?.Children.Remove(this);
            _parent = next;
            next?.Children.Add(this);
            if (was != gameObject.activeInHierarchy && !gameObject.destroyed) gameObject.Spread(!was);
        }

        public void SetParent(Transform next) => SetParent(next, true);
        public void SetAsLastSibling() { if (_parent != null) { _parent.Children.Remove(this); _parent.Children.Add(this); } }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public int GetSiblingIndex() => _parent is null ? 0 : _parent.Children.IndexOf(this);

        public void SetSiblingIndex(int index)
        {
            if (_parent is null) return;
            _parent.Children.Remove(this);
            _parent.Children.Insert(Math.Min(index, _parent.Children.Count), this);
        }

        public Transform Find(string path)
        {
            Transform at = this;
            foreach (string part in path.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in at.Children) if (child.gameObject.name == part) { next = child; break; }
                if (next is null) return null;
                at = next;
            }
            return at;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition;
        private Vector2 _sizeDelta = new Vector2(100f, 100f);

        public Vector2 sizeDelta
        {
            get => _sizeDelta;
            set
            {
                if (_sizeDelta == value) return;
                _sizeDelta = value;
                foreach (Component c in gameObject.Parts.ToArray())
                    if (c is EventSystems.UIBehaviour ui && ui.isActiveAndEnabled) ui.Resized();
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - new Vector2(sizeDelta.x * pivot.x, sizeDelta.y * pivot.y);
            set
            {
                Vector2 shift = value - offsetMin;
                sizeDelta -= shift;
                anchoredPosition += new Vector2(shift.x * (1f - pivot.x), shift.y * (1f - pivot.y));
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + new Vector2(sizeDelta.x * (1f - pivot.x), sizeDelta.y * (1f - pivot.y));
            set
            {
                Vector2 shift = value - offsetMax;
                sizeDelta += shift;
                anchoredPosition += new Vector2(shift.x * pivot.x, shift.y * pivot.y);
            }
        }

        // A root canvas spans the screen; any other rect is its share of the parent plus its size.
        public Rect rect
        {
            get
            {
                Vector2 size = sizeDelta;
                if (parent is RectTransform outer)
                {
                    Vector2 room = outer.rect.size;
                    size += new Vector2(room.x * (anchorMax.x - anchorMin.x), room.y * (anchorMax.y - anchorMin.y));
                }
                else if (gameObject.GetComponent<Canvas>() != null)
                {
                    size = new Vector2(Screen.width, Screen.height);
                }
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        // Bottom-left, top-left, top-right, bottom-right, in the canvas's plain units.
        public void GetWorldCorners(Vector3[] corners)
        {
            // Only the position is added, so rotation and scale have no effect on the corners,
            // unlike Unity, which maps them through the full transform.
            Rect r = rect;
            Vector3 at = position;
            corners[0] = at + new Vector3(r.xMin, r.yMin, 0f);
            corners[1] = at + new Vector3(r.xMin, r.yMax, 0f);
            corners[2] = at + new Vector3(r.xMax, r.yMax, 0f);
            corners[3] = at + new Vector3(r.xMax, r.yMin, 0f);
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        internal bool awoken;
        internal bool started;
        private bool _live;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (gameObject.activeInHierarchy) { if (value) Wake(); else Sleep(); }
            }
        }

        public bool isActiveAndEnabled => _enabled && !destroyed && gameObject.activeInHierarchy;

        internal void Wake()
        {
            if (!awoken)
            {
                awoken = true;
                Loop.All.Add(this);
                Call("Awake");
            }
            if (_enabled && !_live && !destroyed)
            {
                _live = true;
                Call("OnEnable");
            }
        }

        internal void Sleep()
        {
            if (!_live) return;
            _live = false;
            Call("OnDisable");
        }

        // Finds the message on the class or any base class, public or not, as the engine does.
        internal void Call(string message)
        {
            for (Type type = GetType(); type != null && type != typeof(Behaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public
                    | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                try { method.Invoke(this, null); }
                catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException); }
                return;
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public static class Debug
    {
        public static void LogException(Exception ex) => Console.Error.WriteLine(ex);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float unscaledDeltaTime { get; internal set; } = 1f / 60f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed at 1920 by 1080 and can be set here; in Unity Screen.width and height
        /// are read-only and report the real window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    /// <summary>
    /// The engine's frame loop, turned by hand: each Tick advances the clocks, calls Start once on
    /// behaviours that have not started, then FixedUpdate, Update and LateUpdate on every live one.
    /// </summary>
    public static class Loop
    {
        internal static readonly List<Behaviour> All = new List<Behaviour>();

        public static void Tick(float delta = 1f / 60f)
        {
            Time.deltaTime = Time.unscaledDeltaTime = delta;
            Time.time += delta;
            Time.unscaledTime += delta;
            // This advances by the frame step instead of reading a real clock as Unity does.
            Time.realtimeSinceStartup += delta;
            Time.frameCount++;
            All.RemoveAll(b => b.destroyed);
            Behaviour[] now = All.ToArray();
            foreach (Behaviour b in now)
                if (b.isActiveAndEnabled && !b.started) { b.started = true; b.Call("Start"); }
            // FixedUpdate runs exactly once per tick whatever fixedDeltaTime is, while Unity runs
            // it zero or more times per frame to keep to fixed steps.
            foreach (string message in new[] { "FixedUpdate", "Update", "LateUpdate" })
                foreach (Behaviour b in now)
                    if (b.started && b.isActiveAndEnabled) b.Call(message);
            InputSystem.Keyboard.current?.EndFrame();
        }

        public static void Run(int frames, float delta = 1f / 60f)
        {
            for (int i = 0; i < frames; i++) Tick(delta);
        }
    }
}
