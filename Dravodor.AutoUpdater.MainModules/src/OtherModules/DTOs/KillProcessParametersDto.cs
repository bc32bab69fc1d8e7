/*
 * Settings read by KillProcessModule; LimitNumberOfProcesses starts true, and a zero wait skips
 * the polling loop.
 */
namespace Dravodor.AutoUpdater.MainModules.OtherModules.DTOs
{
    public class KillProcessParametersDto
    {
        public string ProcessName { get; set; }
        public long WaitBeforeKillInSeconds { get; set; }
        public string PathContains { get; set; }
        public bool LimitNumberOfProcesses { get; set; } = true;
    }
}
