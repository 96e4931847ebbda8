// Stand-in for the engine: JSON over the serialized fields (public and [SerializeField]) of plain classes.
using System;
using System.IO;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            using (MemoryStream stream = new MemoryStream())
            {
                using (Utf8JsonWriter writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = prettyPrint }))
                    EngineSerializer.WriteObject(writer, obj, 0);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public static T FromJson<T>(string json)
        {
            object obj = FromJson(json, typeof(T));
            return obj == null ? default : (T)obj;
        }

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            object obj = EngineSerializer.New(type);
            FromJsonOverwrite(json, obj);
            return obj;
        }

        /// <summary>
        /// This is private here, unlike Unity, where FromJsonOverwrite is public, so game code
        /// cannot call it on this stub.
        /// </summary>
        static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            try
            {
                using (JsonDocument doc = JsonDocument.Parse(json))
                    EngineSerializer.FromJson(doc.RootElement, objectToOverwrite);
            }
            catch (Exception e) when (e is JsonException || e is InvalidOperationException || e is FormatException)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
        }
    }
}
