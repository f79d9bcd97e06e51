/*
 * Base record for a saga instance in MassTransit, keyed by CorrelationId. It holds its current
 * state name, its steps and its start and end times.
 */
using MassTransit;
using System;
using System.Collections.Generic;

namespace dalrimex.Bus.Saga.Persistence;

public abstract class SagaStateBase : SagaStateMachineInstance, ISaga
{
    public Guid CorrelationId { get; set; }
    public string? CurrentState { get; set; }
    /// <summary>
    /// Starts as an empty set, so a new instance never has a null Steps collection.
    /// </summary>
    public ICollection<Step> Steps { get; set; } = new HashSet<Step>();
    public DateTime StartTime { get; set; }
    public DateTime? EndTime { get; set; }
    public byte[]? RowVersion { get; set; }
}
