/*
 * Supplies test connection settings from environment variables with local fallbacks, and a logger
 * that keeps formatted messages in memory for tests to inspect.
 */
using Microsoft.Extensions.Logging;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace dalrimex.Bus.Tests;

/// <summary>Where the services are: environment variables, with this machine's defaults.</summary>
internal static class Settings
{
    /// <summary>
    /// Each getter re-reads its variable on every access, so environment changes apply on the next
    /// read.
    /// </summary>
    public static string Postgres => Environment.GetEnvironmentVariable("POSTGRES_CONNECTION")
        ?? "Host=localhost;Username=postgres;Password=postgres;Database=dalrimex_bus";

    public static string Redis => Environment.GetEnvironmentVariable("REDIS_CONNECTION") ?? "localhost:6379";

    public static string RabbitMqHost => Environment.GetEnvironmentVariable("RABBITMQ_HOST") ?? "localhost";
}

/// <summary>Keeps every message logged through it.</summary>
internal sealed class ListLogger<T> : ILogger<T>
{
    public List<string> Lines { get; } = [];

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    /// <summary>
    /// Returning true lets messages at every level through.
    /// </summary>
    public bool IsEnabled(LogLevel logLevel) => true;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
        Func<TState, Exception?, string> formatter)
    {
        // The lock keeps concurrent log calls from corrupting the list; only the formatter's text
        // is stored.
        lock (Lines) Lines.Add(formatter(state, exception));
    }
}
