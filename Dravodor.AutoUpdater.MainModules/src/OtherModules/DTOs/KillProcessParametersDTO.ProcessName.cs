/*
 * Carries a single process name string, null until assigned.
 */
namespace Dravodor.AutoUpdater.MainModules.OtherModules.DTOs
{
    public class KillProcessParametersDTO
    {
        public string ProcessName
        {
            get;
            set;
        }
    }
}
