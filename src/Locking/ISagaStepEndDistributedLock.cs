/*
 * Tries to take a distributed lock for the end of one saga step, keyed by saga instance and
 * message type.
 */
using dalrimex.Bus.Saga.Persistence;
using MassTransit;

namespace dalrimex.Bus.Locking;

public interface ISagaStepEndDistributedLock
{
    /// <summary>
    /// The result is null when the lock was not acquired within the timeout. Disposing the handle
    /// releases the lock.
    /// </summary>
    ValueTask<ISagaStepEndDistributedLockHandle?> TryAcquireLockAsync<TSagaState, TMessage>(
        BehaviorContext<TSagaState, TMessage> context,
        TimeSpan timeout = default,
        CancellationToken cancellationToken = default
    )
        where TSagaState : SagaStateBase
        where TMessage : class;
}
