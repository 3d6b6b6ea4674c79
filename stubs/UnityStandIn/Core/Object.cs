// Stand-in for Unity's core object API (not the engine): UnityEngine.Object with Unity's null
// semantics (a destroyed object equals null), Destroy deferred to the end of the frame,
// Instantiate and FindObjectsByType over a registry of live objects.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1
    }

    public class Object
    {
        static int s_NextInstanceId;

        internal int m_InstanceId;
        // Set once the object is really gone (end of frame for Destroy); it then equals null.
        internal bool m_Destroyed;
        // Set while OnDisable/OnDestroy of a destruction run, so it is not destroyed twice.
        internal bool m_Destroying;
        string m_Name = "";

        public Object()
        {
            m_InstanceId = ++s_NextInstanceId;
        }

        internal static int NextInstanceId() => ++s_NextInstanceId;

        public string name
        {
            get { return this is Component c && (object)c.m_GameObject != null ? c.m_GameObject.name : m_Name; }
            set
            {
                if (this is Component c && (object)c.m_GameObject != null) c.m_GameObject.name = value;
                else m_Name = value ?? "";
            }
        }

        public HideFlags hideFlags { get; set; }

        public override string ToString()
        {
            return m_Destroyed ? "null" : name + " (" + GetType().FullName + ")";
        }

        /// <summary>
        /// Equals compares references only, so a destroyed object is not Equals(null) in this stub,
        /// unlike Unity, where Equals follows the same null rule as ==.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => m_InstanceId;

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = (object)x == null || x.m_Destroyed;
            bool yNull = (object)y == null || y.m_Destroyed;
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object o) => (object)o != null && !o.m_Destroyed;

        // ---- destruction ----

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if ((object)obj == null || obj.m_Destroyed) return;
            Lifecycle.QueueDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if ((object)obj == null || obj.m_Destroyed) return;
            Lifecycle.DestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if ((object)go == null) return;
            go.transform.root.gameObject.m_DontDestroyOnLoad = true;
        }

        // ---- cloning ----

        public static T Instantiate<T>(T original) where T : Object
        {
            return (T)Cloning.Instantiate(original, Cloning.Placement.Original, null, default, default);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            return (T)Cloning.Instantiate(original, Cloning.Placement.LocalUnderParent, parent, default, default);
        }

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            var placement = instantiateInWorldSpace ? Cloning.Placement.WorldUnderParent : Cloning.Placement.LocalUnderParent;
            return (T)Cloning.Instantiate(original, placement, parent, default, default);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return (T)Cloning.Instantiate(original, Cloning.Placement.At, null, position, rotation);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return (T)Cloning.Instantiate(original, Cloning.Placement.At, parent, position, rotation);
        }

        // Used by Cloning for objects that are neither scene objects nor ScriptableObjects.
        internal Object ShallowCopy()
        {
            var copy = (Object)MemberwiseClone();
            copy.m_InstanceId = NextInstanceId();
            copy.m_Destroyed = false;
            copy.m_Destroying = false;
            return copy;
        }

        // ---- finding ----

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode)
        {
            // sortMode is ignored here: the result always comes in registry order, while Unity
            // sorts by instance ID only when InstanceID is asked.
            var result = new List<T>();
            Lifecycle.Find(typeof(T), false, o => result.Add((T)(object)o));
            // The registry is kept in creation order, which is also instance-ID order.
            return result.ToArray();
        }

        public static T FindFirstObjectByType<T>()
        {
            T found = default;
            Lifecycle.Find(typeof(T), true, o => found = (T)(object)o);
            return found;
        }
    }
}
