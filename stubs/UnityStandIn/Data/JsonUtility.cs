// Stand-in for Unity's JSON serialization API (not the engine): JsonUtility over the fields Unity
// would serialize (public or [SerializeField], not [NonSerialized]) of [Serializable] types.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        const int MaxDepth = 10;

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var options = new JsonWriterOptions
            {
                Indented = prettyPrint,
                IndentSize = 4,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                SkipValidation = true
            };
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream, options))
            {
                WriteObject(writer, obj, 0);
            }
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (string.IsNullOrWhiteSpace(json)) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (typeof(Object).IsAssignableFrom(type))
            {
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            }
            object target = Activator.CreateInstance(type, true);
            using (JsonDocument doc = Parse(json))
            {
                FillObject(target, doc.RootElement, false, 0);
            }
            return target;
        }

        // Fills an existing object (also a MonoBehaviour or ScriptableObject); used by Resources.
        internal static void Overwrite(string json, object target, bool assets)
        {
            using (JsonDocument doc = Parse(json))
            {
                FillObject(target, doc.RootElement, assets, 0);
            }
        }

        static JsonDocument Parse(string json)
        {
            try
            {
                JsonDocument doc = JsonDocument.Parse(json, new JsonDocumentOptions
                {
                    AllowTrailingCommas = true,
                    CommentHandling = JsonCommentHandling.Skip
                });
                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                {
                    doc.Dispose();
                    throw new ArgumentException("JSON must represent an object type.");
                }
                return doc;
            }
            catch (JsonException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }

        // ----- which fields Unity would serialize -----

        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();

        internal static FieldInfo[] SerializedFields(Type type)
        {
            lock (s_Fields)
            {
                if (s_Fields.TryGetValue(type, out FieldInfo[] cached)) return cached;
                // Base classes first; the stand-in's own engine classes (Object, MonoBehaviour ...) contribute nothing.
                var chain = new List<Type>();
                for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                {
                    if (typeof(Object).IsAssignableFrom(t) && IsEngineType(t)) break;
                    chain.Insert(0, t);
                }
                var list = new List<FieldInfo>();
                foreach (Type t in chain)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsDefined(typeof(NonSerializedAttribute), false) || f.IsInitOnly || f.IsLiteral) continue;
                        if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), true)) continue;
                        if (!IsSerializableType(f.FieldType, true)) continue;
                        list.Add(f);
                    }
                }
                FieldInfo[] result = list.ToArray();
                s_Fields[type] = result;
                return result;
            }
        }

        static bool IsEngineType(Type t)
        {
            string ns = t.Namespace ?? "";
            return ns == "UnityEngine" || ns.StartsWith("UnityEngine.", StringComparison.Ordinal) || ns.StartsWith("Unity.", StringComparison.Ordinal);
        }

        static bool IsSerializableType(Type t, bool allowCollections)
        {
            if (t.IsPrimitive || t == typeof(string) || t.IsEnum) return t != typeof(IntPtr) && t != typeof(UIntPtr);
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (allowCollections)
            {
                Type element = ElementType(t);
                if (element != null) return IsSerializableType(element, false);
            }
            if (t.IsArray || t.IsAbstract || t.IsInterface || t.IsPointer || typeof(Delegate).IsAssignableFrom(t)) return false;
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return false;
            return t.IsDefined(typeof(SerializableAttribute), false) && (t.IsValueType || t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null);
        }

        static Type ElementType(Type t)
        {
            if (t.IsArray) return t.GetArrayRank() == 1 ? t.GetElementType() : null;
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return t.GetGenericArguments()[0];
            return null;
        }

        // ----- writing -----

        static void WriteObject(Utf8JsonWriter w, object obj, int depth)
        {
            w.WriteStartObject();
            foreach (FieldInfo f in SerializedFields(obj.GetType()))
            {
                // Fields of a UnityEngine.Object type, and arrays or lists of one, are left out of
                // the JSON in this stub, unlike Unity, which writes each such reference as an
                // object holding its instance ID.
                if (typeof(Object).IsAssignableFrom(f.FieldType)) continue;
                Type element = ElementType(f.FieldType);
                if (element != null && typeof(Object).IsAssignableFrom(element)) continue;
                if (depth >= MaxDepth && !IsLeaf(f.FieldType)) continue;
                w.WritePropertyName(f.Name);
                WriteValue(w, f.FieldType, f.GetValue(obj), depth);
            }
            w.WriteEndObject();
        }

        static bool IsLeaf(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string);

        static void WriteValue(Utf8JsonWriter w, Type type, object value, int depth)
        {
            if (type == typeof(string))
            {
                w.WriteStringValue((string)value ?? "");
            }
            else if (type == typeof(bool))
            {
                w.WriteBooleanValue((bool)value);
            }
            else if (type == typeof(float))
            {
                float f = (float)value;
                if (float.IsFinite(f)) w.WriteNumberValue(f);
                else w.WriteStringValue(f.ToString(CultureInfo.InvariantCulture));
            }
            else if (type == typeof(double))
            {
                double d = (double)value;
                if (double.IsFinite(d)) w.WriteNumberValue(d);
                else w.WriteStringValue(d.ToString(CultureInfo.InvariantCulture));
            }
            else if (type.IsEnum)
            {
                w.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
            }
            else if (type == typeof(ulong))
            {
                w.WriteNumberValue((ulong)value);
            }
            else if (type == typeof(char))
            {
                w.WriteNumberValue((int)(char)value);
            }
            else if (type.IsPrimitive)
            {
                w.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture));
            }
            else if (ElementType(type) != null)
            {
                Type element = ElementType(type);
                w.WriteStartArray();
                if (value != null)
                {
                    foreach (object item in (IEnumerable)value) WriteValue(w, element, item, depth + 1);
                }
                w.WriteEndArray();
            }
            else
            {
                // A missing nested object is written with its default values, as Unity does.
                WriteObject(w, value ?? Activator.CreateInstance(type, true), depth + 1);
            }
        }

        // ----- reading -----

        static void FillObject(object target, JsonElement json, bool assets, int depth)
        {
            foreach (FieldInfo f in SerializedFields(target.GetType()))
            {
                if (!json.TryGetProperty(f.Name, out JsonElement value)) continue;
                object current = f.GetValue(target);
                if (ReadValue(f.FieldType, value, current, assets, depth, out object result)) f.SetValue(target, result);
            }
        }

        // Converts one JSON value to the given type; false keeps the field as it is.
        static bool ReadValue(Type type, JsonElement json, object current, bool assets, int depth, out object result)
        {
            result = null;
            if (json.ValueKind == JsonValueKind.Null || json.ValueKind == JsonValueKind.Undefined) return false;
            if (type == typeof(string))
            {
                switch (json.ValueKind)
                {
                    case JsonValueKind.String: result = json.GetString(); return true;
                    case JsonValueKind.Number: result = json.GetRawText(); return true;
                    case JsonValueKind.True: result = "True"; return true;
                    case JsonValueKind.False: result = "False"; return true;
                    default: return false;
                }
            }
            if (type == typeof(bool))
            {
                if (json.ValueKind == JsonValueKind.True || json.ValueKind == JsonValueKind.False) { result = json.GetBoolean(); return true; }
                if (json.ValueKind == JsonValueKind.Number) { result = json.GetDouble() != 0; return true; }
                if (json.ValueKind == JsonValueKind.String && bool.TryParse(json.GetString(), out bool b)) { result = b; return true; }
                return false;
            }
            if (type.IsEnum)
            {
                if (json.ValueKind == JsonValueKind.String)
                {
                    if (!Enum.TryParse(type, json.GetString(), true, out object parsed)) return false;
                    result = parsed;
                    return true;
                }
                if (!ReadNumber(json, out double n)) return false;
                result = Enum.ToObject(type, (long)n);
                return true;
            }
            if (type.IsPrimitive)
            {
                if (!ReadNumber(json, out double n)) return false;
                if (type == typeof(float)) result = (float)n;
                else if (type == typeof(double)) result = n;
                else if (type == typeof(long) && json.ValueKind == JsonValueKind.Number && json.TryGetInt64(out long l)) result = l;
                else if (type == typeof(ulong) && json.ValueKind == JsonValueKind.Number && json.TryGetUInt64(out ulong ul)) result = ul;
                else if (type == typeof(char)) result = (char)(long)n;
                else result = Convert.ChangeType(Math.Truncate(n), type, CultureInfo.InvariantCulture);
                return true;
            }
            if (typeof(Object).IsAssignableFrom(type))
            {
                if (!assets) return false;
                if (json.ValueKind == JsonValueKind.String)
                {
                    // A path names another asset under Resources.
                    result = Resources.Load(json.GetString(), type);
                    return true;
                }
                if (json.ValueKind == JsonValueKind.Object && typeof(ScriptableObject).IsAssignableFrom(type) && !type.IsAbstract)
                {
                    var so = ScriptableObject.CreateInstance(type);
                    if (json.TryGetProperty("name", out JsonElement name) && name.ValueKind == JsonValueKind.String) so.name = name.GetString();
                    FillObject(so, json, true, depth + 1);
                    result = so;
                    return true;
                }
                return false;
            }
            Type element = ElementType(type);
            if (element != null)
            {
                if (json.ValueKind != JsonValueKind.Array) return false;
                var items = new List<object>();
                foreach (JsonElement item in json.EnumerateArray())
                {
                    items.Add(ReadValue(element, item, null, assets, depth + 1, out object v) ? v : DefaultOf(element));
                }
                if (type.IsArray)
                {
                    Array array = Array.CreateInstance(element, items.Count);
                    for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                    result = array;
                }
                else
                {
                    var list = (IList)Activator.CreateInstance(type);
                    foreach (object item in items) list.Add(item);
                    result = list;
                }
                return true;
            }
            if (json.ValueKind != JsonValueKind.Object || depth >= MaxDepth) return false;
            // Nested [Serializable] class or struct: fill the existing value (keeps its initial values).
            object target = current ?? Activator.CreateInstance(type, true);
            FillObject(target, json, assets, depth + 1);
            result = target;
            return true;
        }

        static object DefaultOf(Type t)
        {
            if (t == typeof(string)) return "";
            if (t.IsValueType) return Activator.CreateInstance(t);
            if (typeof(Object).IsAssignableFrom(t) || ElementType(t) != null) return null;
            return Activator.CreateInstance(t, true);
        }

        static bool ReadNumber(JsonElement json, out double n)
        {
            n = 0;
            switch (json.ValueKind)
            {
                case JsonValueKind.Number: n = json.GetDouble(); return true;
                case JsonValueKind.True: n = 1; return true;
                case JsonValueKind.False: n = 0; return true;
                case JsonValueKind.String: return double.TryParse(json.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out n);
                default: return false;
            }
        }
    }
}
