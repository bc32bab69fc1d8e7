/*
 * Registers MockActiveMqMessageBus as the IMessageBus, one per lifetime scope, for runs where
 * ActiveMQ is not enabled.
 */
using Autofac;
using Dravodor.AutoUpdater.Model;

namespace Dravodor.AutoUpdater.WinService
{
    public class MockMessageBusModule : Module
    {
        public MockMessageBusModule()
        {
        }

        protected override void Load(ContainerBuilder builder)
        {            
            builder.Register(c => new MockActiveMqMessageBus()).As<IMessageBus>().InstancePerLifetimeScope();
        }
    }
}
