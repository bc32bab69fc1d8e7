/*
 * Handles a MediatR request to change the cron schedule of a plugin's Quartz trigger. It validates
 * the request, finds the trigger named after the plugin job for the given plugin and instance
 * within the plugin group, and replaces it with a new cron trigger only when the expression
 * differs. Every failure, including a failed guard, is logged and reported as false rather than
 * thrown. True means either the trigger was rescheduled or nothing needed changing.
 */
using MediatR;
using NLog;
using Quartz;
using Quartz.Impl.Matchers;
using Seterlund.CodeGuard;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Dravodor.VarastoStore.Model.Handlers
{
    public class UpdatePluginCronRequestHandler : IRequestHandler<UpdatePluginCronRequest, bool>
    {
        private readonly ISchedulerFactory schedulerFactory;
        private readonly ILogger logger;

        public UpdatePluginCronRequestHandler(ISchedulerFactory schedulerFactory, ILogger logger)
        {
            this.schedulerFactory = schedulerFactory;
            this.logger = logger;
        }

        public async Task<bool> Handle(UpdatePluginCronRequest request, CancellationToken cancellationToken)
        {
            try
            {
                // Each guard throws on invalid input, which the catch turns into false; PluginName
                // itself is not checked.
                Guard.That(request).IsNotNull<UpdatePluginCronRequest>();
                Guard.That(request.InstanceName).IsNotNullOrWhiteSpace();
                Guard.That(request.PluginAuthorization).IsNotNull<PluginAuthorizationDto>();
                Guard.That(request.PluginAuthorization.CronExpression).IsNotNullOrWhiteSpace();

                var sched = await schedulerFactory.GetScheduler().ConfigureAwait(false);
                var triggers = await sched.GetTriggerKeys(GroupMatcher<TriggerKey>.AnyGroup()).ConfigureAwait(false);
                var pluginJobName = VarastoJob.GetPluginJobName(request.PluginName, request.InstanceName);

                // SingleOrDefault throws if two keys match, which also ends in false.
                var triggerKey = triggers.SingleOrDefault(p => p.Name == pluginJobName && p.Group == GenericPluginJob.PluginGroupName);

                // Rescheduling is skipped when the trigger is missing, is not a cron trigger, or
                // already has the same expression. The comparison is case-sensitive, so a change
                // in letter case alone counts as a change.
                if (triggerKey != null && await sched.GetTrigger(triggerKey).ConfigureAwait(false) is ICronTrigger existingTrigger && !existingTrigger.CronExpressionString.Equals(request.PluginAuthorization.CronExpression))
                {
                    // The new trigger reuses the old name and group, so later lookups by plugin
                    // job name still find it.
                    var quartzTrigger = TriggerBuilder.Create()
                        .WithIdentity(pluginJobName, GenericPluginJob.PluginGroupName)
                        .WithCronSchedule(request.PluginAuthorization.CronExpression)
                        .ForJob(pluginJobName, GenericPluginJob.PluginGroupName)
                        .Build();
                    var rescheduleDatetimeOffset = await sched.RescheduleJob(triggerKey, quartzTrigger).ConfigureAwait(false);
                    // RescheduleJob yields no date when Quartz cannot compute a next fire time;
                    // the second message then logs the expression instead.
                    if (rescheduleDatetimeOffset.HasValue)
                        logger.Info("({0}){1}: Next fire date : {2}", request.InstanceName, pluginJobName, rescheduleDatetimeOffset.Value.DateTime.ToLocalTime().ToString("yyyyMMdd HHmmss"));
                    else
                        logger.Info("({0}){1}: Nie można określić daty następnego uruchomienia '{2}'", request.InstanceName, pluginJobName, request.PluginAuthorization.CronExpression);
                }
                else
                    logger.Debug("Brak zmiany crona dla {0}", pluginJobName);

                return true;
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Nie udało się zmienić cron-a dla plugina");
                return false;
            }
        }
    }
}
