/*
 * Registers the ActiveMQ plumbing for the given broker and destination. It adds a single
 * connection factory for the broker URI and one connection opened with the given credentials that
 * everything shares. It also adds a session and an ActiveMqMessageBus per lifetime scope, a JSON
 * text serializer, and the domain event handlers of the model assembly.
 */
using System.Reflection;
using Autofac;
using Dravodor.AutoUpdater.Model;
using Apache.NMS;
using Apache.NMS.ActiveMQ;

namespace Dravodor.AutoUpdater.WinService
{
    public class MessageBusModule : Autofac.Module
    {
        private readonly string brokerUri;
        private readonly string destination;
        private readonly string username;
        private readonly string password;
        private readonly Assembly modelAssembly;

        public MessageBusModule(string brokerUri, string destination, string username, string password, Assembly modelAssembly)
        {
            this.brokerUri = brokerUri;
            this.destination = destination;
            this.username = username;
            this.password = password;
            this.modelAssembly = modelAssembly;
        }

        protected override void Load(ContainerBuilder builder)
        {
            //ActiveMQ
            builder.Register(c => new ConnectionFactory(brokerUri)).As<IConnectionFactory>().SingleInstance();
            builder.Register(c => c.Resolve<IConnectionFactory>().CreateConnection(username, password)).As<IConnection>().SingleInstance();
            // Sessions use automatic acknowledgement, so the session acknowledges each message
            // once it has been delivered to the consumer.
            builder.Register(c => c.Resolve<IConnection>().CreateSession(AcknowledgementMode.AutoAcknowledge)).As<ISession>().InstancePerLifetimeScope();
            builder.Register(c => new ActiveMqMessageBus(c.Resolve<ISession>(), destination, c.Resolve<ITextMessageSerializer>())).As<IMessageBus>().InstancePerLifetimeScope();

            // Classes ending in EventHandler are registered for each closed IDomainEventHandler<>
            // they implement and also as themselves, with their settable properties filled from
            // the container.
            builder.RegisterAssemblyTypes(modelAssembly)
                .Where(t => t.Name.EndsWith("EventHandler"))
                .AsClosedTypesOf(typeof(IDomainEventHandler<>))
                .AsSelf()
                .InstancePerLifetimeScope()
                .PropertiesAutowired();

            builder.RegisterType<JsonMessageSerializer>().As<ITextMessageSerializer>().InstancePerLifetimeScope();
        }
    }
}
