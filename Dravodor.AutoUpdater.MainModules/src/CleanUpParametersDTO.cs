/*
 * Plain property bag with no logic or validation: until assigned, the three strings and the array
 * stay null and the day count stays 0.
 */
namespace Dravodor.AutoUpdater.MainModules
{
    public class CleanUpParametersDTO
    {
        public string[] FoldersToCleanUp
        {
            get;
            set;
        }

        public string BackupFolder
        {
            get;
            set;
        }

        public string BackupSubFolderPrefix
        {
            get;
            set;
        }

        public int NumberOfDaysToCleanUp
        {
            get;
            set;
        }
    }
}
