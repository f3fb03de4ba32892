// Stand-in for the Unity engine's JsonUtility (UnityEngine): public fields only, read and written
// by System.Text.Json.
using System;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    public static class JsonUtility
    {
        static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true, TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { FieldsOnly } } };
        static void FieldsOnly(JsonTypeInfo info)
        {
            // Private fields marked SerializeField are left out here, unlike Unity, which reads
            // and writes them.
            foreach (var property in info.Properties.Where(p => !(p.AttributeProvider is FieldInfo)).ToList()) info.Properties.Remove(property);
        }
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type) => JsonSerializer.Deserialize(json, type, options);
        public static string ToJson(object value) => JsonSerializer.Serialize(value, value.GetType(), options);
    }
}
