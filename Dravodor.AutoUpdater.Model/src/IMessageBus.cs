/*
 * Defines a disposable bus that publishes domain events to either a topic or a queue.
 */
using System;

namespace Dravodor.AutoUpdater.Model
{
    public enum DestinationType
    {
        Topic,
        Queue
    }

    public interface IMessageBus : IDisposable
    {
        void Publish<T>(
            DestinationType destinationType,
            T domainEvent)
            where T : DomainEvent;
    }
}
