/*
 * One reported change: the kind of tracked value in Operation and its new text in Details, set
 * through the two-argument constructor.
 */
using Dravodor.VarastoStore.AutoUpdaterPlugin.Enum;

namespace Dravodor.VarastoStore.AutoUpdaterPlugin.DTO
{
    public class AutoUpdaterLogDto
    {
        public AutoUpdaterLogOperation Operation { get; set; }

        public string Details { get; set; }

        public AutoUpdaterLogDto(AutoUpdaterLogOperation operation, string details)
        {
            Operation = operation;
            Details = details;
        }
    }
}
