/*
 * Runs the store as a Windows service. OnStart only stores the arguments and starts a background
 * worker. That worker builds the Autofac container, resolves the scheduler, plugin and
 * central-service dependencies, and starts one InstanceStartupWorker per database instance. When
 * the main worker finishes without error, the Quartz scheduler is started. As each instance worker
 * succeeds, plugins are scanned and authorized for that instance, and its two cron jobs and its
 * plugin schedule are set up. OnStop cancels plugin jobs, shuts the scheduler down, cancels the
 * workers and waits a bounded time for them, then shuts NLog down and disposes the container.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Autofac;
using Autofac.Extras.Quartz;
using Autofac.Extensions.DependencyInjection;
using Dravodor.VarastoStore.Model;
using Dravodor.VarastoStore.WinService.Middlewares;
using NLog;
using Quartz;
using Quartz.Impl.Matchers;
using Quartz.Spi;
using System.ServiceProcess;

namespace Dravodor.VarastoStore.WinService
{
    public class VarastoService : ServiceBase
    {
        /// <summary>
        /// This and the resolved services below stay null until RegisterTypes runs on the startup
        /// worker, so OnStop guards them with null checks.
        /// </summary>
        private Autofac.IContainer container;
        private ISchedulerFactory schedulerFactory;
        private IJobFactory jobFactory;
        private ILogger logger;
        private IServiceFactory<IVarastoCentralService> centralServiceFactory;
        private IDbInstanceProviderService dbInstanceProviderService;
        private IVarastoPluginHostService pluginHostService;
        private IPluginSchedulerService pluginSchedulerService;
        /// <summary>
        /// Set by OnStart; args[0], if present, is passed to DomainModule as the instance name.
        /// </summary>
        private string[] args;
        /// <summary>
        /// One worker per database instance; RegisterTypes and OnStop touch the list under its own
        /// lock.
        /// </summary>
        private readonly List<InstanceStartupWorker> instanceStartupWorkers = new List<InstanceStartupWorker>();

        private BackgroundWorker startupWorker;
        private System.ComponentModel.IContainer components;

        public VarastoService()
        {
            InitializeComponent();
            this.Initialize();
        }

        private void Initialize()
        {
            // Cancellation support is required because OnStop calls CancelAsync, which throws
            // InvalidOperationException on a worker that does not support it.
            startupWorker = new BackgroundWorker { WorkerSupportsCancellation = true };
            startupWorker.DoWork += StartupWorker_DoWork;
            startupWorker.RunWorkerCompleted += StartupWorker_RunWorkerCompleted;
        }

        /// <summary>
        /// Used by Main when running interactively: it runs the same OnStart and OnStop as the
        /// service control manager and blocks on the console until Enter is pressed.
        /// </summary>
        internal void TestStartupAndStop(string[] args)
        {
            Console.WriteLine("VarastoStore is running. Press Enter to stop.");

            OnStart(args);

            Console.ReadLine();

            OnStop();
        }

        protected override void OnStart(string[] args)
        {
            this.args = args;
            // Container setup runs on the worker thread, so OnStart returns without waiting for
            // it.
            startupWorker.RunWorkerAsync();
        }

        protected override void OnStop()
        {
            logger?.Info("VarastoStore STOP signal received. Shutting down...");

            // Plugin jobs are cancelled before the scheduler is interrupted and shut down.
            pluginHostService?.CancelAllPluginJobs();

            // If startup never got far enough to resolve the factory, this is null and the
            // scheduler steps are skipped.
            var scheduler = this.schedulerFactory?.GetScheduler().ConfigureAwait(false).GetAwaiter().GetResult();

            if (scheduler != null)
            {
                var jobKeys = scheduler.GetJobKeys(GroupMatcher<JobKey>.AnyGroup()).GetAwaiter().GetResult();
                foreach (var jobKey in jobKeys)
                {
                    // Sends an interrupt request to each job key in every group; Shutdown(true)
                    // then waits for the running jobs to finish.
                    scheduler.Interrupt(jobKey);
                }

                scheduler.Shutdown(true).ConfigureAwait(false).GetAwaiter().GetResult();
            }

            if (this.startupWorker != null)
            {
                this.startupWorker.CancelAsync();
                lock (this.instanceStartupWorkers) this.instanceStartupWorkers.ForEach(instance => instance.CancelAsync());

                // Each wait loop makes at most 10 passes of 10 seconds, so together they can delay
                // the stop by about 200 seconds.
                int i = 0;
                var maxTry = 10;
                while (this.CheckInstanceStartupWorkers() && (i < maxTry))
                {
                    logger.Info("Wait for cancel instance startup workers ({0} of {1})", ++i, maxTry);
                    LogBusyWorkers();
                    System.Threading.Thread.Sleep(10000);
                }

                i = 0;
                while (this.IsStartupWorkerCancellationPending() && this.IsStartupWorkerBusy() && (i < maxTry))
                {
                    logger?.Info("Wait for cancel main StartupWorker ({0} of {1})", ++i, maxTry);
                    System.Threading.Thread.Sleep(10000);
                }
            }

            logger?.Info("VarastoStore service is stopped");
            // Flushes and closes NLog targets before the container is disposed.
            NLog.LogManager.Shutdown();

            this.container?.Dispose();
        }

        private bool CheckInstanceStartupWorkers()
        {
            // Returns true when at least one worker has cancellation pending and at least one is
            // busy; different workers can meet the two conditions. An empty list gives false.
            var anyPending = this.instanceStartupWorkers.Exists(p => p.IsStartupWorkerCancellationPending());
            var anyBusy = this.instanceStartupWorkers.Exists(p => p.IsStartupWorkerBusy());
            return anyPending && anyBusy;
        }

        private void LogBusyWorkers()
        {
            var busyWorkers = this.instanceStartupWorkers.Count(p => p.IsStartupWorkerBusy());
            logger.Info("Busy workers: {0} of {1}", busyWorkers, this.instanceStartupWorkers.Count);
        }

        public void RunJobScheduler()
        {
            var scheduler = schedulerFactory.GetScheduler().ConfigureAwait(false).GetAwaiter().GetResult();
            // The job factory is set before Start, so Quartz creates job instances through the
            // factory resolved from the container.
            scheduler.JobFactory = this.jobFactory;
            scheduler.Start();
            logger.Info("Job scheduler started");
        }

        private void RegisterTypes()
        {
            var asm = typeof(VarastoJob).Assembly;

            var builder = new ContainerBuilder();

            // With no arguments, DomainModule receives a null instance name.
            var instanceName = args.Length > 0 ? args[0] : null;

            builder.RegisterModule(new DomainModule(asm, instanceName));
            builder.RegisterModule(new PersistenceModule(asm));
            builder.RegisterModule(new LoggerModule(new NLogMiddleware()));
            builder.RegisterModule(new QuartzModule(asm));

            // Every dependency is resolved right after Build, on the startup worker thread.
            this.container = builder.Build();
            this.jobFactory = this.container.Resolve<IJobFactory>();
            this.schedulerFactory = this.container.Resolve<ISchedulerFactory>();
            this.centralServiceFactory = this.container.Resolve<IServiceFactory<IVarastoCentralService>>();
            this.dbInstanceProviderService = this.container.Resolve<IDbInstanceProviderService>();
            this.pluginHostService = this.container.Resolve<IVarastoPluginHostService>();
            this.pluginSchedulerService = this.container.Resolve<IPluginSchedulerService>();

            var instances = this.dbInstanceProviderService.GetInstances();

            // Each instance gets its own worker and its own resolved factory. The completion
            // handler is attached before any worker starts, and all workers are started only after
            // the list is complete.
            // The list is filled and started under its lock, which OnStop takes to cancel the workers.
            lock (this.instanceStartupWorkers)
            {
                foreach (var instance in instances)
                {
                    var factory = this.container.Resolve<IServiceFactory<IVarastoCentralService>>();
                    // This logger comes straight from LogManager, not through NLogMiddleware.
                    var instanceWorker = new InstanceStartupWorker(instance, factory, NLog.LogManager.GetLogger(typeof(InstanceStartupWorker).FullName));
                    instanceWorker.RunCompleted += this.InstanceStartupWorker_RunCompleted;
                    this.instanceStartupWorkers.Add(instanceWorker);
                }

                this.instanceStartupWorkers.ForEach(w => w.RunAsync());
            }
        }

        private void StartupWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // The logger is first assigned here, on the worker thread; before that it is null,
            // which is why OnStop uses null-conditional calls.
            this.logger = LogManager.GetCurrentClassLogger();
            this.logger.Info("VarastoStore service is running");

            // An exception from RegisterTypes leaves Result unset and reaches
            // StartupWorker_RunWorkerCompleted as e.Error.
            RegisterTypes();

            e.Result = true;
        }

        private void InstanceStartupWorker_RunCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A sender that is not an InstanceStartupWorker is logged as an error and ignored.
            var instanceWorker = sender as InstanceStartupWorker;
            if (instanceWorker == null)
            {
                this.logger.Error("Initialization failed");
                return;
            }

            if (!e.Cancelled && e.Error == null)
            {
                this.logger.Info("Instance {0} initialized", instanceWorker.InstanceName);

                // ScanPlugins runs again for each instance that completes, before that instance's
                // plugins are authorized.
                this.pluginHostService.ScanPlugins();
                this.pluginHostService.AuthorizePlugins(instanceWorker.InstanceName);

                // RunJobsForInstance logs and swallows its own errors. An exception from
                // ReschedulePluginExecution propagates out of this handler.
                this.RunJobsForInstance(instanceWorker.InstanceName).GetAwaiter().GetResult();
                this.pluginSchedulerService.ReschedulePluginExecution(instanceWorker.InstanceName).GetAwaiter().GetResult();
            }
            else if (e.Error != null)
            {
                this.logger.Error(e.Error, "({0}) Startup worker error", instanceWorker.InstanceName);
            }
            else
            {
                this.logger.Warn("({0}) Startup worker cancelled", instanceWorker.InstanceName);
            }
        }

        private void StartupWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A cancelled startup does nothing more, and the scheduler is not started.
            if (e.Cancelled)
            {
                return;
            }

            // Reading Result would rethrow a DoWork error here, on a pool thread.
            if (e.Error != null)
            {
                logger?.Error(e.Error, "VarastoStore startup failed");
                return;
            }

            if ((bool)e.Result)
            {
                RunJobScheduler();
            }
        }

        /// <summary>
        /// Schedules two jobs for one instance. Both jobs carry the instance name under
        /// InstanceNameConst, and both names come from GetJobName, so each instance gets its own
        /// job keys in the same group. Each cron expression is read from that instance's central
        /// service.
        /// </summary>
        private async Task RunJobsForInstance(string instanceName)
        {
            try
            {
                var schedulers = await schedulerFactory.GetAllSchedulers().ConfigureAwait(false);

                // Polls once a second, with no limit, until the factory reports at least one
                // scheduler. Thread.Sleep blocks the calling thread for the whole wait.
                while (schedulers.Count == 0)
                {
                    logger.Info("Wating for default scheduler initialization");
                    System.Threading.Thread.Sleep(1000);
                    schedulers = await schedulerFactory.GetAllSchedulers().ConfigureAwait(false);
                }

                var scheduler = await schedulerFactory.GetScheduler().ConfigureAwait(false);

                IDictionary<string, object> parameters = new Dictionary<string, object>()
                {
                    { VarastoJob.InstanceNameConst , instanceName}
                };

                var job1name = VarastoJob.GetJobName(nameof(CheckForNewInstructionsToCallJob), instanceName);

                var jobdetail1 = JobBuilder
                    .Create<CheckForNewInstructionsToCallJob>()
                    .WithIdentity(job1name, VarastoJob.GroupName)
                    .SetJobData(new JobDataMap(parameters))
                    .Build();

                string cronExpression;

                cronExpression = centralServiceFactory.GetService(instanceName).GetCronExpressionFromTokenParameters(Consts.AuthServer.CronInstruction);

                // The trigger reuses the job's name and group; Quartz keeps trigger keys and job
                // keys apart, so the same identity does not clash.
                ITrigger triggerJob1 = TriggerBuilder.Create()
                    .WithIdentity(job1name, VarastoJob.GroupName)
                    .WithCronSchedule(cronExpression)
                    .ForJob(job1name, VarastoJob.GroupName)
                    .Build();

                // If this throws, for example because a job with this key already exists, the
                // catch below logs it and the second job is not scheduled.
                await scheduler.ScheduleJob(jobdetail1, triggerJob1).ConfigureAwait(false);

                // The wholesale stock job is scheduled the same way, on its own cron from the token
                // parameters; the job itself checks DisableWholesaleSendJob on every run.
                var job2name = VarastoJob.GetJobName(nameof(SendWholesaleDataJob), instanceName);

                var jobdetail2 = JobBuilder
                    .Create<SendWholesaleDataJob>()
                    .WithIdentity(job2name, VarastoJob.GroupName)
                    .SetJobData(new JobDataMap(parameters))
                    .Build();

                ITrigger triggerJob2 = TriggerBuilder.Create()
                    .WithIdentity(job2name, VarastoJob.GroupName)
                    .WithCronSchedule(centralServiceFactory.GetService(instanceName).GetCronExpressionFromTokenParameters(Consts.VarastoCentral.CronStoreSendWholesaleDataConfig))
                    .ForJob(job2name, VarastoJob.GroupName)
                    .Build();

                await scheduler.ScheduleJob(jobdetail2, triggerJob2).ConfigureAwait(false);

            }
            catch (Exception ex)
            {
                // Any failure in building or scheduling either job is logged here and not
                // rethrown, so the caller's plugin rescheduling still runs.
                logger.Error(ex, "blad inicjalizacji job-ow");
            }

            logger.Info("All jobs scheduled for instance {0}", instanceName);
        }

        /// <summary>
        /// Both helpers return false while the worker is null.
        /// </summary>
        private bool IsStartupWorkerCancellationPending() => this.startupWorker != null && this.startupWorker.CancellationPending;
        private bool IsStartupWorkerBusy() => this.startupWorker != null && this.startupWorker.IsBusy;

        /// <summary>
        /// Only the component container is disposed here; the Autofac container is disposed in
        /// OnStop.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets the ServiceBase service name and creates the component container that Dispose
        /// releases.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
    }
}
