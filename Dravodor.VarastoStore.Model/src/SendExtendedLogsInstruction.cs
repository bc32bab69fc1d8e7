/*
 * Handles Custom SendExtendedLogs instructions by passing a date range and an optional extra log
 * folder to the manual job service, which compresses and sends the log files. ValidateParameters
 * reads Params as JSON into SendExtendedLogsParametersDto and fills dateFrom, dateTo and
 * additionalFolder. It also resolves placeholders in the folder path. HandleInstruction then makes
 * the call and turns exceptions into error text.
 */
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Dravodor.VarastoStore.Model
{
    public class SendExtendedLogsInstruction : InstructionHandlerAbstract
    {
        private readonly IManualJobService manualJobService;

        public SendExtendedLogsInstruction(ILogger logger, IManualJobService manualJobService) : base(logger)
        {
            this.manualJobService = manualJobService;
        }

        public override Task<bool> CanHandle(InstructionDTO instruction)
        {
            if (instruction == null)
            {
                throw new ArgumentNullException(nameof(instruction));
            }

            // Both checks must hold: the type is Custom and the command equals SendExtendedLogs
            // ignoring case, so sendextendedlogs matches too.
            if (instruction.Type == InstructionType.Custom && string.Equals(instruction.Command, "SendExtendedLogs", StringComparison.InvariantCultureIgnoreCase))
            {
                return Task.FromResult(true);
            }

            return Task.FromResult(false);
        }

        protected override string ValidateParameters(InstructionDTO instruction, Dictionary<string, object> parameters)
        {
            SendExtendedLogsParametersDto logParameters;
            try
            {
                if (!string.IsNullOrWhiteSpace(instruction.Params))
                {
                    // The JSON literal null gives the defaults, as empty Params does.
                    logParameters = JsonConvert.DeserializeObject<SendExtendedLogsParametersDto>(instruction.Params) ?? new SendExtendedLogsParametersDto();
                }
                else
                {
                    logParameters = new SendExtendedLogsParametersDto();
                }
            }
            catch (Exception ex)
            {
                // Malformed JSON fails validation, so the instruction is reported with this
                // message and the log service is not called.
                logger.Error(ex, "SendExtendedLogs - Niepoprawny format parametrów: {0}", instruction.Params);
                return $"Niepoprawny format parametrów: {ex.Message}";
            }

            var additionalLogFolder = SetupVariables(logParameters.AdditionalLogFolder);

            // Only the date part is kept. With no dates given, the range runs from midnight three
            // days ago to midnight today.
            parameters.Add("dateFrom", logParameters.StartDate?.Date ?? DateTime.Now.AddDays(-3).Date);
            parameters.Add("dateTo", logParameters.EndDate?.Date ?? DateTime.Now.Date);
            // Null when no folder was given, since SetupVariables returns blank input as it is.
            parameters.Add("additionalFolder", additionalLogFolder);

            return "";
        }

        protected override Task<string> HandleInstruction(InstructionDTO instruction, Dictionary<string, object> parameters)
        {
            try
            {
                // The service call is synchronous. Its result is wrapped in a completed task, and
                // catching here lets Handle return error text instead of throwing.
                var resultMsg = manualJobService.CompressAndSendLogsFiles(instruction, parameters);
                return Task.FromResult(resultMsg);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Unable to handle SendExtendedLogsInstruction:{0}", ex.Message);
                return Task.FromResult("Unable to handle SendExtendedLogsInstruction:" + ex.Message);
            }
        }

        /// <summary>
        /// Returns null when the variable it reads is not set.
        /// </summary>
        private static string GetProgramFilesFolder(bool preferX64 = false)
        {
            if (preferX64)
            {
                return Environment.GetEnvironmentVariable("ProgramW6432");
            }

            // use programfiles(x86) as default, since it is always well defined
            var programFilesFolder = Environment.GetEnvironmentVariable("programfiles(x86)");

            // fallback to programfiles variable
            if (programFilesFolder == null)
            {
                programFilesFolder = Environment.GetEnvironmentVariable("programfiles");
            }

            return programFilesFolder;
        }

        /// <summary>
        /// Blank input is returned unchanged. Otherwise each replacement ignores case:
        /// {programfilesx64} becomes ProgramW6432, {programfiles} becomes programfiles(x86) or else
        /// programfiles, and {date} becomes today as yyyyMMdd. For example,
        /// {programfiles}\Logs\{date} becomes the Program Files folder, then \Logs\, then the day's
        /// eight digits.
        /// </summary>
        private static string SetupVariables(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            // Neither variable exists off Windows (Mono on Linux); Regex.Replace refuses a null replacement.
            var programFilesX64 = GetProgramFilesFolder(true) ?? string.Empty;
            var programFiles = GetProgramFilesFolder() ?? string.Empty;

            // The braces do not form a valid quantifier, so each pattern matches its placeholder
            // text literally.
            var newValue = Regex.Replace(value, "{programfilesx64}", programFilesX64, RegexOptions.IgnoreCase);
            newValue = Regex.Replace(newValue, "{programfiles}", programFiles, RegexOptions.IgnoreCase);
            newValue = Regex.Replace(newValue, "{date}", DateTime.Now.ToString("yyyyMMdd"), RegexOptions.IgnoreCase);
            return newValue;
        }
    }
}
