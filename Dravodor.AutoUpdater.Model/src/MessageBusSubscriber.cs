using Apache.NMS;
using Autofac;

namespace Dravodor.AutoUpdater.Model
{
    /// <summary>
    /// Subscribes event handlers to the broker through the container's message bus; each event is
    /// handled by a handler resolved in its own lifetime scope.
    /// </summary>
    public static class MessageBusSubscriber
    {
        private static IContainer container;

        public static void SetIocContainer(IContainer iocContainer)
        {
            container = iocContainer;
        }

        public static void Subscribe<THandler, TEvent>(DestinationType destinationType)
            where THandler : IDomainEventHandler<TEvent>
            where TEvent : DomainEvent
        {
            var messageBus = (ActiveMqMessageBus)container.Resolve<IMessageBus>();
            messageBus.Subscribe<TEvent>(destinationType, domainEvent =>
            {
                using (var scope = container.BeginLifetimeScope())
                {
                    scope.Resolve<THandler>().Handle(domainEvent);
                }
            });
            // Messages are delivered once the connection is started.
            container.Resolve<IConnection>().Start();
        }
    }
}
