/*
 * Handles QuartzJob instructions by running a job already scheduled for this instance through the
 * manual job service. CanHandle accepts only when the scheduler holds a trigger named after this
 * command and instance. ValidateParameters turns JSON parameters of plugin commands into the
 * parameter dictionary, and HandleInstruction passes the instruction and parameters on.
 */
using NLog;
using Quartz;
using Quartz.Impl.Matchers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Dravodor.VarastoStore.Model
{
    public class JobInstruction : InstructionHandlerAbstract
    {
        private readonly IManualJobService manualJobService;
        private readonly IScheduler sched;

        public JobInstruction(ILogger logger, IManualJobService manualJobService, IScheduler scheduler) : base(logger)
        {
            this.manualJobService = manualJobService;
            sched = scheduler;
        }

        public override async Task<bool> CanHandle(InstructionDTO instruction)
        {
            if (instruction == null)
            {
                throw new ArgumentNullException(nameof(instruction));
            }

            if (instruction.Type == InstructionType.QuartzJob)
            {
                // A job is found by matching a trigger name against the instance-specific job name,
                // so a job without a matching trigger is not handled.
                var triggerKeys = await sched.GetTriggerKeys(GroupMatcher<TriggerKey>.AnyGroup()).ConfigureAwait(false);

                // Trigger keys from every group are compared by name only, case-sensitively.
                if (triggerKeys.FirstOrDefault(p => p.Name.Equals(VarastoJob.GetJobName(instruction.Command, this.manualJobService.InstanceName))) != null)
                {
                    return true;
                }

                return false;
            }

            return false;
        }

        protected override async Task<string> HandleInstruction(InstructionDTO instruction, Dictionary<string, object> parameters)
        {
            return await this.manualJobService.CallInstructionsQuartzJob(instruction, parameters).ConfigureAwait(false);
        }

        /// <summary>
        /// Without Params nothing is added and validation passes. Params are read only for commands
        /// starting with Plugin, in any case, and other commands pass with no parameters. For a
        /// plugin command, Params such as {"a":1} add the key a, and a JSON error is returned as
        /// its message.
        /// </summary>
        protected override string ValidateParameters(InstructionDTO instruction, Dictionary<string, object> parameters)
        {
            if (string.IsNullOrEmpty(instruction.Params))
            {
                return "";
            }

            string msg = "";

            if (instruction.Command.StartsWith("Plugin", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // The JSON literal null gives no parameters.
                    var jsonKeyValues = JsonConvert.DeserializeObject<Dictionary<string, object>>(instruction.Params) ?? new Dictionary<string, object>();
                    foreach (var item in jsonKeyValues)
                    {
                        parameters.Add(item.Key, item.Value);
                    }
                }
                catch (Exception exception)
                {
                    msg += exception.Message + ",";
                }
            }

            // Collected messages end with a comma, which is trimmed off along with spaces, so no
            // error gives an empty string.
            return msg.TrimEnd(',', ' ');
        }
    }
}
