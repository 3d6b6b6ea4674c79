// Stand-in for Unity's Instantiate (not the engine): clones a GameObject hierarchy with all its
// components, copying what Unity would serialize (public and [SerializeField] instance fields
// that are not readonly or [NonSerialized], of serializable types, base classes included) and
// pointing references into the source hierarchy at their clones. [Serializable] classes, arrays
// and List<T> are copied by value; other assets (ScriptableObjects, materials ...) are shared.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloning
    {
        internal enum Placement
        {
            Original,
            LocalUnderParent,
            WorldUnderParent,
            At
        }

        const int MaxDepth = 10;

        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();

        internal static Object Instantiate(Object original, Placement placement, Transform parent, Vector3 position, Quaternion rotation)
        {
            if ((object)original == null || original.m_Destroyed)
                throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject || original is Component)
                return CloneSceneObject(original, placement, parent, position, rotation);
            if (original is ScriptableObject so)
                return CloneScriptableObject(so);
            Object copy = original.ShallowCopy();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        static Object CloneScriptableObject(ScriptableObject original)
        {
            var copy = (ScriptableObject)Activator.CreateInstance(original.GetType(), true);
            CopyFields(original, copy, new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance), 0);
            copy.name = original.name + "(Clone)";
            Lifecycle.InitScriptableObject(copy);
            return copy;
        }

        static Object CloneSceneObject(Object original, Placement placement, Transform parent, Vector3 position, Quaternion rotation)
        {
            GameObject srcRoot = original as GameObject ?? ((Component)original).m_GameObject;
            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component src, Component dst)>();
            if ((object)parent != null && parent.m_Destroyed) parent = null;

            Lifecycle.BeginBatch();
            try
            {
                GameObject root = CloneTree(srcRoot, null, map, pairs);
                root.name = srcRoot.name + "(Clone)";

                foreach ((Component src, Component dst) in pairs)
                    CopyFields(src, dst, map, 0);
                foreach ((Component src, Component dst) in pairs)
                    Lifecycle.ComponentAdded(dst);

                Transform st = srcRoot.m_Transform;
                Transform rt = root.m_Transform;
                switch (placement)
                {
                    case Placement.Original:
                        rt.SetPositionAndRotation(st.position, st.rotation);
                        break;
                    case Placement.LocalUnderParent:
                        if ((object)parent != null) Lifecycle.Reparent(rt, parent);
                        break;
                    case Placement.WorldUnderParent:
                        rt.SetPositionAndRotation(st.position, st.rotation);
                        rt.m_LocalScale = st.lossyScale;
                        rt.SetParent(parent, true);
                        break;
                    case Placement.At:
                        if ((object)parent != null) Lifecycle.Reparent(rt, parent);
                        rt.SetPositionAndRotation(position, rotation);
                        break;
                }

                foreach ((Component src, Component dst) in pairs)
                    if (dst is Behaviour b) Lifecycle.Refresh(b);
                return original is GameObject ? root : map[original];
            }
            finally
            {
                Lifecycle.EndBatch();
            }
        }

        static GameObject CloneTree(GameObject src, GameObject parentClone, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(src.name);
            go.m_ActiveSelf = src.m_ActiveSelf;
            go.layer = src.layer;
            map[src] = go;

            Transform s = src.m_Transform;
            if (s is RectTransform srt)
            {
                RectTransform drt = Lifecycle.ReplaceTransform(go);
                drt.CopyRectFrom(srt);
            }
            Transform d = go.m_Transform;
            d.m_LocalPosition = s.m_LocalPosition;
            d.m_LocalRotation = s.m_LocalRotation;
            d.m_LocalScale = s.m_LocalScale;
            map[s] = d;
            if ((object)parentClone != null) Lifecycle.Reparent(d, parentClone.m_Transform);

            foreach (Component c in src.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                Component copy = Lifecycle.CreateComponent(go, c.GetType(), false);
                if (c is Behaviour sb) ((Behaviour)copy).m_Enabled = sb.m_Enabled;
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (Transform child in s.m_Children)
                if (!child.m_Destroyed) CloneTree(child.m_GameObject, go, map, pairs);
            return go;
        }

        // ---- serialized fields ----

        static FieldInfo[] SerializedFields(Type type)
        {
            lock (s_Fields)
            {
                if (s_Fields.TryGetValue(type, out FieldInfo[] fields)) return fields;
                var list = new List<FieldInfo>();
                for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsInitOnly || f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                        if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) continue;
                        list.Add(f);
                    }
                }
                fields = list.ToArray();
                s_Fields[type] = fields;
                return fields;
            }
        }

        static void CopyFields(object src, object dst, Dictionary<Object, Object> map, int depth)
        {
            foreach (FieldInfo f in SerializedFields(src.GetType()))
            {
                if (TryClone(f.GetValue(src), f.FieldType, map, depth, out object value))
                    f.SetValue(dst, value);
            }
        }

        // The value as Unity's serializer would reproduce it; false for types it does not keep.
        static bool TryClone(object value, Type type, Dictionary<Object, Object> map, int depth, out object result)
        {
            result = null;
            if (type.IsPrimitive || type.IsEnum || type == typeof(string))
            {
                result = value;
                return true;
            }
            if (typeof(Object).IsAssignableFrom(type))
            {
                var o = (Object)value;
                result = (object)o != null && map.TryGetValue(o, out Object mapped) ? mapped : o;
                return true;
            }
            if (type.IsValueType)
            {
                // A fresh box: fields inside it are remapped in place.
                result = value;
                if (value != null && type.IsDefined(typeof(SerializableAttribute), false) && !IsSystemType(type) && depth < MaxDepth)
                    CopyFields(value, value, map, depth + 1);
                return true;
            }
            if (type.IsArray)
            {
                Type element = type.GetElementType();
                if (type.GetArrayRank() != 1 || !IsSerializable(element)) return false;
                // A null array stays null in the clone, whereas Unity's serializer has no null for
                // arrays, so its copy gets an empty one.
                if (value == null || depth >= MaxDepth) return true;
                var src = (Array)value;
                Array copy = Array.CreateInstance(element, src.Length);
                for (int i = 0; i < src.Length; i++)
                    if (TryClone(src.GetValue(i), element, map, depth + 1, out object v)) copy.SetValue(v, i);
                result = copy;
                return true;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type element = type.GetGenericArguments()[0];
                if (!IsSerializable(element)) return false;
                // A null List likewise stays null here, where Unity's copy gets an empty List.
                if (value == null || depth >= MaxDepth) return true;
                var src = (IList)value;
                var copy = (IList)Activator.CreateInstance(type, src.Count);
                foreach (object item in src)
                    copy.Add(TryClone(item, element, map, depth + 1, out object v) ? v : null);
                result = copy;
                return true;
            }
            if (!IsSerializable(type)) return false;
            // A null [Serializable] class value stays null here; Unity's serializer has no null
            // for such fields, so its copy gets a new instance with default field values.
            if (value == null || depth >= MaxDepth) return true;
            // The clone takes the value's runtime type; Unity's serializer, without
            // [SerializeReference], keeps only the declared field type, so a derived-class value
            // comes back as the base class there.
            object clone = CreateInstance(value.GetType());
            CopyFields(value, clone, map, depth + 1);
            result = clone;
            return true;
        }

        static bool IsSerializable(Type type)
        {
            // Every struct counts as serializable here and its value is kept in the clone; Unity's
            // serializer keeps only [Serializable] structs and its own built-in types such as
            // Vector3, so other structs are not copied there.
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type.IsValueType) return true;
            if (typeof(Object).IsAssignableFrom(type)) return true;
            if (type.IsArray || type.IsInterface || type.IsAbstract || typeof(Delegate).IsAssignableFrom(type)) return false;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return false;
            return type.IsClass && type.IsDefined(typeof(SerializableAttribute), false) && !IsSystemType(type);
        }

        static bool IsSystemType(Type type) => type.Assembly == typeof(object).Assembly;

        static object CreateInstance(Type type)
        {
            try
            {
                return Activator.CreateInstance(type, true);
            }
            catch (MissingMethodException)
            {
                return RuntimeHelpers.GetUninitializedObject(type);
            }
        }
    }
}
