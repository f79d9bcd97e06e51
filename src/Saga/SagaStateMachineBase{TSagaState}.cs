/*
 * Saves callers from naming a context: this fixes SagaDbContext as the context type, and only the
 * saga-state type needs to be given.
 */
using dalrimex.Bus.Saga.Persistence;
using dalrimex.Bus.Saga.Services;
using MassTransit;
using Microsoft.Extensions.Options;
using System;

namespace dalrimex.Bus.Saga;
public abstract class SagaStateMachineBase<TSagaState> : SagaStateMachineBase<SagaDbContext, TSagaState>
        where TSagaState : SagaStateBase
{
    protected SagaStateMachineBase(SagaBusContext sagaBusContext, TimeProvider? timeProvider = null) : base(sagaBusContext, timeProvider)
    {
    }
}
