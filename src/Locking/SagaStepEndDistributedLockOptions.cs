using Microsoft.Extensions.Options;

namespace dalrimex.Bus.Locking;

internal sealed class SagaStepEndDistributedLockOptions : IOptions<SagaStepEndDistributedLockOptions>
{
    /// <summary>
    /// Prefix prepended to lock keys.
    /// </summary>
    public string? CacheKeyPrefix { get; set; }

    /// <summary>
    /// Time to consider a lock abandoned (default: 30 seconds).
    /// </summary>
    public TimeSpan? AbandonTimeout { get; set; }

    SagaStepEndDistributedLockOptions IOptions<SagaStepEndDistributedLockOptions>.Value => this;
}
