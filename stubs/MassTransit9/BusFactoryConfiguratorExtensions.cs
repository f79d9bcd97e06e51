// Stand-in for MassTransit 9 members that the served MassTransit 8.5.12 lacks: the licence and the
// JSON serializer overload that takes the options to use.
using System.Text.Json;

namespace MassTransit;

public static class BusFactoryConfiguratorExtensions
{
    /// <summary>The licence check. No licence is accepted here, so a bus given one is never configured.</summary>
    public static void SetLicense(this IBusFactoryConfigurator configurator, string license)
    {
        throw new ConfigurationException("The MassTransit license is not valid.");
    }

    /// <summary>Serializes with System.Text.Json, with the options that <paramref name="configure"/> returns.</summary>
    public static void UseJsonSerializer(this IBusFactoryConfigurator configurator,
        Func<JsonSerializerOptions, JsonSerializerOptions> configure)
    {
        configurator.UseJsonSerializer();
        configurator.ConfigureJsonSerializerOptions(configure);
    }
}
