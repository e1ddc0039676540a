using Newtonsoft.Json;
using System;

namespace IxvaBex
{
    /// <summary>
    /// Reads a bool in any form the service sends: true/false, the strings "true"/"false" (any
    /// case) and the numbers 1/0 (any other number is true).
    /// </summary>
    public class BooleanJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(bool);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            switch (reader.TokenType)
            {
                case JsonToken.Boolean:
                    return (bool)reader.Value;
                case JsonToken.Integer:
                    return Convert.ToInt64(reader.Value) != 0;
                case JsonToken.String:
                    string text = ((string)reader.Value).Trim();
                    if (text == "1") return true;
                    if (text == "0" || text.Length == 0) return false;
                    return bool.Parse(text);
                case JsonToken.Null:
                    return false;
            }
            throw new JsonSerializationException($"Unexpected token {reader.TokenType} for a boolean");
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteValue((bool)value);
        }
    }
}
