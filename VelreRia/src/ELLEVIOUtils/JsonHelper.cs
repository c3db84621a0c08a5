using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ELLEVIOUtils
{
    /// <summary>JSON text of the data model's stored fields, over Newtonsoft.Json.</summary>
    public static class JsonHelper
    {
        public static string SerializeObject<T>(T value) => JsonConvert.SerializeObject(value);

        /// <summary>An empty or missing text gives the type's default (null for classes).</summary>
        public static T DeserializeObject<T>(string json, params JsonConverter[] converters)
        {
            return string.IsNullOrWhiteSpace(json) ? default(T) : JsonConvert.DeserializeObject<T>(json, converters);
        }

        public static T DeserializeObject<T>(string json, JsonSerializerSettings settings)
        {
            return string.IsNullOrWhiteSpace(json) ? default(T) : JsonConvert.DeserializeObject<T>(json, settings);
        }

        /// <summary>Renames the top-level key oldKey of a JSON object to newKey, keeping its value.</summary>
        public static string ReplaceKey(string json, string oldKey, string newKey)
        {
            var obj = JObject.Parse(json);
            var property = obj.Property(oldKey);
            if (property == null || oldKey == newKey)
                return json;
            property.Replace(new JProperty(newKey, property.Value));
            return obj.ToString(Formatting.None);
        }
    }

    /// <summary>Reads a JSON object ({"name":"value"}) or a list of {Key, Value} into name/value pairs.</summary>
    public class KvpListJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(List<KeyValuePair<string, string>>);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var token = JToken.Load(reader);
            if (token is JObject obj)
                return obj.Properties().Select(p => new KeyValuePair<string, string>(p.Name, (string)p.Value)).ToList();
            return token.Children<JObject>().Select(o => new KeyValuePair<string, string>((string)o["Key"], (string)o["Value"])).ToList();
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            var obj = new JObject();
            foreach (var pair in (IEnumerable<KeyValuePair<string, string>>)value)
                obj[pair.Key] = pair.Value;
            obj.WriteTo(writer);
        }
    }

    /// <summary>Text forms of the byte commands and PS key data that the data model stores.</summary>
    public static class Util
    {
        /// <summary>Bytes as hex pairs separated by spaces, e.g. "01 A0"; null gives an empty string.</summary>
        public static string ConvertByteArrayToString(byte[] bytes) => bytes == null ? string.Empty : string.Join(" ", bytes.Select(b => b.ToString("X2")));

        public static byte[] ConvertStringToByteArray(string text) => text.ToByteArray();

        public static byte[] ConvertBase64StringToArray(string base64) => string.IsNullOrEmpty(base64) ? new byte[0] : Convert.FromBase64String(base64);

        /// <summary>Hex tokens ("0x01", "A0") separated by spaces or commas, one byte each.</summary>
        public static byte[] ToByteArray(this string text) => Tokens(text).Select(t => byte.Parse(t, NumberStyles.HexNumber)).ToArray();

        /// <summary>Hex tokens separated by spaces or commas, one 16-bit word each.</summary>
        public static ushort[] ToUIntArray(this string text) => Tokens(text).Select(t => ushort.Parse(t, NumberStyles.HexNumber)).ToArray();

        private static IEnumerable<string> Tokens(string text) =>
            (text ?? string.Empty).Split(new[] { ' ', ',', ';', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(t => t.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? t.Substring(2) : t);
    }
}
