/*
 * Records that the saga received a message of type TMessage. Execute loads the saga's Step rows
 * with their pages, finds or creates the step named after the message type, appends a page, saves,
 * and only then hands control to the next activity. Faulted passes faults straight on.
 */
using System.Linq.Expressions;
using dalrimex.Bus.Saga.Extensions;
using dalrimex.Bus.Saga.Persistence;
using MassTransit;
using Microsoft.EntityFrameworkCore;

namespace dalrimex.Bus.Saga.Activities;

public class SetSagaMessageReceivedActivity<TSagaDbContext, TSagaState, TMessage>(
    TSagaDbContext dbContext,
    TimeProvider? timeProvider = null)
        : IStateMachineActivity<TSagaState, TMessage>
            where TSagaDbContext : SagaDbContext
            where TSagaState : SagaStateBase
            where TMessage : class
{
    protected TSagaDbContext DbContext { get; } = dbContext;
    protected TimeProvider TimeProvider { get; } = timeProvider ?? TimeProvider.System;

    public void Probe(ProbeContext context)
    {
        context.CreateScope($"{typeof(TMessage).FullName}-received");
    }

    public void Accept(StateMachineVisitor visitor)
    {
        visitor.Visit(this);
    }

    public virtual async Task Execute(BehaviorContext<TSagaState, TMessage> context,
        IBehavior<TSagaState, TMessage> next)
    {
        // All steps of this saga are loaded, not just the matching one, so that a new step's Order
        // can follow the highest existing one; the split query fetches pages separately from
        // steps.
        var steps = await DbContext
            .Set<Step>()
            .AsSplitQuery()
            .Include(x => x.Pages)
            .Where(x => x.CorrelationId == context.Saga.CorrelationId)
            .ToListAsync(context.CancellationToken);

        var messageFullName = typeof(TMessage).GetFullNameWithoutNamespace();
        // SingleOrDefault throws if two steps share this name, so each message type maps to at
        // most one step per saga.
        var step = steps.SingleOrDefault(x => x.Name == messageFullName);

        if (step == null)
        {
            // Order example: existing orders 1 and 3 give 4, and no steps gives 1. A missing
            // messageTotal header counts as a total of 1.
            step = new Step
            {
                CorrelationId = context.Saga.CorrelationId,
                Order = (steps.Max(x => (int?)x.Order) ?? 0) + 1,
                AssemblyName = typeof(TMessage).Assembly.GetName().Name,
                Name = messageFullName,
                StartTime = TimeProvider.GetUtcNow().UtcDateTime,
                MessageTotal = context.Headers.Get<int>("messageTotal") ?? 1,
            };

            context.Saga.Steps.Add(step);
        }

        // Each received message adds one page to its step; a missing page header counts as page 1.
        step.Pages.Add(new StepPage
        {
            PageNumber = context.Headers.Get<int>("page") ?? 1
        });

        // Saved before the next activity runs, so it can read this page; the message's transaction
        // undoes the save when a later activity faults.
        await DbContext.SaveChangesAsync(context.CancellationToken);

        await next.Execute(context);
    }

    public virtual Task Faulted<TException>(BehaviorExceptionContext<TSagaState, TMessage, TException> context,
        IBehavior<TSagaState, TMessage> next) where TException : Exception
    {
        return next.Faulted(context);
    }
}
