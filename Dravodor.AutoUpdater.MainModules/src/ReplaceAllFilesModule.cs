/*
 * Replaces the contents of a target folder with a source folder tree. Execute deserializes and
 * expands the parameters, checks that both folders exist, backs up the chosen files, optionally
 * clears the target, merges the source tree into it and deletes the source folder. A retry
 * pipeline wraps each file-system action. Failed backups and moves make the step return false.
 * Exceptions from creating folders or from deleting the source folder are not caught here and
 * leave Execute as exceptions.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dravodor.AutoUpdater.Interface;
using Dravodor.AutoUpdater.MainModules.FileModules.DTOs;
using Newtonsoft.Json;
using Polly;

namespace Dravodor.AutoUpdater.MainModules
{
    public sealed class ReplaceAllFilesModule : ModuleAbstract
    {
        /// <summary>
        /// Shared by every file and folder action in this class.
        /// </summary>
        readonly Polly.ResiliencePipeline<bool> IOResiliencePipeline;
        public ReplaceAllFilesModule()
        {
            // Retries when an action throws or returns false. Three retries 1 s apart give a
            // locked file four attempts over about 3 s before the exception is rethrown to the
            // caller.
            IOResiliencePipeline = new ResiliencePipelineBuilder<bool>()
            .AddRetry(new Polly.Retry.RetryStrategyOptions<bool>
            {
                MaxRetryAttempts = 3,
                Delay = TimeSpan.FromSeconds(1),
                ShouldHandle = result => new ValueTask<bool>(result.Outcome.Result == false || result.Outcome.Exception != null),
                OnRetry = args =>
                {
                    // Logs the failed attempt's exception before each retry.
                    this.LogError(args.Outcome.Exception, "Log error on retry");
                    return default(ValueTask);
                },
            })
            .Build();
        }
        public override bool Execute(string jsonParams, string propertyContext = null)
        {
            var parameters = DeserializeParameters<ReplaceAllFilesParametersDto>(jsonParams);
            FillVariables(parameters);
            if (!ValidateParameters(parameters))
                return false;
            // Backup has to come before removal, because removal spares only files ending in
            // ".bak". A file that could not be backed up stops the step before anything is removed.
            if (!BackupFiles(parameters.TargetFolder, parameters.FilesToBackup))
                return false;
            if (parameters.RemoveAllBeforeReplace)
                RemoveFilesBeforeReplace(parameters.TargetFolder, parameters.NotRemovableFolders);

            // Files in the target that have no counterpart in the source are left alone unless
            // removal ran.
            // The source folder is deleted only when every file moved; otherwise it keeps the files
            // that failed and the step fails.
            if (!MoveAllFiles(parameters.SourceFolder, parameters.TargetFolder))
                return false;
            // This call is not wrapped in a try. If the delete still fails after the retries,
            // Execute throws even though every file was moved.
            RemoveSourceFolder(parameters);

            // Returns true once validation passes and every backup and move succeeded; failures to
            // delete single files are only logged.
            return true;
        }

        /// <summary>
        /// Deletes recursively; by this point the moves have left only empty folders in the source
        /// tree.
        /// </summary>
        private void RemoveSourceFolder(ReplaceAllFilesParametersDto parameters)
        {
            IOResiliencePipeline.Execute(() =>
            {
                Directory.Delete(parameters.SourceFolder, true);
                this.LogInfo("Source folder {0} has been deleted", parameters.SourceFolder);
                return true;
            });
        }

        /// <summary>
        /// Moves the files and then walks the subfolders recursively, merging into the existing
        /// target tree. Returns false when any file could not be moved; the others are still moved.
        /// </summary>
        private bool MoveAllFiles(string sourceFolder, string targetFolder)
        {
            var result = true;
            IOResiliencePipeline.Execute(() =>
            {
                // Does nothing when the folder exists, which is always so for recursive calls
                // because the caller has already created it.
                Directory.CreateDirectory(targetFolder);
                return true;
            });
            
            // The file list is captured before any move, so the loop does not enumerate a folder
            // that is changing.
            var files = Directory.EnumerateFiles(sourceFolder).Select(p => new FileInfo(p)).ToArray();
            foreach (var file in files)
            {
                var destPath = Path.Combine(targetFolder, file.Name);
                try
                {
                    IOResiliencePipeline.Execute(() =>
                    {
                        // An existing destination file is deleted first because File.Move does not
                        // overwrite. If the delete succeeds but every move attempt fails, the old
                        // target file is gone and the source file stays.
                        if (File.Exists(destPath))
                        {
                            File.Delete(destPath);
                        }
                        File.Move(file.FullName, destPath);
                        return true;
                    });
                    // Logged only after the pipeline returns, so failed files get only the error
                    // line.
                    this.LogInfo("File {0} moved to {1}", file.FullName, destPath);
                }
                catch (Exception ex)
                {
                    LogError(ex, "Unable to copy file {0}", file.FullName);
                    result = false;
                }
            }

            var directories = Directory.EnumerateDirectories(sourceFolder).Select(p => new DirectoryInfo(p)).ToArray();
            foreach (var folder in directories)
            {
                var destSubDir = Path.Combine(targetFolder, folder.Name);
                IOResiliencePipeline.Execute(() =>
                {
                    Directory.CreateDirectory(destSubDir);
                    return true;
                });
                // The recursive call comes before "&& result" so each subfolder is still processed
                // after an earlier failure. With the operands swapped, short-circuiting would skip
                // it.
                result = MoveAllFiles(folder.FullName, destSubDir) && result;
            }
            return result;
        }

        /// <summary>
        /// Only top-level files of the target are checked, matched by file name alone; each becomes
        /// "name.bak" next to the original, replacing an older backup. Returns false when any of
        /// them could not be backed up.
        /// </summary>
        private bool BackupFiles(string targetFolder, string[] filesToBackup)
        {
            var result = true;
            Directory.EnumerateFiles(targetFolder)
                .ToList()
                .ForEach(file =>
                {
                    // Only names are compared. An entry such as "conf\app.config" matches a
                    // top-level "app.config" in the target, even though the path differs.
                    if (filesToBackup.Any(f => Path.GetFileName(f) == Path.GetFileName(file)))
                    {
                        try
                        {
                            IOResiliencePipeline.Execute(() =>
                            {

                                var destPath = Path.Combine(Path.GetDirectoryName(file), Path.GetFileName(file) + ".bak");
                                // Overwrite is enabled, so a backup left by an earlier run is
                                // replaced.
                                File.Copy(file, destPath, true);
                                this.LogInfo("File {0} has been backed up as {1}", file, destPath);
                                return true;
                            });
                        }
                        catch (Exception ex)
                        {
                            LogError(ex, "Unable to backup file {0}", file);
                            result = false;
                        }
                    }
                });
            return result;
        }

        /// <summary>
        /// Deletes the target's top-level files, except .bak files, and all of its subfolders
        /// except those named in notRemovableFolders. A failure is only logged, and since nothing
        /// is returned, Execute goes on to move the files.
        /// </summary>
        private void RemoveFilesBeforeReplace(string targetFolder, string[] notRemovableFolders)
        {
            Directory.EnumerateFiles(targetFolder)
                .ToList()
                .ForEach(file =>
                {
                    // The extension comparison is case-sensitive, so "x.BAK" is deleted while the
                    // "name.bak" files made by BackupFiles survive.
                    if (Path.GetExtension(file) != ".bak")
                    {
                        try
                        {
                            IOResiliencePipeline.Execute(() =>
                            {
                                File.Delete(file);
                                this.LogInfo("File {0} has been deleted", file);
                                return true;
                            });
                        }
                        catch (Exception e)
                        {
                            LogError(e, "Unable to delete file {0}", file);
                        }
                    }
                });

            Directory.EnumerateDirectories(targetFolder)
                .ToList()
                .ForEach(folder =>
                {
                    // Matching uses the last path segment, so an entry "data\logs" protects any
                    // top-level folder called "logs". A protected folder keeps its contents and
                    // still receives merged files.
                    if (!notRemovableFolders.Any(f => Path.GetFileName(f) == Path.GetFileName(folder)))
                    {
                        try
                        {
                            IOResiliencePipeline.Execute(() =>
                            {
                                Directory.Delete(folder, true);
                                this.LogInfo("Folder {0} has been deleted", folder);
                                return true;
                            });
                        }
                        catch (Exception e)
                        {
                            LogError(e, "Unable to delete folder {0}", folder);
                        }
                    }
                    else
                    {
                        this.LogInfo("Folder {0} is not removable, skipping deletion", folder);
                    }
                });
        }

        /// <summary>
        /// Every check runs so all problems are logged. An empty folder value fails both the "not
        /// specified" and the "does not exist" check, giving two messages.
        /// </summary>
        private bool ValidateParameters(ReplaceAllFilesParametersDto parameters)
        {
            var retVal = true;
            if (string.IsNullOrEmpty(parameters.TargetFolder))
            {
                this.LogError("Target folder is not specified");
                retVal = false;
            }
            if (!Directory.Exists(parameters.TargetFolder))
            {
                this.LogError("Target folder does not exist");
                retVal = false;
            }
            if (string.IsNullOrEmpty(parameters.SourceFolder))
            {
                this.LogError("Source folder is not specified");
                retVal = false;
            }
            if (!Directory.Exists(parameters.SourceFolder))
            {
                this.LogError("Source folder does not exist");
                retVal = false;
            }
            return retVal;
        }

        /// <summary>
        /// Rewrites both paths in place with the result of SetupVariables before validation runs.
        /// </summary>
        private static void FillVariables(ReplaceAllFilesParametersDto parameters)
        {
            parameters.SourceFolder = SetupVariables(parameters.SourceFolder);
            parameters.TargetFolder = SetupVariables(parameters.TargetFolder);
        }

        
    }
}
