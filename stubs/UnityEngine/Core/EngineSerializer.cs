// Stand-in for the engine: its serializer's rules, used by Instantiate (field copying), JsonUtility and
// Resources (asset files). A field is serialized when it is public or [SerializeField], not static, const,
// readonly or [NonSerialized], and of a serializable type: primitive, enum, string, engine object reference,
// [Serializable] struct or class, or a one-dimensional array or List<T> of those.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace UnityEngine
{
    internal static class EngineSerializer
    {
        const BindingFlags InstanceFields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        const int MaxDepth = 10;

        static readonly ConcurrentDictionary<Type, FieldInfo[]> s_Serialized = new ConcurrentDictionary<Type, FieldInfo[]>();
        static readonly ConcurrentDictionary<Type, FieldInfo[]> s_Copied = new ConcurrentDictionary<Type, FieldInfo[]>();

        static readonly Assembly s_Engine = typeof(Object).Assembly;

        // The fields the engine's serializer sees, base class fields first.
        internal static FieldInfo[] SerializedFields(Type type) => s_Serialized.GetOrAdd(type, t => Collect(t, false));

        // The fields Instantiate copies: the serialized ones, and every field that this stand-in's own
        // components declare (they are plain data holders whose state lives in private fields).
        internal static FieldInfo[] CopiedFields(Type type) => s_Copied.GetOrAdd(type, t => Collect(t, true));

        static FieldInfo[] Collect(Type type, bool engineAll)
        {
            List<Type> chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType) chain.Add(t);
            chain.Reverse();
            List<FieldInfo> result = new List<FieldInfo>();
            foreach (Type t in chain)
            {
                foreach (FieldInfo f in t.GetFields(InstanceFields))
                {
                    if (f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                    bool engineField = engineAll && t.Assembly == s_Engine;
                    if (engineField) { if (!IsCompilerCache(f)) result.Add(f); continue; }
                    if (f.IsInitOnly) continue;
                    if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    if (!IsSerializable(f.FieldType)) continue;
                    result.Add(f);
                }
            }
            return result.ToArray();
        }

        static bool IsCompilerCache(FieldInfo f) => typeof(Delegate).IsAssignableFrom(f.FieldType) && f.Name.Contains("<");

        internal static bool IsSerializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && !t.GetElementType().IsArray && IsSerializable(t.GetElementType());
            // In this stub, a List of Lists, a List of arrays and an array of Lists all count as
            // serializable. Unity's serializer skips such nested container fields.
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializable(t.GetGenericArguments()[0]);
            if (t.IsInterface || t.IsAbstract || typeof(Delegate).IsAssignableFrom(t) || t.IsPointer) return false;
            if (t.Namespace != null && t.Namespace.StartsWith("System", StringComparison.Ordinal)) return false;
            return t.IsDefined(typeof(SerializableAttribute), false) || t.Assembly == s_Engine;
        }

        // ---- copying (Instantiate) ----

        // Copies the fields of src into dst, mapping references to objects inside the copied tree.
        internal static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in CopiedFields(src.GetType()))
                f.SetValue(dst, CopyValue(f.GetValue(src), map, 0));
        }

        static object CopyValue(object value, Dictionary<Object, Object> map, int depth)
        {
            if (value == null) return null;
            Type t = value.GetType();
            if (value is Object o) return map != null && map.TryGetValue(o, out Object mapped) ? mapped : o;
            if (t.IsPrimitive || t.IsEnum || value is string) return value;
            if (t.IsValueType && t.Assembly == s_Engine) return value;
            if (depth > MaxDepth) return null;
            if (value is Delegate d) return RemapDelegate(d, map);
            if (value is Array array)
            {
                Array copy = Array.CreateInstance(t.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(CopyValue(array.GetValue(i), map, depth + 1), i);
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList list = (IList)Activator.CreateInstance(t);
                foreach (object e in (IList)value) list.Add(CopyValue(e, map, depth + 1));
                return list;
            }
            if (t.Namespace != null && t.Namespace.StartsWith("System", StringComparison.Ordinal))
            {
                // Other collections (in the stand-in's own components): a new one with the same entries.
                if (value is IEnumerable && t.GetConstructor(new[] { t }) != null) return Activator.CreateInstance(t, value);
                return value;
            }
            object clone = t.IsValueType ? value : New(t);
            foreach (FieldInfo f in CopiedFields(t))
                f.SetValue(clone, CopyValue(f.GetValue(value), map, depth + 1));
            return clone;
        }

        static Delegate RemapDelegate(Delegate d, Dictionary<Object, Object> map)
        {
            if (map == null) return d;
            Delegate result = null;
            foreach (Delegate part in d.GetInvocationList())
            {
                Delegate next = part;
                if (part.Target is Object target && map.TryGetValue(target, out Object mapped))
                    next = Delegate.CreateDelegate(part.GetType(), mapped, part.Method);
                result = Delegate.Combine(result, next);
            }
            return result;
        }

        // A fresh instance, running the field initializers when there is a parameterless constructor.
        internal static object New(Type t)
        {
            if (t.IsValueType) return Activator.CreateInstance(t);
            ConstructorInfo ctor = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return ctor != null ? ctor.Invoke(null) : RuntimeHelpers.GetUninitializedObject(t);
        }

        // ---- JSON ----

        // Fills obj's serialized fields from a JSON object; fields absent from the JSON keep their values.
        // Asset references are written "@<resource path>".
        internal static void FromJson(JsonElement json, object obj)
        {
            if (json.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON object expected");
            foreach (FieldInfo f in SerializedFields(obj.GetType()))
            {
                if (!TryGetField(json, f, out JsonElement value)) continue;
                f.SetValue(obj, ReadValue(value, f.FieldType, f.GetValue(obj)));
            }
        }

        static bool TryGetField(JsonElement json, FieldInfo f, out JsonElement value)
        {
            if (json.TryGetProperty(f.Name, out value)) return true;
            foreach (UnityEngine.Serialization.FormerlySerializedAsAttribute old in f.GetCustomAttributes<UnityEngine.Serialization.FormerlySerializedAsAttribute>())
                if (json.TryGetProperty(old.oldName, out value)) return true;
            return false;
        }

        internal static object ReadValue(JsonElement json, Type t, object existing)
        {
            if (json.ValueKind == JsonValueKind.Null)
                return t.IsValueType ? Activator.CreateInstance(t) : null;
            if (typeof(Object).IsAssignableFrom(t))
            {
                if (json.ValueKind == JsonValueKind.String && json.GetString().StartsWith("@", StringComparison.Ordinal))
                {
                    Object found = Resources.Load(json.GetString().Substring(1), t);
                    if (found == null) Resources.NoteUnanswered(json.GetString().Substring(1));
                    return found;
                }
                return null;
            }
            if (t == typeof(string)) return json.ValueKind == JsonValueKind.String ? json.GetString() : json.GetRawText();
            if (t == typeof(bool)) return json.ValueKind == JsonValueKind.True || (json.ValueKind == JsonValueKind.Number && json.GetDouble() != 0);
            if (t.IsEnum)
            {
                if (json.ValueKind == JsonValueKind.String) return Enum.Parse(t, json.GetString(), true);
                return Enum.ToObject(t, json.GetInt64());
            }
            if (t.IsPrimitive || t == typeof(decimal))
            {
                double d = json.ValueKind == JsonValueKind.String
                    ? double.Parse(json.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture)
                    : json.GetDouble();
                return Convert.ChangeType(d, t, CultureInfo.InvariantCulture);
            }
            if (t == typeof(LayerMask) && json.ValueKind == JsonValueKind.Number) return (LayerMask)json.GetInt32();
            if (t.IsArray)
            {
                Type e = t.GetElementType();
                Array array = Array.CreateInstance(e, json.GetArrayLength());
                int i = 0;
                foreach (JsonElement item in json.EnumerateArray()) array.SetValue(ReadValue(item, e, null), i++);
                return array;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type e = t.GetGenericArguments()[0];
                IList list = (IList)Activator.CreateInstance(t);
                foreach (JsonElement item in json.EnumerateArray()) list.Add(ReadValue(item, e, null));
                return list;
            }
            object target = existing ?? New(t);
            FromJson(json, target);
            return target;
        }

        internal static void WriteObject(Utf8JsonWriter w, object obj, int depth)
        {
            w.WriteStartObject();
            foreach (FieldInfo f in SerializedFields(obj.GetType()))
            {
                w.WritePropertyName(f.Name);
                WriteValue(w, f.GetValue(obj), f.FieldType, depth + 1);
            }
            w.WriteEndObject();
        }

        static void WriteValue(Utf8JsonWriter w, object value, Type t, int depth)
        {
            if (value is Object o)
            {
                w.WriteStartObject();
                w.WriteNumber("instanceID", o.GetInstanceID());
                w.WriteEndObject();
                return;
            }
            if (value == null)
            {
                if (t == typeof(string)) w.WriteStringValue("");
                else if (t.IsArray || typeof(IList).IsAssignableFrom(t)) { w.WriteStartArray(); w.WriteEndArray(); }
                else if (typeof(Object).IsAssignableFrom(t) || depth > MaxDepth) { w.WriteStartObject(); w.WriteNumber("instanceID", 0); w.WriteEndObject(); }
                else WriteObject(w, New(t), depth);
                return;
            }
            switch (value)
            {
                case string s: w.WriteStringValue(s); return;
                case bool b: w.WriteBooleanValue(b); return;
                case float f: if (float.IsFinite(f)) w.WriteNumberValue(f); else w.WriteStringValue(f.ToString(CultureInfo.InvariantCulture)); return;
                case double d: if (double.IsFinite(d)) w.WriteNumberValue(d); else w.WriteStringValue(d.ToString(CultureInfo.InvariantCulture)); return;
                case Enum e: w.WriteNumberValue(Convert.ToInt64(e, CultureInfo.InvariantCulture)); return;
                case char c: w.WriteNumberValue((int)c); return;
                case ulong ul: w.WriteNumberValue(ul); return;
                case IConvertible conv when value.GetType().IsPrimitive: w.WriteNumberValue(conv.ToInt64(CultureInfo.InvariantCulture)); return;
                case IList list:
                    Type e2 = t.IsArray ? t.GetElementType() : t.IsGenericType ? t.GetGenericArguments()[0] : typeof(object);
                    w.WriteStartArray();
                    foreach (object item in list) WriteValue(w, item, e2, depth + 1);
                    w.WriteEndArray();
                    return;
            }
            if (depth > MaxDepth) { w.WriteStartObject(); w.WriteEndObject(); return; }
            WriteObject(w, value, depth);
        }
    }
}
