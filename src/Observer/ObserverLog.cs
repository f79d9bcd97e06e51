/*
 * Declares Information-level bus log events as ILogger extension methods; the LoggerMessage source
 * generator writes each body from its attribute's template.
 */
namespace dalrimex.Bus.Observer;

using Microsoft.Extensions.Logging;

internal static partial class ObserverLog
{
    /// <summary>
    /// Arguments bind by name to the template placeholders; page and total take object, so any
    /// value type fits.
    /// </summary>
    [LoggerMessage(
        EventId = 944374695,
        Level = LogLevel.Information,
        Message = "Received {BusMessageType} message {Page}/{Total} from the bus.")]
    public static partial void MessageReceived(
        this ILogger logger,
        string busMessageType,
        object page,
        object total);

    /// <summary>
    /// Same shape as MessageReceived, with its own event id for outgoing messages.
    /// </summary>
    [LoggerMessage(
        EventId = 1861810314,
        Level = LogLevel.Information,
        Message = "Sent {BusMessageType} message {Page}/{Total} in the bus.")]
    public static partial void MessageSent(
        this ILogger logger,
        string busMessageType,
        object page,
        object total);
}
