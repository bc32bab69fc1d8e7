/*
 * Base class for Quartz jobs. It holds the scheduler factory, the job factory and the mediator,
 * and offers helpers: reschedule the running job with a new cron, send one instruction
 * confirmation, and read the instance name from the job data map. Its static naming helpers build
 * the job and trigger names that UpdateCronRequestHandler uses to look up triggers.
 */
namespace Dravodor.VarastoStore.Model
{
    using System.Threading;
    using System.Threading.Tasks;
    using Quartz;
    using Quartz.Impl;
    using Quartz.Spi;

    [DisallowConcurrentExecution]
    public abstract class VarastoJob : IJob
    {
        #region Constants

        /// <summary>
        /// The group name.
        /// </summary>
        public const string GroupName = "VarastoJobs";

        /// <summary>
        /// The instance name const.
        /// </summary>
        public const string InstanceNameConst = "dbInstanceName";

        #endregion

        protected ISchedulerFactory schedulerFactory;

        protected IJobFactory jobFactory;

        protected IVarastoMediatorService varastoMediatorService;

        /// <summary>
        /// Set only by SetDbInstanceName. SendConfirmation needs it to be non-blank, because the
        /// request constructor rejects a blank name.
        /// </summary>
        protected string instanceName;

        public abstract Task Execute(IJobExecutionContext context);

        protected VarastoJob(ISchedulerFactory schedulerFactory, IJobFactory jobFactory, IVarastoMediatorService varastoMediatorService)
        {
            this.varastoMediatorService = varastoMediatorService;
            this.schedulerFactory = schedulerFactory;
            this.jobFactory = jobFactory;
        }

        protected async Task RescheduleJob(IJobExecutionContext context, CancellationToken cancellationToken, string name, string cronExpression, string group = GroupName)
        {
            var scheduler = await this.schedulerFactory.GetScheduler(cancellationToken).ConfigureAwait(false);
            // Setting the factory here makes the scheduler create job instances through it.
            scheduler.JobFactory = this.jobFactory;

            // The trigger and the job share the same name and group, which is the key that later
            // lookups use.
            var newTrigger = TriggerBuilder.Create()
                .WithIdentity(name, group)
                .WithCronSchedule(cronExpression)
                .ForJob(name, group)
                .Build();

            // The trigger that fired this execution is the one that gets replaced.
            var oldTrigger = context.Trigger;
            await scheduler.RescheduleJob(oldTrigger.Key, newTrigger, cancellationToken).ConfigureAwait(false);
        }

        protected void SendConfirmation(ConfirmInstructionDTO confirmation)
        {
            if(confirmation == null)
            {
                throw new System.ArgumentNullException(nameof(confirmation));
            }
            // Builds a one-element array, which meets the request's rule against empty arrays.
            var request = new ConfirmInstructionRequest(new[] { confirmation }, this.instanceName);
            this.varastoMediatorService.SendConfirmInstructions(request);
        }

        protected void SetDbInstanceName(IJobExecutionContext context)
        {
            // When the key is absent, instance "1" is assumed. That is the instance whose job
            // names carry no suffix.
            if (context.MergedJobDataMap.Contains(InstanceNameConst))
            {
                this.instanceName = context.MergedJobDataMap.Get(InstanceNameConst) as string;
            }
            else
                this.instanceName = "1";
        }

        public static string GetJobName(string name, string instance)
        {
            // Example: ("Job", "1") gives "Job", and ("Job", "3") gives "Job3".
            return instance == "1" ? name : $"{name}{instance}";
        }

        public static string GetPluginJobName(string name, string instance)
        {
            // Unlike GetJobName, this always includes the instance. Example: ("X", "1") gives
            // "Plugin_X_1".
            return $"Plugin_{name}_{instance}";
        }
    }
}
