/*
 * Records, inside a MassTransit state machine, that a message of type TMessage reached the saga.
 * It loads the saga's existing steps with their pages and finds or creates the step named after
 * the message type. It then adds a page entry, saves, and only afterwards passes control to the
 * next behavior.
 */
using dalrimex.Bus.Saga.Extensions;
using dalrimex.Bus.Saga.Persistence;
using MassTransit;
using Microsoft.EntityFrameworkCore;
using SagaState = dalrimex.Bus.Saga.Persistence.Base.SagaState;

namespace dalrimex.Bus.Saga.Activities
{
    /// <summary>
    /// This activity is used to indicate the process was triggered by the current saga message (i.e. the saga was triggered)
    /// </summary>
    public class SetSagaMessageReceivedActivity<TMessage> : IStateMachineActivity<SagaState, TMessage>
        where TMessage : class
    {
        private readonly SagaDbContext _dbContext;

        public SetSagaMessageReceivedActivity(SagaDbContext dbContext)
        {
            _dbContext = dbContext;
        }

        public void Probe(ProbeContext context)
        {
            context.CreateScope($"{typeof(TMessage).FullName}-received");
        }

        public void Accept(StateMachineVisitor visitor)
        {
            visitor.Visit(this);
        }

        public async Task Execute(BehaviorContext<SagaState, TMessage> context, IBehavior<SagaState, TMessage> next)
        {
            // The split query loads the steps and their pages in separate SQL queries instead of
            // one joined result.
            var steps = await _dbContext.Set<Step>()
                .AsSplitQuery()
                .Include(x => x.Pages)
                .Where(x => x.CorrelationId == context.Saga.CorrelationId).ToListAsync(context.CancellationToken);

            var messageFullName = typeof(TMessage).GetFullNameWithoutNamespace();
            var step = steps.SingleOrDefault(x => x.Name == messageFullName);

            if (step is null)
            {
                step = new Step
                {
                    CorrelationId = context.Saga.CorrelationId,
                    Order = steps.Max(x => (int?)x.Order).GetValueOrDefault() + 1,
                    AssemblyName = typeof(TMessage).Assembly.GetName().Name,
                    Name = messageFullName,
                    StartTime = DateTime.UtcNow,
                    MessageTotal = context.Headers.Get<int>("messageTotal") ?? 1
                };

                context.Saga.Steps.Add(step);
            }

            // StepPage is keyed by step and page number, so a second message with the same "page"
            // header for this step fails when saved.
            step.Pages.Add(new StepPage
            {
                PageNumber = context.Headers.Get<int>("page") ?? 1
            });

            // Saving before calling next means the step and page rows are written before any later
            // activity runs.
            await _dbContext.SaveChangesAsync(context.CancellationToken);
            await next.Execute(context);
        }

        public Task Faulted<TException>(BehaviorExceptionContext<SagaState, TMessage, TException> context,
            IBehavior<SagaState, TMessage> next)
            where TException : Exception
        {
            // Faults pass through unchanged, since this activity adds nothing on failure.
            return next.Faulted(context);
        }
    }
}
