/*
 * Runs manual instructions for one named instance. It can fire the Quartz jobs matching an
 * instruction's command immediately, or gather log files from a date range into a zip and upload
 * it through the central service. Both methods mostly report success as an empty string and
 * failure as a message, with the exceptions noted on individual steps. The instance name given at
 * construction selects both the job names and the central-service client.
 */
using Newtonsoft.Json;
using NLog;
using Quartz;
using Quartz.Impl.Matchers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Dravodor.VarastoStore.Model.Services
{
    public class ManualJobService : IManualJobService, IAutoServiceRegister
    {
        private readonly IScheduler sched;
        private readonly ILogger logger;
        private readonly IFileService fileService;
        private readonly IServiceFactory<IVarastoCentralService> varastoCentralServiceFactory;
        private readonly IDbInstanceProviderService dbInstanceProvider;
        private readonly ICompressionService compressionService;
        public string InstanceName { get; private set; }

        public ManualJobService(
            string instanceName,
            IScheduler scheduler,
            ILogger logger,
            IFileService fileService,
            IServiceFactory<IVarastoCentralService> varastoCentralServiceFactory,
            IDbInstanceProviderService dbInstanceProvider,
            ICompressionService compressionService)
        {
            InstanceName = instanceName;
            this.sched = scheduler;
            this.logger = logger;
            this.fileService = fileService;
            this.varastoCentralServiceFactory = varastoCentralServiceFactory;
            this.dbInstanceProvider = dbInstanceProvider;
            this.compressionService = compressionService;
        }

        public async Task<string> CallInstructionsQuartzJob(InstructionDTO instruction, IDictionary<string, object> parameters)
        {
            IReadOnlyCollection<TriggerKey> triggers = await sched.GetTriggerKeys(GroupMatcher<TriggerKey>.AnyGroup()).ConfigureAwait(false);
            var jobName = instruction.Command;
            // Matches by trigger name alone, in any group, so several triggers can match and each
            // of their jobs is fired.
            var triggerKeys = triggers.Where(p => p.Name.Equals(VarastoJob.GetJobName(jobName, InstanceName)));
            // This check runs outside the try, so a missing trigger throws instead of returning a
            // message.
            if (!triggerKeys.Any())
            {
                throw new BusinessException("Nie znaleziono triggera dla joba: " + jobName);
            }

            JobDataMap dataMap = null;
            try
            {
                foreach (var key in triggerKeys)
                {
                    var trigger = await sched.GetTrigger(key).ConfigureAwait(false);

                    // A plugin command with parameters gets them packed into one JSON string
                    // entry; any other command gets each parameter copied in as its own entry.
                    // Both forms add the instruction id and instance name.
                    if (instruction.Command.StartsWith("Plugin_") && parameters.Any())
                    {
                        dataMap = new JobDataMap
                        {
                            {GenericPluginJob.TriggerParameterNameConst, Newtonsoft.Json.JsonConvert.SerializeObject(parameters)},
                            {GenericPluginJob.InstructionIdNameConst, instruction.Id},
                            {VarastoJob.InstanceNameConst, InstanceName }
                        };
                    }
                    else
                    {
                        dataMap = new JobDataMap(parameters)
                        {
                            {GenericPluginJob.InstructionIdNameConst, instruction.Id},
                            {VarastoJob.InstanceNameConst, InstanceName }
                        };
                    }
                    // TriggerJob fires the job once now with this map and leaves the trigger's
                    // schedule untouched. An exception partway through the loop leaves jobs from
                    // earlier iterations already fired.
                    await sched.TriggerJob(trigger.JobKey, dataMap).ConfigureAwait(false);
                }
                return "";
            }
            catch (Exception ex)
            {
                this.logger.Error(ex, "CallInstructionsQuartzJob -  Błąd: " + ex.Message);
                return ex.Message;
            }
        }

        public string CompressAndSendLogsFiles(InstructionDTO instruction, Dictionary<string, object> parameters)
        {
            // dateFrom and dateTo must be present as boxed DateTime values, or the lookup or cast
            // throws to the caller. additionalFolder is optional and ignored when empty.
            DateTime dateFrom = (DateTime)parameters["dateFrom"];
            DateTime dateTo = (DateTime)parameters["dateTo"];
            string additionalFolder = null;
            if (parameters.ContainsKey("additionalFolder"))
            {
                additionalFolder = (string)parameters["additionalFolder"];
            }

            var folders = new List<string>() { this.fileService.GetAbsolutePathToLogsFolder() };
            if (!string.IsNullOrEmpty(additionalFolder))
            {
                folders.Add(additionalFolder);
            }

            var files = new List<string>();
            foreach (var folder in folders)
            {
                // A folder with no matching files only logs a warning, and files from the other
                // folders are still collected.
                var tmpFiles = this.fileService.GetLogFiles(folder, dateFrom, dateTo);
                if (tmpFiles != null && tmpFiles.Any())
                {
                    files.AddRange(tmpFiles);

                }
                else
                {
                    this.logger.Warn("CompressAndSendLogsFiles - Brak logów w folderze: {0} od {1} do {2}", folder, dateFrom.ToString("yyyyMMdd"), dateTo.ToString("yyyyMMdd"));
                }
            }


            if (files.Any())
            {
                // The staging folder sits inside the logs folder, and the zip is named
                // Log_<from>_<to>.zip with both dates as yyyyMMdd.
                var dir = Path.Combine(this.fileService.GetAbsolutePathToLogsFolder(), "CompressLogs");
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                var fileName = "Log_" + dateFrom.ToString("yyyyMMdd") + "_" + dateTo.ToString("yyyyMMdd") + ".zip";

                this.compressionService.CompressNlog(files, Path.Combine(dir, fileName), 0);

                // Blocks on the async upload. The staging folder is then removed whether or not
                // the upload succeeded, but an exception from the upload skips the delete.
                bool result = this.varastoCentralServiceFactory.GetService(this.InstanceName).SendLogsFiles(dir, fileName).Result;
                Directory.Delete(dir, true);
                if (!result)
                {
                    this.logger.Error("SendLogsFiles - Nie udało sie wysłać logów");
                    return "Nie udało sie wysłać logów";
                }
            }
            else
            {
                this.logger.Info("SendLogsFiles - Brak odpowiednich logów do przesłania");
            }

            // The empty string also covers the case where no logs were found to send.
            return "";
        }
    }
}
