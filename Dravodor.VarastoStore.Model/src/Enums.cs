/*
 * Numeric codes for instruction status, instruction type and plugin state, each starting at 1; the
 * first two enums carry Polish Description attributes for display text.
 */
using System.ComponentModel;

namespace Dravodor.VarastoStore.Model
{
    public enum InstructionStatus
    {
        [Description("Do wysłania")]
        ToSend = 1,
        [Description("Wysłano")]
        Sent = 2,
        [Description("Obedbrano")]
        Received = 3,
        [Description("Błąd")]
        Error = 4,
        [Description("Wykonano")]
        CompletedJob = 5
    }

    public enum InstructionType
    {
        [Description("Zadanie Quartz")]
        QuartzJob = 1,
        [Description("Instrukcja niestandardowa")]
        Custom = 2
    }

    /// <summary>
    /// Because numbering starts at 1, default(PluginState) is 0 and matches no named member.
    /// </summary>
    public enum PluginState
    {
        Started = 1,
        Stopped = 2,
        ExecutionError = 3,
        Removed = 4,
        Scheduled = 5,
        AuthorizationFailure = 6,
    }
}
