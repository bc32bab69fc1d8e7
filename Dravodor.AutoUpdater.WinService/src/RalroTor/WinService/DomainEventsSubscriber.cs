/*
 * Hands the Autofac container to the message bus subscriber, then registers two topic
 * subscriptions, each pairing an update event type (web API or database) with its handler type.
 */
using Autofac;
using Dravodor.AutoUpdater.Model;

namespace RalroTor.WinService {
    public class DomainEventsSubscriber {
        public IContainer container;
        public DomainEventsSubscriber(IContainer _container) {
            container = _container;
        }
        public void Subscribe() {
            // The container is handed over before either subscription is registered.
            MessageBusSubscriber.SetIocContainer(container);
            MessageBusSubscriber.Subscribe<UpdateWebApiEventHandler, UpdateWebApiEvent>(DestinationType.Topic);
            MessageBusSubscriber.Subscribe<UpdateDatabaseEventHandler, UpdateDatabaseEvent>(DestinationType.Topic);
        } 
    }
    
}
