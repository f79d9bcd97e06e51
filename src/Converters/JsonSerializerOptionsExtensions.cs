/*
 * Adds string-or-list converters for Guid and string element types to the serializer options.
 */
using System.Text.Json;

namespace dalrimex.Bus.Converters;

public static class JsonSerializerOptionsExtensions
{
    public static JsonSerializerOptions AddKey4BusConverters(this JsonSerializerOptions options)
    {
        options.Converters.Add(new StringOrListOneOfConverter<Guid>());
        options.Converters.Add(new StringOrListOneOfConverter<string>());
        // The same instance is returned, so calls can be chained.
        return options;
    }
}
