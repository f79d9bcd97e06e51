/*
 * Base record giving derived messages a settable MassTransit Guid correlation id.
 */
using MassTransit;

namespace dalrimex.Bus.Saga.Contracts;

public abstract record CorrelatedByGuid : CorrelatedBy<Guid>
{
    public Guid CorrelationId { get; set; }
}
