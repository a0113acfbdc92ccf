// Stand-in of Unity's object model for running the plug-in here: Object (with Unity's null for
// destroyed objects), GameObject, Component, Transform, Behaviour, MonoBehaviour with coroutines,
// ScriptableObject, Time, Resources, Instantiate's deep copy, the scene search, and Engine, the frame
// loop that the host calls once a frame (not Unity's own API).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }

    public enum FindObjectsInactive { Exclude, Include }

    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public class Object
    {
        private static int _nextInstanceId = 1;

        internal int _instanceId;
        internal bool _destroyed;
        private string _name = string.Empty;

        public Object()
        {
            _instanceId = _nextInstanceId++;
            Engine.Register(this);
        }

        public virtual string name
        {
            get => _name;
            set => _name = value ?? string.Empty;
        }

        public int GetInstanceID() => _instanceId;

        public override string ToString() => _destroyed ? "null" : $"{name} ({GetType().FullName})";

        public override bool Equals(object other) => other is Object o ? this == o : other == null && _destroyed;

        public override int GetHashCode() => _instanceId;

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = ReferenceEquals(x, null) || x._destroyed;
            bool yNull = ReferenceEquals(y, null) || y._destroyed;
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => !(exists == null);

        /// <summary>Copy made by Instantiate for objects that are not GameObjects or Components.</summary>
        internal virtual Object CloneAsset()
        {
            Object copy = (Object)MemberwiseClone();
            copy._instanceId = _nextInstanceId++;
            copy._destroyed = false;
            Engine.Register(copy);
            return copy;
        }

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (obj == null) return;
            Engine.ScheduleDestroy(obj, Time.unscaledTime + Math.Max(0f, t));
        }

        public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // For a child object this stub flags the root of its hierarchy, while Unity logs a
            // warning and ignores DontDestroyOnLoad for anything that is not a root GameObject or
            // a component on one.
            if (go != null) go.transform.root.gameObject._dontDestroyOnLoad = true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Engine.Instantiate(original, null, false, null, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Engine.Instantiate(original, parent, worldPositionStays, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Engine.Instantiate(original, null, true, position, rotation);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Engine.Instantiate(original, parent, true, position, rotation);

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);

        /// <summary>
        /// The sortMode argument is ignored, so results come in the order GameObjects were
        /// registered and then in component order, while Unity sorts by instance ID when
        /// FindObjectsSortMode.InstanceID is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            List<T> found = new List<T>();
            foreach (Object obj in Engine.FindSceneObjects(typeof(T), findObjectsInactive == FindObjectsInactive.Include))
            {
                found.Add((T)obj);
            }
            return found.ToArray();
        }

        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode) =>
            Engine.FindSceneObjects(type, false).ToArray();

        public static T FindFirstObjectByType<T>() where T : Object => (T)FindFirstObjectByType(typeof(T), FindObjectsInactive.Exclude);

        public static Object FindFirstObjectByType(Type type, FindObjectsInactive findObjectsInactive)
        {
            List<Object> found = Engine.FindSceneObjects(type, findObjectsInactive == FindObjectsInactive.Include);
            return found.Count > 0 ? found[0] : null;
        }

        public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>();
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only the constructor runs here; Unity also calls Awake and OnEnable on a
        /// ScriptableObject made by CreateInstance, so setup placed in those messages does not
        /// happen under this stub.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException()
        {
        }

        public MissingReferenceException(string message)
            : base(message)
        {
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal bool _activeSelf = true;
        internal bool _dontDestroyOnLoad;
        internal bool _isPrefabTemplate;
        private Transform _transform;

        public GameObject()
            : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            _transform = new Transform();
            _transform._gameObject = this;
            _components.Add(_transform);
            Engine.AddGameObject(this);
        }

        public GameObject(string name, params Type[] components)
            : this(name)
        {
            foreach (Type type in components) AddComponent(type);
        }

        public Transform transform => _transform;
        public GameObject gameObject => this;
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted and stored here, while Unity throws when a tag is assigned that
        /// is not defined in the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (_destroyed || !_activeSelf || _isPrefabTemplate) return false;
                Transform parent = _transform._parent;
                return parent == null || parent.gameObject.activeInHierarchy;
            }
        }

        public SceneManagement.Scene scene => new SceneManagement.Scene(!_isPrefabTemplate);

        public bool CompareTag(string tag) => this.tag == tag;

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool wasActive = activeInHierarchy;
            _activeSelf = value;
            bool isActive = activeInHierarchy;
            if (wasActive != isActive) Engine.HierarchyActivationChanged(this, isActive);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// Attributes on the component type are not read: Unity adds the components named by
        /// RequireComponent and refuses a second copy of a DisallowMultipleComponent type, and this
        /// stub does neither.
        /// </summary>
        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return _transform;
            Component component;
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                // A RectTransform replaces the Transform, as in Unity.
                Transform replacement = (Transform)Activator.CreateInstance(componentType, true);
                _transform.MoveStateTo(replacement);
                _components[_components.IndexOf(_transform)] = replacement;
                _transform = replacement;
                component = replacement;
            }
            else
            {
                component = (Component)Activator.CreateInstance(componentType, true);
                component._gameObject = this;
                _components.Add(component);
            }
            Engine.ComponentAdded(component);
            return component;
        }

        public T GetComponent<T>() => Engine.FirstOf<T>(_components);
        public Component GetComponent(Type type) => (Component)Engine.FirstOf(_components, type);
        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }
        public T[] GetComponents<T>() => Engine.AllOf<T>(_components).ToArray();
        public Component[] GetComponents(Type type) => Engine.AllOf(_components, type).ToArray();
        public T GetComponentInChildren<T>() => _transform.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => _transform.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive) => _transform.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>() => _transform.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => _transform.GetComponentsInChildren<T>(includeInactive);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive) => _transform.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => _transform.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => _transform.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive) => _transform.GetComponentsInParent<T>(includeInactive);

        /// <summary>
        /// The options argument is ignored and a missing receiver passes silently, while Unity with
        /// RequireReceiver logs an error when no component has the method.
        /// </summary>
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            foreach (Component component in _components.ToArray())
            {
                if (component is MonoBehaviour behaviour && !behaviour._destroyed)
                {
                    Engine.Invoke(behaviour, methodName, value);
                }
            }
        }

        public void SendMessage(string methodName, object value) => SendMessage(methodName, value, SendMessageOptions.RequireReceiver);

        public static GameObject Find(string name)
        {
            foreach (GameObject go in Engine.GameObjects())
            {
                // The name is compared as a whole, while Unity treats a name containing '/' as a
                // path through the hierarchy, so a path lookup finds nothing here.
                if (go.name == name && go.activeInHierarchy) return go;
            }
            return null;
        }
    }

    public class Component : Object
    {
        internal GameObject _gameObject;

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;

        public override string name
        {
            get => _gameObject != null ? _gameObject.name : base.name;
            set
            {
                if (_gameObject != null) _gameObject.name = value;
                else base.name = value;
            }
        }

        public string tag
        {
            get => _gameObject.tag;
            set => _gameObject.tag = value;
        }

        public bool CompareTag(string tag) => _gameObject.CompareTag(tag);
        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => _gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => _gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public Component[] GetComponents(Type type) => _gameObject.GetComponents(type);
        public T GetComponentInChildren<T>() => transform.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => transform.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive) => transform.GetComponentInChildren(type, includeInactive);
        public Component GetComponentInChildren(Type type) => transform.GetComponentInChildren(type, false);
        public T[] GetComponentsInChildren<T>() => transform.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.GetComponentsInChildren<T>(includeInactive);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive) => transform.GetComponentsInChildren(type, includeInactive);
        public Component[] GetComponentsInChildren(Type type) => transform.GetComponentsInChildren(type, false);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => transform.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type type) => transform.GetComponentInParent(type, false);
        public T[] GetComponentsInParent<T>() => transform.GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => transform.GetComponentsInParent<T>(includeInactive);
        public void SendMessage(string methodName, object value, SendMessageOptions options) => _gameObject.SendMessage(methodName, value, options);
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;

        internal void MoveStateTo(Transform other)
        {
            other._gameObject = _gameObject;
            other._localPosition = _localPosition;
            other._localRotation = _localRotation;
            other._localScale = _localScale;
            other._parent = _parent;
            if (_parent != null) _parent._children[_parent._children.IndexOf(this)] = other;
            foreach (Transform child in _children)
            {
                child._parent = other;
                other._children.Add(child);
            }
            _children.Clear();
            _destroyed = true;
        }

        public Transform parent
        {
            get => _parent;
            set => SetParent(value, true);
        }

        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => _children.Count;
        /// <summary>
        /// An index out of range throws the list's ArgumentOutOfRangeException here, while Unity
        /// throws its own UnityException for a child index out of bounds.
        /// </summary>
        public Transform GetChild(int index) => _children[index];

        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            _parent._children.Remove(this);
            _parent._children.Insert(Mathf.Clamp(index, 0, _parent._children.Count), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public void SetAsFirstSibling() => SetSiblingIndex(0);

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == _parent) return;
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            bool wasActive = gameObject.activeInHierarchy;
            _parent?._children.Remove(this);
            _parent = parent;
            _parent?._children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                Vector3 parentScale = _parent != null ? _parent.lossyScale : Vector3.one;
                _localScale = new Vector3(Divide(worldScale.x, parentScale.x), Divide(worldScale.y, parentScale.y), Divide(worldScale.z, parentScale.z));
            }
            bool isActive = gameObject.activeInHierarchy;
            if (wasActive != isActive) Engine.HierarchyActivationChanged(gameObject, isActive);
        }

        private static float Divide(float value, float by) => Math.Abs(by) > 1e-8f ? value / by : value;

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value.normalized; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }

        public Vector3 lossyScale => _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);

        public Vector3 position
        {
            get => _parent == null ? _localPosition : _parent.TransformPoint(_localPosition);
            set => _localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = (_parent == null ? value : Quaternion.Inverse(_parent.rotation) * value).normalized;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        public Vector3 forward
        {
            get => rotation * Vector3.forward;
            set => rotation = Quaternion.LookRotation(value);
        }

        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        /// <summary>
        /// Applying lossyScale before the world rotation matches Unity only when no rotated
        /// transform sits under a non-uniformly scaled parent. Unity applies each level's scale and
        /// rotation in turn, so with such a hierarchy this result, the position property built on
        /// it, and the inverse methods below differ from Unity's.
        /// </summary>
        public Vector3 TransformPoint(Vector3 point) => position + rotation * Vector3.Scale(lossyScale, point);

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (point - position);
            Vector3 scale = lossyScale;
            return new Vector3(Divide(local.x, scale.x), Divide(local.y, scale.y), Divide(local.z, scale.z));
        }

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        public Vector3 InverseTransformVector(Vector3 vector)
        {
            Vector3 local = Quaternion.Inverse(rotation) * vector;
            Vector3 scale = lossyScale;
            return new Vector3(Divide(local.x, scale.x), Divide(local.y, scale.y), Divide(local.z, scale.z));
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t._parent)
            {
                if (t == parent) return true;
            }
            return false;
        }

        public Transform Find(string n)
        {
            Transform current = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform child in current._children)
                {
                    if (child.name == part)
                    {
                        next = child;
                        break;
                    }
                }
                if (next == null) return null;
                current = next;
            }
            return current;
        }

        public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();

        internal IEnumerable<GameObject> Walk(bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) yield break;
            yield return gameObject;
            foreach (Transform child in _children.ToArray())
            {
                foreach (GameObject go in child.Walk(includeInactive)) yield return go;
            }
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (GameObject go in Walk(includeInactive))
            {
                T found = Engine.FirstOf<T>(go._components);
                if (found != null) return found;
            }
            return default;
        }

        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            foreach (GameObject go in Walk(includeInactive))
            {
                object found = Engine.FirstOf(go._components, type);
                if (found != null) return (Component)found;
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            foreach (GameObject go in Walk(includeInactive)) found.AddRange(Engine.AllOf<T>(go._components));
            return found.ToArray();
        }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            List<Component> found = new List<Component>();
            foreach (GameObject go in Walk(includeInactive)) found.AddRange(Engine.AllOf(go._components, type));
            return found.ToArray();
        }

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = this; t != null; t = t._parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                T found = Engine.FirstOf<T>(t.gameObject._components);
                if (found != null) return found;
            }
            return default;
        }

        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (Transform t = this; t != null; t = t._parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                object found = Engine.FirstOf(t.gameObject._components, type);
                if (found != null) return (Component)found;
            }
            return null;
        }

        public T[] GetComponentsInParent<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            for (Transform t = this; t != null; t = t._parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                found.AddRange(Engine.AllOf<T>(t.gameObject._components));
            }
            return found.ToArray();
        }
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
                if (gameObject != null && gameObject.activeInHierarchy && (!(this is MonoBehaviour behaviour) || behaviour._awoken))
                {
                    Engine.Invoke(this, value ? "OnEnable" : "OnDisable", null);
                }
            }
        }

        public bool isActiveAndEnabled => _enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _awoken;
        internal bool _started;

        /// <summary>
        /// The coroutine is started, and runs to its first yield, even when the GameObject is
        /// inactive, while Unity refuses to start a coroutine on an inactive GameObject and logs an
        /// error.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);

        public void StopCoroutine(Coroutine routine) => Engine.StopCoroutine(routine);

        public void StopCoroutine(IEnumerator routine) => Engine.StopCoroutine(this, routine);

        public void StopAllCoroutines() => Engine.StopAllCoroutines(this);
    }

    public class YieldInstruction
    {
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        internal readonly Stack<IEnumerator> Frames = new Stack<IEnumerator>();
        internal readonly IEnumerator Root;
        internal object Waiting;
        internal float WaitUntilTime;
        internal bool Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            Root = routine;
            Frames.Push(routine);
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds)
        {
            Seconds = seconds;
        }
    }

    public sealed class WaitForFixedUpdate : YieldInstruction
    {
    }

    public static class Time
    {
        public static float time { get; internal set; }
        /// <summary>
        /// These values change only when Engine.Step runs, by a fixed 1/60 s a frame, and there is
        /// no timeScale, so scaled and unscaled time are always equal. Unity returns fixedDeltaTime
        /// from deltaTime while FixedUpdate runs; here deltaTime stays at one frame's length there
        /// too.
        /// </summary>
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (Object obj in Engine.AllObjects(typeof(T))) found.Add((T)obj);
            return found.ToArray();
        }

        public static Object[] FindObjectsOfTypeAll(Type type) => Engine.AllObjects(type).ToArray();

        /// <summary>Unity's built-in resources: a fresh object of that type with the name asked for.</summary>
        public static T GetBuiltinResource<T>(string path) where T : Object => (T)GetBuiltinResource(typeof(T), path);

        public static Object GetBuiltinResource(Type type, string path)
        {
            foreach (Object obj in Engine.AllObjects(type))
            {
                if (obj.name == path) return obj;
            }
            Object created = (Object)Activator.CreateInstance(type, true);
            created.name = path;
            return created;
        }
    }

    /// <summary>
    /// Not part of Unity: the stand-in's frame loop and object registry. The host calls Step once a frame.
    /// </summary>
    public static partial class Engine
    {
        private sealed class MessageCache
        {
            public readonly Dictionary<string, MethodInfo> Methods = new Dictionary<string, MethodInfo>();
        }

        private static readonly List<GameObject> _gameObjects = new List<GameObject>();
        private static readonly List<WeakReference<Object>> _assets = new List<WeakReference<Object>>();
        private static readonly List<(Object target, float at)> _pendingDestroy = new List<(Object, float)>();
        private static readonly List<Coroutine> _coroutines = new List<Coroutine>();
        private static readonly Dictionary<Type, MessageCache> _messages = new Dictionary<Type, MessageCache>();
        private static float _fixedAccumulator;

        /// <summary>Length of one frame of game time.</summary>
        public const float FrameSeconds = 1f / 60f;

        internal static void Register(Object obj)
        {
            if (obj is GameObject || obj is Component) return;
            _assets.Add(new WeakReference<Object>(obj));
            if (_assets.Count % 4096 == 0) _assets.RemoveAll(w => !w.TryGetTarget(out Object o) || o._destroyed);
        }

        internal static void AddGameObject(GameObject go) => _gameObjects.Add(go);

        internal static IEnumerable<GameObject> GameObjects() => _gameObjects.ToArray();

        internal static T FirstOf<T>(List<Component> components)
        {
            foreach (Component component in components)
            {
                if (!component._destroyed && component is T match) return match;
            }
            return default;
        }

        internal static object FirstOf(List<Component> components, Type type)
        {
            foreach (Component component in components)
            {
                if (!component._destroyed && type.IsInstanceOfType(component)) return component;
            }
            return null;
        }

        internal static List<T> AllOf<T>(List<Component> components)
        {
            List<T> found = new List<T>();
            foreach (Component component in components)
            {
                if (!component._destroyed && component is T match) found.Add(match);
            }
            return found;
        }

        internal static List<Component> AllOf(List<Component> components, Type type)
        {
            List<Component> found = new List<Component>();
            foreach (Component component in components)
            {
                if (!component._destroyed && type.IsInstanceOfType(component)) found.Add(component);
            }
            return found;
        }

        /// <summary>Objects of the live scene: GameObjects and their components.</summary>
        internal static List<Object> FindSceneObjects(Type type, bool includeInactive)
        {
            List<Object> found = new List<Object>();
            foreach (GameObject go in _gameObjects.ToArray())
            {
                if (go._destroyed || go._isPrefabTemplate) continue;
                if (!includeInactive && !go.activeInHierarchy) continue;
                if (type.IsInstanceOfType(go)) found.Add(go);
                foreach (Component component in go._components)
                {
                    if (component._destroyed || !type.IsInstanceOfType(component)) continue;
                    if (!includeInactive && component is Behaviour behaviour && !behaviour.enabled && !(component is Transform)) continue;
                    found.Add(component);
                }
            }
            return found;
        }

        /// <summary>Every live object, inactive and template ones and assets included.</summary>
        internal static List<Object> AllObjects(Type type)
        {
            List<Object> found = new List<Object>();
            foreach (GameObject go in _gameObjects.ToArray())
            {
                if (go._destroyed) continue;
                if (type.IsInstanceOfType(go)) found.Add(go);
                foreach (Component component in go._components)
                {
                    if (!component._destroyed && type.IsInstanceOfType(component)) found.Add(component);
                }
            }
            foreach (WeakReference<Object> reference in _assets.ToArray())
            {
                if (reference.TryGetTarget(out Object obj) && !obj._destroyed && type.IsInstanceOfType(obj)) found.Add(obj);
            }
            return found;
        }

        private static MethodInfo FindMessage(Type type, string name)
        {
            if (!_messages.TryGetValue(type, out MessageCache cache))
            {
                cache = new MessageCache();
                _messages[type] = cache;
            }
            if (cache.Methods.TryGetValue(name, out MethodInfo method)) return method;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (MethodInfo candidate in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (candidate.Name == name && candidate.GetParameters().Length <= 1)
                    {
                        method = candidate;
                        break;
                    }
                }
                if (method != null) break;
            }
            cache.Methods[name] = method;
            return method;
        }

        /// <summary>Calls a MonoBehaviour message; an exception is logged, as Unity does, and the loop goes on.</summary>
        internal static object Invoke(Component behaviour, string name, object argument)
        {
            MethodInfo method = FindMessage(behaviour.GetType(), name);
            if (method == null) return null;
            try
            {
                object[] args = method.GetParameters().Length == 1 ? new[] { argument } : Array.Empty<object>();
                object result = method.Invoke(behaviour, args);
                if (result is IEnumerator routine && behaviour is MonoBehaviour owner) StartCoroutine(owner, routine);
                return result;
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e, behaviour);
                return null;
            }
        }

        internal static void InvokeOnGUI(MonoBehaviour behaviour) => Invoke(behaviour, "OnGUI", null);

        internal static void ComponentAdded(Component component)
        {
            if (!component.gameObject.activeInHierarchy) return;
            if (component is MonoBehaviour behaviour)
            {
                Awaken(behaviour);
                return;
            }
            // Built-in components of the stand-in set themselves up the same way (a TextMesh adds its MeshRenderer).
            Invoke(component, "Awake", null);
            if (component is Behaviour builtIn && builtIn.enabled) Invoke(component, "OnEnable", null);
        }

        private static void Awaken(MonoBehaviour behaviour)
        {
            if (behaviour._awoken || behaviour._destroyed) return;
            behaviour._awoken = true;
            Invoke(behaviour, "Awake", null);
            if (behaviour.enabled && !behaviour._destroyed) Invoke(behaviour, "OnEnable", null);
        }

        internal static void HierarchyActivationChanged(GameObject root, bool active)
        {
            foreach (GameObject go in root.transform.Walk(true))
            {
                if (active && !go.activeInHierarchy) continue;
                foreach (Component component in go._components.ToArray())
                {
                    if (!(component is MonoBehaviour behaviour) || behaviour._destroyed) continue;
                    if (active)
                    {
                        if (!behaviour._awoken) Awaken(behaviour);
                        else if (behaviour.enabled) Invoke(behaviour, "OnEnable", null);
                    }
                    else if (behaviour._awoken && behaviour.enabled)
                    {
                        Invoke(behaviour, "OnDisable", null);
                    }
                }
            }
        }

        internal static void ScheduleDestroy(Object obj, float at) => _pendingDestroy.Add((obj, at));

        internal static void DestroyNow(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform._children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component component in go._components.ToArray()) DestroyComponent(component);
                go.transform._parent?._children.Remove(go.transform);
                go._destroyed = true;
                _gameObjects.Remove(go);
            }
            else if (obj is Transform transform)
            {
                // Destroying a Transform here destroys its whole GameObject, while Unity refuses
                // to destroy a Transform and logs an error telling the caller to destroy the
                // GameObject instead.
                DestroyNow(transform.gameObject);
            }
            else if (obj is Component component)
            {
                DestroyComponent(component);
                component.gameObject?._components.Remove(component);
            }
            else
            {
                obj._destroyed = true;
            }
        }

        private static void DestroyComponent(Component component)
        {
            if (component._destroyed) return;
            if (component is MonoBehaviour behaviour && behaviour._awoken)
            {
                if (behaviour.enabled && behaviour.gameObject.activeInHierarchy) Invoke(behaviour, "OnDisable", null);
                Invoke(behaviour, "OnDestroy", null);
                StopAllCoroutines(behaviour);
            }
            component._destroyed = true;
        }

        /// <summary>Makes a hierarchy a prefab: out of the scene (never found by scene searches, no messages) until instantiated.</summary>
        public static void MarkAsPrefab(GameObject root)
        {
            foreach (GameObject go in root.transform.Walk(true)) go._isPrefabTemplate = true;
        }

        internal static Object Instantiate(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject sourceRoot = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceRoot == null) return original.CloneAsset();

            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject root = CloneObjects(sourceRoot, map);
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component source && !(pair.Key is Transform)) CopyFields(source, (Component)pair.Value, map);
            }
            root.name = sourceRoot.name + "(Clone)";
            if (parent != null) root.transform.SetParent(parent, worldPositionStays);
            if (position.HasValue) root.transform.position = position.Value;
            if (rotation.HasValue) root.transform.rotation = rotation.Value;
            if (root.activeInHierarchy) HierarchyActivationChanged(root, true);
            return original is GameObject ? root : map[original];
        }

        private static GameObject CloneObjects(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject clone = new GameObject(source.name);
            clone.layer = source.layer;
            clone.tag = source.tag;
            clone._activeSelf = source._activeSelf;
            map[source] = clone;
            if (source.transform.GetType() != typeof(Transform))
            {
                Transform replacement = (Transform)Activator.CreateInstance(source.transform.GetType(), true);
                clone.transform.MoveStateTo(replacement);
                clone._components[0] = replacement;
                typeof(GameObject).GetField("_transform", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(clone, replacement);
                CopyFields(source.transform, replacement, map);
            }
            clone.transform.localPosition = source.transform.localPosition;
            clone.transform.localRotation = source.transform.localRotation;
            clone.transform.localScale = source.transform.localScale;
            map[source.transform] = clone.transform;
            foreach (Component component in source._components)
            {
                if (component is Transform || component._destroyed) continue;
                Component copy = (Component)Activator.CreateInstance(component.GetType(), true);
                copy._gameObject = clone;
                clone._components.Add(copy);
                map[component] = copy;
            }
            foreach (Transform child in source.transform._children)
            {
                GameObject childClone = CloneObjects(child.gameObject, map);
                childClone.transform._parent = clone.transform;
                clone.transform._children.Add(childClone.transform);
            }
            return clone;
        }

        /// <summary>
        /// Copies what Unity would serialise: values, strings, structs, object references (remapped into
        /// the copy), and arrays and lists of those. Other class fields keep the new instance's own value.
        /// </summary>
        private static void CopyFields(Component source, Component target, Dictionary<Object, Object> map)
        {
            for (Type type = source.GetType(); type != null && type != typeof(Component) && type != typeof(Object); type = type.BaseType)
            {
                if (type == typeof(MonoBehaviour) || type == typeof(Transform)) continue;
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Unity serialises only public fields and private ones marked SerializeField,
                    // and skips readonly ones; this copy takes every instance field not marked
                    // NonSerialized, so private and readonly state is also carried into the clone.
                    if (field.IsNotSerialized) continue;
                    if (TryCopyValue(field.FieldType, field.GetValue(source), map, out object value)) field.SetValue(target, value);
                }
            }
        }

        private static bool TryCopyValue(Type type, object value, Dictionary<Object, Object> map, out object copy)
        {
            copy = value;
            if (value == null) return !typeof(Delegate).IsAssignableFrom(type);
            if (value is Object obj)
            {
                copy = map.TryGetValue(obj, out Object mapped) ? mapped : obj;
                return true;
            }
            Type valueType = value.GetType();
            if (valueType.IsValueType || value is string) return true;
            if (value is Array array)
            {
                Type element = valueType.GetElementType();
                Array copied = Array.CreateInstance(element, array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    if (!TryCopyValue(element, array.GetValue(i), map, out object item)) return false;
                    copied.SetValue(item, i);
                }
                copy = copied;
                return true;
            }
            if (valueType.IsGenericType && valueType.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type element = valueType.GetGenericArguments()[0];
                IList copied = (IList)Activator.CreateInstance(valueType);
                foreach (object entry in (IList)value)
                {
                    if (!TryCopyValue(element, entry, map, out object item)) return false;
                    copied.Add(item);
                }
                copy = copied;
                return true;
            }
            // Plain class instances, such as those of a Serializable class or a dictionary, land
            // here and are not copied, so the clone keeps its field initialiser's value. Unity
            // instead deep-copies the fields of Serializable classes when it instantiates.
            return false;
        }

        /// <summary>Destroys every scene object not marked DontDestroyOnLoad, as loading a scene does.</summary>
        public static void UnloadScene()
        {
            foreach (GameObject go in _gameObjects.ToArray())
            {
                if (!go._destroyed && go.transform._parent == null && !go._dontDestroyOnLoad) DestroyNow(go);
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(owner, routine);
            _coroutines.Add(coroutine);
            Advance(coroutine);
            return coroutine;
        }

        internal static void StopCoroutine(Coroutine coroutine)
        {
            if (coroutine == null) return;
            coroutine.Done = true;
            _coroutines.Remove(coroutine);
        }

        internal static void StopCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine coroutine in _coroutines.ToArray())
            {
                if (coroutine.Owner == owner && coroutine.Root == routine) StopCoroutine(coroutine);
            }
        }

        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine coroutine in _coroutines.ToArray())
            {
                if (ReferenceEquals(coroutine.Owner, owner)) StopCoroutine(coroutine);
            }
        }

        /// <summary>Runs the coroutine to its next yield, following nested enumerators.</summary>
        private static void Advance(Coroutine coroutine)
        {
            coroutine.Waiting = null;
            while (!coroutine.Done)
            {
                IEnumerator frame = coroutine.Frames.Peek();
                bool more;
                try
                {
                    more = frame.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e, coroutine.Owner);
                    StopCoroutine(coroutine);
                    return;
                }
                if (!more)
                {
                    coroutine.Frames.Pop();
                    if (coroutine.Frames.Count == 0)
                    {
                        StopCoroutine(coroutine);
                        return;
                    }
                    continue;
                }
                object yielded = frame.Current;
                if (yielded is IEnumerator nested)
                {
                    coroutine.Frames.Push(nested);
                    continue;
                }
                coroutine.Waiting = yielded;
                if (yielded is WaitForSeconds wait) coroutine.WaitUntilTime = Time.time + wait.Seconds;
                return;
            }
        }

        private static bool Ready(Coroutine coroutine, bool fixedStep)
        {
            object waiting = coroutine.Waiting;
            if (waiting is WaitForFixedUpdate) return fixedStep;
            if (fixedStep) return false;
            if (waiting is WaitForSeconds) return Time.time >= coroutine.WaitUntilTime;
            if (waiting is Coroutine other) return other.Done;
            return true;
        }

        private static void RunCoroutines(bool fixedStep)
        {
            foreach (Coroutine coroutine in _coroutines.ToArray())
            {
                if (coroutine.Done) continue;
                if (coroutine.Owner == null || !coroutine.Owner.gameObject.activeInHierarchy)
                {
                    StopCoroutine(coroutine);
                    continue;
                }
                if (Ready(coroutine, fixedStep)) Advance(coroutine);
            }
        }

        private static List<MonoBehaviour> LiveBehaviours()
        {
            List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
            foreach (GameObject go in _gameObjects.ToArray())
            {
                if (go._destroyed || go._isPrefabTemplate || !go.activeInHierarchy) continue;
                foreach (Component component in go._components)
                {
                    if (component is MonoBehaviour behaviour && !behaviour._destroyed && behaviour.enabled && behaviour._awoken) behaviours.Add(behaviour);
                }
            }
            return behaviours;
        }

        private static void Broadcast(List<MonoBehaviour> behaviours, string message)
        {
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (!behaviour._destroyed && behaviour.enabled && behaviour.gameObject.activeInHierarchy) Invoke(behaviour, message, null);
            }
        }

        /// <summary>One frame: Start, FixedUpdate and physics, Update, coroutines, LateUpdate, OnGUI, end of frame.</summary>
        public static void Step()
        {
            Time.frameCount++;
            Time.deltaTime = FrameSeconds;
            Time.unscaledDeltaTime = FrameSeconds;
            Time.time += FrameSeconds;
            Time.unscaledTime += FrameSeconds;

            foreach (MonoBehaviour behaviour in LiveBehaviours())
            {
                if (behaviour._started || behaviour._destroyed) continue;
                behaviour._started = true;
                Invoke(behaviour, "Start", null);
            }

            _fixedAccumulator += FrameSeconds;
            while (_fixedAccumulator >= Time.fixedDeltaTime - 1e-6f)
            {
                _fixedAccumulator -= Time.fixedDeltaTime;
                Time.fixedTime += Time.fixedDeltaTime;
                Broadcast(LiveBehaviours(), "FixedUpdate");
                Physics.Simulate(Time.fixedDeltaTime);
                RunCoroutines(true);
            }

            Broadcast(LiveBehaviours(), "Update");
            RunCoroutines(false);
            Broadcast(LiveBehaviours(), "LateUpdate");

            List<MonoBehaviour> withOnGUI = new List<MonoBehaviour>();
            foreach (MonoBehaviour behaviour in LiveBehaviours())
            {
                if (FindMessage(behaviour.GetType(), "OnGUI") != null) withOnGUI.Add(behaviour);
            }
            GUIUtility.RunFrame(withOnGUI);

            foreach ((Object target, float at) in _pendingDestroy.ToArray())
            {
                if (at > Time.unscaledTime + 1e-6f) continue;
                _pendingDestroy.Remove((target, at));
                DestroyNow(target);
            }
            Input.EndFrame();
        }

        /// <summary>Runs Step as many frames as the seconds of game time take.</summary>
        public static void Run(float seconds)
        {
            int frames = Math.Max(1, (int)Math.Round(seconds / FrameSeconds));
            for (int i = 0; i < frames; i++) Step();
        }
    }
}

namespace UnityEngine.SceneManagement
{
    /// <summary>The one loaded scene; a prefab's objects are in none (default(Scene) is not valid).</summary>
    public struct Scene
    {
        private readonly bool _valid;

        internal Scene(bool valid)
        {
            _valid = valid;
        }

        public bool IsValid() => _valid;
    }
}
