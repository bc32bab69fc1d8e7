/*
 * Defines a typed handler contract for domain events, plus two callback delegates: one for events
 * and one for raw text messages.
 */
namespace Dravodor.AutoUpdater.Model
{
    public interface IDomainEventHandler<in T> where T : DomainEvent
    {
        void Handle(T domainEvent);
    }

    public delegate void MessageHandler<in T>(T domainEvent);

    public delegate void MessageReceivedDelegate(string message);
}
