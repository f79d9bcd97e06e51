/*
 * Implements the saga-step lock with Redis through the Medallion provider. The constructor builds
 * the provider once. Each call then derives a lock name and wraps whatever handle comes back.
 */
using dalrimex.Bus.Saga.Extensions;
using dalrimex.Bus.Saga.Persistence;
using MassTransit;
using Medallion.Threading;
using Medallion.Threading.Redis;
using Microsoft.Extensions.Options;
using StackExchange.Redis;

namespace dalrimex.Bus.Locking;

internal sealed class SagaStepEndDistributedLock : ISagaStepEndDistributedLock
{
    private readonly SagaStepEndDistributedLockOptions _options;
    private readonly RedisDistributedSynchronizationProvider _provider;

    public SagaStepEndDistributedLock(
        IConnectionMultiplexer redis,
        IOptions<SagaStepEndDistributedLockOptions> options
    )
    {
        _options = options.Value;
        _provider = new RedisDistributedSynchronizationProvider(
            redis.GetDatabase(),
            builder => builder.Expiry(options.Value.AbandonTimeout ?? TimeSpan.FromSeconds(30))
        );
    }

    public async ValueTask<ISagaStepEndDistributedLockHandle?> TryAcquireLockAsync<TSagaState, TMessage>(
        BehaviorContext<TSagaState, TMessage> context,
        TimeSpan timeout = default,
        CancellationToken cancellationToken = default
    )
        where TSagaState : SagaStateBase
        where TMessage : class
    {
        var messageType = typeof(TMessage).GetFullNameWithoutNamespace();
        // For example, saga id 1f…, message type OrderPlaced and prefix "svc:" give the lock name
        // "svc:1f…:OrderPlaced-lock". Different message types for the same saga therefore never
        // block each other.
        var resourceKey = $"{context.Saga.CorrelationId}:{messageType}";
        var handle = await _provider
            .TryAcquireLockAsync(GetLockName(resourceKey), timeout, cancellationToken)
            .ConfigureAwait(false);

        // A failed attempt returns null rather than throwing.
        return handle is not null ? new SagaStepEndDistributedLockHandle(handle) : default;
    }

    private string GetLockName(string lockKey)
    {
        // A null prefix adds nothing, because C# concatenation treats null as empty.
        return _options.CacheKeyPrefix + lockKey + "-lock";
    }

    /// <summary>
    /// Hides the Medallion handle behind the library's own interface and forwards disposal and the
    /// lost-lock token to it.
    /// </summary>
    private sealed class SagaStepEndDistributedLockHandle : ISagaStepEndDistributedLockHandle
    {
        private readonly IDistributedSynchronizationHandle _inner;

        public SagaStepEndDistributedLockHandle(IDistributedSynchronizationHandle inner)
        {
            _inner = inner;
        }

        public void Dispose()
        {
            _inner.Dispose();
        }

        public ValueTask DisposeAsync()
        {
            return _inner.DisposeAsync();
        }

        /// <summary>
        /// Callers can watch this token to stop their work if Redis loses the lock while it is
        /// still held.
        /// </summary>
        public CancellationToken HandleLostToken => _inner.HandleLostToken;
    }
}
