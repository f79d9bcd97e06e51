/*
 * Base class for activities on SagaState. It supplies the probe scope, the visitor hook and fault
 * pass-through. Execute forwards straight to the next behavior, so subclasses override it to add
 * work.
 */
using dalrimex.Bus.Saga.Persistence.Base;
using MassTransit;

namespace dalrimex.Bus.Saga;

public abstract class ActivityBase<TMessage> : IStateMachineActivity<SagaState, TMessage>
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

    /// <summary>
    /// Overrides must call next.Execute themselves, or the behavior chain stops there.
    /// </summary>
    public virtual Task Execute(BehaviorContext<SagaState, TMessage> context,
        IBehavior<SagaState, TMessage> next)
    {
        return next.Execute(context);
    }

    public Task Faulted<TException>(BehaviorExceptionContext<SagaState, TMessage, TException> context,
        IBehavior<SagaState, TMessage> next) where TException : Exception =>
        next.Faulted(context);
}
