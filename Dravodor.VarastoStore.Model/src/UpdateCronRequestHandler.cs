/*
 * Reschedules the cron triggers of the instance's built-in jobs. Reflection finds every concrete
 * VarastoJob subclass except GenericPluginJob and reads each one's static Name field. That name is
 * mapped to a config key, the cron is taken from the request parameters or a default, and the
 * existing trigger is replaced only when its expression differs. Any exception stops the loop and
 * makes the result false. Triggers that were already replaced stay replaced.
 */
namespace Dravodor.VarastoStore.Model
{
    using System.Threading;
    using System.Threading.Tasks;
    using MediatR;
    using NLog;
    using Quartz;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;

    public class UpdateCronRequestHandler : IRequestHandler<UpdateCronRequest, bool>
    {
        /// <summary>
        /// Quartz seven-field expression that fires at the top of every hour.
        /// </summary>
        private const string DefaultCron = "0 0 0/1 1/1 * ? *";

        private readonly ISchedulerFactory schedulerFactory;
        private readonly ILogger logger;

        /// <summary>
        /// Keys are compared ignoring case. Only the two listed jobs are mapped.
        /// </summary>
        private readonly Dictionary<string, string> jobNameToCronConfigKey;

        public UpdateCronRequestHandler(ISchedulerFactory schedulerFactory, ILogger logger)
        {
            this.schedulerFactory = schedulerFactory;
            this.logger = logger;

            this.jobNameToCronConfigKey = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase)
            {
                { CheckForNewInstructionsToCallJob.Name, Consts.AuthServer.CronInstruction },
                { SendWholesaleDataJob.Name, Consts.VarastoCentral.CronStoreSendWholesaleDataConfig },
            };
        }

        /// <summary>
        /// An unmapped job name throws ArgumentException, which Handle's catch turns into a false
        /// result for the whole request. A null name makes ContainsKey throw as well.
        /// </summary>
        private string GetCronConfigKeyForJob(string jobName)
        {
            return this.jobNameToCronConfigKey.ContainsKey(jobName) ? this.jobNameToCronConfigKey[jobName] : throw new ArgumentException("Nie zmapowany " + jobName);
        }

        private string GetCronExpressionForJobOrDefault(string jobName, Dictionary<string, string> parameters)
        {
            if (parameters == null)
            {
                throw new BusinessException("Token parameters are not initialized");
            }

            var cronConfigKey = this.GetCronConfigKeyForJob(jobName);
            // A missing key and an invalid expression both lead to the default. So an invalid
            // value can move an existing trigger to the hourly schedule.
            if (parameters.ContainsKey(cronConfigKey) && CronExpression.IsValidExpression(parameters[cronConfigKey]))
            {
                return parameters[cronConfigKey];
            }

            this.logger.Warn("Could not load cron expression '{0}'. Loaded default: {1} ", cronConfigKey, DefaultCron);
            return DefaultCron;
        }

        public async Task<bool> Handle(UpdateCronRequest request, CancellationToken cancellationToken)
        {
            try
            {
                var scheduler = await this.schedulerFactory.GetScheduler(cancellationToken).ConfigureAwait(false);
                var jobs = this.GetAssemblyJobs();
                foreach (var job in jobs)
                {
                    var jobClassName = GetJobClassName(job);
                    var newCron = this.GetCronExpressionForJobOrDefault(jobClassName, request.Parameters);

                    // Example: class name "Job" gives "Job" for instance "1" and "Job2" for
                    // instance "2".
                    var jobName = VarastoJob.GetJobName(jobClassName, request.InstanceName);

                    // A trigger that is not a cron trigger is treated the same as a missing one.
                    var trigger = await scheduler.GetTrigger(new TriggerKey(jobName, VarastoJob.GroupName)).ConfigureAwait(false) as ICronTrigger;

                    // The expression is compared exactly, so a difference in case alone also
                    // counts as a change.
                    if (trigger != null && !trigger.CronExpressionString.Equals(newCron))
                    {
                        // The new trigger takes the same name and group as the old trigger and the
                        // job, so later lookups find it under the same key.
                        var newTrigger = TriggerBuilder.Create()
                            .WithIdentity(jobName, VarastoJob.GroupName)
                            .WithCronSchedule(newCron)
                            .ForJob(jobName, VarastoJob.GroupName)
                            .Build();

                        var newFireTime = await scheduler.RescheduleJob(trigger.Key, newTrigger).ConfigureAwait(false);
                        // RescheduleJob returns null when the new schedule would never fire.
                        if (newFireTime.HasValue)
                        {
                            this.logger.Info("({0}){1}: Next fire date : {2}", request.InstanceName, jobClassName, newFireTime.Value.DateTime.ToLocalTime().ToString("yyyyMMdd HHmmss"));
                        }
                        else
                        {
                            this.logger.Info("({0}){1}: Nie można określić daty następnego uruchomienia '{2}'", request.InstanceName, jobClassName, newCron);
                        }
                    }
                    else if (trigger != null)
                    {
                        this.logger.Debug("({0}){1}: Brak zmiany crona", request.InstanceName, jobClassName);
                    }
                    else
                    {
                        this.logger.Warn("({0}){1}: Nie znaleziono triggera dla joba", request.InstanceName, jobClassName);
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                this.logger.Error(ex, "({0})Błąd przy zmianie cron-ów", request.InstanceName);
                return false;
            }
        }

        /// <summary>
        /// Reads a public static field named Name. A const field counts as one, but a property does
        /// not. The result is null when no such field exists.
        /// </summary>
        private static string GetJobClassName(Type jobType)
        {
            if (jobType == null)
            {
                throw new ArgumentNullException(nameof(jobType));
            }

            var name = jobType.GetFields(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(p => p.Name == "Name")
                ?.GetValue(null);

            return name as string;
        }

        /// <summary>
        /// Znaleznienie wszystkich job-ów zdefinowanych w serwisie podpiętym pod instancje
        /// </summary>
        private IEnumerable<Type> GetAssemblyJobs()
        {
            // GenericPluginJob is left out because plugin schedules are managed separately.
            return typeof(VarastoJob).Assembly.GetTypes().Where(p => !p.IsAbstract && p.IsSubclassOf(typeof(VarastoJob)) && p.FullName != typeof(GenericPluginJob).FullName);
        }
    }
}
