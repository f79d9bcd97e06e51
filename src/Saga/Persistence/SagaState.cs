/*
 * Holds the persisted saga: its correlation id, current state name, start and end times,
 * concurrency version, and steps. Steps starts as an empty set, so adding to it needs no null
 * check.
 */
using MassTransit;

namespace dalrimex.Bus.Saga.Persistence
{
    public class SagaState : SagaStateMachineInstance, ISaga
    {
        public virtual Guid CorrelationId { get; set; }
        public virtual string CurrentState { get; set; } = null!;
        public virtual DateTime StartTime { get; set; }
        public virtual DateTime? EndTime { get; set; }
        public virtual byte[] RowVersion { get; set; } = null!;
        public virtual ICollection<Step> Steps { get; set; } = new HashSet<Step>();
    }
}
