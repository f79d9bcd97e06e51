using dalrimex.Bus.Locking;
using dalrimex.Bus.Saga.Services;
using Microsoft.Extensions.DependencyInjection;
using MassTransit;

namespace dalrimex.Bus.Saga.Helpers;

/// <summary>Registers saga / MassTransit integration services.</summary>
public static class SagaHelpers
{
    public sealed class SagaServicesOptions
    {
        /// <summary>Key prefix passed to the saga step lock.</summary>
        public string? LockKeyPrefix { get; set; }

        /// <summary>Abandon timeout passed to the saga step lock.</summary>
        public TimeSpan? LockAbandonTimeout { get; set; }

        /// <summary>
        /// Resolves the Redis connection used for saga locking.
        /// </summary>
        public Func<IServiceProvider, StackExchange.Redis.IConnectionMultiplexer> ConnectionMultiplexerFactory
        {
            get;
            set;
        } = null!;
    }

    /// <summary>
    /// Registers <see cref="SagaBusContext" /> and <see cref="ISagaStepEndDistributedLock" /> so
    /// consumers can lock by correlation id.
    /// </summary>
    public static IServiceCollection AddSagaServices(
        this IServiceCollection services,
        Action<SagaServicesOptions> configure)
    {
        // Registers the shared static instance, so the container and direct callers of
        // SagaBusContext.Instance see the same object.
        services.AddSingleton<SagaBusContext>(SagaBusContext.Instance);

        var opts = new SagaServicesOptions();
        configure?.Invoke(opts);
        // Fails at registration rather than on first lock resolution. A null configure also ends
        // here, because the factory is then never set.
        if (opts.ConnectionMultiplexerFactory == null)
            throw new ArgumentException("ConnectionMultiplexerFactory must be set.", nameof(configure));

        var factory = opts.ConnectionMultiplexerFactory;
        // The lock is built lazily on first resolve, and the factory runs only once because it is
        // a singleton. The prefix and timeout are read from opts at that moment, not at
        // registration.
        services.AddSingleton<ISagaStepEndDistributedLock>(sp =>
        {
            return new SagaStepEndDistributedLock(factory(sp), new SagaStepEndDistributedLockOptions
            {
                CacheKeyPrefix = opts.LockKeyPrefix,
                AbandonTimeout = opts.LockAbandonTimeout
            });
        });

        return services;
    }
}
