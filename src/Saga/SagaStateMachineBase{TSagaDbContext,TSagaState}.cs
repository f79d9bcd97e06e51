/*
 * Builds the event handlers of a MassTransit saga state machine whose work is split into segments
 * named by string keys, each made of steps that arrive as pages of entities. WhenInitial stamps
 * the start time, stores the saga's correlation id on the shared SagaBusContext and publishes the
 * first command of every assembly in the segment that is not completed. WhenEntitiesFirst,
 * WhenEntities, WhenEntitiesLast and WhenEntitiesFinal run the same three activities on each page:
 * mark it received, run the caller's activity, then set the step's end time. Only once the step's
 * end time is set do they move on: to the next command, to the same segment again, to the next
 * segment, or to the end of the saga.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using MassTransit;
using dalrimex.Bus.Saga.Activities;
using dalrimex.Bus.Saga.Extensions;
using dalrimex.Bus.Saga.Persistence;
using dalrimex.Bus.Saga.Services;
using dalrimex.Bus.Contracts;

namespace dalrimex.Bus.Saga;

public abstract class SagaStateMachineBase<TSagaDbContext, TSagaState> : MassTransitStateMachine<TSagaState>
    where TSagaDbContext : SagaDbContext
    where TSagaState : SagaStateBase
{
    protected SagaBusContext SagaBusContext { get; }
    protected TimeProvider TimeProvider { get; }

    /// <summary>
    /// With no TimeProvider given, the system clock is used; a test can pass its own to fix
    /// StartTime and EndTime.
    /// </summary>
    protected SagaStateMachineBase(SagaBusContext sagaBusContext, TimeProvider? timeProvider = null)
    {
        SagaBusContext = sagaBusContext;
        TimeProvider = timeProvider ?? TimeProvider.System;

        InstanceState(x => x.CurrentState);
    }

    protected virtual EventActivityBinder<TSagaState, TResponse> WhenInitial<TResponse>(Event<TResponse> @event, State nextState, string key) 
        where TResponse : class
    {
        // Order matters here. The correlation id is stored on SagaBusContext, and the saga is in
        // nextState, before the first commands are published.
        return When(@event)
            .Then(context => context.Saga.StartTime = TimeProvider.GetUtcNow().UtcDateTime)
            .Then(context => SagaBusContext.CorrelationId = context.Saga.CorrelationId)
            .TransitionTo(nextState)
            .ThenAsync(context => PublishNotCompletedAsync(context, key));
    }

    protected virtual EventActivityBinder<TSagaState, TResponse> WhenEntitiesFirst<TResponse, TMessage, TActivity, TNextCommand>(
        Event<TResponse> @event, string key, State nextState) 
        where TResponse : class, IDataMessage<TMessage>
        where TActivity : ActivityBase<TSagaState, TResponse>
        where TNextCommand : class, new()
    {
        return When(@event)
            .Then(x => SagaBusContext.Run(typeof(TSagaState), key, typeof(TResponse).Assembly))
            .Activity(x => x.OfType<SetSagaMessageReceivedActivity<TSagaDbContext, TSagaState, TResponse>>())
            .Activity(x => x.OfType<TActivity>())
            .Activity(x => x.OfType<SetSagaStepEndTimeActivity<TSagaDbContext, TSagaState, TResponse>>())
            .If(IsLastMessageReceived<TResponse, TMessage>, binder => binder
                .TransitionTo(nextState)
                .ThenAsync(context => context.Publish(new TNextCommand(), c => c.CorrelationId = context.Saga.CorrelationId))
            );
    }

    protected virtual EventActivityBinder<TSagaState, TResponse> WhenEntities<TResponse, TMessage, TActivity, TNextCommand>(
        Event<TResponse> @event, State nextState) 
        where TResponse : class, IDataMessage<TMessage>
        where TActivity : ActivityBase<TSagaState, TResponse>
        where TNextCommand : class, new()
    {
        return When(@event)
            .Activity(x => x.OfType<SetSagaMessageReceivedActivity<TSagaDbContext, TSagaState, TResponse>>())
            .Activity(x => x.OfType<TActivity>())
            .Activity(x => x.OfType<SetSagaStepEndTimeActivity<TSagaDbContext, TSagaState, TResponse>>())
            .If(IsLastMessageReceived<TResponse, TMessage>, binder => binder
                .TransitionTo(nextState)
                .ThenAsync(context => context.Publish(new TNextCommand(), c => c.CorrelationId = context.Saga.CorrelationId))
            );
    }

    /// <summary>
    /// After the step's last page, the assembly is stopped. If NotCompleted still lists assemblies
    /// for this key, the segment is published again from initialState; otherwise the saga moves on
    /// and publishes the first commands of nextKey.
    /// </summary>
    protected virtual EventActivityBinder<TSagaState, TResponse> WhenEntitiesLast<TResponse, TMessage, TActivity>(
        Event<TResponse> @event, string key, State initialState, string nextKey, State nextSegmentState) 
        where TResponse : class, IDataMessage<TMessage>
        where TActivity : ActivityBase<TSagaState, TResponse>
    {
        return When(@event)
            .Activity(x => x.OfType<SetSagaMessageReceivedActivity<TSagaDbContext, TSagaState, TResponse>>())
            .Activity(x => x.OfType<TActivity>())
            .Activity(x => x.OfType<SetSagaStepEndTimeActivity<TSagaDbContext, TSagaState, TResponse>>())
            .If(IsLastMessageReceived<TResponse, TMessage>, binder => binder
                .Then(context => SagaBusContext.Stop(typeof(TSagaState), key, typeof(TResponse).Assembly))
                .IfElse(context => SagaBusContext.NotCompleted(typeof(TSagaState), key).Any(),
                    binder => binder
                        .TransitionTo(initialState)
                        .ThenAsync(context => PublishNotCompletedAsync(context, key)),
                    binder => binder
                        .TransitionTo(nextSegmentState)
                        .ThenAsync(context => PublishNotCompletedAsync(context, nextKey))));
    }

    protected virtual EventActivityBinder<TSagaState, TResponse> WhenEntitiesFinal<TResponse, TMessage, TActivity>(
        Event<TResponse> @event, string key, State initialState) 
        where TResponse : class, IDataMessage<TMessage>
        where TActivity : ActivityBase<TSagaState, TResponse>
    {
        // Only this handler sets EndTime, the value the example's Program polls for, and it does
        // so just before Finalize moves the saga to MassTransit's final state.
        return When(@event)
            .Activity(x => x.OfType<SetSagaMessageReceivedActivity<TSagaDbContext, TSagaState, TResponse>>())
            .Activity(x => x.OfType<TActivity>())
            .Activity(x => x.OfType<SetSagaStepEndTimeActivity<TSagaDbContext, TSagaState, TResponse>>())
            .If(IsLastMessageReceived<TResponse, TMessage>, binder => binder
                .Then(context => SagaBusContext.Stop(typeof(TSagaState), key, typeof(TResponse).Assembly))
                .IfElse(context => SagaBusContext.NotCompleted(typeof(TSagaState), key).Any(),
                    binder => binder
                        .TransitionTo(initialState)
                        .ThenAsync(context => PublishNotCompletedAsync(context, key)),
                    binder => binder
                        .Then(context => context.Saga.EndTime = TimeProvider.GetUtcNow().UtcDateTime)
                        .Finalize()));
    }

    protected static bool IsLastMessageReceived<TResponse, TMessage>(BehaviorContext<TSagaState, TResponse> context) 
        where TResponse : class, IDataMessage<TMessage>
    {
        // Steps are matched by the response type's name without namespace, for example
        // "ProductsResponse". Single throws when no step, or more than one step, has that name.
        return context.Saga.Steps.Single(x => x.Name == typeof(TResponse).GetFullNameWithoutNamespace()).EndTime.HasValue;
    }

    protected virtual async Task PublishNotCompletedAsync<TResponse>(
        BehaviorContext<TSagaState, TResponse> context, string key) 
        where TResponse : class
    {
        // Commands are published one at a time, one per assembly that NotCompleted returns for the
        // key. Each command is looked up by saga type, key and assembly.
        foreach (var assembly in SagaBusContext.NotCompleted(typeof(TSagaState), key))
        {
            await context.Publish(SagaBusContext.FirstCommandByAssemblyBySegment[typeof(TSagaState)][key][assembly], 
                c => c.CorrelationId = context.Saga.CorrelationId);
        }
    }
}
