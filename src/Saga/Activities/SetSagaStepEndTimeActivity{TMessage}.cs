/*
 * When a saga receives a message of type TMessage, marks the saga step with that message's name as
 * finished once it has collected its expected number of pages. A distributed-cache lock keyed by
 * correlation id and message name is taken before the step and its pages are loaded through EF
 * Core. The lock is removed afterwards, and only then does control pass to the next behavior.
 */
using dalrimex.Bus.Saga.Extensions;
using dalrimex.Bus.Saga.Persistence;
using MassTransit;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Distributed;
using SagaState = dalrimex.Bus.Saga.Persistence.Base.SagaState;

namespace dalrimex.Bus.Saga.Activities;

public class SetSagaStepEndTimeActivity<TMessage> : IStateMachineActivity<SagaState, TMessage> where TMessage : class
{
    private readonly SagaDbContext _dbContext;
    private readonly IDistributedCache _distributedCache;

    public SetSagaStepEndTimeActivity(SagaDbContext dbContext, IDistributedCache distributedCache)
    {
        _dbContext = dbContext;
        _distributedCache = distributedCache;
    }

    public void Probe(ProbeContext context)
    {
        context.CreateScope($"{typeof(TMessage).FullName}-received");
    }

    public void Accept(StateMachineVisitor visitor)
    {
        visitor.Visit(this);
    }

    public async Task Execute(BehaviorContext<SagaState, TMessage> context,
        IBehavior<SagaState, TMessage> next)
    {
        var messageFullName = typeof(TMessage).GetFullNameWithoutNamespace();
        var lockKey = $"{context.Saga.CorrelationId}:{messageFullName}";

        // A non-blank value means another handler holds this key, so the message faults instead of
        // waiting.
        if (!string.IsNullOrWhiteSpace(await _distributedCache.GetStringAsync(lockKey)))
        {
            throw new MassTransitException($"Saga message {lockKey} is locked.");
        }

        // The 60-second expiry lets the lock lapse even if removal never runs.
        await _distributedCache.SetStringAsync(lockKey, "locked", new DistributedCacheEntryOptions
        {
            AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(60)
        });

        try
        {
            // SingleAsync throws when no step, or more than one, matches.
            var step = await _dbContext.Set<Step>().AsSplitQuery().Include(x => x.Pages)
                .SingleAsync(x => x.CorrelationId == context.Saga.CorrelationId &&
                                  x.Name == messageFullName, context.CancellationToken);

            // With MessageTotal 3, three pages complete the step, while two leave it unchanged.
            if (step.Pages.Count >= step.MessageTotal)
            {
                step.EndTime = DateTime.UtcNow;
                step.Pages.Clear();

                await _dbContext.SaveChangesAsync(context.CancellationToken);
            }
        }
        finally
        {
            // Runs in finally so a failed lookup or save still releases the lock.
            await _distributedCache.RemoveAsync(lockKey);
        }

        // Reached only after success, because any exception above skips the next behavior.
        await next.Execute(context);
    }

    public Task Faulted<TException>(BehaviorExceptionContext<SagaState, TMessage, TException> context,
        IBehavior<SagaState, TMessage> next)
        where TException : Exception
    {
        return next.Faulted(context);
    }
}
