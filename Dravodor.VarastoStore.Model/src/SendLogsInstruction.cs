/*
 * Handles Custom SendLogs instructions. Params hold up to two dates separated by a semicolon,
 * which are checked and passed as dateFrom and dateTo to the manual job service for compressing
 * and sending log files. Both dates default to today, and exceptions from the service become error
 * text.
 */
namespace Dravodor.VarastoStore.Model
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Threading.Tasks;
    using NLog;

    public class SendLogsInstruction : InstructionHandlerAbstract
    {
        private readonly IManualJobService manualJobService;

        public SendLogsInstruction(ILogger logger, IManualJobService manualJobService) : base(logger)
        {
            this.manualJobService = manualJobService;
        }

        public override Task<bool> CanHandle(InstructionDTO instruction)
        {
            if (instruction == null)
            {
                throw new ArgumentNullException(nameof(instruction));
            }

            // The type must be Custom and the command must equal SendLogs, ignoring case.
            if (instruction.Type == InstructionType.Custom && string.Equals(instruction.Command, "SendLogs", StringComparison.InvariantCultureIgnoreCase))
            {
                return Task.FromResult(true);
            }

            return Task.FromResult(false);
        }

        /// <summary>
        /// Params take the form "yyyyMMdd;yyyyMMdd". Each part must be exactly eight characters, a
        /// real date and not after today, and the second must not come before the first. An empty
        /// part keeps today and parts beyond two are ignored. Example: an empty first part with a
        /// second date leaves dateFrom at today, so only today is accepted as the second date.
        /// </summary>
        protected override string ValidateParameters(InstructionDTO instruction, Dictionary<string, object> parameters)
        {
            DateTime dateFrom = DateTime.Now.Date;
            DateTime dateTo = DateTime.Now.Date;

            // Null Params leave both dates at today.
            string[] splits = instruction.Params?.Split(';');

            if (splits != null && splits.Any() && !string.IsNullOrEmpty(splits[0]))
            {
                string param = splits[0];

                try
                {
                    // The length is checked before parsing, so a wrong length gets its own message
                    // rather than a parse error.
                    if (param.Length == 8)
                    {
                        dateFrom = DateTime.ParseExact(param, "yyyyMMdd", null, DateTimeStyles.None);

                        if (DateTime.Compare(dateFrom, DateTime.Now.Date) > 0)
                        {
                            throw new BusinessException("Jest późniejszy od dzisiejszej daty");
                        }
                    }
                    else
                    {
                        throw new BusinessException("Nie odpowiednia długość daty");
                    }
                }
                catch (Exception e)
                {
                    logger.Error(e, "SendLogsFiles - Pierszy parametr \"DateFrom\" jest niepoprawny");
                    return "P1 \"dateFrom\" (" + e.Message + ")";
                }
            }

            if (splits != null && splits.Count() >= 2 && !string.IsNullOrEmpty(splits[1]))
            {
                string param = splits[1];

                try
                {
                    if (param.Length == 8)
                    {
                        dateTo = DateTime.ParseExact(param, "yyyyMMdd", null, DateTimeStyles.None);

                        if (DateTime.Compare(dateTo, DateTime.Now.Date) > 0)
                        {
                            throw new BusinessException("Jest późniejszy od dzisiejszej daty");
                        }

                        // dateFrom here is either the parsed first date or today, when the first
                        // part was empty.
                        if (DateTime.Compare(dateTo, dateFrom) < 0)
                        {
                            throw new BusinessException("Jest wcześniejszy od daty pierszego parametru");
                        }
                    }
                    else
                    {
                        throw new BusinessException("Nie odpowiednia długość daty");
                    }
                }
                catch (Exception e)
                {
                    // Failures of the second part are tagged P2. Nothing is added to parameters,
                    // so the service is not called.
                    logger.Error(e, "SendLogsFiles - Drugi parametr \"DateTo\" jest niepoprawny");
                    return "P2 \"dateTo\" (" + e.Message + ")";
                }
            }

            parameters.Add("dateFrom", dateFrom);
            parameters.Add("dateTo", dateTo);
            return "";
        }

        protected override Task<string> HandleInstruction(InstructionDTO instruction, Dictionary<string, object> parameters)
        {
            try
            {
                // The call is synchronous. An exception is caught and returned as error text, so
                // the job confirms the instruction as Error.
                var resultMsg = manualJobService.CompressAndSendLogsFiles(instruction, parameters);

                return Task.FromResult(resultMsg);
            }
            catch (Exception ex)
            {
                logger.Error(ex, "Unable to handle SendLogsInstruction:{0}", ex.Message);

                return Task.FromResult("Unable to handle SendLogsInstruction:" + ex.Message);
            }
        }
    }
}
