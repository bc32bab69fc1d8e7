/*
 * Keeps the Quartz schedule for an instance's plugins in line with their current authorization
 * data. ReschedulePluginExecution reads all trigger keys once, then handles each registered plugin
 * in turn. It schedules a new cron job for a plugin without one; for a plugin that has one, it
 * updates the job's parameters and cron, or deletes it once authorization is withdrawn. Job and
 * trigger share one name per plugin and instance in the plugin group, which is how an existing
 * trigger is found and how the job is addressed. An unauthorized plugin without a job is only
 * logged.
 */
using Dravodor.VarastoStore.Model;
using NLog;
using Quartz;
using Quartz.Impl.Matchers;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Dravodor.VarastoStore.Model
{
    public class PluginSchedulerService : IPluginSchedulerService, IAutoServiceRegister
    {
        private readonly IScheduler scheduler;
        private readonly IInstanceRegisteredPlugins registeredPlugins;
        private readonly ILogger logger;

        public PluginSchedulerService(IScheduler scheduler, IInstanceRegisteredPlugins registeredPlugins, ILogger logger)
        {
            this.scheduler = scheduler;
            this.registeredPlugins = registeredPlugins;
            this.logger = logger;
        }

        public async Task ReschedulePluginExecution(string instanceName)
        {
            var triggerKeys = await scheduler.GetTriggerKeys(GroupMatcher<TriggerKey>.AnyGroup()).ConfigureAwait(false);

            foreach (var authorizedPlugin in registeredPlugins.GetAll(instanceName))
            {
                var pluginJobName = VarastoJob.GetPluginJobName(authorizedPlugin.Name, instanceName);
                // Quartz trigger keys are unique by name and group, so at most one key matches and
                // SingleOrDefault cannot find duplicates.
                var existing = triggerKeys.SingleOrDefault(p => p.Name == pluginJobName && p.Group == GenericPluginJob.PluginGroupName);
                if (existing != null)
                {
                    // The update returns early for an unauthorized plugin, so only the deletion
                    // acts in that case; for an authorized plugin the delete step returns without
                    // doing anything.
                    await UpdateTriggerIfChanged(existing, pluginJobName, instanceName, authorizedPlugin.AuthInfo).ConfigureAwait(false);
                    await RemoveTriggerIfUnauthorized(pluginJobName, authorizedPlugin.AuthInfo).ConfigureAwait(false);
                }
                else
                {
                    await ScheduleNewPluginJob(instanceName, authorizedPlugin, pluginJobName).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Skips a plugin whose authorization is absent or not granted. Otherwise the job's data
        /// map carries the plugin name, job name, parameters and instance name, and a cron trigger
        /// with the same identity is built from the authorization's cron expression.
        /// </summary>
        private async Task ScheduleNewPluginJob(string instanceName, PluginInfo authorizedPlugin, string pluginJobName)
        {
            if (authorizedPlugin.AuthInfo?.Result != true)
            {
                logger.Info("({0}){1}: NOT AUTHORIZED - skipping scheduling", instanceName, pluginJobName);
                return;
            }

            var jdm = new Dictionary<string, object>
            {
                { GenericPluginJob.PluginNameConst, authorizedPlugin.Name },
                { GenericPluginJob.JobNameConst, pluginJobName },
                { GenericPluginJob.JobParameterConst, authorizedPlugin.AuthInfo.PluginParameters },
                { VarastoJob.InstanceNameConst, instanceName }
            };

            var job = JobBuilder.Create<GenericPluginJob>().WithIdentity(pluginJobName, GenericPluginJob.PluginGroupName)
                .SetJobData(new JobDataMap((IDictionary<string, object>)jdm))
                .Build();

            var trigger = TriggerBuilder.Create().WithIdentity(pluginJobName, GenericPluginJob.PluginGroupName)
                .WithCronSchedule(authorizedPlugin.AuthInfo.CronExpression).ForJob(pluginJobName, GenericPluginJob.PluginGroupName)
                .Build();

            var result = await scheduler.ScheduleJob(job, trigger).ConfigureAwait(false);
            logger.Info("({0}){1}: Next fire date : {2}", instanceName, pluginJobName, result.DateTime.ToLocalTime().ToString("yyyyMMdd HHmmss"));
        }

        private async Task RemoveTriggerIfUnauthorized(string pluginJobName, PluginAuthorizationDto authInfo)
        {
            // As in ScheduleNewPluginJob, a null authInfo counts as not authorised.
            if (authInfo?.Result == true)
            {
                return;
            }

            logger.Info("Usuwamy job-a {0}", pluginJobName);
            await scheduler.DeleteJob(new JobKey(pluginJobName, GenericPluginJob.PluginGroupName)).ConfigureAwait(false);
        }

        /// <summary>
        /// For an authorized plugin with a cron trigger, compares the stored parameters and cron
        /// expression with the new ones. A parameter change stores a copy of the job whose data map
        /// differs only in the parameter entry. Either change rebuilds the trigger. Non-cron
        /// triggers are left alone.
        /// </summary>
        private async Task UpdateTriggerIfChanged(TriggerKey triggerKey, string pluginJobName, string instanceName, PluginAuthorizationDto authInfo)
        {
            if (authInfo?.Result != true)
            {
                return;
            }

            var trigger = await scheduler.GetTrigger(triggerKey).ConfigureAwait(false);
            if (!(trigger is ICronTrigger cronTrigger))
            {
                return;
            }

            IJobDetail? newJobDetail = null;
            string? newCronExpression = null;
            var jobDetail = await scheduler.GetJobDetail(new JobKey(pluginJobName, GenericPluginJob.PluginGroupName)).ConfigureAwait(false);

            // A missing job detail skips the parameter comparison; otherwise the stored parameter
            // string is compared by value.
            if (jobDetail is not null && (string)jobDetail.JobDataMap[GenericPluginJob.JobParameterConst] != authInfo.PluginParameters)
            {
                var newJobDataMap = new JobDataMap();
                foreach (var key in jobDetail.JobDataMap.Keys)
                {
                    if (key != GenericPluginJob.JobParameterConst)
                    {
                        newJobDataMap[key] = jobDetail.JobDataMap[key];
                    }
                    else
                    {
                        newJobDataMap[key] = authInfo.PluginParameters;
                    }
                }

                // Quartz's AddJob rejects a non-durable job, so the copy is made durable, and
                // replace: true overwrites the stored detail under the same key.
                newJobDetail = jobDetail.GetJobBuilder().SetJobData(newJobDataMap).StoreDurably(true).Build();
                await scheduler.AddJob(newJobDetail, replace: true).ConfigureAwait(false);
                logger.Info("({0}){1}: Zmieniono parametry zadania", instanceName, pluginJobName);
            }

            if (!cronTrigger.CronExpressionString.Equals(authInfo.CronExpression))
            {
                newCronExpression = authInfo.CronExpression;
            }

            if (!string.IsNullOrWhiteSpace(newCronExpression) || newJobDetail is not null)
            {
                // When only the parameters changed, the rebuilt trigger keeps the current cron
                // expression. Starting one minute ahead means the first firing is the first cron
                // match after that minute: for a five-minute cron rebuilt at 12:04:30, it starts
                // at 12:05:30 and first fires at 12:10.
                var updatedTrigger = TriggerBuilder.Create().WithIdentity(pluginJobName, GenericPluginJob.PluginGroupName)
                    .WithCronSchedule(newCronExpression ?? cronTrigger.CronExpressionString).StartAt(System.DateTimeOffset.Now.AddMinutes(1)).ForJob(pluginJobName, GenericPluginJob.PluginGroupName)
                    .Build();

                System.DateTimeOffset? firstUpcomingfiretime = await scheduler.RescheduleJob(triggerKey, updatedTrigger).ConfigureAwait(false);
                if (firstUpcomingfiretime != null)
                {
                    logger.Info("({0}){1}: Next fire date : {2}", instanceName, pluginJobName, firstUpcomingfiretime.Value.DateTime.ToLocalTime().ToString("yyyyMMdd HHmmss"));
                }
                else
                {
                    logger.Info("({0}){1}: Nie można określić daty następnego uruchomienia '{2}'", instanceName, pluginJobName, authInfo.CronExpression);
                }
            }
        }
    }
}
