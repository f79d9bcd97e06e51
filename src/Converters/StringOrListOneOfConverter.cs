/*
 * A JSON value can be either a single string or an array of T, and this converter maps it to and
 * from a two-way OneOf.
 */
using OneOf;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace dalrimex.Bus.Converters;

public sealed class StringOrListOneOfConverter<T> : JsonConverter<OneOf<string, List<T>>>
{
    public override OneOf<string, List<T>> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        using var document = JsonDocument.ParseValue(ref reader);
        // An array becomes the list case, and JSON null becomes the string case holding null. Any
        // other token becomes the string case through ToString, so a JSON string gives its
        // unquoted text, and a number or object gives its raw JSON text.
        return document.RootElement.ValueKind switch
        {
            JsonValueKind.Array => JsonSerializer.Deserialize<List<T>>(document, options)!,
            JsonValueKind.Null => (string)null!,
            _ => document.RootElement.ToString()
        };
    }

    public override void Write(Utf8JsonWriter writer, OneOf<string, List<T>> value, JsonSerializerOptions options)
    {
        if (value.IsT0)
        {
            writer.WriteStringValue(value.AsT0);
            return;
        }

        // The list case uses the same options, so any converters registered for T also apply to
        // the elements.
        JsonSerializer.Serialize(writer, value.AsT1!, options);
    }
}
