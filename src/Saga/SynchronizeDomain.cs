/*
 * Bridges a MediatR notification to the bus. Subclasses pick a message type T, and handling the
 * notification publishes one T.
 */
using dalrimex.Bus.Saga.Contracts;
using MassTransit;
using MediatR;

namespace dalrimex.Bus.Saga;

public static class SynchronizeDomain
{
    public record Command : INotification;

    public abstract class Handler<T> : INotificationHandler<Command> where T : CorrelatedByGuid
    {
        protected Handler(IPublishEndpoint bus)
        {
            Bus = bus;
        }

        protected IPublishEndpoint Bus { get; }

        public virtual Task Handle(Command notification, CancellationToken cancellationToken)
            => Bus.Publish<T>(new { CorrelationId = Guid.NewGuid() }, cancellationToken);
    }
}
