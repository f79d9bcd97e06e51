/*
 * MediatR notification handler that republishes each notification it receives through the injected
 * MassTransit publish endpoint.
 */
namespace dalrimex.Bus.Replication;

using MassTransit;
using MediatR;

public abstract class DomainEventHandlerBase<TNotification> : INotificationHandler<TNotification>
    where TNotification : INotification
{
    protected DomainEventHandlerBase(IPublishEndpoint bus)
    {
        Bus = bus;
    }

    protected IPublishEndpoint Bus { get; }

    /// <summary>
    /// Returning the publish task lets publish failures reach whoever awaits Handle; subclasses may
    /// override this.
    /// </summary>
    public virtual Task Handle(TNotification notification, CancellationToken cancellationToken)
    {
        return Bus.Publish(notification, cancellationToken);
    }
}
