using dalrimex.Bus.Saga.Services;
using MassTransit;

namespace dalrimex.Bus.Replication;

/// <summary>
/// A <see cref="Consumer{TMessage}"/> that supports <see cref="Synchronization.StartSynchronizationCommand"/>.
/// </summary>
public abstract class MessageConsumerBase<TMessage, TResult>(SagaBusContext sagaBusContext) : IConsumer<TMessage>
    where TMessage : class
{
    protected SagaBusContext SagaBusContext { get; } = sagaBusContext;

    protected virtual async Task<TResult> Consume(ConsumeContext<TMessage> context, Func<ConsumeContext<TMessage>, Task<TResult>> func)
    {
        // While a synchronization runs for the message's assembly, the message is forwarded, with its
        // headers, to this endpoint's own queue instead of handled, so no other subscriber gets it
        // again. This repeats every pass until the synchronization ends.
        if (SagaBusContext.IsSynchroRunning(typeof(TMessage).Assembly))
        {
            // The delay holds the consumer for 5 seconds, which limits how fast the message is
            // forwarded.
            await Task.Delay(TimeSpan.FromSeconds(5));
            await context.Forward(context.ReceiveContext.InputAddress);
            // The caller gets default(TResult), which is null or zero, not a real result.
            return default;
        }
        
        return await func.Invoke(context);
    }

    public abstract Task Consume(ConsumeContext<TMessage> context);
}

/// <summary>
/// A <see cref="Consumer{TMessage}"/> that supports <see cref="Synchronization.StartSynchronizationCommand"/>.
/// </summary>
public abstract class MessageConsumerBase<TMessage>(SagaBusContext sagaBusContext) : IConsumer<TMessage>
    where TMessage : class
{
    protected SagaBusContext SagaBusContext { get; } = sagaBusContext;

    protected virtual async Task Consume(ConsumeContext<TMessage> context, Func<ConsumeContext<TMessage>, Task> func)
    {
        if (SagaBusContext.IsSynchroRunning(typeof(TMessage).Assembly))
        {
            await Task.Delay(TimeSpan.FromSeconds(5));
            await context.Forward(context.ReceiveContext.InputAddress);
            return;
        }

        await func.Invoke(context);
    }

    public abstract Task Consume(ConsumeContext<TMessage> context);
}
