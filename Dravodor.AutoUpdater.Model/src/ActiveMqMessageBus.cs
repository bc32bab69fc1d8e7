using Apache.NMS;

namespace Dravodor.AutoUpdater.Model
{
    /// <summary>
    /// Sends domain events as text messages to the configured destination, as a topic or a queue of
    /// that name. Each message's NMSType is the event's class name, by which subscribers pick their
    /// events. The session belongs to the container, which closes it.
    /// </summary>
    public class ActiveMqMessageBus : IMessageBus
    {
        private readonly ISession session;
        private readonly string destination;
        private readonly ITextMessageSerializer serializer;

        public ActiveMqMessageBus(ISession session, string destination, ITextMessageSerializer serializer)
        {
            this.session = session;
            this.destination = destination;
            this.serializer = serializer;
        }

        public void Publish<T>(DestinationType destinationType, T domainEvent) where T : DomainEvent
        {
            using (var producer = session.CreateProducer(GetDestination(destinationType)))
            {
                var message = session.CreateTextMessage(serializer.Serialize(domainEvent));
                message.NMSType = domainEvent.GetType().Name;
                producer.Send(message);
            }
        }

        /// <summary>
        /// Hands each event of type T arriving on the destination to the handler.
        /// </summary>
        public void Subscribe<T>(DestinationType destinationType, MessageHandler<T> handler) where T : DomainEvent
        {
            var consumer = session.CreateConsumer(GetDestination(destinationType), "JMSType = '" + typeof(T).Name + "'");
            consumer.Listener += message => handler(serializer.Deserialize<T>(((ITextMessage)message).Text));
        }

        private IDestination GetDestination(DestinationType destinationType)
        {
            return destinationType == DestinationType.Topic ? (IDestination)session.GetTopic(destination) : session.GetQueue(destination);
        }

        public void Dispose()
        {
        }
    }
}
