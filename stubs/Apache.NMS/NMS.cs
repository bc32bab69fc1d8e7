// Stand-in for the Apache.NMS API (interfaces of the messaging client): only the members the
// AutoUpdater's message bus calls. The work is done by Apache.NMS.ActiveMQ in ActiveMQ.cs.
using System;

namespace Apache.NMS
{
    public enum AcknowledgementMode
    {
        AutoAcknowledge
    }

    public interface IConnectionFactory
    {
        IConnection CreateConnection(string userName, string password);
    }

    public interface IConnection : IDisposable
    {
        ISession CreateSession(AcknowledgementMode acknowledgementMode);
        void Start();
        void Close();
    }

    public interface ISession : IDisposable
    {
        ITopic GetTopic(string name);
        IQueue GetQueue(string name);
        IMessageProducer CreateProducer(IDestination destination);
        IMessageConsumer CreateConsumer(IDestination destination, string selector);
        ITextMessage CreateTextMessage(string text);
        void Close();
    }

    public interface IDestination
    {
    }

    public interface ITopic : IDestination
    {
        string TopicName { get; }
    }

    public interface IQueue : IDestination
    {
        string QueueName { get; }
    }

    public interface IMessage
    {
        /// <summary>The JMS type header (JMSType), used to tell events apart.</summary>
        string NMSType { get; set; }
        IDestination NMSDestination { get; }
    }

    public interface ITextMessage : IMessage
    {
        string Text { get; set; }
    }

    public interface IMessageProducer : IDisposable
    {
        void Send(IMessage message);
    }

    public delegate void MessageListener(IMessage message);

    public interface IMessageConsumer : IDisposable
    {
        event MessageListener Listener;
        void Close();
    }
}
