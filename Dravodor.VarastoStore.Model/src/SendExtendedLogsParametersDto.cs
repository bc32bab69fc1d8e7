/*
 * Optional JSON parameters for extended log sending: a date range and an extra folder, each left
 * null when absent.
 */
using System;

namespace Dravodor.VarastoStore.Model
{
    public class SendExtendedLogsParametersDto
    {
        public DateTime? StartDate { get; set; }
        public DateTime? EndDate { get; set; }
        public string AdditionalLogFolder { get; set; }
    }
}
