/*
 * Connects the message bus subscriber to the built Autofac container and subscribes the web API
 * update and database update events, each with its handler, as topic destinations.
 */
using Autofac;
using Autofac.Core;
using Dravodor.AutoUpdater.Model;
using Dravodor.AutoUpdater.WinService.Exceptions;
using System;

namespace Dravodor.AutoUpdater.WinService
{
    public class DomainEventsSubscriber
    {
        public IContainer container;
        public DomainEventsSubscriber(IContainer _container)
        {
            this.container = _container;

        }

        public void Subscribe()
        {
            MessageBusSubscriber.SetIocContainer(container);
            MessageBusSubscriber.Subscribe<UpdateWebApiEventHandler, UpdateWebApiEvent>(DestinationType.Topic);
            MessageBusSubscriber.Subscribe<UpdateDatabaseEventHandler, UpdateDatabaseEvent>(DestinationType.Topic);
            

        }
    }
}
