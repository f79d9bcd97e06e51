/*
 * Records that one page of a message has arrived for a saga, as a MassTransit state-machine
 * activity. It loads the saga's steps with their pages through the injected SagaDbContext, finds
 * the step named after the message type or creates one, and appends a page taken from the "page"
 * header. The change is saved before control passes to the next behavior.
 */
using dalrimex.Bus.Saga.Extensions;
using dalrimex.Bus.Saga.Persistence;
using Microsoft.EntityFrameworkCore;
using MassTransit;

namespace dalrimex.Bus.Saga.Activities;

public class SetSagaMessageReceivedActivity<TSagaState, TMessage>(SagaDbContext dbContext) : IStateMachineActivity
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
        // The type name without its namespace is the key that steps are matched and stored by.
        var messageFullName = typeof(TMessage).GetFullNameWithoutNamespace();
        
        // All of the saga's steps are loaded, not only the matching one, because a new step's
        // Order comes from the highest existing Order.
        var steps = await dbContext.Set<Step>()
            .Include(x => x.Pages)
            .AsSplitQuery()
            .Where(x => x.CorrelationId == context.Saga.CorrelationId)
            .ToListAsync(context.CancellationToken);

        // SingleOrDefault throws if two steps of this saga share the name.
        var step = steps.SingleOrDefault(x => x.Name == messageFullName);
        if (step == null)
        {
            // Order is one above the current maximum, so orders 1 and 3 give 4. With no steps, the
            // cast to int? makes Max return null, so the first step gets 1. MessageTotal defaults
            // to 1 when the header is absent.
            step = new Step()
            {
                CorrelationId = context.Saga.CorrelationId,
                Order = (steps.Max(x => (int?)x.Order) ?? 0) + 1,
                AssemblyName = typeof(TMessage).Assembly.GetName().Name!,
                Name = messageFullName,
                StartTime = DateTime.UtcNow,
                MessageTotal =
                    context.Headers.Get<int>("messageTotal") ??
                    1
            };
            context.Saga.Steps.Add(step);
        }

        // A page is added for every delivery, even if its page number repeats one already stored.
        step.Pages.Add(new StepPage()
        {
            PageNumber = context.Headers.Get<int>("page") ?? 1
        });

        // Saving before next runs means later steps that query this saga see the new page.
        await dbContext.SaveChangesAsync(context.CancellationToken);

        await next.Execute(context);
    }

    public Task Faulted<TException>(BehaviorExceptionContext<TSagaState, TMessage, TException> context,
        IBehavior<TSagaState, TMessage> next) where TException : Exception => next.Faulted(context);
}
