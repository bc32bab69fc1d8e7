/*
 * Quartz job that runs a named plugin through the plugin host service. The plugin name, the
 * parameters, the instance name, trigger parameters and an instruction id are read from the merged
 * job data map. Trigger parameters are merged over the job's own parameters by CombineParameters,
 * one key at a time, before the plugin runs. DisallowConcurrentExecution keeps Quartz from running
 * two executions of the same job key at once.
 */
namespace Dravodor.VarastoStore.Model
{
    using Newtonsoft.Json;
    using NLog;
    using Quartz;
    using Quartz.Spi;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;

    [DisallowConcurrentExecution]
    public class GenericPluginJob : VarastoJob
    {
        #region Constants
        /// <summary>
        /// These constants are the key names under which values are stored in the job data map.
        /// </summary>
        public const string PluginNameConst = "PluginNameConst";

        public const string JobNameConst = "PluginJobName";

        public const string JobParameterConst = "PluginParameters";

        public const string PluginGroupName = "PluginGroup";

        public const string TriggerParameterNameConst = "TriggerParameterNameConst";

        public const string InstructionIdNameConst = "InstructionIdNameConst";
        #endregion

        /// <summary>
        /// This is an instance property, not a static field, and UpdateCronRequestHandler leaves
        /// this type out of its job search.
        /// </summary>
        public string Name => "GenericPluginJob";

        private readonly IVarastoPluginHostService pluginHostService;
        private readonly ILogger logger;

        public GenericPluginJob(ISchedulerFactory schedulerFactory, IJobFactory jobFactory, IVarastoMediatorService varastoMediatorService, IVarastoPluginHostService pluginHostService, ILogger logger) :
            base(schedulerFactory, jobFactory, varastoMediatorService)
        {
            this.pluginHostService = pluginHostService;
            this.logger = logger;
        }

        public override async Task Execute(IJobExecutionContext context)
        {
            Guid? instructionId = null;

            // Without a plugin name the job does nothing.
            if (context.MergedJobDataMap.Contains(PluginNameConst))
            {
                var pluginName = context.MergedJobDataMap[PluginNameConst] as string;
                string pluginParameters = null;

                string jobInstanceName = null;
                string triggerParameters = null;
                if (context.MergedJobDataMap.Contains(JobParameterConst))
                {
                    pluginParameters = context.MergedJobDataMap[JobParameterConst] as string;
                }

                // InstanceNameConst comes from VarastoJob.
                if (context.MergedJobDataMap.Contains(InstanceNameConst))
                {
                    jobInstanceName = context.MergedJobDataMap[InstanceNameConst] as string;
                }

                if (context.MergedJobDataMap.Contains(TriggerParameterNameConst))
                {
                    triggerParameters = context.MergedJobDataMap[TriggerParameterNameConst] as string;
                }

                // A blank trigger value leaves the job parameters unchanged, without
                // re-serializing them.
                if (!string.IsNullOrWhiteSpace(triggerParameters))
                {
                    pluginParameters = CombineParameters(pluginParameters, triggerParameters);
                }

                if(context.MergedJobDataMap.Contains(InstructionIdNameConst))
                {
                    // The as-cast yields null if the stored value is not a Guid.
                    instructionId = context.MergedJobDataMap[InstructionIdNameConst] as Guid?;
                }

                await pluginHostService.Execute(pluginName, pluginParameters, jobInstanceName, instructionId).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Example: job {"a":1,"b":2} and trigger {"b":3,"c":4} give {"a":1,"b":3,"c":4}. Trigger
        /// values replace job values that have the same key.
        /// </summary>
        private string CombineParameters(string jobParameters, string triggerParameters)
        {
            var parameters = new Dictionary<string, object>();

            // If the job parameters fail to parse, the error is logged and only the trigger values
            // are kept.
            try
            {
                if(!string.IsNullOrWhiteSpace(jobParameters))
                {
                    var deserializedParameters = JsonConvert.DeserializeObject<Dictionary<string, object>>(jobParameters);
                    foreach (var item in deserializedParameters)
                    {
                        parameters.Add(item.Key, item.Value);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Błąd przy próbie deserializacji parametrów job-a");
            }

            // If the trigger parameters fail to parse, the error is logged and the job values are
            // returned as they were.
            try
            {
                var deserializedParameters = JsonConvert.DeserializeObject<Dictionary<string, object>>(triggerParameters);
                foreach (var item in deserializedParameters)
                {
                    if (parameters.ContainsKey(item.Key))
                    {
                        parameters[item.Key] = item.Value;
                    }
                    else
                    {
                        parameters.Add(item.Key, item.Value);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Błąd przy próbie deserializacji parametrów trigger-a");
            }

            // Always returns a JSON object. It is "{}" when neither side could be read.
            return JsonConvert.SerializeObject(parameters);
        }
    }
}
