/*
 * MediatR request that carries instruction confirmations for one instance.
 * ConfirmInstructionRequestHandler handles it and answers true or false.
 */
namespace Dravodor.VarastoStore.Model
{
    using System;
    using MediatR;

    public class ConfirmInstructionRequest : IRequest<bool>
    {
        public string InstanceName { get; private set; }

        public ConfirmInstructionDTO[] Instructions { get; private set; }

        public ConfirmInstructionRequest(ConfirmInstructionDTO[] instructions, string instanceName)
        {
            // An empty array is rejected in the same way as null, so every request holds at least
            // one confirmation.
            if (instructions == null || instructions.Length == 0)
            {
                throw new ArgumentNullException(nameof(instructions));
            }

            if (string.IsNullOrWhiteSpace(instanceName))
            {
                throw new ArgumentNullException(nameof(instanceName));
            }

            this.InstanceName = instanceName;
            this.Instructions = instructions;
        }
    }
}
