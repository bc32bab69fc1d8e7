/*
 * One instruction from the central service: identifier, kind, command text and a raw parameter
 * string whose format each handler sets.
 */
using System;

namespace Dravodor.VarastoStore.Model
{
    public class InstructionDTO
    {
        public Guid Id { get; set; }
        public InstructionType Type { get; set; }
        public string Command { get; set; }
        public string Params { get; set; }
    }
}
