// Stand-in for UnityEngine's Object, GameObject, Component, Behaviour and MonoBehaviour: a live
// object registry, Unity's null rules for destroyed objects, active state and component lookup.
// Destroy is immediate; no Awake/OnEnable/OnDisable messages are sent (the host calls them).
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    public class Object : Il2CppObjectBase
    {
        static int _nextId;
        internal static readonly SortedDictionary<int, Object> Live = new();
        readonly int _id;
        string _name = "";
        internal bool destroyed;

        public Object() { _id = ++_nextId; Live.Add(_id, this); }
        public virtual string name { get => _name; set => _name = value ?? ""; }
        public int GetInstanceID() => _id;
        public override int GetHashCode() => _id;
        public override bool Equals(object other) => other is Object o ? this == o : other is null && !this;

        // A destroyed object compares equal to null and tests false, like Unity's.
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) { bool an = !a, bn = !b; return an || bn ? an && bn : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object obj) { if (obj) obj.OnDestroyed(); }
        internal virtual void OnDestroyed() { destroyed = true; Live.Remove(_id); }

        // Only GameObjects are unloaded with a scene, so this marks the object's GameObject.
        public static void DontDestroyOnLoad(Object target)
        {
            if (target is GameObject go) go.persistent = true;
            else if (target is Component c && c.gameObject) c.gameObject.persistent = true;
        }

        /// <summary>
        /// Any live object that is not a Component passes, so inactive GameObjects are found too;
        /// Unity's FindObjectOfType and FindObjectsOfType leave out inactive GameObjects.
        /// </summary>
        static bool Findable(Object o) => o && (o is not Component c || c.gameObject && c.gameObject.activeInHierarchy);
        public static T FindObjectOfType<T>() where T : Object { foreach (var o in Live.Values) if (o is T t && Findable(o)) return t; return null; }
        public static T[] FindObjectsOfType<T>() where T : Object => Live.Values.OfType<T>().Where(Findable).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        internal bool persistent, dying;
        bool _active = true;
        public Transform transform { get; }
        /// <summary>
        /// Any int is kept here; Unity accepts only layers 0 to 31 and logs an error for any other
        /// value.
        /// </summary>
        public int layer { get; set; }
        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
        }
        public bool activeInHierarchy => _active && !destroyed && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            c.Added();
            return c;
        }
        public T GetComponent<T>() where T : class { foreach (var c in components) if (c is T t && c) return t; return null; }
        public T[] GetComponents<T>() where T : class => components.Where(c => c).OfType<T>().ToArray();
        public T GetComponentInParent<T>(bool includeInactive = false) where T : class
        {
            for (var t = transform; t; t = t.parent)
                if ((includeInactive || t.gameObject.activeInHierarchy) && t.gameObject.GetComponent<T>() is T found) return found;
            return null;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class
        {
            var found = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) return;
                found.AddRange(t.gameObject.GetComponents<T>());
                foreach (var child in t.children) Walk(child);
            }
            Walk(transform);
            return found.ToArray();
        }

        internal override void OnDestroyed()
        {
            if (dying) return;
            dying = true;
            foreach (var child in transform.children.ToArray()) Destroy(child.gameObject);
            var all = components.ToArray();
            for (var i = all.Length - 1; i >= 0; i--) Destroy(all[i]);
            base.OnDestroyed();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject ? gameObject.name : base.name; set { if (gameObject) gameObject.name = value; else base.name = value; } }
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>(bool includeInactive = false) where T : class => gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class => gameObject.GetComponentsInChildren<T>(includeInactive);
        internal virtual void Added() { }
        internal virtual void Removed() { }
        // A Transform goes only with its GameObject.
        internal override void OnDestroyed()
        {
            if (this is Transform && !gameObject.dying) return;
            Removed();
            gameObject?.components.Remove(this);
            base.OnDestroyed();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    // Host-facing scene control (no Unity counterpart).
    public static class SceneState
    {
        public static IEnumerable<GameObject> GameObjects => Live.Values.OfType<GameObject>().ToArray();
        public static IEnumerable<GameObject> Roots => GameObjects.Where(g => g.transform.parent is null);
        static SortedDictionary<int, Object> Live => Object.Live;
        // Destroys every root GameObject not marked with DontDestroyOnLoad, as a scene change does.
        public static void UnloadScene() { foreach (var g in Roots.ToArray()) if (!g.persistent) Object.Destroy(g); }
        // Destroys everything (persistent objects and assets too), then resets Time and Random's seed.
        public static void Reset()
        {
            foreach (var g in Roots.ToArray()) Object.Destroy(g);
            foreach (var o in Live.Values.ToArray()) Object.Destroy(o);
            Time.Reset();
            Random.InitState(0);
        }
    }
}
