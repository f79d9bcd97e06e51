/*
 * A held lock that is released when disposed and can report that it was lost.
 */
namespace dalrimex.Bus.Locking;

public interface ISagaStepEndDistributedLockHandle : IDisposable, IAsyncDisposable
{
    CancellationToken HandleLostToken { get; }
}
