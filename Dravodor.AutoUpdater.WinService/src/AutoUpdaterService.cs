/*
 * Runs as a Windows service whose startup happens on a BackgroundWorker. The worker builds the
 * Autofac container and loads an update procedure from JSON, falling back to the fail-safe
 * procedure. It then loads the modules that procedure needs and runs its startup steps, retrying
 * with longer and longer waits until they succeed or a cancel arrives. When the worker ends with a
 * true result, the completion handler schedules the jobs from GetJobs on Quartz with cron triggers
 * and starts the scheduler. The service fields are filled by RegisterTypes on the worker thread
 * and stay null until then, which OnStop allows for.
 */
using Autofac;
using Dravodor.AutoUpdater.Interface;
using Dravodor.AutoUpdater.Model;
using Dravodor.AutoUpdater.WinService.Exceptions;
using MediatR;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using NLog;
using Quartz;
using Quartz.Spi;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using ILogger = NLog.ILogger;

namespace Dravodor.AutoUpdater.WinService
{
    public partial class AutoUpdaterService : ServiceBase
    {
        private Autofac.IContainer container;
        private ISchedulerFactory schedulerFactory;
        private IModuleService moduleService;
        private IUpdateProcedureService updateProcedureService;
        private IParameterConfigurationService parameterConfigurationService;
        private IJobFactory jobFactory;
        private ILogger logger;
        private BackgroundWorker startupWorker;
        /// <summary>
        /// Counts failed startup attempts over the life of the service; WaitAndHandleNextTryAttempt
        /// reads it to choose the wait, and it is never reset.
        /// </summary>
        private int startupAttempt;

        public AutoUpdaterService()
        {
            ServiceName = "AutoUpdaterService";

            InitializeComponent();

            Initialize();
        }

        /// <summary>
        /// Only wires up the worker, so nothing runs until OnStart; cancellation support lets
        /// OnStop end the retry loop through CancelAsync.
        /// </summary>
        private void Initialize()
        {
            startupWorker = new BackgroundWorker
            {
                WorkerSupportsCancellation = true
            };

            startupWorker.DoWork += StartupWorker_DoWork;
            startupWorker.RunWorkerCompleted += StartupWorker_RunWorkerCompleted;
        }

        /// <summary>
        /// Runs on the worker thread. ActiveMqConfigure.Initialize comes first because its section
        /// decides below whether the real ActiveMQ bus module or the mock one is registered.
        /// </summary>
        private void RegisterTypes()
        {

            ActiveMqConfigure.Initialize();

            var modelAssembly = typeof(AutoUpdaterJob).Assembly;
            var mainModulesAssembly = typeof(IAutoUpdaterModule).Assembly;

            var builder = new ContainerBuilder();
            builder.RegisterModule(new DomainModule(modelAssembly));
            builder.RegisterModule(new MainModule(mainModulesAssembly));
            builder.RegisterModule(new LoggingModule());
            builder.RegisterModule(new PersistenceModule(modelAssembly));
            builder.RegisterModule(new QuartzModule(modelAssembly));

            if (ActiveMqConfigure.ActiveMqConfigureSection != null && ActiveMqConfigure.ActiveMqConfigureSection.Enable)
            {
                builder.RegisterModule(new MessageBusModule(
                    ActiveMqConfigure.ActiveMqConfigureSection.BrokerUri,
                    ActiveMqConfigure.ActiveMqConfigureSection.Destination,
                    ActiveMqConfigure.ActiveMqConfigureSection.Username,
                    ActiveMqConfigure.ActiveMqConfigureSection.Password,
                    modelAssembly));
            }
            else
            {
                builder.RegisterModule(new MockMessageBusModule());
            }

            this.container = builder.Build();
            
            // Subscribing needs the built container, so it follows Build, and only the real bus
            // gets subscriptions.
            if (ActiveMqConfigure.ActiveMqConfigureSection != null && ActiveMqConfigure.ActiveMqConfigureSection.Enable)
            {
                SubscribeDomainEvents(this.container);
            }

            logger = NLog.LogManager.GetCurrentClassLogger();

            logger.Info("AutoUpdater service is running");
            
            // The rest of startup and scheduling use these resolved services; the fields stay null
            // if anything above throws.
            schedulerFactory = this.container.Resolve<ISchedulerFactory>();
            moduleService = this.container.Resolve<IModuleService>();
            updateProcedureService = this.container.Resolve<IUpdateProcedureService>();
            parameterConfigurationService = this.container.Resolve<IParameterConfigurationService>();
            jobFactory = this.container.Resolve<IJobFactory>();
        }

        private static void SubscribeDomainEvents(Autofac.IContainer container)
        {
            // Setup the infrastructure service for pub/sub
            var subscriber = new DomainEventsSubscriber(container);

            subscriber.Subscribe();
        }

        /// <summary>
        /// Runs the service from a console. OnStart returns at once, so Enter can be pressed while
        /// startup is still retrying, and OnStop then cancels it.
        /// </summary>
        internal Task TestStartupAndStop(string[] args)
        {
            Console.WriteLine("AutoUpdater is running. Press Enter to stop.");
            OnStart(args);
            Console.ReadLine();
            OnStop();

            return Task.CompletedTask;
        }

        /// <summary>
        /// Startup, whose retries can wait for hours, runs on the worker thread so that OnStart
        /// returns at once.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            startupWorker.RunWorkerAsync();
        }

        protected override void OnStop()
        {
            // Logger and scheduler factory are null when the stop comes before the worker built the
            // container.
            logger?.Info("AutoUpdater STOP signal received. Shutting down...");
            // Shutdown(true) waits for running jobs to finish before returning.
            var sched = schedulerFactory?.GetScheduler().GetAwaiter().GetResult();
            sched?.Shutdown(true).GetAwaiter().GetResult();

            if (startupWorker != null)
            {
                // The worker only notices the cancel between its one-minute sleeps, so this polls
                // every 10 seconds, at most 10 times (about 100 seconds), while the worker is
                // still busy.
                startupWorker.CancelAsync();
                var attempt = 0;
                var attemptMax = 10;
                while (IsStartupWorkerCancellationPending() && IsStartupWorkerBusy() && attempt < attemptMax)
                {
                    logger?.Info("Wait for cancel StartupWorker ({0} of {1})", ++attempt, attemptMax);
                    Thread.Sleep(10000);
                }
            }

            logger?.Info("AutoUpdater service is stopped");
            // NLog is flushed and shut down before the container is disposed, so the messages
            // above are written out.
            LogManager.Shutdown();
            container?.Dispose();
        }
        
        /// <summary>
        /// Called after a successful startup. Setting JobFactory lets Quartz create
        /// GenericUpdaterJob instances through the factory resolved from the container.
        /// </summary>
        public async Task RunJobScheduler()
        {
            var sched = await schedulerFactory.GetScheduler();

            sched.JobFactory = jobFactory;

            foreach (var job in updateProcedureService.GetJobs())
            {
                // The job name is carried in the job data under GenericUpdaterJob.JobNameConst,
                // since every job uses the same GenericUpdaterJob class.
                IDictionary<string, object> jobData = new Dictionary<string, object>
                {
                    { GenericUpdaterJob.JobNameConst, job.Name }
                };

                IJobDetail jobDetail = JobBuilder.Create<GenericUpdaterJob>().WithIdentity(job.Name, "AutoUpdaterJobs").SetJobData(new JobDataMap(jobData)).Build();
                // Job and trigger both use the job's name as their key in the AutoUpdaterJobs
                // group; Quartz parses the cron expression here.
                var trigger = TriggerBuilder.Create().WithIdentity(job.Name, "AutoUpdaterJobs").WithCronSchedule(job.CronExpression).ForJob(job.Name, "AutoUpdaterJobs").Build();

                var createdNextFireDate = await sched.ScheduleJob(jobDetail, trigger);
                // ScheduleJob returns the first fire time as a DateTimeOffset, which is logged in
                // local time in yyyyMMdd HH:mm:ss form.
                var nextFireDate = createdNextFireDate.ToLocalTime();
                logger.Info("Next fire date for {0} job is {1}", job.Name, nextFireDate.ToString("yyyyMMdd HH:mm:ss"));
            }

            // The scheduler starts only after the whole loop, so an exception on any job leaves it
            // not started.
            await sched.Start();

            logger.Info("Job scheduler started");
        }

        private void StartupWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Cancelled is checked first because reading e.Result of a cancelled run throws. Stop
            // then ends the service, since startup never finished.
            if (e.Cancelled)
            {
                Stop();
                return;
            }

            // A failed startup is logged, as reading e.Result would rethrow it on this pool thread.
            // The logger field is not set yet when building the container failed.
            if (e.Error != null)
            {
                (logger ?? LogManager.GetCurrentClassLogger()).Error(e.Error, "Startup failed");
                return;
            }

            // True only when ExecuteStartup succeeded or its failed step was not important.
            if ((bool)e.Result)
            {
                // A repeated job name or a bad cron expression is logged; thrown here it would end
                // the process.
                try
                {
                    RunJobScheduler().GetAwaiter().GetResult();
                }
                catch (Exception ex)
                {
                    logger.Error(ex, "Job scheduler failed to start");
                }
            }
        }

        /// <summary>
        /// Worker body. RegisterTypes sits outside the retry loop, so a container failure ends the
        /// worker at once and reaches the completion handler as e.Error.
        /// </summary>
        private void StartupWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Load basic module
            RegisterTypes();
            // Stays false unless a startup attempt succeeds.
            e.Result = false;

            do
            {
                try
                {
                    var updateProcedure = LoadUpdateProcedure();

                    // If the chosen procedure's modules fail to load, the fail-safe procedure is
                    // loaded and its modules are tried once. Failing both throws, and the catch
                    // below logs it before the next attempt.
                    if (!LoadRequiredModules(updateProcedure))
                    {
                        updateProcedure = LoadUpdateProcedure(true);

                        if (!LoadRequiredModules(updateProcedure))
                        {
                            throw new AuLoadException("Failed to load any procedure");
                        }
                    }

                    var result = updateProcedureService.ExecuteStartup();

                    // A failed step that is not important still counts as a successful startup, so
                    // scheduling goes ahead; otherwise the attempt is counted and retried.
                    if (result.ExecuteResult || !result.IsFailedStepImportant)
                    {
                        e.Result = true;
                        break;
                    }
                }
                catch (Exception ex)
                {
                    // A ReflectionTypeLoadException keeps the real causes in LoaderExceptions, so
                    // each one is logged on its own before the exception itself.
                    var re = ex as ReflectionTypeLoadException;

                    if (re != null && re.LoaderExceptions != null)
                    {
                        foreach (var le in re.LoaderExceptions)
                        {
                            logger.Error(le, "Błąd ładowania {0}", le.Message);
                        }
                    }

                    logger.Error(ex);
                }

                // Incremented after each failed attempt, so the first wait is chosen with
                // startupAttempt at 1. The loop ends when a cancel is pending or cuts a wait
                // short.
                startupAttempt++;
            }
            while (!IsStartupWorkerCancellationPending() && !WaitAndHandleNextTryAttempt(e));

            // Setting e.Cancel marks the run as cancelled, so the completion handler stops the
            // service instead of reading the result.
            if (IsStartupWorkerCancellationPending())
            {
                e.Cancel = true;
                logger.Warn("Startup worker has received CANCEL signal");
            }
        }

        /// <summary>
        /// Returns the parsed procedure and also hands it to updateProcedureService. With
        /// failSafeProcedure false, any read, variable or parse problem falls back to the fail-safe
        /// file; the fail-safe call never recurses further, as it throws instead.
        /// </summary>
        private UpdateProcedure LoadUpdateProcedure(bool failSafeProcedure = false)
        {
            var updateProcedureFile = failSafeProcedure ? GetFailSafeProcedureFileName() : GetProcedureFileName();
            logger.Info("Load update procedure: {0}", updateProcedureFile);
            
            UpdateProcedure updateProcedure;

            try
            {
                var procedure = File.ReadAllText(updateProcedureFile);

                // Variable signatures in the raw text are replaced from the variables
                // configuration before parsing; any still left afterwards mean a variable has no
                // value.
                if (parameterConfigurationService.HasVariableSignatures(procedure))
                {
                    procedure = parameterConfigurationService.ReplaceVariableSignatures(procedure);
                }

                if (parameterConfigurationService.HasVariableSignatures(procedure))
                {
                    logger.Warn("Missing wariables: {0}", parameterConfigurationService.GetMissingVariables(procedure));

                    if (!failSafeProcedure)
                    {
                        // Returning here hands back the fail-safe result directly; that call sets
                        // it on updateProcedureService itself.
                        return LoadUpdateProcedure(true);
                    }
                    
                    // The message tells apart a variables file that was not loaded from one that
                    // was loaded but still left variables unreplaced.
                    throw parameterConfigurationService.IsVariableFileLoaded ? 
                        new AuLoadException("The variables file contains errors") : 
                        new AuLoadException("The variables file is not found");
                }

                updateProcedure = JsonConvert.DeserializeObject<UpdateProcedure>(procedure);

                updateProcedureService.SetUpdateProcedure(updateProcedure);
            }
            // An AuLoadException comes from the fail-safe procedure (missing variables) and
            // propagates as it is, without a second try of the fail-safe file.
            catch (Exception e) when (e is not AuLoadException)
            {
                if (!failSafeProcedure)
                {
                    logger.Error(e, "Error during reading updateprocedure.json... entering fail safe procedure");
                }
                else
                {
                    // A failure of the fail-safe procedure itself propagates to the caller.
                    logger.Error(e, "Error during reading failSafeProcedure.json");
                    throw;
                }

                // The fail-safe file is loaded with its variables filled in, like the main one.
                updateProcedure = LoadUpdateProcedure(true);

                updateProcedureService.SetUpdateProcedure(updateProcedure);
            }

            logger.Info("Load update procedure - completed");

            return updateProcedure;
        }

        private string GetProcedureFileName()
        {
            return GetProcedureFileName("updateprocedure");
        }

        /// <summary>
        /// Builds a relative file name, resolved against the working directory. With -p test,
        /// updateprocedure.test.json is used if it exists, otherwise updateprocedure.json.
        /// </summary>
        private string GetProcedureFileName(string fileNameWithoutExtension)
        {
            if (string.IsNullOrWhiteSpace(fileNameWithoutExtension))
            {
                throw new AuLoadException("Missing file name");
            }

            var fileExtension = "json";

            if (Program.Options != null && !string.IsNullOrWhiteSpace(Program.Options.ProcedureName))
            {
                var procedureFileWithProcedureName = $"{fileNameWithoutExtension}.{Program.Options.ProcedureName}.{fileExtension}";
                var procedureFileExists = File.Exists(procedureFileWithProcedureName);

                if (procedureFileExists)
                {
                    return procedureFileWithProcedureName;
                }
                
                logger.Warn("Procedure file '{0}' does not exists. Using default one", procedureFileWithProcedureName);
            }

            return $"{fileNameWithoutExtension}.{fileExtension}";
        }
        
        private string GetFailSafeProcedureFileName()
        {
            return GetProcedureFileName("FailSafeProcedure");
        }

        /// <summary>
        /// Loads the modules the procedure lists from the current working directory. The Boolean
        /// from moduleService decides whether startup falls back to the fail-safe procedure.
        /// </summary>
        private bool LoadRequiredModules(UpdateProcedure updateProcedure)
        {
            logger.Info("Load modules");
            var sw = new Stopwatch();
            sw.Start();
            var requiredModules = updateProcedure.GetRequiredModules();
            var result = moduleService.LoadModules(Directory.GetCurrentDirectory(), requiredModules);
            sw.Stop();
            logger.Info("Load modules - completed in {0} ms", sw.ElapsedMilliseconds);
            return result;
        }

        /// <summary>
        /// Returns true when a cancel is pending, which ends the retry loop, and false after a full
        /// wait. The wait depends on startupAttempt: 1 to 3 give 1 minute, 4 to 7 give 60, 8 to 11
        /// give 120, 12 and up give 240, so after the 5th failure it waits 60 minutes.
        /// </summary>
        private bool WaitAndHandleNextTryAttempt(DoWorkEventArgs e)
        {
            if (IsStartupWorkerCancellationPending())
            {
                e.Cancel = true;
                return true;
            }

            var waitLoop = 1;

            if (startupAttempt >= 12)
            {
                waitLoop = 240;
            }
            else if (startupAttempt >= 8)
            {
                waitLoop = 120;
            }
            else if (startupAttempt >= 4)
            {
                waitLoop = 60;
            }

            logger.Warn("Attempt:{1}. Waiting for next try: {0} minute(s)", waitLoop, startupAttempt);

            while (waitLoop > 0)
            {
                // Sleeping in one-minute steps and checking for a cancel after each lets a stop
                // end even a four-hour wait within about a minute.
                Thread.Sleep(60000);

                waitLoop--;

                if (IsStartupWorkerCancellationPending())
                {
                    e.Cancel = true;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Null-checked so that OnStop and the retry loop can call it whatever state the worker is
        /// in.
        /// </summary>
        private bool IsStartupWorkerCancellationPending()
        {
            return startupWorker != null && startupWorker.CancellationPending;
        }

        private bool IsStartupWorkerBusy()
        {
            return startupWorker != null && startupWorker.IsBusy;
        }
    }
}
