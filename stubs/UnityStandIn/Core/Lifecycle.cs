// Stand-in for Unity's object lifecycle (not the engine): the registry of live objects, adding
// components (RequireComponent, DisallowMultipleComponent), Awake/OnEnable/OnDisable as objects
// become active or inactive, destruction (deferred and immediate), and the per-frame script
// passes (Start, FixedUpdate, Update, LateUpdate) in execution order.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Keeps the registry of live components in creation order, the scene roots and the list of
    /// behaviours that take frame messages, and sends every lifecycle message. Adding a component
    /// first applies DisallowMultipleComponent and RequireComponent, then creates and registers the
    /// component. While a batch is open, Refresh only queues behaviours, and the outermost EndBatch
    /// runs them sorted by execution order. RefreshNow calls Awake once the object is active, then
    /// OnEnable or OnDisable to match the enabled flag. Destroy requests wait in pending and timed
    /// lists until ProcessDestroys runs. Destroying a GameObject marks its whole subtree as
    /// destroying, sends OnDisable to each enabled behaviour and OnDestroy to each awoken one, and
    /// only then unregisters them. Destroyed components leave null holes, which are compacted once
    /// there are more than 256 of them and they fill over half the list. The frame passes re-sort
    /// the behaviour list only when it is marked dirty.
    /// </summary>
    internal static class Lifecycle
    {
        // Every live component in creation order (null where one was destroyed).
        static readonly List<Component> s_Components = new List<Component>();
        static int s_ComponentHoles;
        static readonly List<ScriptableObject> s_ScriptableObjects = new List<ScriptableObject>();

        // Root transforms of all scenes, in hierarchy order.
        internal static readonly List<Transform> Roots = new List<Transform>();

        // Behaviours with Start/Update/LateUpdate/FixedUpdate, sorted by execution order then age.
        static readonly List<Behaviour> s_Loop = new List<Behaviour>();
        static bool s_LoopDirty;

        // While a batch is open (scene build, Instantiate, new GameObject with types), Awake and
        // OnEnable wait; at its end they run for all queued behaviours in execution order.
        static int s_BatchDepth;
        static readonly List<Behaviour> s_Queue = new List<Behaviour>();

        static readonly List<Object> s_DestroyPending = new List<Object>();
        static readonly List<(Object obj, double at)> s_DestroyTimed = new List<(Object, double)>();

        // ---- registry ----

        internal static Component CreateComponent(GameObject go, Type type, bool callHook)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_GameObject = go;
            go.m_Components.Add(c);
            Register(c);
            if (callHook) ComponentAdded(c);
            return c;
        }

        static void Register(Component c)
        {
            c.m_RegistryIndex = s_Components.Count;
            s_Components.Add(c);
            if (c is Behaviour b && Messages.For(b.GetType()).InLoop)
            {
                s_Loop.Add(b);
                s_LoopDirty = true;
            }
        }

        static void Unregister(Component c)
        {
            if (c.m_RegistryIndex >= 0 && c.m_RegistryIndex < s_Components.Count && (object)s_Components[c.m_RegistryIndex] == c)
            {
                s_Components[c.m_RegistryIndex] = null;
                s_ComponentHoles++;
            }
            c.m_RegistryIndex = -1;
            if (c is Behaviour) s_LoopDirty = true;
            if (s_ComponentHoles > 256 && s_ComponentHoles > s_Components.Count / 2) CompactComponents();
        }

        static void CompactComponents()
        {
            s_Components.RemoveAll(c => (object)c == null);
            for (int i = 0; i < s_Components.Count; i++) s_Components[i].m_RegistryIndex = i;
            s_ComponentHoles = 0;
        }

        internal static void ComponentAdded(Component c)
        {
            try
            {
                c.OnComponentAdded();
            }
            catch (Exception e)
            {
                Debug.LogException(e, c);
            }
        }

        internal static void InitScriptableObject(ScriptableObject so)
        {
            s_ScriptableObjects.Add(so);
            Messages.Table table = Messages.For(so.GetType());
            Messages.Call(table.Awake, so);
            Messages.Call(table.OnEnable, so);
        }

        internal static void Find(Type type, bool firstOnly, Action<Object> add)
        {
            for (int i = 0; i < s_Components.Count; i++)
            {
                Component c = s_Components[i];
                if ((object)c == null || c.m_Destroyed || !type.IsInstanceOfType(c)) continue;
                GameObject g = c.m_GameObject;
                // Prefab templates are never active in the hierarchy.
                if (!g.activeInHierarchy) continue;
                add(c);
                if (firstOnly) return;
            }
        }

        internal static List<GameObject> Subtree(GameObject go)
        {
            var list = new List<GameObject>();
            CollectSubtree(go, list);
            return list;
        }

        static void CollectSubtree(GameObject go, List<GameObject> list)
        {
            list.Add(go);
            foreach (Transform child in go.m_Transform.m_Children) CollectSubtree(child.m_GameObject, list);
        }

        // ---- hierarchy ----

        internal static void Reparent(Transform t, Transform parent)
        {
            if ((object)t.m_Parent != null) t.m_Parent.m_Children.Remove(t);
            else Roots.Remove(t);
            t.m_Parent = parent;
            if ((object)parent != null) parent.m_Children.Add(t);
            else Roots.Add(t);
        }

        // Puts a RectTransform in place of the object's plain Transform.
        internal static RectTransform ReplaceTransform(GameObject go)
        {
            Transform old = go.m_Transform;
            var rt = (RectTransform)Activator.CreateInstance(typeof(RectTransform), true);
            rt.m_GameObject = go;
            rt.CopyFrom(old);
            rt.m_Parent = old.m_Parent;
            List<Transform> siblings = (object)old.m_Parent != null ? old.m_Parent.m_Children : Roots;
            int index = siblings.IndexOf(old);
            if (index >= 0) siblings[index] = rt;
            foreach (Transform child in old.m_Children)
            {
                child.m_Parent = rt;
                rt.m_Children.Add(child);
            }
            old.m_Children.Clear();
            go.m_Components[go.m_Components.IndexOf(old)] = rt;
            go.m_Transform = rt;
            // Same instance ID and registry place, so creation order is kept.
            rt.m_InstanceId = old.m_InstanceId;
            old.m_InstanceId = Object.NextInstanceId();
            rt.m_RegistryIndex = old.m_RegistryIndex;
            s_Components[old.m_RegistryIndex] = rt;
            old.m_RegistryIndex = -1;
            old.m_Destroyed = true;
            ComponentAdded(rt);
            return rt;
        }

        // ---- adding components ----

        internal static Component AddComponent(GameObject go, Type type)
        {
            if (go.m_Destroyed || type == null) return null;
            if (type == typeof(RectTransform))
                return go.m_Transform as RectTransform ?? ReplaceTransform(go);
            if (type == typeof(Transform)) return null;
            if (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
            {
                Debug.LogError("AddComponent: cannot add '" + type.Name + "' to " + go.name);
                return null;
            }
            if (type.IsDefined(typeof(DisallowMultipleComponent), true))
            {
                Type declaring = type;
                while (declaring.BaseType != null && declaring.BaseType.IsDefined(typeof(DisallowMultipleComponent), true))
                    declaring = declaring.BaseType;
                if ((object)ComponentQuery.First(go, declaring) != null)
                {
                    Debug.LogWarning("Can't add component '" + type.Name + "' to " + go.name + " because such a component is already added to the game object!");
                    return null;
                }
            }

            BeginBatch();
            try
            {
                foreach (RequireComponent rc in type.GetCustomAttributes<RequireComponent>(true))
                {
                    foreach (Type required in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                    {
                        if (required == null || (object)ComponentQuery.First(go, required) != null) continue;
                        if (required.IsAbstract) continue;
                        AddComponent(go, required);
                    }
                }
                Component c = CreateComponent(go, type, true);
                if (c is Behaviour b) Refresh(b);
                return c;
            }
            finally
            {
                EndBatch();
            }
        }

        // ---- activation ----

        internal static void BeginBatch() => s_BatchDepth++;

        internal static void EndBatch()
        {
            if (--s_BatchDepth > 0) return;
            s_BatchDepth = 0;
            while (s_Queue.Count > 0)
            {
                Behaviour[] items = s_Queue.ToArray();
                s_Queue.Clear();
                foreach (Behaviour b in items) b.m_QueuedForRefresh = false;
                // Stable: execution order first, then the order the behaviours were queued.
                foreach (Behaviour b in items.OrderBy(x => Messages.For(x.GetType()).Order))
                    RefreshNow(b);
            }
        }

        // Brings Awake/OnEnable/OnDisable of a behaviour in line with its enabled flag and its
        // object's activity (queued while a batch is open).
        internal static void Refresh(Behaviour b)
        {
            if (s_BatchDepth > 0)
            {
                if (!b.m_QueuedForRefresh)
                {
                    b.m_QueuedForRefresh = true;
                    s_Queue.Add(b);
                }
                return;
            }
            RefreshNow(b);
        }

        static void RefreshNow(Behaviour b)
        {
            if (b.m_Destroyed || b.m_Destroying) return;
            GameObject go = b.m_GameObject;
            Messages.Table table = Messages.For(b.GetType());
            bool active = go.activeInHierarchy;
            if (active && !b.m_Awoken)
            {
                b.m_Awoken = true;
                Messages.Call(table.Awake, b);
                if (b.m_Destroyed || b.m_Destroying) return;
                active = go.activeInHierarchy;
            }
            bool want = active && b.m_Enabled;
            if (want && !b.m_OnEnableCalled)
            {
                b.m_OnEnableCalled = true;
                Messages.Call(table.OnEnable, b);
            }
            else if (!want && b.m_OnEnableCalled)
            {
                b.m_OnEnableCalled = false;
                Messages.Call(table.OnDisable, b);
            }
        }

        // Called after an object's activeSelf or parent changed.
        internal static void HierarchyActiveChanged(GameObject go, bool wasActive)
        {
            if (go.m_Destroyed) return;
            bool now = go.activeInHierarchy;
            if (now != wasActive) Propagate(go, now);
        }

        static void Propagate(GameObject go, bool nowActive)
        {
            if (go.m_Destroyed) return;
            foreach (Component c in go.m_Components.ToArray())
            {
                if (c is Behaviour b) Refresh(b);
                if (!nowActive && c is MonoBehaviour mb) Coroutines.StopAll(mb);
            }
            foreach (Transform child in go.m_Transform.m_Children.ToArray())
                if (child.m_GameObject.m_ActiveSelf) Propagate(child.m_GameObject, nowActive);
        }

        // ---- destruction ----

        internal static void QueueDestroy(Object obj, float delay)
        {
            if (delay > 0f) s_DestroyTimed.Add((obj, Time.s_Time + delay));
            else if (!s_DestroyPending.Contains(obj)) s_DestroyPending.Add(obj);
        }

        // End of frame: carries out Destroy calls that are due.
        internal static void ProcessDestroys()
        {
            for (int i = 0; i < s_DestroyTimed.Count; i++)
            {
                if (Time.s_Time >= s_DestroyTimed[i].at - 1e-5)
                {
                    s_DestroyPending.Add(s_DestroyTimed[i].obj);
                    s_DestroyTimed.RemoveAt(i--);
                }
            }
            for (int round = 0; round < 16 && s_DestroyPending.Count > 0; round++)
            {
                Object[] items = s_DestroyPending.ToArray();
                s_DestroyPending.Clear();
                foreach (Object o in items) DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if ((object)obj == null || obj.m_Destroyed || obj.m_Destroying) return;
            switch (obj)
            {
                case GameObject go:
                    DestroyGameObject(go);
                    break;
                case Transform t:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead: " + t.name);
                    break;
                case Component c:
                    DestroyComponent(c);
                    break;
                case ScriptableObject so:
                    so.m_Destroying = true;
                    Messages.Table table = Messages.For(so.GetType());
                    Messages.Call(table.OnDisable, so);
                    Messages.Call(table.OnDestroy, so);
                    s_ScriptableObjects.Remove(so);
                    so.m_Destroyed = true;
                    break;
                default:
                    obj.m_Destroyed = true;
                    break;
            }
        }

        static void DestroyGameObject(GameObject go)
        {
            List<GameObject> all = Subtree(go);
            foreach (GameObject g in all)
            {
                g.m_Destroying = true;
                foreach (Component c in g.m_Components) c.m_Destroying = true;
            }
            // OnDisable for everything enabled, then OnDestroy for everything that woke up.
            foreach (GameObject g in all)
            {
                foreach (Component c in g.m_Components.ToArray())
                {
                    if (c is Behaviour b && b.m_OnEnableCalled)
                    {
                        b.m_OnEnableCalled = false;
                        Messages.Call(Messages.For(b.GetType()).OnDisable, b);
                    }
                    if (c is MonoBehaviour mb) Coroutines.StopAll(mb);
                }
            }
            foreach (GameObject g in all)
            {
                foreach (Component c in g.m_Components.ToArray())
                    if (c is Behaviour b && b.m_Awoken) Messages.Call(Messages.For(b.GetType()).OnDestroy, b);
            }
            foreach (GameObject g in all)
            {
                foreach (Component c in g.m_Components.ToArray())
                {
                    ComponentDestroyed(c);
                    Unregister(c);
                    c.m_Destroyed = true;
                }
            }
            Transform t = go.m_Transform;
            if ((object)t.m_Parent != null) t.m_Parent.m_Children.Remove(t);
            else Roots.Remove(t);
            foreach (GameObject g in all) g.m_Destroyed = true;
        }

        static void DestroyComponent(Component c)
        {
            c.m_Destroying = true;
            if (c is Behaviour b)
            {
                Messages.Table table = Messages.For(b.GetType());
                if (b.m_OnEnableCalled)
                {
                    b.m_OnEnableCalled = false;
                    Messages.Call(table.OnDisable, b);
                }
                if (b is MonoBehaviour mb) Coroutines.StopAll(mb);
                if (b.m_Awoken) Messages.Call(table.OnDestroy, b);
            }
            ComponentDestroyed(c);
            c.m_GameObject.m_Components.Remove(c);
            Unregister(c);
            c.m_Destroyed = true;
        }

        static void ComponentDestroyed(Component c)
        {
            try
            {
                c.OnComponentDestroyed();
            }
            catch (Exception e)
            {
                Debug.LogException(e, c);
            }
        }

        // ---- frame passes ----

        static Behaviour[] Snapshot()
        {
            if (s_LoopDirty)
            {
                s_Loop.RemoveAll(b => b.m_Destroyed);
                s_Loop.Sort((a, b) =>
                {
                    int oa = Messages.For(a.GetType()).Order, ob = Messages.For(b.GetType()).Order;
                    return oa != ob ? oa.CompareTo(ob) : a.m_InstanceId.CompareTo(b.m_InstanceId);
                });
                s_LoopDirty = false;
            }
            return s_Loop.ToArray();
        }

        // Start for every enabled behaviour that has not started yet.
        internal static void RunStarts()
        {
            foreach (Behaviour b in Snapshot())
            {
                if (b.m_Started || b.m_Destroyed || !b.m_OnEnableCalled) continue;
                b.m_Started = true;
                object result = Messages.Call(Messages.For(b.GetType()).Start, b);
                if (result is System.Collections.IEnumerator routine && b is MonoBehaviour mb && !mb.m_Destroyed && mb.m_GameObject.activeInHierarchy)
                    mb.StartCoroutine(routine);
            }
        }

        internal enum Pass
        {
            FixedUpdate,
            Update,
            LateUpdate
        }

        internal static void Run(Pass pass)
        {
            foreach (Behaviour b in Snapshot())
            {
                if (!b.m_Started || b.m_Destroyed || !b.m_OnEnableCalled) continue;
                Messages.Table table = Messages.For(b.GetType());
                MethodInfo m = pass == Pass.Update ? table.Update : pass == Pass.LateUpdate ? table.LateUpdate : table.FixedUpdate;
                if (m != null) Messages.Call(m, b);
            }
        }

        // OnApplicationQuit for every behaviour that woke up.
        internal static void SendApplicationQuit()
        {
            foreach (Component c in s_Components.ToArray())
            {
                if (c is Behaviour b && !b.m_Destroyed && b.m_Awoken)
                    Messages.Call(Messages.For(b.GetType()).OnApplicationQuit, b);
            }
        }

        // Destroys every scene object (and ScriptableObject) now, with OnDisable/OnDestroy.
        internal static void DestroyAll()
        {
            foreach (Transform root in Roots.ToArray())
                if (!root.m_Destroyed) DestroyNow(root.m_GameObject);
            foreach (ScriptableObject so in s_ScriptableObjects.ToArray()) DestroyNow(so);
        }

        internal static void ResetAll()
        {
            s_BatchDepth = 0;
            s_Queue.Clear();
            DestroyAll();
            s_Components.Clear();
            s_ComponentHoles = 0;
            s_ScriptableObjects.Clear();
            Roots.Clear();
            s_Loop.Clear();
            s_LoopDirty = false;
            s_DestroyPending.Clear();
            s_DestroyTimed.Clear();
        }
    }
}
