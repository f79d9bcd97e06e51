/*
 * Turns an embedded Base64 constant into the UTF-8 license text used by the bus.
 */
using System.Text;

namespace dalrimex.Bus.Configurations;

internal static class MassTransitLicense
{
    private const string LicenseBase64 =
        "";

    internal static string Text => Encoding.UTF8.GetString(Convert.FromBase64String(LicenseBase64));
}
