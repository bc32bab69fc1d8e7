/*
 * Refreshes plugin authorizations for one instance. All registered plugins are sent to the central
 * service, and every returned detail is applied to the registry. Plugin execution is then
 * rescheduled. If no list comes back, all authorizations are removed and plugins are rescheduled
 * anyway, and the handler returns false.
 */
namespace Dravodor.VarastoStore.Model
{
    using System.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using MediatR;
    using NLog;

    public class UpdatePluginAuthorizationHandler : IRequestHandler<UpdatePluginAuthorizationsRequest, bool>
    {
        private readonly IPluginSchedulerService schedulerService;
        private readonly IInstanceRegisteredPlugins registeredPlugins;
        private readonly IServiceFactory<IVarastoCentralService> serviceFactory;
        private readonly ILogger logger;

        public UpdatePluginAuthorizationHandler(IPluginSchedulerService schedulerService, IInstanceRegisteredPlugins registeredPlugins, IServiceFactory<IVarastoCentralService> serviceFactory, ILogger logger)
        {
            this.schedulerService = schedulerService;
            this.registeredPlugins = registeredPlugins;
            this.serviceFactory = serviceFactory;
            this.logger = logger;
        }

        public async Task<bool> Handle(UpdatePluginAuthorizationsRequest request, CancellationToken cancellationToken)
        {
            // A missing service throws here, before any registry change, and the exception is not
            // caught in this handler.
            var centralService = this.serviceFactory.GetService(request.InstanceName) ?? throw new System.InvalidOperationException("Missing varastoCentralService for instance name " + request.InstanceName);
            // The list includes every registered plugin of the instance, whatever its current
            // authorization.
            var authRequest = this.registeredPlugins.GetAll(request.InstanceName)
                .ToList()
                .ConvertAll(p => new PluginAuthorizationRequestDto(p.Name, p.AuthKey, p.Version, p.InterfaceVersion));

            var authResponse = await centralService.GetPluginAuthorizationData(authRequest).ConfigureAwait(false);

            // An empty but non-null list still counts as success. Nothing is updated, but the
            // reschedule runs anyway.
            if (authResponse?.List != null)
            {
                authResponse.List.ToList().ForEach(p => this.registeredPlugins.UpdatePluginAuthorization(request.InstanceName, p));

                await this.schedulerService.ReschedulePluginExecution(request.InstanceName).ConfigureAwait(false);
                return true;
            }

            // Removing every authorization first means the reschedule that follows runs with no
            // plugin authorized.
            logger.Error("Nie otrzymano żadnych autoryzacji. Wyłączamy pluginy.");
            this.registeredPlugins.RemoveAllPluginAuthorization(request.InstanceName);
            await this.schedulerService.ReschedulePluginExecution(request.InstanceName).ConfigureAwait(false);
            return false;
        }
    }
}
