using Newtonsoft.Json;
using System;

namespace IxvaBex
{
    /// <summary>
    /// Reads a JSON string that itself holds JSON into the property's type; a value that is
    /// already an object is read as it is.
    /// </summary>
    public class StringTypeConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => true;

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.String)
                return JsonConvert.DeserializeObject((string)reader.Value, objectType);
            return serializer.Deserialize(reader, objectType);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteValue(JsonConvert.SerializeObject(value));
        }
    }
}
