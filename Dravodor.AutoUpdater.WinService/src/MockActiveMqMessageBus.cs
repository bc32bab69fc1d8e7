using Dravodor.AutoUpdater.Model;
using Newtonsoft.Json;
using NLog;

namespace Dravodor.AutoUpdater.WinService
{
    /// <summary>
    /// Message bus used while ActiveMQ is off: each published event is written to the log only.
    /// </summary>
    public class MockActiveMqMessageBus : IMessageBus
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();

        public void Publish<T>(DestinationType destinationType, T domainEvent) where T : DomainEvent
        {
            Log.Info("ActiveMQ disabled, {0} {1} not sent: {2}", destinationType, typeof(T).Name, JsonConvert.SerializeObject(domainEvent));
        }

        public void Dispose()
        {
        }
    }
}
