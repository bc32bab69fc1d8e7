/*
 * Pairs an AutoUpdaterLogOperation value with free-text details as one log entry, and groups such
 * entries in a list container.
 */
using Dravodor.VarastoStore.AutoUpdaterPlugin.Enum;
using System.Collections.Generic;

namespace Dravodor.VarastoStore.AutoUpdaterPlugin.DTO
{
    public class AutoUpdaterLogDTO
    {
        public AutoUpdaterLogOperation Operation { get; set; }
        public string Details { get; set; }

        public AutoUpdaterLogDTO(AutoUpdaterLogOperation operation, string details)
        {
            Operation = operation;
            Details = details;
        }
    }

    public class AutoUpdaterLogListDTO
    {
        public IList<AutoUpdaterLogDTO> List { get; set; }

        public AutoUpdaterLogListDTO()
        {
            // Starting with an empty list lets callers add entries at once, without first checking
            // for null.
            List = new List<AutoUpdaterLogDTO>();
        }
    }
}
