/*
 * Copies the contents of a source folder into a target folder as one update step, driven by JSON
 * parameters read into CopyFolderParametersDto. Execute runs a fixed sequence: apply
 * SetupVariables to both paths, validate, delete listed files from the target, optionally run a
 * batch script from the source, copy files and subfolders recursively, optionally run a second
 * script, and optionally delete the source folder. File copies and deletions go through one shared
 * retry policy, so a locked file is tried again before the step fails. An exception inside the
 * sequence is logged and turned into a false result.
 */
using Dravodor.AutoUpdater.Interface;
using Dravodor.AutoUpdater.Model;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Polly;
using Polly.Retry;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Dravodor.AutoUpdater.MainModules
{
    public class CopyFolderModule : ModuleAbstract, IAutoUpdaterModule
    {
        /// <summary>
        /// Treats both a thrown exception and a false return as failure and retries up to 3 more
        /// times, 10 seconds apart, so one operation gets up to 4 attempts and about 30 seconds of
        /// waiting. When retries run out, Polly returns the last false result or rethrows the last
        /// exception.
        /// </summary>
        private readonly RetryPolicy<bool> IOPolicy;


        public CopyFolderModule()
        {
            // define policy
            IOPolicy = Policy.Handle<Exception>().OrResult<bool>(result => !result).WaitAndRetry(3, retryAttempt => TimeSpan.FromSeconds(10));
        }

        /// <summary>
        /// The scripts are looked up in the source folder, and CopyFolder adds both names to the
        /// exclusion patterns so they are not copied to the target.
        /// </summary>
        private const string BEFORE_COPY_SCRIPT_NAME = "beforeCopyScript.bat";
        private const string AFTER_COPY_SCRIPT_NAME = "afterCopyScript.bat";

        /// <summary>
        /// Variables are filled before validation, so the checks, including whether the source
        /// folder exists, see the paths after SetupVariables; FillVariables tolerates null
        /// parameters so that ValidateParameters can report them.
        /// </summary>
        public override bool Execute(string jsonParams, string propertyContext = null)
        {
            var parameters = DeserializeParameters<CopyFolderParametersDto>(jsonParams);
            FillVariables(parameters);

            if (!ValidateParameters(parameters)) { return false; }

            try
            {

                //Pliki do skasowania w kopiowanym katalogu przed rozpoczeciem operacji podmiany
                RemoveFilesFromTargetBeforeCopy(parameters);

                // RunScript catches its own errors and only logs them, so a failing or timed-out
                // script does not stop the copy.
                if (ShouldRunBeforeCopyScript(parameters.RunBeforeCopyScript, parameters.SourceFolder))
                {
                    RunScript(parameters.SourceFolder, parameters.TargetFolder, BEFORE_COPY_SCRIPT_NAME);
                }

                // A file that still fails to copy after retries throws, ending the sequence with
                // false; files copied before it stay in the target, and the after-copy script and
                // source deletion are skipped.
                CopyFolder(parameters.SourceFolder, parameters.TargetFolder, parameters.DeleteAfterCopy, parameters.DoNotCopySubfolders, parameters.ExcludedFiles, parameters.IgnoreFolders);

                if (ShouldRunAfterCopyScript(parameters.RunAfterCopyScript, parameters.SourceFolder))
                {
                    RunScript(parameters.SourceFolder, parameters.TargetFolder, AFTER_COPY_SCRIPT_NAME);
                }

                // Runs after the after-copy script because that script file and its working
                // directory are in the source folder.
                DeleteSourceFolderAfterCopy(parameters);

                return true;
            }
            catch (Exception ex)
            {
                LogError(ex, "CopyFolderModule: {0}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// If the source cannot be deleted after all retries, this throws, so Execute returns false
        /// even though the copy itself succeeded.
        /// </summary>
        private void DeleteSourceFolderAfterCopy(CopyFolderParametersDto parameters)
        {
            if (parameters.DeleteSourceFolder)
            {
                if (!IOPolicy.Execute(() => DeleteFolder(parameters.SourceFolder)))
                {
                    throw new MainModuleException($"Nie udało się usunąć folderu źródłowego {parameters.SourceFolder}");
                }
                LogInfo("Folder źródłowy usunięty");
            }
        }

        /// <summary>
        /// Each entry is resolved relative to the target folder, for example bin\old.dll becomes
        /// TargetFolder\bin\old.dll. Missing files are skipped, and a file that cannot be deleted
        /// after retries is only logged, so the copy still goes ahead.
        /// </summary>
        private void RemoveFilesFromTargetBeforeCopy(CopyFolderParametersDto parameters)
        {
            if (parameters.FilesToDeleteFromTarget != null)
            {
                foreach (var file in parameters.FilesToDeleteFromTarget)
                {
                    string fileToDeleteCandidate = Path.Combine(parameters.TargetFolder, Path.GetDirectoryName(file), Path.GetFileName(file));
                    if (File.Exists(fileToDeleteCandidate))
                    {
                        if (!IOPolicy.Execute(() => DeleteFile(fileToDeleteCandidate)))
                        {
                            LogError("Nie udało się usunąć pliku {0}", file);
                        }
                        else
                        {
                            LogInfo("Usunięto plik {0}", fileToDeleteCandidate);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Needs both the flag and the script file in the source folder; a missing script is not an
        /// error.
        /// </summary>
        private static bool ShouldRunBeforeCopyScript(bool runBeforeCopyScript, string sourceFolder)
        {
            return runBeforeCopyScript && File.Exists(Path.Combine(SetupVariables(sourceFolder), BEFORE_COPY_SCRIPT_NAME));
        }

        private static bool ShouldRunAfterCopyScript(bool runAfterCopyScript, string sourceFolder)
        {
            return runAfterCopyScript && File.Exists(Path.Combine(SetupVariables(sourceFolder), AFTER_COPY_SCRIPT_NAME));
        }

        /// <summary>
        /// Starts the batch file with the source folder as working directory, passes folder paths
        /// and extra variables through the environment, and streams its output lines into the log.
        /// It waits at most 180 seconds; a script still running then is killed and the method
        /// returns normally. Exceptions are caught and logged, so callers never see a script
        /// failure.
        /// </summary>
        private void RunScript(string sourceFolder, string targetFolder, string scriptName)
        {
            try
            {

                var processStartInfo = new ProcessStartInfo
                {
                    WorkingDirectory = sourceFolder,
                    FileName = Path.Combine(sourceFolder, scriptName)

                };

                // Must happen before Start, because the environment block is read when the process
                // is created.
                SetupEnvironmentVariables(sourceFolder, targetFolder, processStartInfo);

                processStartInfo.RedirectStandardOutput = true;
                processStartInfo.RedirectStandardError = true;
                processStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                processStartInfo.CreateNoWindow = true;
                // UseShellExecute false is required for the output redirection and for the custom
                // environment variables to take effect.
                processStartInfo.UseShellExecute = false;
                processStartInfo.StandardOutputEncoding = Encoding.UTF8;
                processStartInfo.StandardErrorEncoding = Encoding.UTF8;

                var process = new Process
                {
                    StartInfo = processStartInfo
                };

                // Handlers are attached before Start and the Begin*ReadLine calls come after it;
                // lines then arrive asynchronously on other threads.
                process.OutputDataReceived += Process_OutputDataReceived;
                process.ErrorDataReceived += Process_ErrorDataReceived;

                if (process.Start())
                {
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                    logger.LogInformation("Proces {0} uruchomiony (Id = {1})", scriptName, process.Id);
                }
                int timeoutInMilliSeconds = 180000;  // wait time of 3 minutes

                if (!process.WaitForExit(timeoutInMilliSeconds))
                {
                    logger.LogInformation("Process not exited in {0} seconds", timeoutInMilliSeconds / 1000);

                    logger.LogWarning("Process timed out. Killing process...");
                    try
                    {
                        process.Kill();
                    }
                    catch (Exception ex)
                    {
                        logger.LogError(ex, "Error killing process");
                        logger.LogInformation("Error terminating process: {0}", ex.Message);
                    }
                }
                else
                {
                    logger.LogInformation("Proces {0} zakończony", scriptName);
                    process.WaitForExit(); // ensure all asynchronous output is processed
                }

                process.OutputDataReceived -= Process_OutputDataReceived;
                process.ErrorDataReceived -= Process_ErrorDataReceived;

                process.Dispose();
            }
            catch (Exception ex)
            {
                logger.LogError(ex,
                    "Nie udało się uruchomić skrypt {0} w folderze {1}: {2}", scriptName, sourceFolder, ex.Message);
            }
        }

        

        /// <summary>
        /// Sets SOURCE_FOLDER and TARGET_FOLDER to absolute paths and SCRIPT_RUNNER_FOLDER to this
        /// application's base directory, then adds the properties of the "Variables" object in
        /// variables.json. The JSON file is resolved against the current working directory, not the
        /// application folder. A parse error or a missing "Variables" section is caught and logged,
        /// and the script still runs with the variables set before it.
        /// </summary>
        private void SetupEnvironmentVariables(string sourceFolder, string targetFolder, ProcessStartInfo processStartInfo)
        {
            try {
                processStartInfo.Environment["SOURCE_FOLDER"] = Path.GetFullPath(sourceFolder);
                processStartInfo.Environment["TARGET_FOLDER"] = Path.GetFullPath(targetFolder);
                processStartInfo.Environment["SCRIPT_RUNNER_FOLDER"] = AppDomain.CurrentDomain.BaseDirectory;

                var variablesFileName = "variables.json";
                var variablesFileInfo = new FileInfo(variablesFileName);
                logger.LogInformation("variables file {0} exists={1}", variablesFileInfo.FullName, variablesFileInfo.Exists);
                if (variablesFileInfo.Exists)
                {
                    // Only JProperty children are used; each name becomes a variable and replaces
                    // any inherited variable of the same name.
                    foreach (var item in JObject.Parse(System.IO.File.ReadAllText(variablesFileName))["Variables"].Children())
                    {
                        var itemProperties = item as JProperty;
                        if (itemProperties != null)
                        {
                            string variableName = itemProperties.Name;
                            string variableValue = UnescapeChars(itemProperties.Value.ToString());
                            processStartInfo.Environment[variableName] = variableValue;
                            // Only the name is logged: the values may be secrets.
                            logger.LogInformation("variable {0} set for the script", variableName);
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Unable to set environment variables");
            }
        }

        /// <summary>
        /// Turns each doubled backslash into one, so C:\\tools becomes C:\tools; null stays null.
        /// </summary>
        private static string UnescapeChars(string input)
        {
            return input?.Replace(@"\\", @"\");

        }

        /// <summary>
        /// Standard error lines are logged at Information level with their own prefix; the null
        /// Data that marks end of stream is skipped.
        /// </summary>
        private void Process_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Data))
            {
                logger.LogInformation("OUTPUT ERROR: {0}", e.Data);
            }
        }

        private void Process_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Data))
            {
                logger.LogInformation("OUTPUT: {0}", e.Data);
            }
        }

        /// <summary>
        /// Copies the files of one folder level, then recurses into each subfolder unless
        /// subfolders are disabled. The target folder is created when missing and existing files
        /// are overwritten. The script names are appended to the exclusions at every call, so
        /// entries repeat with depth, which only adds redundant checks. IgnoreFolders applies only
        /// at the top level: recursive calls pass an empty list, so a nested folder of the same
        /// name is copied.
        /// </summary>
        private void CopyFolder(string sourcePath, string targetPath, bool deleteAfterCopy, bool doNotCopySubfolders, IEnumerable<string> excludedFiles, IEnumerable<string> ignoreFolders)
        {
            if (excludedFiles == null) {
                excludedFiles = new List<string>();
            }
            excludedFiles = excludedFiles.Concat(new List<string> { BEFORE_COPY_SCRIPT_NAME, AFTER_COPY_SCRIPT_NAME });
            var ignored = 0;
            var copied = 0;
            string[] files = Directory.GetFiles(sourcePath);

            LogDebug("Ścieżka źródłowa: {0}", sourcePath);
            LogDebug("Ścieżka docelowa: {0}", targetPath);
            LogDebug("Znaleziono {0} plików", files.Length);

            if (!Directory.Exists(targetPath))
            {
                Directory.CreateDirectory(targetPath);
            }

            foreach (string file in files)
            {
                // Excluded files are neither copied nor deleted, even when deleteAfterCopy is set.
                if (!ShouldCopyFile(file, excludedFiles))
                {
                    ignored += 1;
                    LogInfo("Pomijam plik {0}", Path.GetFileName(file));
                    continue;
                }
                LogDebug("Kopiujemy plik {0}", Path.GetFileName(file));
                string sourceFilePath = Path.Combine(sourcePath, Path.GetFileName(file));
                string targetFilePath = Path.Combine(targetPath, Path.GetFileName(file));
                // A failure after all retries throws and aborts the remaining files and
                // subfolders.
                if (!IOPolicy.Execute(() => CopyOrMoveFile(sourceFilePath, targetFilePath, deleteAfterCopy)))
                {
                    throw new MainModuleException($"Nie udało się skopiować pliku {file}");
                }
                copied += 1;
            }

            LogInfo("Skopiowano {0} plików. Zignorowano : {1}.", copied, ignored);

            if (!doNotCopySubfolders)
            {
                if (ignoreFolders == null)
                {
                    ignoreFolders = Enumerable.Empty<string>();
                }
                // An entry matches when the full subfolder path ends with it, ignoring case: "obj"
                // skips C:\src\obj but also C:\src\myobj.
                var foldersToCopy = Directory.GetDirectories(sourcePath).Where(folder => !ignoreFolders.Any(toIgnore => folder.EndsWith(toIgnore, StringComparison.InvariantCultureIgnoreCase)));
                foreach (string folder in foldersToCopy)
                {
                    var directoryInfo = new DirectoryInfo(folder);
                    var subFolderPath = Path.Combine(targetPath, directoryInfo.Name);
                    LogInfo("Kopiowanie podfolderu {0}", folder);
                    CopyFolder(folder, subFolderPath, deleteAfterCopy, doNotCopySubfolders, excludedFiles, Enumerable.Empty<string>());
                }
            }
            else {
                LogInfo("Pomijamy przy kopiowaniu podfoldery");
            }
        }

        private static void FillVariables(CopyFolderParametersDto parameters)
        {
            if (parameters == null) return;
            parameters.TargetFolder = SetupVariables(parameters.TargetFolder);
            parameters.SourceFolder = SetupVariables(parameters.SourceFolder);
        }

        /// <summary>
        /// Returns false instead of throwing so the retry policy sees a failed result. The source
        /// file is deleted only after a successful copy; if that delete fails, the next retry
        /// copies over the target again.
        /// </summary>
        private bool CopyOrMoveFile(string sourcePath, string targetPath, bool deleteAfterCopy)
        {
            try
            {
                File.Copy(sourcePath, targetPath, true);

                if (deleteAfterCopy)
                {
                    File.Delete(sourcePath);
                }
                return true;
            }
            catch (Exception ex)
            {
                LogWarning(ex.Message);
                LogWarning("źródło:{0}; docelowy:{1}", sourcePath, targetPath);
                return false;
            }
        }

        /// <summary>
        /// Each exclusion is a regular expression matched anywhere in the file name, not a
        /// wildcard: "log" also excludes catalog.txt, and the dot in the script names matches any
        /// character. A null or empty list copies everything.
        /// </summary>
        private static bool ShouldCopyFile(string file, IEnumerable<string> excludedFiles)
        {
            if (excludedFiles == null || !excludedFiles.Any())
            {
                return true;
            }
            string fileName = Path.GetFileName(file);
            foreach (var excludedPattern in excludedFiles)
            {
                Regex rx = new Regex(excludedPattern);
                if (rx.Match(fileName).Success)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Checks every rule and logs each problem instead of stopping at the first, returning
        /// false if any failed. Directory.Exists is false for a null or blank path, so a missing
        /// SourceFolder is reported twice.
        /// </summary>
        private bool ValidateParameters(CopyFolderParametersDto parameters)
        {
            var result = true;
            if (parameters == null)
            {
                LogError("Brak parametrów");
                result = false;
            }

            if (parameters != null && string.IsNullOrWhiteSpace(parameters.SourceFolder))
            {
                LogError("Brak parametru SourceFolder");
                result = false;
            }

            if (parameters != null && string.IsNullOrWhiteSpace(parameters.TargetFolder))
            {
                LogError("Brak parametru TargetFolder");
                result = false;
            }

            if (parameters != null && !Directory.Exists(parameters.SourceFolder))
            {
                LogError("Folder źródłowy {0} nie istnieje", parameters.SourceFolder);
                result = false;
            }

            return result;
        }
    }
}
