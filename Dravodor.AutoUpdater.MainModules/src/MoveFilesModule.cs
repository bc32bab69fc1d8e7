/*
 * Moves package zip files from a temp folder into a target folder and can then prune older package
 * versions from the target. Execute deserializes the parameters, expands the folder paths,
 * validates them and creates the target folder. It then moves every zip whose name starts with the
 * prefix. When RemoveOlderVersions is set, it parses a version from each target file name and
 * deletes all but the newest, sparing names that were in the temp folder. A failed move or delete
 * is logged and makes the result false, but the remaining files are still processed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dravodor.AutoUpdater.Interface;
using Dravodor.AutoUpdater.Model;
using Dravodor.AutoUpdater.MainModules.FileModules.DTOs;
using Newtonsoft.Json;
using Polly;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace Dravodor.AutoUpdater.MainModules
{
    public class MoveFilesModule : ModuleAbstract, IAutoUpdaterModule
    {
        /// <summary>
        /// Retry pipeline shared by every move and delete in this class.
        /// </summary>
        readonly Polly.ResiliencePipeline<bool> IOResiliencePipeline;
        public MoveFilesModule()
        {
            // An attempt is retried when it throws or returns false. With three retries 10 s
            // apart, a locked file gets four attempts over about 30 s, and the last exception is
            // then rethrown to the catch around the call.
            IOResiliencePipeline = new Polly.ResiliencePipelineBuilder<bool>()
                .AddRetry(new Polly.Retry.RetryStrategyOptions<bool>
                {
                    MaxRetryAttempts = 3,
                    Delay = TimeSpan.FromSeconds(10),
                    ShouldHandle = result => new ValueTask<bool>(result.Outcome.Result == false || result.Outcome.Exception != null),
                    OnRetry = args =>
                    {
                        // Runs before each retry delay and logs the exception of the failed
                        // attempt.
                        this.logger.LogError(args.Outcome.Exception, "Log error on retry");
                        return default(ValueTask);
                    },
                })
                .Build();
        }

        private readonly Regex _fileNamePattern = new Regex(
                    @"^(?<packageId>[\._\-a-zA-Z]*)[\-\.]{0,1}(?<major>\d{1,6})\.(?<minor>\d{1,6})\.(?<build>\d{1,6})(\.(?<revision>\d{1,6})){0,1}\.zip$");

        public override bool Execute(string jsonParams, string propertyContext = null)
        {
            // FillVariables tolerates null, so a null result reaches ValidateParameters and is
            // reported there.
            var parameters = DeserializeParameters<MoveFilesParametersDto>(jsonParams);
            FillVariables(parameters);
            if (!ValidateParameters(parameters))
                return false;
            // Runs before any move because the destination folder must exist. It does nothing when
            // the folder is already there.
            Directory.CreateDirectory(parameters.TargetFolder);

            // Only top-level files matching prefix*.zip are listed. The version pattern is not
            // applied here, so an unversioned zip with the prefix is still moved.
            var files = Directory.GetFiles(parameters.TempFolder, $"{parameters.PackagePrefixName}*.zip");

            bool success = true;
            foreach (var file in files)
            {
                try
                {
                    // File.Move throws when the target name already exists. That case is retried,
                    // then logged as a failure, and the file stays in the temp folder.
                    IOResiliencePipeline.Execute(() =>
                    {
                        var fileToMove = Path.GetFileName(file);
                        var targetFile = Path.Combine(parameters.TargetFolder, fileToMove);
                        File.Move(file, targetFile);
                        this.logger.LogInformation("Moved file {0} to {1}", file, targetFile);
                        return true;
                    });
                }
                catch (Exception e)
                {
                    this.logger.LogError(e, "Unable to move file {0} to {1}", file, parameters.TargetFolder);
                    success = false;
                }
            }

            // Pruning runs even when some moves failed.
            if (parameters.RemoveOlderVersions)
            {
                // The target is listed again after the moves, so the list holds both the new files
                // and those already present.
                var filesAfterMove = Directory.GetFiles(parameters.TargetFolder, $"{parameters.PackagePrefixName}*.zip")
;
                int deletedFiles = 0;
                var versionFiles = new List<(string FilePath, Version Version)>();
                foreach (var filePath in filesAfterMove)
                {
                    var fileName = Path.GetFileName(filePath);
                    var match = _fileNamePattern.Match(fileName);
                    // Names that do not match the version pattern are skipped and are therefore
                    // never deleted.
                    if (!match.Success) continue;

                    if (!int.TryParse(match.Groups["major"].Value, out int major)) continue;
                    if (!int.TryParse(match.Groups["minor"].Value, out int minor)) continue;
                    if (!int.TryParse(match.Groups["build"].Value, out int build)) continue;
                    int revision = match.Groups["revision"].Success
                        ? int.Parse(match.Groups["revision"].Value)
                        : 0;
                    var version = new Version(major, minor, build, revision);
                    versionFiles.Add((filePath, version));
                }
                versionFiles.Sort((x, y) => y.Version.CompareTo(x.Version));
                bool isFirst = true;
                foreach (var file in versionFiles.Select(p => p.FilePath))
                {
                    if (isFirst) { isFirst = false; continue; }
                    var fileName = Path.GetFileName(file);
                    // Any name that was listed in the temp folder is spared, even if its move
                    // failed or it is older than the newest version.
                    if (!files.Any(f => Path.GetFileName(f) == fileName))
                    {
                        try
                        {
                            IOResiliencePipeline.Execute(() =>
                            {
                                File.Delete(file);
                                deletedFiles++;
                                this.logger.LogInformation("Old file {0} has been deleted", file);
                                return true;
                            });
                        }
                        catch (Exception e)
                        {
                            this.logger.LogError(e, "Unable to delete file {0}", file);
                            success = false;
                        }
                    }
                }
                this.logger.LogInformation("Files deleted: {0}", deletedFiles);
            }

            return success ;
        }

        /// <summary>
        /// Every check runs, so all missing or wrong parameters are logged together. A missing
        /// TempFolder also fails the existence check and produces two messages. The target folder
        /// is not checked for existence because Execute creates it.
        /// </summary>
        private bool ValidateParameters(MoveFilesParametersDto parameters)
        {
            bool retVal = true;
            if (parameters == null)
            {
                this.LogError("Brak parametrów");
                retVal = false;
            }
            if ((parameters != null) && (string.IsNullOrWhiteSpace(parameters.TempFolder)))
            {
                this.LogError("Brak parametru TempFolder");
                retVal = false;
            }
            if ((parameters != null) && (string.IsNullOrWhiteSpace(parameters.TargetFolder)))
            {
                this.LogError("Brak parametru TargetFolder");
                retVal = false;
            }
            if ((parameters != null) && (!Directory.Exists(parameters.TempFolder)))
            {
                this.LogError("Folder tymczasowy {0} nie istnieje", parameters.TempFolder);
                retVal = false;
            }
            return retVal;
        }

        /// <summary>
        /// Replaces both paths in place with what SetupVariables returns. This runs before
        /// validation, so the checks see the expanded paths.
        /// </summary>
        private static void FillVariables(MoveFilesParametersDto parameters)
        {
            if (parameters == null) return;
            parameters.TargetFolder = SetupVariables(parameters.TargetFolder);
            parameters.TempFolder = SetupVariables(parameters.TempFolder);
        }
    }
}
