/*
 * Deletes files and backup subfolders older than a configured number of days. Execute deserializes
 * and expands the parameters and requires a positive day count. It then cleans the listed folders
 * before the backup folder, and an exception escaping either step skips the rest and makes Execute
 * return false. Every deletion goes through one retry policy built in the constructor.
 */
using Dravodor.AutoUpdater.Interface;
using Polly;
using Polly.Retry;
using System;
using System.IO;

namespace Dravodor.AutoUpdater.MainModules
{
    public class CleanUpModule : ModuleAbstract, IAutoUpdaterModule
    {
        /// <summary>
        /// Retries a deletion that throws or returns false: three retries ten seconds apart, so up
        /// to four attempts and thirty seconds of waiting per item. When the retries run out, a
        /// false result is returned and an exception is rethrown.
        /// </summary>
        private readonly RetryPolicy<bool> IOPolicy;

        public CleanUpModule()
        {
            IOPolicy = Policy
                .Handle<Exception>()
                .OrResult<bool>(result => !result)
                .WaitAndRetry(3, retryAttempt => TimeSpan.FromSeconds(10));
        }

        public override bool Execute(string jsonParams, string propertyContext = null)
        {
            var parameters = DeserializeParameters<CleanUpParametersDto>(jsonParams);
            FillVariables(parameters);

            if (!ValidateParameters(parameters))
            {
                // brak wymaganych opcji konfiguracyjnych lub jakiś inny problem
                return false;
            }

            try
            {
                ArchiveSpecifiedFolders(parameters);
                ArchiveBackupFolders(parameters);
                return true;
            }
            catch (Exception ex)
            {
                LogError(ex, "CleanUpModule: {0}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Only files directly inside each folder are checked, not those in subfolders; a missing
        /// folder is logged and the loop moves on.
        /// </summary>
        private void ArchiveSpecifiedFolders(CleanUpParametersDto parameters)
        {
            if (parameters.FoldersToCleanUp != null)
            {
                foreach (string cleanUpFolder in parameters.FoldersToCleanUp)
                {
                    if (Directory.Exists(cleanUpFolder))
                    {
                        string[] files = Directory.GetFiles(cleanUpFolder);
                        foreach (string file in files)
                        {
                            System.IO.FileInfo fi = new System.IO.FileInfo(file);
                            if (fi.Exists)
                            {
                                // Age is counted in whole calendar days from the creation date.
                                // Example: with NumberOfDaysToCleanUp 7, a file created 8 days ago
                                // gives 8 > 7 and is deleted, while one created 7 days ago is
                                // kept.
                                if ((DateTime.Today - fi.CreationTime.Date).TotalDays > parameters.NumberOfDaysToCleanUp)
                                {
                                    // False here means every attempt returned false; a thrown
                                    // exception instead leaves this method through the policy and
                                    // stops the remaining cleanup.
                                    if (IOPolicy.Execute(() => DeleteFile(file)))
                                    {
                                        LogInfo(string.Format("Usunięto plik {0}", file));
                                    }
                                    else
                                    {
                                        LogWarning(string.Format("Nie udało się usunąć pliku {0}", file));
                                    }


                                }
                            }
                        }
                    }
                    else
                    {
                        LogWarning(string.Format("Folder {0} nie istnieje", cleanUpFolder));
                    }
                }
            }
        }
        /// <summary>
        /// Looks only at direct subfolders of BackupFolder and applies the same creation-day rule
        /// as for files.
        /// </summary>
        private void ArchiveBackupFolders(CleanUpParametersDto parameters)
        {
            if (parameters.BackupFolder != null || parameters.BackupSubFolderPrefix == null)
            {
                if (Directory.Exists(parameters.BackupFolder))
                {
                    string[] folders;
                    // With prefix "bak" the search pattern is "bak*"; a null, empty or whitespace
                    // prefix takes every subfolder.
                    if (!string.IsNullOrWhiteSpace(parameters.BackupSubFolderPrefix))
                    {
                        folders = Directory.GetDirectories(parameters.BackupFolder, string.Format("{0}*", parameters.BackupSubFolderPrefix));
                    }
                    else
                    {
                        folders = Directory.GetDirectories(parameters.BackupFolder);
                    }
                    foreach (var folder in folders)
                    {
                        System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(folder);
                        if (di.Exists)
                        {
                            if ((DateTime.Today - di.CreationTime.Date).TotalDays > parameters.NumberOfDaysToCleanUp)
                            {
                                if (IOPolicy.Execute(() => DeleteFolder(folder)))
                                {
                                    LogInfo(string.Format("Usunięto folder {0}", folder));
                                }
                                else
                                {
                                    LogWarning(string.Format("Nie udało się usunąć folderu {0}", folder));
                                }
                            }
                        }
                        else
                        {
                            LogWarning(string.Format("Folder {0} nie istnieje", folder));
                        }
                    }
                    // Checked after the loop, so an empty match set produces only this warning.
                    if (folders.Length == 0)
                    {
                        LogWarning("Brak folderów z backupem");
                    }
                }
                else
                {
                    LogWarning(string.Format("Nie znaleziono folderu {0}", parameters.BackupFolder));
                }
            }
            else
            {
                LogInfo("Brak folderu z backupami w konfiguracji");
            }
        }

        /// <summary>
        /// Runs before validation; null parameters are left for validation to report.
        /// </summary>
        private void FillVariables(CleanUpParametersDto parameters)
        {
            if (parameters == null) return;
            parameters.BackupFolder = SetupVariables(parameters.BackupFolder);
            if (parameters.FoldersToCleanUp != null)
            {
                for (int i = 0; i < parameters.FoldersToCleanUp.Length; i++)
                {
                    parameters.FoldersToCleanUp[i] = SetupVariables(parameters.FoldersToCleanUp[i]);
                }
            }
        }
        /// <summary>
        /// NumberOfDaysToCleanUp is the only value checked here; with -1, even files created today
        /// would pass the age test, since 0 &gt; -1.
        /// </summary>
        private bool ValidateParameters(CleanUpParametersDto parameters)
        {
            if (parameters == null)
            {
                LogError("Brak parametrów");
                return false;
            }

            if (parameters.NumberOfDaysToCleanUp <= 0)
            {
                LogError("Liczba dni do archiwizacji nie może być mniejsza lub równa 0");
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Filled from the module's JSON parameters. FillVariables expands BackupFolder and each
    /// FoldersToCleanUp entry, while BackupSubFolderPrefix is used as given.
    /// </summary>
    public class CleanUpParametersDto
    {
        public string BackupFolder { get; set; }
        public string BackupSubFolderPrefix { get; set; }
        public int NumberOfDaysToCleanUp { get; set; }

        public string[] FoldersToCleanUp { get; set; }
    }
}
