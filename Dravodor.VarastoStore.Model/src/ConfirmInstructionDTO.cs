/*
 * Carries one instruction's confirmation back to the central service: its Id, a status and an
 * optional error text. The Id-only constructor sets Received, the status used for the
 * acknowledgement sent before processing.
 */
using System;

namespace Dravodor.VarastoStore.Model
{
    public class ConfirmInstructionDTO
    {
        public ConfirmInstructionDTO(Guid id)
        {
            Id = id;
            Status = InstructionStatus.Received;
        }

        public ConfirmInstructionDTO(Guid id, InstructionStatus status, string message = null)
        {
            Id = id;
            Status = status;
            ErrorMessage = message;
        }

        public Guid Id { get; set; }
        public InstructionStatus Status { get; set; }
        public string ErrorMessage { get; set; }
    }
}
