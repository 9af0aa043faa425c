/*
 * Two Newtonsoft.Json converters read loosely typed input. One reads a bool from boolean, string
 * or integer tokens, and the other reads a string list from a real JSON array or from a string
 * that holds a serialized array. Both return a default, false or an empty list, for token types
 * they don't handle, and both write values back as plain JSON.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ObtaZo.Models
{
    public class FlexibleBoolConverter : JsonConverter<bool>
    {
        public override bool ReadJson(JsonReader reader, Type objectType, bool existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Boolean)
                return (bool)reader.Value!;
            
            if (reader.TokenType == JsonToken.String)
            {
                // The match ignores case, so "TRUE", "1" and "Yes" give true. Any other text, such
                // as "0" or "no", gives false.
                string s = ((string)reader.Value!).ToLower();
                return s == "true" || s == "1" || s == "yes";
            }

            if (reader.TokenType == JsonToken.Integer)
                return (long)reader.Value! != 0;

            // Null, float and every other token type read as false.
            return false;
        }

        public override void WriteJson(JsonWriter writer, bool value, JsonSerializer serializer)
        {
            writer.WriteValue(value);
        }
    }

    public class SafeStringListConverter : JsonConverter<List<string>>
    {
        public override List<string> ReadJson(JsonReader reader, Type objectType, List<string> existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
                return new List<string>();

            if (reader.TokenType == JsonToken.String)
            {
                // Se for uma string JSON "[\"...\", \"...\"]", tentamos parsear
                string s = (string)reader.Value!;
                if (string.IsNullOrEmpty(s)) return new List<string>();
                
                try {
                    // Content that is not a JSON string array throws, and the catch turns that
                    // into an empty list.
                    var parsed = JsonConvert.DeserializeObject<List<string>>(s);
                    return parsed ?? new List<string>();
                } catch {
                    return new List<string>();
                }
            }

            if (reader.TokenType == JsonToken.StartArray)
            {
                // serializer.Deserialize consumes the whole array, leaving the reader positioned
                // after its closing bracket.
                return serializer.Deserialize<List<string>>(reader) ?? new List<string>();
            }

            return new List<string>();
        }

        public override void WriteJson(JsonWriter writer, List<string> value, JsonSerializer serializer)
        {
            serializer.Serialize(writer, value);
        }
    }
}
