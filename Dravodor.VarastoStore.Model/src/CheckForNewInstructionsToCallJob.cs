/*
 * Polls the central service for one database instance's instructions, acknowledges them, runs each
 * through a handler chain and reports each outcome. Execute builds the chain JobInstruction, then
 * SendExtendedLogsInstruction, then SendLogsInstruction, and fetches the list. It hands the list
 * to ConfirmReceivedInstructions, which sends one Received or Error confirmation per instruction
 * and removes duplicated entries from that same list in place. The loop then runs only what is
 * left, so each remaining instruction gets a second confirmation, CompletedJob or Error. Failures
 * after the service lookup starts are logged and do not leave Execute.
 */
namespace Dravodor.VarastoStore.Model
{
    using NLog;
    using Quartz;
    using Quartz.Impl.Matchers;
    using Quartz.Spi;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;

    /// <summary>
    /// Quartz does not start this job while an earlier run with the same job key is still
    /// executing, so two polls for that key never overlap.
    /// </summary>
    [DisallowConcurrentExecution]
    public class CheckForNewInstructionsToCallJob : VarastoJob
    {
        public const string Name = "CheckForNewInstructionsToCallJob";

        private readonly ILogger logger;
        private readonly IServiceFactory<IVarastoCentralService> varastoCentralServiceFactory;
        private readonly IServiceFactory<IManualJobService> manualJobServiceFactory;
        /// <summary>
        /// Head of the handler chain, rebuilt at the start of every run from services for the
        /// current instance name.
        /// </summary>
        private InstructionHandlerAbstract startChainProcessor;

        public CheckForNewInstructionsToCallJob(
            ISchedulerFactory schedulerFactory,
            IJobFactory jobFactory,
            IServiceFactory<IVarastoCentralService> varastoCentralServiceFactory,
            IVarastoMediatorService varastoMediatorService,
            IServiceFactory<IManualJobService> manualJobServiceFactory,
            ILogger logger
            ) : base(schedulerFactory, jobFactory, varastoMediatorService)
        {
            this.varastoCentralServiceFactory = varastoCentralServiceFactory;
            this.manualJobServiceFactory = manualJobServiceFactory;
            this.logger = logger;
        }

        /// <summary>
        /// Execute is equivalent to Main method.
        /// </summary>
        public override async Task Execute(IJobExecutionContext context)
        {
            // Has to run first: every service lookup and confirmation below uses instanceName.
            SetDbInstanceName(context);

            var scheduler = await this.schedulerFactory.GetScheduler(context.CancellationToken).ConfigureAwait(false);

            // SetupNext returns its argument, so these calls link the handlers in order. An
            // instruction goes to the Quartz job handler first, then the extended-logs handler,
            // then the plain logs handler, and the first whose CanHandle is true takes it.
            startChainProcessor = new JobInstruction(this.logger, manualJobServiceFactory.GetService(this.instanceName), scheduler);
            startChainProcessor
                .SetupNext(new SendExtendedLogsInstruction(logger, manualJobServiceFactory.GetService(instanceName)))
                .SetupNext(new SendLogsInstruction(logger, manualJobServiceFactory.GetService(instanceName)));

            logger.Info("{0}({1}) - start ", Name, instanceName);

            try
            {
                var varastoCentralService = varastoCentralServiceFactory.GetService(instanceName);

                var instructions = await varastoCentralService.GetInstructions().ConfigureAwait(false);

                // A null list means the fetch failed, while an empty list only means there is
                // nothing to do.
                if (instructions == null)
                {
                    logger.Error("Próba pobrania instrukcji nie powiodła się");
                    return;
                }

                if (instructions.Count > 0)
                {
                    LogInstructions(instructions);

                    // Must come before the loop. Besides acknowledging receipt, it removes
                    // duplicated instructions from this list, so they are confirmed as Error once
                    // and never run.
                    await ConfirmReceivedInstructions(instructions).ConfigureAwait(false);

                    foreach (var instruction in instructions)
                    {
                        string handleResultMessage = null;

                        try
                        {
                            // Waits synchronously for the chain. An empty or whitespace result
                            // means success, and any other text is the error to report.
                            handleResultMessage = startChainProcessor.Handle(instruction).Result;
                        }
                        catch (Exception ex)
                        {
                            logger.Error(ex, "Błąd przetwarzania instrukcji {0}", instruction.Id);
                            // A thrown exception is turned into an error message, so the
                            // instruction is still confirmed below instead of left unanswered.
                            handleResultMessage = $"Błąd przetwarzania instrukcji {instruction.Id}: {ex.Message}";
                        }

                        try
                        {
                            // Each instruction gets its own confirmation request, sent right after
                            // it is handled, so earlier results are sent even if a later one
                            // fails.
                            if (string.IsNullOrWhiteSpace(handleResultMessage))
                            {
                                var confirm = new ConfirmInstructionListDTO();
                                confirm.List.Add(new ConfirmInstructionDTO(instruction.Id, InstructionStatus.CompletedJob, null));
                                await varastoMediatorService.SendConfirmInstructions(new ConfirmInstructionRequest(confirm.List.ToArray(), instanceName)).ConfigureAwait(false);
                            }
                            else if (!string.IsNullOrWhiteSpace(handleResultMessage))
                            {
                                var confirm = new ConfirmInstructionListDTO();
                                confirm.List.Add(new ConfirmInstructionDTO(instruction.Id, InstructionStatus.Error, handleResultMessage));
                                await varastoMediatorService.SendConfirmInstructions(new ConfirmInstructionRequest(confirm.List.ToArray(), instanceName)).ConfigureAwait(false);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failed confirmation is only logged, and the loop goes on with the
                            // next instruction.
                            logger.Error(ex, "Błąd wysłania potwierdzenia instrukcji");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
            finally
            {
                logger.Info("{0}({1}) - stop ", Name, instanceName);
            }
        }

        /// <summary>
        /// Writes one log entry: a header line, then one "Id: Command (Params)" line per
        /// instruction.
        /// </summary>
        private void LogInstructions(IList<InstructionDTO> instructionsResult)
        {
            if (instructionsResult == null)
            {
                return;
            }

            StringBuilder strLogInstructions = new StringBuilder();
            strLogInstructions.AppendLine("Instrukcje otrzymane z centrali:");

            foreach (var instruction in instructionsResult)
            {
                strLogInstructions.Append(instruction.Id);
                strLogInstructions.Append(": ");
                strLogInstructions.Append(instruction.Command);
                strLogInstructions.Append(" (");
                strLogInstructions.Append(instruction.Params);
                strLogInstructions.AppendLine(")");
            }

            if (strLogInstructions.Length > 0)
            {
                logger.Info(strLogInstructions.ToString());
            }
        }

        /// <summary>
        /// Acknowledges every fetched instruction in one request. Each starts as Received, and
        /// duplicates are switched to Error with their duplicate message. confirmAll is built
        /// before CheckDuplicatedQuartzInstructions removes entries, so removed duplicates are
        /// still confirmed.
        /// </summary>
        private async Task ConfirmReceivedInstructions(IList<InstructionDTO> instructionsResult)
        {
            var confirmAll = instructionsResult.ToList().ConvertAll(p => new ConfirmInstructionDTO(p.Id));

            var duplicates = CheckDuplicatedQuartzInstructions(instructionsResult);

            if (duplicates.List.Count > 0)
            {
                duplicates.List.ToList().ForEach(duplicate =>
                {
                    var itemToChange = confirmAll.SingleOrDefault(p => p.Id == duplicate.Id);
                    itemToChange.Status = InstructionStatus.Error;
                    itemToChange.ErrorMessage = duplicate.ErrorMessage;
                });
            }

            var confirmRequest = new ConfirmInstructionRequest(confirmAll.ToArray(), instanceName);
            await varastoMediatorService.SendConfirmInstructions(confirmRequest).ConfigureAwait(false);
        }

        /// <summary>
        /// Keeps the first QuartzJob instruction of each Command and marks every other instruction
        /// with that Command, of any type, as an Error confirmation. Example: A and B are QuartzJob
        /// with Command X and C has another command. Checking A marks B as a duplicate of A, B is
        /// then skipped, B is removed, and A and C remain.
        /// </summary>
        private ConfirmInstructionListDTO CheckDuplicatedQuartzInstructions(IList<InstructionDTO> instructions)
        {
            var duplicatedInstructions = new ConfirmInstructionListDTO();

            var quartzJobList = instructions.Where(p => p.Type == InstructionType.QuartzJob);
            foreach (var instruction in quartzJobList)
            {
                // An instruction already marked is not used as a reference, so three with one
                // command give two marks rather than one per pair.
                if (duplicatedInstructions.List.ToList().ConvertAll(p => p.Id).Any(id => id == instruction.Id))
                {
                    continue;
                }

                instructions.Where(p => p.Id != instruction.Id)
                    .Where(p => p.Command == instruction.Command)
                    .ToList()
                    .ForEach(p =>
                    {
                        duplicatedInstructions.List.Add(new ConfirmInstructionDTO(p.Id, InstructionStatus.Error, $"Zduplikowana instrukcja z id {instruction.Id}"));
                    });
            }

            // Removal waits until the scan ends, so the lazy Where queries above never enumerate a
            // list that is changing. It removes from the caller's list, which is how Execute skips
            // duplicates.
            duplicatedInstructions.List.ToList().ForEach(p =>
            {
                var inst = instructions.SingleOrDefault(item => item.Id == p.Id);

                if (inst != null)
                {
                    instructions.Remove(inst);
                }
            });

            return duplicatedInstructions;
        }
    }
}
