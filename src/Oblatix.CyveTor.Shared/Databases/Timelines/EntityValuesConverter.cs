using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.CyveTor.Shared.Timelines;

namespace Oblatix.CyveTor.Shared.Databases.Timelines;

/// <summary>
/// Writes a timeline entity's <see cref="EntityValues"/> as a JSON object (field name to value) and reads it back.
/// </summary>
public class EntityValuesConverter : JsonConverter<EntityValues>
{
    public override void WriteJson(JsonWriter writer, EntityValues? value, JsonSerializer serializer)
    {
        if (value == null)
        {
            writer.WriteNull();
            return;
        }

        writer.WriteStartObject();
        foreach (var (key, fieldValue) in value)
        {
            writer.WritePropertyName(key);
            serializer.Serialize(writer, fieldValue);
        }
        writer.WriteEndObject();
    }

    public override EntityValues? ReadJson(JsonReader reader, Type objectType, EntityValues? existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        if (reader.TokenType == JsonToken.Null)
            return null;

        // A null value is kept: in an update it clears the field (such as a confirmed tag's status).
        return new EntityValues(JObject.Load(reader).Properties()
            .ToDictionary(p => p.Name, p => p.Value is JValue value ? value.Value : (object?)p.Value));
    }
}
