// Stand-in for Unity's object model: Object (a destroyed object compares equal to null), GameObject
// with its components and active state, Component, Behaviour and MonoBehaviour, whose private magic
// methods (Awake, Start, Update, LateUpdate, OnDestroy, OnApplicationQuit) are found by reflection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61,
    }

    public class Object : Il2CppSystem.Object
    {
        private string _name;

        internal bool Destroyed { get; private set; }

        public virtual string name
        {
            get => _name ?? "";
            set => _name = value;
        }

        public HideFlags hideFlags { get; set; }

        // Destruction takes effect at once; the host's player loop skips what was destroyed.
        public static void Destroy(Object obj)
        {
            if (obj is null || obj.Destroyed) return;
            obj.Destroyed = true;
            obj.OnDestroyed();
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.Persistent = true;
        }

        internal virtual void OnDestroyed() { }

        // Components of live, active GameObjects, in creation order.
        public static T[] FindObjectsOfType<T>() where T : Component
        {
            var list = new List<T>();
            foreach (var go in GameObject.All)
                if (go.activeInHierarchy) list.AddRange(go.GetComponents<T>());
            return list.ToArray();
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.Destroyed, bNull = b is null || b.Destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => o != null;

        public override bool Equals(object other) => other is Object o ? this == o : other is null && this == null;
        public override int GetHashCode() => base.GetHashCode();
        /// <summary>
        /// Gives the short type name, where Unity's ToString uses the full one, as in "Cube
        /// (UnityEngine.GameObject)".
        /// </summary>
        public override string ToString() => $"{name} ({GetType().Name})";
    }

    public sealed class GameObject : Object
    {
        // Every live GameObject, in creation order; the host's player loop walks it.
        internal static readonly List<GameObject> All = new();

        internal readonly List<Component> Components = new();
        private bool _activeSelf = true;
        internal bool Persistent;
        internal string SceneName;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            SceneName = SceneManagement.SceneManager.ActiveSceneName;
            Components.Add(new Transform());
            Components[0].Attach(this);
            All.Add(this);
        }

        public Transform transform => (Transform)Components[0];
        public GameObject gameObject => this;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Any string is accepted here, where Unity throws when the tag is not defined.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }

        /// <summary>
        /// Only the flag changes here, where Unity also sends OnEnable or OnDisable to the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) => _activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                // A RectTransform takes the place of the plain Transform, keeping the hierarchy.
                var old = transform;
                if (type.IsInstanceOfType(old)) return old;
                var replacement = (Transform)Activator.CreateInstance(type, true);
                Components[0] = replacement;
                replacement.Attach(this);
                replacement.TakeOver(old);
                return replacement;
            }
            // Awake is sent right after attaching even when the GameObject is inactive, where
            // Unity defers Awake until the object becomes active and also sends OnEnable.
            var component = (Component)Activator.CreateInstance(type, true);
            Components.Add(component);
            component.Attach(this);
            component.OnAttached();
            (component as MonoBehaviour)?.Send("Awake");
            return component;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (var c in Components)
                if (c is T t && c != null) return t;
            return null;
        }

        public Component GetComponent(Type type)
        {
            foreach (var c in Components)
                if (type.IsInstanceOfType(c) && c != null) return c;
            return null;
        }

        public T[] GetComponents<T>() where T : class
        {
            var list = new List<T>();
            foreach (var c in Components)
                if (c is T t && c != null) list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : null;
        }

        // Depth first, this object first, children in order.
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }

        public static GameObject Find(string name)
        {
            foreach (var go in All)
                if (go.name == name && go.activeInHierarchy) return go;
            return null;
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> list) where T : class
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (var c in go.Components)
                if (c is T t && c != null) list.Add(t);
            foreach (var child in go.transform.Children)
                Collect(child.gameObject, includeInactive, list);
        }

        internal override void OnDestroyed()
        {
            var own = transform;
            own.DetachFromParent();
            foreach (var child in own.Children.ToArray()) Destroy(child.gameObject);
            foreach (var c in Components.ToArray()) Destroy(c);
            All.Remove(this);
        }
    }

    public class Component : Object
    {
        private GameObject _gameObject;

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;
        public string tag { get => _gameObject.tag; set => _gameObject.tag = value; }

        public override string name
        {
            get => _gameObject?.name ?? "";
            set { if (_gameObject != null) _gameObject.name = value; }
        }

        internal void Attach(GameObject owner) => _gameObject = owner;

        // Called when added, before Awake; components that need others (a Graphic its RectTransform) add them here.
        internal virtual void OnAttached() { }

        public T GetComponent<T>() where T : class => _gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => _gameObject.GetComponent(type);
        public T[] GetComponents<T>() where T : class => _gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) where T : class => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class => _gameObject.GetComponentsInChildren<T>(includeInactive);

        internal override void OnDestroyed()
        {
            (this as MonoBehaviour)?.Send("OnDestroy");
            _gameObject?.Components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting it sends no OnEnable or OnDisable in this stub, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class Coroutine
    {
        internal Coroutine(IEnumerator routine) => Routine = routine;
        internal IEnumerator Routine { get; }
        internal bool Done;
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new();

        internal readonly List<Coroutine> Coroutines = new();
        internal bool Started;

        /// <summary>
        /// The routine is only queued here and makes no step yet, where Unity runs it up to its
        /// first yield inside StartCoroutine.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);
            Coroutines.Add(coroutine);
            return coroutine;
        }

        // Calls the named magic method, public or private, when the behaviour's class declares one.
        internal void Send(string message)
        {
            var type = GetType();
            MethodInfo method;
            lock (s_methods)
            {
                if (!s_methods.TryGetValue((type, message), out method))
                    s_methods[(type, message)] = method = type.GetMethod(message,
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            }
            method?.Invoke(this, null);
        }
    }
}
