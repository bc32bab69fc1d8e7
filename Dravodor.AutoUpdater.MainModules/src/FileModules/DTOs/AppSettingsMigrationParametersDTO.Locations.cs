/*
 * Holds three string settings with no logic or validation; each stays null until assigned, and
 * nothing checks them against one another.
 */
namespace Dravodor.AutoUpdater.MainModules.FileModules.DTOs
{
    public class AppSettingsMigrationParametersDTO
    {
        public string TempAppFolder
        {
            get;
            set;
        }

        public string OriginAppSettingsLocation
        {
            get;
            set;
        }

        public string TargetFileName
        {
            get;
            set;
        }
    }
}
