/*
 * Lets a derived saga activity override only the steps it needs: Execute and Faulted pass straight
 * to the next behavior by default.
 */
using System;
using System.Threading.Tasks;
using dalrimex.Bus.Saga.Persistence;
using MassTransit;

namespace dalrimex.Bus.Saga
{
    public abstract class ActivityBase<TSagaState, TMessage> : IStateMachineActivity<TSagaState, TMessage>
        where TSagaState : SagaStateBase
        where TMessage : class
    {
        public void Probe(ProbeContext context)
        {
            context.CreateScope($"{typeof(TMessage).FullName}-received");
        }

        public void Accept(StateMachineVisitor visitor)
        {
            visitor.Visit(this);
        }

        public virtual Task Execute(BehaviorContext<TSagaState, TMessage> context, IBehavior<TSagaState, TMessage> next)
        {
            // An override that skips next.Execute stops every later behavior in the state machine
            // pipeline from running.
            return next.Execute(context);
        }

        public virtual Task Faulted<TException>(
            BehaviorExceptionContext<TSagaState, TMessage, TException> context,
            IBehavior<TSagaState, TMessage> next)
            where TException : Exception
        {
            return next.Faulted(context);
        }
    }
}
