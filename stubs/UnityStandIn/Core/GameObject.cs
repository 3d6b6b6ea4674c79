// Stand-in for Unity's GameObject API (not the engine): components, activation down the
// hierarchy, layers and primitives. Awake/OnEnable/OnDisable are run through Lifecycle.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Keeps each object's transform, its component list and its activity flags, and hands
    /// component creation, activation changes and searches to Lifecycle and ComponentQuery. The
    /// constructor creates the Transform first and adds it as a scene root. The overload that takes
    /// types opens a batch, so the Awake and OnEnable calls of the added behaviours run together
    /// when the batch ends. activeInHierarchy walks up through the parents and is false under any
    /// inactive ancestor or a prefab root. SetActive reads the old activity first, so Lifecycle
    /// sends messages only when that activity changed.
    /// </summary>
    public sealed class GameObject : Object
    {
        internal Transform m_Transform;
        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true;
        internal bool m_DontDestroyOnLoad;
        // Root of a prefab template: never active in the scene, only cloned.
        internal bool m_IsPrefab;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            m_Transform = (Transform)Lifecycle.CreateComponent(this, typeof(Transform), true);
            Lifecycle.Roots.Add(m_Transform);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            Lifecycle.BeginBatch();
            try
            {
                foreach (Type t in components) AddComponent(t);
            }
            finally
            {
                Lifecycle.EndBatch();
            }
        }

        public Transform transform => m_Transform;

        public GameObject gameObject => this;

        /// <summary>
        /// Any int is stored here without a range check, whereas Unity's setter rejects layers
        /// outside 0 to 31 with an error.
        /// </summary>
        public int layer { get; set; }

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_Transform; (object)t != null; t = t.m_Parent)
                {
                    GameObject g = t.m_GameObject;
                    if (!g.m_ActiveSelf) return false;
                    if ((object)t.m_Parent == null && g.m_IsPrefab) return false;
                }
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value || m_Destroyed) return;
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            Lifecycle.HierarchyActiveChanged(this, was);
        }

        // ---- components ----

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType) => Lifecycle.AddComponent(this, componentType);

        public T GetComponent<T>() => (T)(object)ComponentQuery.First(this, typeof(T));

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            ComponentQuery.All(this, typeof(T), c => list.Add((T)(object)c));
            return list.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
            => (T)(object)ComponentQuery.InChildren(this, typeof(T), includeInactive);

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            ComponentQuery.AllInChildren(this, typeof(T), includeInactive, c => list.Add((T)(object)c));
            return list.ToArray();
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
            => (T)(object)ComponentQuery.InParent(this, typeof(T), includeInactive);

        // ---- primitives ----

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            Mesh mesh = Mesh.Primitive(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere:
                    go.AddComponent<SphereCollider>();
                    break;
                case PrimitiveType.Capsule:
                case PrimitiveType.Cylinder:
                    go.AddComponent<CapsuleCollider>();
                    break;
                case PrimitiveType.Cube:
                    go.AddComponent<BoxCollider>();
                    break;
                default:
                    go.AddComponent<MeshCollider>().sharedMesh = mesh;
                    break;
            }
            return go;
        }
    }
}
