// Stand-in for Unity's GameObject and Component: components, active state, component lookups.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool isDying;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, false) { }

        /// A RectTransform among the types replaces the Transform.
        public GameObject(string name, params Type[] components) : this(name, Array.IndexOf(components, typeof(RectTransform)) >= 0)
        {
            foreach (Type t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        internal GameObject(string name, bool rect)
        {
            this.name = name;
            transform = (Transform)Attach(rect ? new RectTransform() : new Transform());
        }

        public Transform transform { get; }
        /// <summary>
        /// Any int is accepted here, unlike Unity, which logs an error and keeps the old layer when
        /// the value is outside 0 to 31.
        /// </summary>
        public int layer { get; set; }
        public bool activeSelf { get; internal set; } = true;

        public bool activeInHierarchy =>
            activeSelf && !isDying && !wasDestroyed && (transform.parentT is null || transform.parentT.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            activeSelf = value;
            RefreshTree();
        }

        /// This object and every descendant, parents first.
        internal List<GameObject> Tree(List<GameObject> into = null)
        {
            into ??= new List<GameObject>();
            into.Add(this);
            foreach (Transform child in transform.children) child.gameObject.Tree(into);
            return into;
        }

        /// Brings every behaviour below here in line with its active/enabled state (Awake, OnEnable, OnDisable).
        internal void RefreshTree()
        {
            foreach (GameObject go in Tree())
                foreach (Component c in go.components.ToArray())
                    if (c is Behaviour b) b.Refresh();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type required in new[] { r.m_Type0, r.m_Type1, r.m_Type2 })
                    if (required != null && GetComponent(required) is null) AddComponent(required);
            Component c = Attach((Component)Activator.CreateInstance(type, true));
            (c as Behaviour)?.Refresh();
            return c;
        }

        internal Component Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour m) EngineLoop.Add(m);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
                if (c is T t) return t;
            return default;
        }

        public Component GetComponent(Type type) => components.Find(type.IsInstanceOfType);

        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;

        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            foreach (Component c in components)
                if (c is T t) found.Add(t);
            return found.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] found = GetComponentsInChildren<T>(includeInactive);
            return found.Length > 0 ? found[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            foreach (GameObject go in Tree())
                if (includeInactive || go.activeInHierarchy)
                    foreach (Component c in go.components)
                        if (c is T t) found.Add(t);
            return found.ToArray();
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t is object; t = t.parentT)
                if ((includeInactive || t.gameObject.activeInHierarchy) && t.gameObject.GetComponent<T>() is T found) return found;
            return default;
        }

        internal override void Kill()
        {
            // Unity order: the whole hierarchy is deactivated (OnDisable), then OnDestroy runs, then it is gone.
            isDying = true;
            List<GameObject> tree = Tree();
            RefreshTree();
            foreach (GameObject go in tree)
                foreach (Component c in go.components.ToArray())
                    if (c is MonoBehaviour m) m.SendDestroy();
            transform.parentT?.children.Remove(transform);
            foreach (GameObject go in tree)
            {
                foreach (Component c in go.components) c.MarkDestroyed();
                go.MarkDestroyed();
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);

        internal override void Kill()
        {
            // Destroying a Transform silently does nothing in this stub; Unity also refuses, but
            // logs an error saying to destroy the GameObject instead.
            if (this is Transform) return;
            if (this is Behaviour b) b.Shutdown();
            gameObject?.components.Remove(this);
            MarkDestroyed();
        }
    }
}
