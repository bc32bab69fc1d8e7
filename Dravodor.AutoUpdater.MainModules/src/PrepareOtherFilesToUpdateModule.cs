/*
 * Finds an update package in a temporary folder and extracts it into an application staging
 * folder. Execute takes the first zip whose name starts with the given prefix, clears the staging
 * folder, joins a split archive (.zip.001, .zip.002, ...) into one file when needed, checks that
 * no entry would land outside the staging folder, extracts everything and then deletes the archive
 * it read. Missing parameters, a missing package or an exception give false.
 */
using Dravodor.AutoUpdater.Interface;
using Dravodor.AutoUpdater.Model;
using Ionic.Zip;
using Polly;
using Polly.Retry;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Dravodor.AutoUpdater.MainModules
{
    public class PrepareOtherFilesToUpdateModule : ModuleAbstract, IAutoUpdaterModule
    {

        /// <summary>
        /// Same rule as in CopyFolderModule: an exception or a false result is retried up to 3
        /// times, 10 seconds apart.
        /// </summary>
        private readonly RetryPolicy<bool> IOPolicy;

        public PrepareOtherFilesToUpdateModule()
        {
            // define policy
            IOPolicy = Policy.Handle<Exception>().OrResult<bool>(result => !result).WaitAndRetry(3, retryAttempt => TimeSpan.FromSeconds(10));
        }

        public override bool Execute(string jsonParams, string propertyContext = null)
        {
            var parameters = DeserializeParameters<PrepareOtherFilesToUpdateParametersDto>(jsonParams);
            if (!ValidateParameters(parameters))
            {
                return false;
            }
            try
            {
                var filePath = GetFileToUnzip(parameters.TempFolder, parameters.PackagePrefixName);
                if (filePath == null)
                {
                    LogWarning("Unable to find package to update");
                    return false;
                }
                filePath = Unzip(filePath, parameters.TempAppFolder, parameters.PackagePrefixName);
                // The path here is the archive actually read; for a split package that is the
                // joined _all.zip, whose parts are already gone. A false result after retries is
                // ignored, while an exception that survives retries makes Execute return false.
                IOPolicy.Execute(() => DeleteFile(filePath));
                return true;
            }
            catch (Exception ex)
            {
                LogError(ex, "PrepareOtherFilesToUpdateModule: {0}", ex.Message);
                return false;
            }
        }

        private static string GetFileToUnzip(string tempFolder, string packagePrefixName)
        {
            var files = Directory.GetFiles(tempFolder, packagePrefixName + "*.zip*");
            // The prefix is inserted into the pattern as is, so regex characters in it act as
            // regex syntax. The name must end in ".zip" or be the first part ".zip.001" of a split
            // package, which Unzip joins.
            var rx = new Regex($"^{packagePrefixName}{@"(.)*"}\\.(zip|zip\\.001)$");
            foreach (var file in files)
            {
                if (rx.Match(Path.GetFileName(file)).Success)
                {
                    return file;
                }
            }
            return null;
        }

        /// <summary>
        /// Deleting the staging folder first keeps files from an earlier package out of the new
        /// one. Only the parent folder is created here, and ExtractAll creates the folder itself.
        /// Returns the path that was opened, so the caller deletes the joined file instead of the
        /// first part.
        /// </summary>
        private string Unzip(string filePath, string tempAppFolder, string packagePrefixName)
        {
            if (Directory.Exists(tempAppFolder))
            {
                Directory.Delete(tempAppFolder, true);
            }

            Directory.CreateDirectory(Path.GetDirectoryName(tempAppFolder));
            if (filePath.EndsWith(".zip.001"))
            {
                filePath = CombineMultipartZipFilesIntoOne(filePath, packagePrefixName);
            }
            using (ZipFile zip = ZipFile.Read(filePath))
            {
                // All entries are checked before anything is extracted, so a rejected archive
                // writes nothing.
                EnsureEntriesStayInFolder(zip, tempAppFolder);
                zip.ExtractAll(tempAppFolder);
            }
            return filePath;
        }

        /// <summary>
        /// Resolves each entry name against the target and throws unless the result stays under it,
        /// ignoring case. The trailing separator stops a sibling such as C:\app2 from passing a
        /// prefix check against C:\app; an entry like ..\x.txt resolves to the parent folder and is
        /// rejected.
        /// </summary>
        private static void EnsureEntriesStayInFolder(ZipFile zip, string targetFolder)
        {
            var baseFullPath = Path.GetFullPath(targetFolder);
            if (!baseFullPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseFullPath += Path.DirectorySeparatorChar;
            }
            foreach (var entry in zip.Entries)
            {
                var entryFullPath = Path.GetFullPath(Path.Combine(baseFullPath, entry.FileName));
                if (!entryFullPath.StartsWith(baseFullPath, StringComparison.OrdinalIgnoreCase))
                {
                    throw new MainModuleException($"Zip entry {entry.FileName} lies outside the target folder");
                }
            }
        }

        /// <summary>
        /// Concatenates the bytes of the parts in name order into one file ending in _all.zip
        /// beside them, then deletes the parts. Only files in that folder whose names match the
        /// part pattern are joined; the three-digit numbers keep name order equal to part order, as
        /// in .001, .002, .010. Parts are deleted only after the output file is closed.
        /// </summary>
        private string CombineMultipartZipFilesIntoOne(string filePath, string packagePrefixName)
        {
            var files = Directory.GetFiles(Path.GetDirectoryName(filePath), "*.zip.*");
            var partNamePattern = new Regex($"^{packagePrefixName}{@"(.)*"}\\.zip.\\d{"{3}"}");

            var match = partNamePattern.Match(Path.GetFileName(filePath));
            if (!match.Success)
            {
                throw new MainModuleException("Unable to decompress multipart zip file due to filename not matched the pattern");
            }

            var packageName = new StringBuilder();
            packageName.Append(packagePrefixName);
            packageName.Append(match.Groups["fileNameSuffix"].Value);
            packageName.Append("." + match.Groups["major"].Value);
            packageName.Append("." + match.Groups["minor"].Value);
            packageName.Append("." + match.Groups["build"].Value);
            packageName.Append("." + match.Groups["revision"].Value);

            IList<string> filesToDelete = new List<string>();

            packageName.Append("_all.zip");
            string combinedZipFileName = Path.Combine(Path.GetDirectoryName(filePath), packageName.ToString());

            LogInfo("Combining multipart zip files into one: " + packageName.ToString());
            using (var output = File.Create(combinedZipFileName))
            {
                foreach (var file in files.OrderBy(p => p))
                {
                    if (partNamePattern.Match(Path.GetFileName(file)).Success)
                    {
                        using (var input = File.OpenRead(file))
                        {
                            input.CopyTo(output);
                        }
                        filesToDelete.Add(file);
                        LogInfo("Processed file {0}", file);
                    }
                }
            }
            filePath = combinedZipFileName;

            foreach (var file in filesToDelete)
            {
                File.Delete(file);
                LogInfo("Deleting file: {0}", file);
            }

            return filePath;
        }

        /// <summary>
        /// Logs each missing parameter and returns false when TempFolder or PackagePrefixName is
        /// blank.
        /// </summary>
        private bool ValidateParameters(PrepareOtherFilesToUpdateParametersDto parameters)
        {
            var result = true;

            if (parameters == null)
            {
                LogError("Brak parametrów");
                result = false;
            }

            if (parameters != null && string.IsNullOrWhiteSpace(parameters.TempFolder))
            {
                LogError("Brak parametru TempFolder");
                result = false;
            }

            if (parameters != null && string.IsNullOrWhiteSpace(parameters.PackagePrefixName))
            {
                LogError("Brak parametru PackagePrefixName");
                result = false;
            }

            if (parameters != null && !Directory.Exists(parameters.TempFolder))
            {
                LogError("Folder {0} nie istnieje", parameters.TempFolder);
            }
            return result;
        }
    }
}
