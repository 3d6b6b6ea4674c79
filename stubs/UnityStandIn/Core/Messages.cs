// Stand-in for Unity's script messages (not the engine): Awake, Start, Update ... are found by
// name on each script type (public or private, also in base classes), cached per type, and
// called with exceptions logged as Unity does. Also the component lookups of GameObject.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Messages
    {
        internal sealed class Table
        {
            /// <summary>
            /// Only these nine messages are ever found and called in this stub, while Unity also
            /// sends others such as OnValidate, OnTransformParentChanged or OnApplicationPause.
            /// </summary>
            public MethodInfo Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnDisable, OnDestroy, OnApplicationQuit;
            public int Order;

            public bool InLoop => Start != null || Update != null || LateUpdate != null || FixedUpdate != null;
        }

        const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        static readonly Dictionary<Type, Table> s_Tables = new Dictionary<Type, Table>();

        internal static Table For(Type type)
        {
            lock (s_Tables)
            {
                if (s_Tables.TryGetValue(type, out Table table)) return table;
                table = new Table
                {
                    Awake = Find(type, "Awake"),
                    OnEnable = Find(type, "OnEnable"),
                    Start = Find(type, "Start"),
                    Update = Find(type, "Update"),
                    LateUpdate = Find(type, "LateUpdate"),
                    FixedUpdate = Find(type, "FixedUpdate"),
                    OnDisable = Find(type, "OnDisable"),
                    OnDestroy = Find(type, "OnDestroy"),
                    OnApplicationQuit = Find(type, "OnApplicationQuit"),
                    Order = type.GetCustomAttribute<DefaultExecutionOrder>(false)?.order ?? 0
                };
                s_Tables[type] = table;
                return table;
            }
        }

        // The most derived parameterless instance method of that name, stopping at Object.
        static MethodInfo Find(Type type, string name)
        {
            for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, Declared, null, Type.EmptyTypes, null);
                if (m != null && !m.IsAbstract && !m.ContainsGenericParameters) return m;
            }
            return null;
        }

        // Calls a message; an exception is logged and the caller goes on.
        internal static object Call(MethodInfo method, object target)
        {
            if (method == null) return null;
            try
            {
                return method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
            }
            catch (Exception e)
            {
                Debug.LogException(e, target as Object);
                return null;
            }
        }
    }

    internal static class ComponentQuery
    {
        internal static Component First(GameObject go, Type type)
        {
            foreach (Component c in go.m_Components)
                if (!c.m_Destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }

        internal static void All(GameObject go, Type type, Action<Component> add)
        {
            foreach (Component c in go.m_Components)
                if (!c.m_Destroyed && type.IsInstanceOfType(c)) add(c);
        }

        // Depth first: the object itself (always searched, as Unity's docs say), then each
        // child's subtree in order. Without includeInactive, inactive children are skipped.
        internal static Component InChildren(GameObject go, Type type, bool includeInactive)
        {
            Component c = First(go, type);
            if ((object)c != null) return c;
            foreach (Transform child in go.m_Transform.m_Children)
            {
                GameObject g = child.m_GameObject;
                if (!includeInactive && !g.m_ActiveSelf) continue;
                c = InChildren(g, type, includeInactive);
                if ((object)c != null) return c;
            }
            return null;
        }

        internal static void AllInChildren(GameObject go, Type type, bool includeInactive, Action<Component> add)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            AllInSubtree(go, type, includeInactive, add);
        }

        static void AllInSubtree(GameObject go, Type type, bool includeInactive, Action<Component> add)
        {
            All(go, type, add);
            foreach (Transform child in go.m_Transform.m_Children)
            {
                GameObject g = child.m_GameObject;
                if (!includeInactive && !g.m_ActiveSelf) continue;
                AllInSubtree(g, type, includeInactive, add);
            }
        }

        internal static Component InParent(GameObject go, Type type, bool includeInactive)
        {
            for (Transform t = go.m_Transform; (object)t != null; t = t.m_Parent)
            {
                GameObject g = t.m_GameObject;
                if (!includeInactive && !g.activeInHierarchy) continue;
                Component c = First(g, type);
                if ((object)c != null) return c;
            }
            return null;
        }
    }
}
