using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Quartz;

namespace Dravodor.AutoUpdater.Model
{
    /// <summary>
    /// Base of the updater's Quartz jobs: runs one job at a time and logs what escapes it.
    /// </summary>
    [DisallowConcurrentExecution]
    public abstract class AutoUpdaterJob : IJob
    {
        protected readonly ILogger logger;

        protected AutoUpdaterJob(ILogger logger)
        {
            this.logger = logger;
        }

        public Task Execute(IJobExecutionContext context)
        {
            try
            {
                ExecuteJob(context);
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Job {0} failed", context.JobDetail.Key);
                throw new JobExecutionException(ex);
            }
            return Task.CompletedTask;
        }

        protected abstract void ExecuteJob(IJobExecutionContext context);
    }

    /// <summary>
    /// Runs the procedure job whose name is stored in the job data under JobNameConst.
    /// </summary>
    public class GenericUpdaterJob : AutoUpdaterJob
    {
        public const string JobNameConst = "JobName";
        private readonly IUpdateProcedureService updateProcedureService;

        public GenericUpdaterJob(IUpdateProcedureService updateProcedureService, ILogger<GenericUpdaterJob> logger)
            : base(logger)
        {
            this.updateProcedureService = updateProcedureService;
        }

        protected override void ExecuteJob(IJobExecutionContext context)
        {
            updateProcedureService.ExecuteJob(context.MergedJobDataMap.GetString(JobNameConst));
        }
    }
}
