/*
 * Binds the generic saga state machine base to the default SagaState instance type.
 */
using MassTransit;
using dalrimex.Bus.Saga.Extensions;
using dalrimex.Bus.Saga.Persistence.Base;
using dalrimex.Bus.Saga.Services;

namespace dalrimex.Bus.Saga;

/// <summary>
/// The bus context goes unchanged to the generic base constructor.
/// </summary>
public abstract class SagaStateMachineBase(SagaBusContext sagaBusContext) :
    SagaStateMachineBase<SagaState>(sagaBusContext);
