namespace dalrimex.Bus.Configurations;

public static class Constants
{
    /// <summary>
    /// Delays between redeliveries of a failed message, shortest first; past the last one the message
    /// goes to the error queue.
    /// </summary>
    public static readonly TimeSpan[] RedeliveryIntervals =
    [
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(15),
        TimeSpan.FromSeconds(30),
        TimeSpan.FromMinutes(1),
        TimeSpan.FromMinutes(5)
    ];
}
