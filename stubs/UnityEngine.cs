// Stand-in for the Unity engine (UnityEngine): a plain object model of game objects, components
// and a transform tree, with the frame clock advanced by the host program. Nothing is rendered.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        private static int _nextId;
        private int _id = ++_nextId;
        private string _name = "";
        internal bool Destroyed;
        public HideFlags hideFlags;

        public virtual string name { get => _name; set => _name = value; }
        public int GetInstanceID() => _id;
        internal void NewId() => _id = ++_nextId;
        public override string ToString() => name;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && Destroyed;
        public override int GetHashCode() => _id;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.Destroyed, bNull = b is null || b.Destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;

        /// <summary>
        /// An empty body here; in Unity this keeps the object alive when a new scene is loaded.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>Immediate here: the object (and a game object's children) is gone at once.</summary>
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.Destroyed) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) c.gameObject.RemoveComponent(c);
            else obj.Destroyed = true;
        }
        /// <summary>
        /// The same immediate removal as Destroy; in Unity only DestroyImmediate acts at once, and
        /// Destroy waits until the end of the frame.
        /// </summary>
        public static void DestroyImmediate(Object obj) => Destroy(obj);

        /// <summary>
        /// worldPositionStays is ignored: the copy keeps the source's local values under the new
        /// parent. The copy also keeps the source's name, where Unity appends "(Clone)".
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            GameObject copy = GameObject.Clone(source, parent);
            if (original is GameObject) return (T)(Object)copy;
            return (T)(Object)copy.GetComponent(original.GetType());
        }
        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sort) where T : Object
            => FindObjectsByType<T>(FindObjectsInactive.Exclude, sort);
        /// <summary>
        /// The sort mode is ignored, so results follow the creation order of the game objects even
        /// when InstanceID is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sort) where T : Object
            => GameObject.All.Where(g => inactive == FindObjectsInactive.Include || g.activeInHierarchy)
                .SelectMany(g => g.Components).OfType<T>().ToArray();
    }

    public struct Scene
    {
        public bool IsValid() => true;
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new();
        internal readonly List<Component> Components = new();
        private bool _active = true;

        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            All.Add(this);
            AddComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (Type t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform => (Transform)Components[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        public Scene scene => default;
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes here: no OnEnable or OnDisable message is sent, unlike Unity.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            Components.Add(c);
            // Awake is sent even when the object is inactive, while Unity delays it until the
            // object first becomes active.
            c.Send("Awake");
            return c;
        }

        internal void RemoveComponent(Component c)
        {
            c.Send("OnDestroy");
            c.Destroyed = true;
            Components.Remove(c);
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.DestroyTree();
            foreach (Component c in Components.ToArray()) c.Send("OnDestroy");
            foreach (Component c in Components) c.Destroyed = true;
            transform.SetParent(null);
            Destroyed = true;
            All.Remove(this);
        }

        public Component GetComponent(Type type) => Components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            void Walk(GameObject g)
            {
                if (!includeInactive && !g.activeInHierarchy) return;
                result.AddRange(g.Components.OfType<T>());
                foreach (Transform child in g.transform.Children) Walk(child.gameObject);
            }
            Walk(this);
            return result.ToArray();
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
                if ((includeInactive || t.gameObject.activeInHierarchy) && t.gameObject.GetComponent<T>() is T found)
                    return found;
            return default;
        }

        /// <summary>Copies a hierarchy with its components; references inside it point at the copies.</summary>
        internal static GameObject Clone(GameObject source, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            GameObject Copy(GameObject src, Transform into)
            {
                var go = new GameObject(src.name, src.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes)
                    { layer = src.layer, hideFlags = src.hideFlags, _active = src._active };
                map[src] = go;
                src.transform.CopyTo(go.transform);
                map[src.transform] = go.transform;
                // Copied components are made by CloneFor rather than AddComponent, so they get no
                // Awake, whereas Unity sends Awake to an instantiated active object.
                foreach (Component c in src.Components.Skip(1))
                {
                    var copy = c.CloneFor(go);
                    go.Components.Add(copy);
                    map[c] = copy;
                }
                go.transform.SetParent(into, false);
                foreach (Transform child in src.transform.Children) Copy(child.gameObject, go.transform);
                return go;
            }
            GameObject root = Copy(source, parent);
            foreach (Object copy in map.Values)
                if (copy is Component c && c is not Transform)
                    for (Type t = c.GetType(); t != typeof(Component); t = t.BaseType)
                        foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                            if (f.GetValue(c) is Object o && map.TryGetValue(o, out Object mapped))
                                f.SetValue(c, mapped);
            return root;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);

        internal virtual Component CloneFor(GameObject owner)
        {
            var copy = (Component)MemberwiseClone();
            copy.gameObject = owner;
            copy.NewId();
            copy.OnCloned();
            return copy;
        }
        protected virtual void OnCloned() { }

        /// <summary>Calls a Unity message (Awake, Update, ...) the way the engine does, private or not.</summary>
        public void Send(string message)
        {
            MethodInfo m = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            m?.Invoke(this, null);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component, IEnumerable
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new();
        private Vector3 _localPosition;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Transform parent { get => _parent; set => SetParent(value); }
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];
        public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();

        public void SetParent(Transform newParent) => SetParent(newParent, true);
        /// <summary>
        /// worldPositionStays is ignored and local values never change, while Unity with true
        /// adjusts them so that the world position stays put.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            _parent?.Children.Remove(this);
            _parent = newParent;
            newParent?.Children.Add(this);
        }

        public int GetSiblingIndex() => _parent == null ? 0 : _parent.Children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            _parent.Children.Remove(this);
            _parent.Children.Insert(Math.Clamp(index, 0, _parent.Children.Count), this);
        }

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t._parent)
                if (t == other) return true;
            return false;
        }

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.Children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public virtual Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        /// <summary>
        /// Rotation is never applied, so points are only scaled and shifted; Unity also rotates
        /// them by the transform's rotation.
        /// </summary>
        public Vector3 TransformPoint(Vector3 p) => position + Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 d = p - position, s = lossyScale;
            return new Vector3(s.x == 0 ? 0 : d.x / s.x, s.y == 0 ? 0 : d.y / s.y, s.z == 0 ? 0 : d.z / s.z);
        }

        /// <summary>
        /// localRotation is not copied, so a copy starts at the identity rotation.
        /// </summary>
        internal virtual void CopyTo(Transform target)
        {
            target._localPosition = _localPosition;
            target.localScale = localScale;
        }
    }

    /// <summary>Unity's rectangle placement: anchors in the parent's rect, a pivot, a size delta.</summary>
    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new(100f, 100f);

        private Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(0, 0, 0, 0);
        private Vector2 AnchorSpan => new((anchorMax.x - anchorMin.x) * ParentRect.width, (anchorMax.y - anchorMin.y) * ParentRect.height);

        public Rect rect
        {
            get
            {
                Vector2 size = AnchorSpan + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                Rect p = ParentRect;
                Vector2 span = AnchorSpan;
                return new Vector3(p.x + anchorMin.x * p.width + span.x * pivot.x + anchoredPosition.x,
                    p.y + anchorMin.y * p.height + span.y * pivot.y + anchoredPosition.y, 0f);
            }
            set
            {
                Vector3 now = localPosition;
                anchoredPosition += new Vector2(value.x - now.x, value.y - now.y);
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }

        /// <summary>Bottom-left, top-left, top-right, bottom-right, in world space.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0));
        }

        internal override void CopyTo(Transform target)
        {
            base.CopyTo(target);
            var t = (RectTransform)target;
            t.anchorMin = anchorMin; t.anchorMax = anchorMax; t.pivot = pivot;
            t.anchoredPosition = anchoredPosition; t.sizeDelta = sizeDelta;
        }
    }

    /// <summary>The frame clock; the host advances it.</summary>
    public static class Time
    {
        public static float unscaledTime { get; set; }
        public static float realtimeSinceStartup { get; set; }
        public static int frameCount { get; set; }
    }

    public static class Application
    {
        public static string persistentDataPath { get; set; } = System.IO.Path.GetFullPath("userdata");
    }

    public static class GUIUtility
    {
        public static int keyboardControl { get; set; }
    }

    public static class Resources
    {
        /// <summary>
        /// Only components are found here; Unity also returns assets and other objects of the type,
        /// such as game objects or textures.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
            => Object.FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.None);
    }

    public class Canvas : Behaviour
    {
        /// <summary>Lays out every horizontal group (the only layout the scoreboard relies on).</summary>
        public static void ForceUpdateCanvases()
        {
            foreach (var group in Object.FindObjectsByType<UI.HorizontalLayoutGroup>(FindObjectsSortMode.None))
                group.Layout();
        }
    }
}
