// Stand-in of the Unity engine: JsonUtility with the engine's rules. Fields only (public, or [SerializeField]),
// never properties; nested classes and structs only when [Serializable]; arrays and List<T>; enums as numbers;
// a null string or nested class is written as "" or as a default object; engine objects as {"instanceID":n};
// fields that the JSON does not name keep their values.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        public static string ToJson(object obj) { return ToJson(obj, false); }
        public static string ToJson(object obj, bool prettyPrint)
        {
            // A null object gives an empty string, as in Unity. Unity throws an ArgumentException
            // for an engine object that is neither a MonoBehaviour nor a ScriptableObject; this
            // stub writes that object's fields instead.
            if (obj == null) return "";
            var t = obj.GetType();
            if (t.IsPrimitive || t == typeof(string) || t.IsEnum || t.IsArray || obj is IList) return "{}";
            using (var ms = new MemoryStream())
            {
                using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = prettyPrint, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                    WriteObject(w, obj, 0);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        public static T FromJson<T>(string json) { return (T)FromJson(json, typeof(T)); }
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            // Only MonoBehaviour and ScriptableObject types are refused here. Unity throws this
            // ArgumentException for any engine object type and for an abstract type. In this stub
            // those types go on to Activator.CreateInstance, which throws its own exception for an
            // abstract type.
            if (typeof(MonoBehaviour).IsAssignableFrom(type) || typeof(ScriptableObject).IsAssignableFrom(type))
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            var obj = Activator.CreateInstance(type, true);
            FromJsonOverwrite(json, obj, ref obj);
            return obj;
        }
        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            // The null target is checked before the empty JSON. So a null target with empty JSON
            // throws here, where Unity returns first. Unity also refuses an engine object that is
            // neither a MonoBehaviour nor a ScriptableObject, which this stub does not.
            if (objectToOverwrite == null) throw new ArgumentNullException("objectToOverwrite");
            if (string.IsNullOrEmpty(json)) return;
            FromJsonOverwrite(json, objectToOverwrite, ref objectToOverwrite);
        }
        static void FromJsonOverwrite(string json, object target, ref object boxed)
        {
            using (var doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }))
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON parse error: The document root must be an object.");
                ReadInto(doc.RootElement, boxed, 0);
            }
        }

        // Which fields the engine serializes.
        static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            var chain = new List<Type>();
            for (var t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(ValueType); t = t.BaseType) chain.Insert(0, t);
            foreach (var t in chain)
                foreach (var f in t.GetFields(Fields | BindingFlags.DeclaredOnly))
                {
                    if (f.IsStatic || f.IsInitOnly || f.IsLiteral || f.IsNotSerialized) continue;
                    if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    if (!IsSerializable(f.FieldType, true)) continue;
                    yield return f;
                }
        }

        static bool IsEngineStruct(Type t) { return t.IsValueType && t.Assembly == typeof(Object).Assembly; }
        static bool IsSerializable(Type t, bool allowCollection)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (allowCollection && t.IsArray && t.GetArrayRank() == 1) return IsSerializable(t.GetElementType(), false);
            if (allowCollection && t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializable(t.GetGenericArguments()[0], false);
            if (IsEngineStruct(t)) return true;
            if (t.IsGenericType && !t.IsValueType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>)) return false;
            return t.IsSerializable && !t.IsAbstract && !t.IsInterface && (t.IsValueType || t.IsClass) && t != typeof(decimal) && t != typeof(DateTime);
        }

        static void WriteObject(Utf8JsonWriter w, object obj, int depth)
        {
            w.WriteStartObject();
            foreach (var f in SerializedFields(obj.GetType()))
            {
                w.WritePropertyName(f.Name);
                WriteValue(w, f.GetValue(obj), f.FieldType, depth + 1);
            }
            w.WriteEndObject();
        }

        static void WriteValue(Utf8JsonWriter w, object v, Type t, int depth)
        {
            if (t == typeof(string)) { w.WriteStringValue((string)v ?? ""); return; }
            if (t.IsEnum) { w.WriteNumberValue(Convert.ToInt64(v, CultureInfo.InvariantCulture)); return; }
            if (t == typeof(bool)) { w.WriteBooleanValue((bool)v); return; }
            if (t == typeof(float)) { WriteFloat(w, (float)v); return; }
            if (t == typeof(double)) { w.WriteNumberValue((double)v); return; }
            if (t == typeof(char)) { w.WriteNumberValue((char)v); return; }
            if (t == typeof(ulong)) { w.WriteNumberValue((ulong)v); return; }
            if (t.IsPrimitive) { w.WriteNumberValue(Convert.ToInt64(v, CultureInfo.InvariantCulture)); return; }
            if (typeof(Object).IsAssignableFrom(t))
            {
                var o = v as Object;
                w.WriteStartObject(); w.WriteNumber("instanceID", o == null ? 0 : o.GetInstanceID()); w.WriteEndObject();
                return;
            }
            var elem = t.IsArray ? t.GetElementType() : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;
            if (elem != null)
            {
                w.WriteStartArray();
                if (v != null) foreach (var item in (IEnumerable)v) WriteValue(w, item, elem, depth);
                w.WriteEndArray();
                return;
            }
            if (depth > 10) { w.WriteStartObject(); w.WriteEndObject(); return; }
            if (v == null) v = Activator.CreateInstance(t, true);
            WriteObject(w, v, depth);
        }

        static void WriteFloat(Utf8JsonWriter w, float f)
        {
            if (float.IsNaN(f) || float.IsInfinity(f)) { w.WriteNumberValue(0); return; }
            w.WriteRawValue(f.ToString("R", CultureInfo.InvariantCulture));
        }

        static void ReadInto(JsonElement e, object target, int depth)
        {
            foreach (var f in SerializedFields(target.GetType()))
            {
                JsonElement v;
                if (!e.TryGetProperty(f.Name, out v)) continue;
                object current = f.GetValue(target);
                bool ok;
                var value = ReadValue(v, f.FieldType, current, depth + 1, out ok);
                if (ok) f.SetValue(target, value);
            }
        }

        static object ReadValue(JsonElement v, Type t, object current, int depth, out bool ok)
        {
            ok = true;
            try
            {
                if (t == typeof(string)) return v.ValueKind == JsonValueKind.String ? v.GetString() : v.ValueKind == JsonValueKind.Null ? current : v.GetRawText();
                if (t == typeof(bool)) return v.ValueKind == JsonValueKind.True || (v.ValueKind == JsonValueKind.Number && v.GetDouble() != 0);
                if (t.IsEnum)
                {
                    if (v.ValueKind == JsonValueKind.String) return Enum.Parse(t, v.GetString(), true);
                    return Enum.ToObject(t, (long)Number(v));
                }
                if (t.IsPrimitive)
                {
                    if (v.ValueKind != JsonValueKind.Number && v.ValueKind != JsonValueKind.String) { ok = false; return null; }
                    return Convert.ChangeType(t == typeof(float) || t == typeof(double) ? Number(v) : Math.Truncate(Number(v)), t, CultureInfo.InvariantCulture);
                }
                if (typeof(Object).IsAssignableFrom(t)) { ok = false; return null; }
                var elem = t.IsArray ? t.GetElementType() : t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;
                if (elem != null)
                {
                    if (v.ValueKind != JsonValueKind.Array) { ok = false; return null; }
                    var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elem));
                    foreach (var item in v.EnumerateArray())
                    {
                        bool itemOk;
                        var x = ReadValue(item, elem, null, depth, out itemOk);
                        list.Add(itemOk ? x : (elem.IsValueType ? Activator.CreateInstance(elem) : null));
                    }
                    if (!t.IsArray) return list;
                    var arr = Array.CreateInstance(elem, list.Count);
                    list.CopyTo(arr, 0);
                    return arr;
                }
                if (v.ValueKind != JsonValueKind.Object || depth > 10) { ok = false; return null; }
                var obj = current ?? Activator.CreateInstance(t, true);
                ReadInto(v, obj, depth);
                return obj;
            }
            catch (Exception) { ok = false; return null; }
        }

        static double Number(JsonElement v)
        {
            if (v.ValueKind == JsonValueKind.String) return double.Parse(v.GetString(), CultureInfo.InvariantCulture);
            return v.GetDouble();
        }
    }
}
