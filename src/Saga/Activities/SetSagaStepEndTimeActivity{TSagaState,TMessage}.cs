/*
 * Marks a saga step finished once its expected number of pages has arrived. A distributed-cache
 * key per saga and message type, held for up to 60 seconds, makes a second concurrent execution
 * throw instead of proceeding. While the key is held, the step is loaded, given an EndTime and
 * emptied of pages if complete, then saved. The key is removed whether or not that work failed.
 * Any error is then rethrown, and only on success is the next behavior called.
 */
using System.Runtime.ExceptionServices;
using dalrimex.Bus.Saga.Extensions;
using dalrimex.Bus.Saga.Persistence;
using MassTransit;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Distributed;

namespace dalrimex.Bus.Saga.Activities;

public class SetSagaStepEndTimeActivity<TSagaState, TMessage>(
    SagaDbContext dbContext,
    IDistributedCache distributedCache) : IStateMachineActivity
    <TSagaState, TMessage>
    where TSagaState : SagaStateBase
    where TMessage : class
{
    public void Probe(ProbeContext context)
    {
        context.CreateScope(typeof(TMessage).FullName + "-received");
    }

    public void Accept(StateMachineVisitor visitor)
    {
        visitor.Visit(this);
    }

    public async Task Execute(BehaviorContext<TSagaState, TMessage> context, IBehavior<TSagaState, TMessage> next)
    {
        var messageFullName = typeof(TMessage).GetFullNameWithoutNamespace();

        // The key combines the correlation id with the short type name, so the lock covers one
        // message type within one saga.
        var messageLockKey = $"{context.Saga.CorrelationId}:{messageFullName}";

        // Any non-blank value means the key is held, and throwing fails this message.
        var lockMessage = await distributedCache.GetStringAsync(messageLockKey);
        if (!string.IsNullOrWhiteSpace(lockMessage))
            throw new MassTransitException($"Saga message {messageLockKey} is locked.");

        // The expiry clears the key even if the removal below never runs.
        await distributedCache.SetStringAsync(messageLockKey, "locked", new DistributedCacheEntryOptions
        {
            AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(60)
        });

        Exception? lastException = null;
        try
        {
            // SingleAsync throws when no step, or more than one, matches. This relies on the step
            // having been created earlier.
            var step = await dbContext.Set<Step>()
                .Include(x => x.Pages)
                .AsSplitQuery()
                .SingleAsync(x => x.CorrelationId == context.Saga.CorrelationId && x.Name == messageFullName,
                    context.CancellationToken);

            //if all pages received, set the step end time
            if (step.Pages.Count >= step.MessageTotal)
            {
                // For example, with MessageTotal 3, the third page brings Count to 3 and the step
                // completes.
                step.EndTime = DateTime.UtcNow;
                step.Pages.Clear();

                await dbContext.SaveChangesAsync(context.CancellationToken);
            }
        }
        catch (Exception e)
        {
            // The exception is held rather than thrown so that the lock key is released first.
            lastException = e;
        }

        await distributedCache.RemoveAsync(messageLockKey);

        // ExceptionDispatchInfo rethrows with the original stack trace, and next is skipped.
        if (lastException is not null)
            ExceptionDispatchInfo.Capture(lastException).Throw();

        await next.Execute(context);
    }

    public Task Faulted<TException>(BehaviorExceptionContext<TSagaState, TMessage, TException> context,
        IBehavior<TSagaState, TMessage> next)
        where TException : Exception => next.Faulted(context);
}
