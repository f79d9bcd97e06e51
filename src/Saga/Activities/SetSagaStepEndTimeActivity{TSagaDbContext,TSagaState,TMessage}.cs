/*
 * A saga state-machine activity that, for each TMessage, marks the saga's persisted step for that
 * message type as ended once its recorded pages reach the step's message total. It then passes
 * control to the next behavior. A distributed lock is held around the read and update, and the
 * activity throws when the lock is not free.
 */
using dalrimex.Bus.Locking;
using dalrimex.Bus.Saga.Extensions;
using dalrimex.Bus.Saga.Persistence;
using MassTransit;
using Microsoft.EntityFrameworkCore;

namespace dalrimex.Bus.Saga.Activities;

/// <summary>
/// Sets the end time on a <see cref="Persistence.Step"/>.
/// </summary>
/// <typeparam name="TSagaDbContext">The type of the <see cref="Microsoft.EntityFrameworkCore.DbContext"/> for the <see cref="SagaStateBase"/>.</typeparam>
/// <typeparam name="TSagaState">The type of the <see cref="SagaStateBase"/>.</typeparam>
/// <typeparam name="TMessage">The type of the message.</typeparam>
public class SetSagaStepEndTimeActivity<TSagaDbContext, TSagaState, TMessage>(
    TSagaDbContext dbContext,
    ISagaStepEndDistributedLock sagaStepEndDistributedLock,
    TimeProvider? timeProvider = null
    ) : IStateMachineActivity<TSagaState, TMessage>
    where TSagaDbContext : SagaDbContext
    where TSagaState : SagaStateBase
    where TMessage: class
{
    protected TSagaDbContext DbContext { get; } = dbContext;
    protected ISagaStepEndDistributedLock SagaStepEndDistributedLock { get; } = sagaStepEndDistributedLock;
    protected TimeProvider TimeProvider { get; } = timeProvider ?? TimeProvider.System;

    public void Probe(ProbeContext context)
    {
        context.CreateScope(typeof(TMessage).FullName + "-received");
    }

    public void Accept(StateMachineVisitor visitor)
    {
        visitor.Visit(this);
    }

    public virtual async Task Execute(BehaviorContext<TSagaState, TMessage> context, IBehavior<TSagaState, TMessage> next)
    {
        // The step is updated before the next behavior runs, so a lock or lookup exception stops
        // the rest of the pipeline for this message.
        await UpdateStep(context);
        await next.Execute(context);
    }

    public virtual Task Faulted<TException>(BehaviorExceptionContext<TSagaState, TMessage, TException> context, IBehavior<TSagaState, TMessage> next) where TException : Exception
    {
        return next.Faulted(context);
    }

    private async Task UpdateStep(BehaviorContext<TSagaState, TMessage> context)
    {
        var messageFullName = typeof(TMessage).GetFullNameWithoutNamespace();

        // With a zero timeout the call does not wait. If the lock is held elsewhere, it returns
        // null at once and the throw below follows.
        var sagaStepDisposable = await SagaStepEndDistributedLock.TryAcquireLockAsync(context, TimeSpan.Zero, context.CancellationToken);
        try
        {
            if (sagaStepDisposable is null)
                throw new MassTransitException($"Saga message {context.Saga.CorrelationId}:{messageFullName} is locked.");

            // The step is matched by saga correlation id and by the message type's name without
            // its namespace. SingleAsync throws when no row or more than one row matches.
            var step = await DbContext.Set<Persistence.Step>()
                .AsSplitQuery()
                .Include(x => x.Pages)
                .SingleAsync(x => x.CorrelationId == context.Saga.CorrelationId && x.Name == messageFullName, context.CancellationToken);

            // For example, with MessageTotal 3, two recorded pages leave the step open. A third
            // page makes Count 3, which sets the end time and clears the pages.
            if (step.Pages.Count >= step.MessageTotal)
            {
                step.EndTime = TimeProvider.GetUtcNow().UtcDateTime;
                step.Pages.Clear();

                await DbContext.SaveChangesAsync(context.CancellationToken);
            }
        }
        finally
        {
            if (sagaStepDisposable is not null)
                await sagaStepDisposable.DisposeAsync();
        }
    }
}
