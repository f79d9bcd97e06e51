/*
 * Registers the bus license and the JSON converters for string-or-list values on a bus
 * configurator; each extension is called separately during bus setup.
 */
using dalrimex.Bus.Converters;
using MassTransit;

namespace dalrimex.Bus.Configurations;

public static class BusFactoryExtensions
{
    /// <summary>
    /// The license text is decoded from an embedded constant every time this runs.
    /// </summary>
    public static void ApplyKey4License(this IBusFactoryConfigurator bus) => bus.SetLicense(MassTransitLicense.Text);

    public static void UseKey4BusConverters(this IBusFactoryConfigurator bus)
    {
        bus.UseJsonSerializer(options => options.AddKey4BusConverters());
    }
}
