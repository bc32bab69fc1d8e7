/*
 * Two empty broker events and their handlers. Each handler ignores the event's content and asks
 * the update-procedure service to run the procedure event named after the event's class, so an
 * Events entry in the procedure must carry that same name to be run.
 */
namespace Dravodor.AutoUpdater.Model
{
    /// <summary>
    /// Asks the service to run the procedure's "UpdateWebApiEvent" event steps.
    /// </summary>
    public class UpdateWebApiEvent : DomainEvent
    {
    }

    /// <summary>
    /// Asks the service to run the procedure's "UpdateDatabaseEvent" event steps.
    /// </summary>
    public class UpdateDatabaseEvent : DomainEvent
    {
    }

    /// <summary>
    /// MessageBusSubscriber resolves this handler from a fresh lifetime scope for each incoming
    /// message.
    /// </summary>
    public class UpdateWebApiEventHandler : IDomainEventHandler<UpdateWebApiEvent>
    {
        private readonly IUpdateProcedureService updateProcedureService;

        public UpdateWebApiEventHandler(IUpdateProcedureService updateProcedureService)
        {
            this.updateProcedureService = updateProcedureService;
        }

        public void Handle(UpdateWebApiEvent domainEvent)
        {
            // nameof keeps the name tied to the class name, which is also the NMSType
            // ActiveMqMessageBus publishes under and the JMSType its subscriptions select on.
            updateProcedureService.ExecuteEvent(nameof(UpdateWebApiEvent));
        }
    }

    public class UpdateDatabaseEventHandler : IDomainEventHandler<UpdateDatabaseEvent>
    {
        private readonly IUpdateProcedureService updateProcedureService;

        public UpdateDatabaseEventHandler(IUpdateProcedureService updateProcedureService)
        {
            this.updateProcedureService = updateProcedureService;
        }

        public void Handle(UpdateDatabaseEvent domainEvent)
        {
            updateProcedureService.ExecuteEvent(nameof(UpdateDatabaseEvent));
        }
    }
}
