/*
 * Base for a chain of instruction handlers. Handle asks the current handler whether it accepts the
 * instruction. If it does, ValidateParameters fills a fresh dictionary and returns an empty string
 * on success, and HandleInstruction then runs with that dictionary. Otherwise the instruction
 * moves to the next handler, and past the last one an error text is returned. A null or empty
 * result means success, and any other text describes the failure.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using NLog;
using Quartz;

namespace Dravodor.VarastoStore.Model
{
    public abstract class InstructionHandlerAbstract
    {
        protected IVarastoMediatorService varastoMediator;
        protected ILogger logger;

        /// <summary>
        /// Null for the last handler in the chain.
        /// </summary>
        private InstructionHandlerAbstract nextProcessor;

        public abstract Task<bool> CanHandle(InstructionDTO instruction);

        protected InstructionHandlerAbstract(ILogger logger)
        {
            this.logger = logger;
        }

        public async Task<string> Handle(InstructionDTO instruction)
        {
            // Once a handler accepts an instruction, a validation failure is returned as an error
            // and later handlers never see the instruction.
            if (await CanHandle(instruction).ConfigureAwait(false))
            {
                var parameters = new Dictionary<string, object>();
                var validateResultMessage = ValidateParameters(instruction, parameters);
                if (string.IsNullOrEmpty(validateResultMessage))
                {
                    return await HandleInstruction(instruction, parameters).ConfigureAwait(false);
                }
                else
                {
                    logger.Error("Handle - Instrukcja {0} ma błędne prametry: {1}", instruction.Command, validateResultMessage);
                    return "Instrukcja ma błędne prametry: " + validateResultMessage;
                }
            }

            if (nextProcessor != null)
            {
                return await nextProcessor.Handle(instruction).ConfigureAwait(false);
            }
            else
            {
                logger.Error("Nie odnaleziono handlera instrukcji: {0}", instruction.Command);
                return "Nie odnaleziono handlera dla instrukcji: " + instruction.Command;
            }
        }

        protected abstract string ValidateParameters(InstructionDTO instruction, Dictionary<string, object> parameters);
        protected abstract Task<string> HandleInstruction(InstructionDTO instruction, Dictionary<string, object> parameters);

        /// <summary>
        /// Replaces any existing successor and returns the new one, so a.SetupNext(b).SetupNext(c)
        /// links a to b to c.
        /// </summary>
        public InstructionHandlerAbstract SetupNext(InstructionHandlerAbstract nextProcessor)
        {
            this.nextProcessor = nextProcessor;
            return nextProcessor;
        }
    }
}
