/*
 * Runs the named jobs, the named events and the startup sequence of an update procedure, each as
 * an ordered list of module steps run through the module service. SetUpdateProcedure must be
 * called first; without a procedure each entry point throws BusinessException. Every run gets a
 * new GUID string as its property context. That context is passed to each module, and its
 * properties are removed in a finally block even when the run throws. When a job or event fails at
 * a step marked important, its FailedSteps run with the same context. Events also publish their
 * result on the message bus.
 */
using Dravodor.AutoUpdater.Model.Entities;
using Microsoft.Extensions.Logging;
using Polly;
using System;
using System.Collections.Generic;

namespace Dravodor.AutoUpdater.Model
{
    public class UpdateProcedureService : IUpdateProcedureService
    {
        private const string MISSING_UPDATE_PROCEDURE = "Missing update procedure";
        private readonly IModuleService moduleService;
        private readonly ILogger<UpdateProcedureService> logger;
        private readonly IMessageBus messageBus;

        /// <summary>
        /// Replaced as a whole by SetUpdateProcedure, and null until then.
        /// </summary>
        private UpdateProcedure updateProcedure;

        public UpdateProcedureService(
            IModuleService moduleService,
            ILogger<UpdateProcedureService> logger,
            IMessageBus messageBus)
        {
            this.moduleService = moduleService;
            this.logger = logger;
            this.messageBus = messageBus;
        }

        public void SetUpdateProcedure(UpdateProcedure updateProcedure)
        {
            this.updateProcedure = updateProcedure;
        }

        public void ExecuteJob(string name)
        {
            // Gives each run a new GUID, which keeps the properties its modules set apart from
            // other runs and lets the finally block delete all of them.
            var propertyContext = Guid.NewGuid().ToString();
            try
            {
                if (this.updateProcedure == null)
                {
                    throw new BusinessException(MISSING_UPDATE_PROCEDURE);
                }

                logger.LogInformation("Executing {0} procedure - start", name);

                var updaterJob = updateProcedure.GetUpdaterJob(name);
                if (updaterJob == null)
                {
                    logger.LogError("Unable to find updater job {0}", name);
                    return;
                }

                // Execute stops at the first failing step.
                var executionResult = Execute(updaterJob.Steps, propertyContext);
                if (!executionResult.ExecuteResult)
                {
                    logger.LogWarning("{0} failed", name);
                    // Runs the recovery list only when the failed result carries the failing
                    // step's Important flag and FailedSteps is not empty.
                    if (executionResult.IsFailedStepImportant)
                    {
                        if ((updaterJob.FailedSteps != null) && (updaterJob.FailedSteps.Count > 0))
                        {
                            logger.LogInformation("Running Failed steps");
                            // Uses the same context, so recovery steps can still read properties
                            // the failed steps set; the result of this call is not checked.
                            Execute(updaterJob.FailedSteps, propertyContext);
                        }
                    }
                }

                logger.LogInformation("Executing {0} procedure - stop", name);
            }
            finally
            {
                // Runs on every exit path, including the early return and a thrown
                // BusinessException.
                moduleService.RemoveParametersFromContext(propertyContext);
            }
        }

        public ExecutionResult ExecuteStartup()
        {
            var propertyContext = Guid.NewGuid().ToString();
            try
            {
                if (this.updateProcedure == null)
                {
                    throw new BusinessException(MISSING_UPDATE_PROCEDURE);
                }

                logger.LogInformation("Executing startup procedure - start");

                // A procedure with no startup section counts as success and returns
                // ExecutionResult(true, false), unlike the (true, true) that Execute gives after
                // running all its steps.
                if (updateProcedure.Startup == null ||
                    updateProcedure.Startup.Steps == null)
                {
                    return new ExecutionResult(true, false);
                }

                // Startup has no FailedSteps handling; the result goes back to the caller instead.
                var executionResult = Execute(updateProcedure.Startup.Steps, propertyContext);

                logger.LogInformation("Executing startup procedure - stop");

                return executionResult;
            }
            finally
            {
                moduleService.RemoveParametersFromContext(propertyContext);
            }
        }

        public void ExecuteEvent(string name)
        {
            var propertyContext = Guid.NewGuid().ToString();
            try
            {
                if (this.updateProcedure == null)
                {
                    throw new BusinessException(MISSING_UPDATE_PROCEDURE);
                }

                logger.LogInformation("Executing {0} event - start", name);

                var updaterEvent = updateProcedure.GetUpdaterEvent(name);
                if (updaterEvent == null)
                {
                    logger.LogError("Unable to find updater event {0}", name);
                    return;
                }

                var executionResult = this.Execute(updaterEvent.Steps, propertyContext);

                // Publishes the result before any failed steps run, using the run's context GUID
                // parsed back from its string form and the event name.
                this.messageBus.Publish(DestinationType.Topic, new UpdateDatabaseResultEvent(
                    executionResult.ExecuteResult,
                    new Guid(propertyContext),
                    name));

                if (!executionResult.ExecuteResult)
                {
                    logger.LogWarning("{0} failed", name);
                    if (executionResult.IsFailedStepImportant)
                    {
                        if ((updaterEvent.FailedSteps != null) && (updaterEvent.FailedSteps.Count > 0))
                        {
                            logger.LogInformation("Running Failed steps");
                            Execute(updaterEvent.FailedSteps, propertyContext);
                        }
                    }
                }

                logger.LogInformation("Executing {0} procedure - stop", name);
            }
            finally
            {
                moduleService.RemoveParametersFromContext(propertyContext);
            }
        }

        /// <summary>
        /// Runs the steps in order, numbering them from 1 in the log, and stops at the first step
        /// whose module returns false or throws, returning ExecutionResult(false, step.Important).
        /// An empty list, or one where every step succeeds or is disabled, gives
        /// ExecutionResult(true, true). Example: with steps A, B and C where B returns false, the
        /// result carries B's Important flag and C never runs.
        /// </summary>
        private ExecutionResult Execute(IList<Step> steps, string propertyContext)
        {
            if (this.updateProcedure == null)
            {
                throw new BusinessException("Missing procedure");
            }
            var i = 0;
            foreach (var step in steps)
            {
                i++;
                logger.LogInformation("Step {0}: {1} - start", i, step.ModuleName);
                if (!string.IsNullOrWhiteSpace(step.Description))
                {
                    logger.LogInformation("Step {0}: {1}", i, step.Description);
                }

                // This lookup sits outside the try, so a step naming an unregistered module throws
                // BusinessException out of Execute. That happens even if the step is disabled, and
                // after the earlier steps have already run.
                var moduleInfo = moduleService.GetModuleInfo(step.ModuleName);
                if (moduleInfo == null)
                {
                    throw new BusinessException("Missing module: " + step.ModuleName);
                }

                try
                {
                    if (step.Disabled)
                    {
                        logger.LogWarning("Step {0} is disabled. Going to the next step", i);
                        // The continue inside the try still passes through finally, so a skipped
                        // step logs its stop line too.
                        continue;
                    }

                    if (!moduleService.RunModule(moduleInfo.Name, step.Parameters.ToString(), propertyContext))
                    {
                        logger.LogWarning("Step {0}: {1} ended the procedure. Ignoring following steps.", i, step.ModuleName);
                        return new ExecutionResult(false, step.Important);
                    }
                }
                catch (Exception e)
                {
                    // Any exception from the module, or from turning the parameters into text, is
                    // logged and counted as a failure of this step instead of being thrown.
                    logger.LogError(e, "Error");
                    return new ExecutionResult(false, step.Important);
                }
                finally
                {
                    logger.LogInformation("Step {0}: {1} - stop", i, step.ModuleName);
                }
            }

            return new ExecutionResult(true, true);
        }

        /// <summary>
        /// Throws BusinessException when no procedure has been set.
        /// </summary>
        public IEnumerable<UpdaterJob> GetJobs()
        {
            if (this.updateProcedure != null)
            {
                return this.updateProcedure.Jobs;
            }
            throw new BusinessException(MISSING_UPDATE_PROCEDURE);
        }
    }
}
