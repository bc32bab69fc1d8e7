// Temporary seam until the events issue brings the ActiveMQ classes: MessageBusModule.cs and
// DomainEventsSubscriber.cs are left out of the build (see the csproj) and these two types take
// their place, refusing to run, so the service starts only with ActiveMQ off.
using System;
using System.Reflection;
using Autofac;

namespace Dravodor.AutoUpdater.WinService
{
    public class MessageBusModule : Autofac.Module
    {
        public MessageBusModule(string brokerUri, string destination, string username, string password, Assembly modelAssembly)
        {
            throw new NotSupportedException("ActiveMQ is not built in yet; set enable=\"false\" in the activeMq section");
        }
    }

    public class DomainEventsSubscriber
    {
        public DomainEventsSubscriber(IContainer container)
        {
            throw new NotSupportedException("ActiveMQ is not built in yet");
        }

        public void Subscribe()
        {
        }
    }
}
