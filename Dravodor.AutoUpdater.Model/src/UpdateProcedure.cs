/*
 * Models the update procedure JSON: an optional list of startup steps, named jobs with a cron
 * expression, and named events, each holding steps and optional failed steps. Lookups find entries
 * by Name, and GetRequiredModules collects every module name the steps use. Each Step holds a
 * module name, two flags and a free-form JObject of parameters.
 */
using System.Collections.Generic;
using System.Linq;
using Dravodor.AutoUpdater.Model.Entities;
using Newtonsoft.Json.Linq;

namespace Dravodor.AutoUpdater.Model
{
    /// <summary>
    /// Shape of updateprocedure.json: startup steps, cron jobs and broker events.
    /// </summary>
    public class UpdateProcedure
    {
        /// <summary>
        /// No default, so Startup is null when the JSON omits it; GetRequiredModules then counts no
        /// startup steps.
        /// </summary>
        public StartupProcedure Startup { get; set; }
        /// <summary>
        /// Empty by default so a procedure without jobs has an empty list, yet the lookups and
        /// GetRequiredModules still guard against the property being set to null.
        /// </summary>
        public List<UpdaterJob> Jobs { get; set; } = new List<UpdaterJob>();
        public List<UpdaterEvent> Events { get; set; } = new List<UpdaterEvent>();

        /// <summary>
        /// First job whose Name matches exactly, case-sensitively; later jobs with the same name
        /// are never returned, and null comes back when none matches or Jobs is null.
        /// </summary>
        public UpdaterJob GetUpdaterJob(string name) => Jobs?.FirstOrDefault(j => j.Name == name);

        public UpdaterEvent GetUpdaterEvent(string name) => Events?.FirstOrDefault(e => e.Name == name);

        /// <summary>
        /// Every module named by any step, failed steps included.
        /// </summary>
        public IEnumerable<string> GetRequiredModules()
        {
            // All step lists go into one list first, disabled steps included, as no step is
            // filtered out.
            var steps = new List<Step>();
            steps.AddRange(Startup?.Steps ?? new List<Step>());
            foreach (var job in Jobs ?? new List<UpdaterJob>())
            {
                steps.AddRange(job.Steps ?? new List<Step>());
                steps.AddRange(job.FailedSteps ?? new List<Step>());
            }
            foreach (var updaterEvent in Events ?? new List<UpdaterEvent>())
            {
                steps.AddRange(updaterEvent.Steps ?? new List<Step>());
                steps.AddRange(updaterEvent.FailedSteps ?? new List<Step>());
            }
            // Distinct keeps the order of first appearance: startup steps on ModuleA, a job step
            // on ModuleB and a failed step on ModuleA give ModuleA, ModuleB.
            return steps.Select(s => s.ModuleName).Distinct().ToList();
        }
    }
}

namespace Dravodor.AutoUpdater.Model.Entities
{
    public class StartupProcedure
    {
        public List<Step> Steps { get; set; }
    }

    public class UpdaterJob
    {
        public string Name { get; set; }
        public string CronExpression { get; set; }
        /// <summary>
        /// Steps defaults to an empty list while FailedSteps stays null when absent, which is why
        /// both are null-guarded above.
        /// </summary>
        public List<Step> Steps { get; set; } = new List<Step>();
        public List<Step> FailedSteps { get; set; }
    }

    public class UpdaterEvent
    {
        public string Name { get; set; }
        public List<Step> Steps { get; set; } = new List<Step>();
        public List<Step> FailedSteps { get; set; }
    }

    /// <summary>
    /// One module run; Parameters is handed to the module as its JSON text.
    /// </summary>
    public class Step
    {
        public string ModuleName { get; set; }
        public string Description { get; set; }
        public bool Disabled { get; set; }
        public bool Important { get; set; }
        /// <summary>
        /// An empty JObject by default, so a step given no parameters still has an object, whose
        /// JSON text is {}.
        /// </summary>
        public JObject Parameters { get; set; } = new JObject();
    }

    public class ExecutionResult
    {
        public ExecutionResult(bool executeResult, bool isFailedStepImportant)
        {
            ExecuteResult = executeResult;
            IsFailedStepImportant = isFailedStepImportant;
        }

        public bool ExecuteResult { get; }
        public bool IsFailedStepImportant { get; }
    }
}
