/*
 * Logs each message at Information level after it has been published, with the type's full name
 * and its "page" and "messageTotal" headers. The pre-publish and fault hooks do nothing.
 */
using MassTransit;
using Microsoft.Extensions.Logging;

namespace dalrimex.Bus.Observer;

public class PublishObserver : IPublishObserver
{
    private readonly ILogger<PublishObserver> _logger;

    public PublishObserver(ILogger<PublishObserver> logger)
    {
        _logger = logger;
    }

    public Task PostPublish<T>(PublishContext<T> context) where T : class
    {
        // The level check skips the header lookups when Information logging is off. An absent
        // header counts as 1, so an unpaged message logs as 1 of 1.
        if (_logger.IsEnabled(LogLevel.Information))
        {
            context.Headers.TryGetHeader("page", out var page);
            context.Headers.TryGetHeader("messageTotal", out var messageTotal);

            ObserverLog.MessageSent(_logger, typeof(T).FullName, page ?? 1, messageTotal ?? 1);
        }

        return Task.CompletedTask;
    }

    public Task PrePublish<T>(PublishContext<T> context) where T : class
    {
        return Task.CompletedTask;
    }

    public Task PublishFault<T>(PublishContext<T> context, Exception exception) where T : class
    {
        return Task.CompletedTask;
    }
}
