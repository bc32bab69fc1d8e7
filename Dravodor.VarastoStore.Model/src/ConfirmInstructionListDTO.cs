/*
 * Wraps a list of confirmations. The constructor creates the list, so callers can Add to it at
 * once.
 */
namespace Dravodor.VarastoStore.Model
{
    using System.Collections.Generic;

    public class ConfirmInstructionListDTO
    {
        public ConfirmInstructionListDTO()
        {
            List = new List<ConfirmInstructionDTO>();
        }
        public IList<ConfirmInstructionDTO> List { get; set; }
    }
}
