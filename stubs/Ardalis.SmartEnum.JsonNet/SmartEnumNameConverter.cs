/*
 * Stand-in for the Ardalis.SmartEnum.JsonNet package (not served here): a Newtonsoft.Json
 * converter that writes a smart enum as its name and reads it back from that name.
 */
using Newtonsoft.Json;

namespace Ardalis.SmartEnum.JsonNet;

public class SmartEnumNameConverter<TEnum, TValue> : JsonConverter<TEnum>
    where TEnum : SmartEnum<TEnum, TValue>
    where TValue : IEquatable<TValue>, IComparable<TValue>
{
    public override void WriteJson(JsonWriter writer, TEnum? value, JsonSerializer serializer)
    {
        if (value is null)
            writer.WriteNull();
        else
            writer.WriteValue(value.Name);
    }

    public override TEnum? ReadJson(JsonReader reader, Type objectType, TEnum? existingValue, bool hasExistingValue, JsonSerializer serializer)
    {
        if (reader.TokenType == JsonToken.Null)
            return null;
        if (reader.TokenType != JsonToken.String)
            throw new JsonSerializationException($"Unexpected token {reader.TokenType} when reading {typeof(TEnum).Name}.");

        var name = (string)reader.Value!;
        return SmartEnum<TEnum, TValue>.TryFromName(name, out var result)
            ? result
            : throw new JsonSerializationException($"'{name}' is not a valid {typeof(TEnum).Name}.");
    }
}
