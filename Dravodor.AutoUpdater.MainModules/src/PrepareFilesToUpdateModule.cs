/*
 * Finds an update package in a temp folder, unpacks it into the temp app folder and deletes the
 * package file. Execute reads the current version that DetermineCurrentAppVersionModule stored on
 * Host. GetVersionToUnzip picks a file named with the prefix, an optional suffix, a four-part
 * version and ".zip" or ".zip.001". Unzip joins multipart archives through
 * CombineMultipartZipFilesIntoOne, then checks and extracts the entries. By default only a package
 * newer than the current version is accepted; with ExactVersion, only one of the same version is.
 */
using Ionic.Zip;
using Dravodor.AutoUpdater.Interface;
using Dravodor.AutoUpdater.Model;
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
    public class PrepareFilesToUpdateModule : ModuleAbstract, IAutoUpdaterModule
    {
        /// <summary>
        /// Retries a deletion that throws or returns false, three times at ten-second intervals.
        /// </summary>
        private readonly RetryPolicy<bool> IOPolicy;
        private readonly string fileNamePattern = @"(?<fileNameSuffix>[\._a-zA-Z0-9]*)\.(?<major>\d{1,6})\.(?<minor>\d{1,6})\.(?<build>\d{1,6})\.(?<revision>\d{1,6})(?<additionalInfo>[_a-zA-Z]*)";
        /// <summary>
        /// Format placeholders 0 to 3 take the version parts; the suffix allows the same characters
        /// as in fileNamePattern.
        /// </summary>
        private readonly string fileNamePatternExactVersion = @"(?<fileNameSuffix>[\._a-zA-Z0-9]*)\.{0}\.{1}\.{2}\.{3}(?<additionalInfo>[_a-zA-Z]*)";

        public PrepareFilesToUpdateModule()
        {
            IOPolicy = Policy
               .Handle<Exception>()
               .OrResult<bool>(result => !result)
               .WaitAndRetry(3, retryAttempt => TimeSpan.FromSeconds(10));
        }

        public override bool Execute(string jsonParams, string propertyContext = null)
        {
            var parameters = DeserializeParameters<PrepareFilesToUpdateParametersDto>(jsonParams);

            if (!ValidateParameters(parameters))
            {
                // brak wymaganych opcji konfiguracyjnych lub jakiś inny problem
                return false;
            }

            try
            {
                Version currentVersion = null;
                if (parameters.ApplicationType != null)
                {
                    currentVersion = Host.GetContextProperty<Version>(propertyContext, "App." + parameters.ApplicationType.GetDescription());
                }
                else
                {
                    currentVersion = Host.GetProperty<Version>("App.AssemblyVersion");
                }

                if (currentVersion == null)
                {
                    LogError("Property App.AssemblyVersion - is not set. Missing execution of DetermineCurrentAppVersionModule ?");
                    return false;
                }

                var filePath = GetVersionToUnzip(currentVersion, out var packageVersion, parameters.TempFolder, parameters.PackagePrefixName, parameters.ExactVersion);
                if (filePath == null)
                {
                    LogWarning("Unable to find package to update");
                    return false;
                }

                LogInfo("Found update package in version {0}", packageVersion);

                if (!parameters.ExactVersion && packageVersion <= currentVersion)
                {
                    LogWarning("Current version is {0} and latest package is {1}. No update required.", currentVersion, packageVersion);
                    return false;
                }
                if (parameters.ExactVersion && packageVersion != currentVersion)
                {
                    LogWarning("Current version is {0} and update package is {1}. Cannot update as ExactVersion is expected", currentVersion, packageVersion);
                    LogWarning("Method GetVersionToUnzip should not return that package!");
                    return false;
                }

                // Unzip returns the archive it extracted from, which for a multipart package is
                // the combined "_all.zip" file, since the parts are deleted while combining. The
                // deletion result after this is not checked, so a package that cannot be removed
                // does not fail the update.
                filePath = Unzip(packageVersion, filePath, parameters.TempAppFolder, parameters.PackagePrefixName);

                // remove temp package
                IOPolicy.Execute(() => DeleteFile(filePath));

                return true;
            }
            catch (TypeInitializationException ex)
            {
                // A type initializer failure wraps the underlying exception, so its inner message
                // is logged as well.
                LogError(ex, "PrepareFilesToUpdateModule: {0}", ex.Message);
                LogError(ex.InnerException?.Message);
                return false;
            }
            catch (Exception ex)
            {
                LogError(ex, "PrepareFilesToUpdateModule2: {0}", ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Any earlier unpacked folder is removed with its contents first, so the extracted tree
        /// holds only this package's files.
        /// </summary>
        private string Unzip(Version packageVersion, string filePath, string tempAppFolder, string packagePrefixName)
        {
            // remove old unpacked files
            if (Directory.Exists(tempAppFolder))
            {
                Directory.Delete(tempAppFolder, true);
            }

            // Only the parent of tempAppFolder is created here.
            Directory.CreateDirectory(Path.GetDirectoryName(tempAppFolder));

            if (filePath.EndsWith(".zip.001"))
            {
                filePath = CombineMultipartZipFilesIntoOne(packageVersion, filePath, packagePrefixName);
            }

            using (ZipFile zip = ZipFile.Read(filePath))
            {
                // Every entry is checked before any is extracted, so one bad entry aborts the
                // extraction with nothing written.
                EnsureEntriesStayInFolder(zip, tempAppFolder);
                zip.ExtractAll(tempAppFolder);
            }
            return filePath;
        }

        /// <summary>
        /// Throws when an entry's resolved full path does not start with the target folder, for
        /// example an entry "..\x". The separator is appended first so that, for target "C:\app",
        /// an entry resolving to "C:\app2\x" is not taken as inside it. The comparison ignores
        /// case.
        /// </summary>
        private static void EnsureEntriesStayInFolder(ZipFile zip, string targetFolder)
        {
            var baseFolder = Path.GetFullPath(targetFolder);
            if (!baseFolder.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                baseFolder += Path.DirectorySeparatorChar;
            }

            foreach (ZipEntry entry in zip)
            {
                var destination = Path.GetFullPath(Path.Combine(baseFolder, entry.FileName));
                if (!destination.StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase))
                {
                    throw new MainModuleException(string.Format("Zip entry {0} points outside of the target folder", entry.FileName));
                }
            }
        }

        /// <summary>
        /// Concatenates the raw bytes of all parts of one package, in path order, into a single
        /// archive named with the prefix, suffix, version and "_all.zip", then deletes the parts.
        /// </summary>
        private string CombineMultipartZipFilesIntoOne(Version packageVersion, string filePath, string packagePrefixName)
        {
            var zipFiles = Directory.GetFiles(Path.GetDirectoryName(filePath), "*.zip.*");

            var fileNamePatternExactVersionMatch = string.Format(fileNamePatternExactVersion, packageVersion.Major, packageVersion.Minor, packageVersion.Build, packageVersion.Revision);

            var reg = new Regex(string.Format(@"^{0}{1}\.zip.\d{2}", packagePrefixName, fileNamePatternExactVersionMatch, "{3}"));

            var match = reg.Match(System.IO.Path.GetFileName(filePath));

            if (!match.Success)
            {
                throw new MainModuleException("Unable to decompress multipart zip file due to filename not matched the pattern");
            }

            var builder = new StringBuilder();
            builder.Append(packagePrefixName);
            // The suffix taken from the first part ties the combined name to this package;
            // additionalInfo is not carried over.
            builder.Append(match.Groups["fileNameSuffix"].Value);
            builder.Append("." + packageVersion.Major);
            builder.Append("." + packageVersion.Minor);
            builder.Append("." + packageVersion.Build);
            builder.Append("." + packageVersion.Revision);
            var zippedFilesToDelete = new List<string> { };
            builder.Append("_all.zip");

            var destFilePath = System.IO.Path.Combine(Path.GetDirectoryName(filePath), builder.ToString());
            LogInfo("Combining multipart zip files into one: " + builder.ToString());

            using (var destFileStream = File.Create(destFilePath))
            {
                // Part numbers have three digits, so sorting the names as strings puts .001 before
                // .002 before .010.
                foreach (var zipFile in zipFiles.OrderBy(p => p))
                {
                    if (reg.Match(Path.GetFileName(zipFile)).Success)
                    {
                        using (var sourceFileStream = File.OpenRead(zipFile))
                        {
                            sourceFileStream.CopyTo(destFileStream);
                        }
                        zippedFilesToDelete.Add(zipFile);
                        LogInfo("Processed file {0}", zipFile);
                    }
                }
            }

            filePath = destFilePath;

            foreach (var zippedFileToDelete in zippedFilesToDelete)
            {
                File.Delete(zippedFileToDelete);
                LogInfo("Deleting file: {0}", zippedFileToDelete);
            }

            return filePath;
        }

        private string GetVersionToUnzip(Version currentAppVersion, out Version packageVersion, string tempFolder, string packagePrefixName, bool exactVersion)
        {
            Version result = null;

            string filePath = null;
            // The file search is broad; the anchored regex below keeps only names ending in ".zip"
            // or ".zip.001", so later parts and other files are skipped.
            var files = Directory.GetFiles(tempFolder, packagePrefixName + "*.zip*");
            Regex reg = new Regex($@"^{packagePrefixName}{fileNamePattern}\.(zip|zip\.001)$");
            foreach (var file in files)
            {
                var match = reg.Match(Path.GetFileName(file));
                if (match.Success)
                {
                    // Each part has at most six digits, at most 999999, well within int range.
                    var major = Convert.ToInt32(match.Groups["major"].Value);
                    var minor = Convert.ToInt32(match.Groups["minor"].Value);
                    var build = Convert.ToInt32(match.Groups["build"].Value);
                    var revision = Convert.ToInt32(match.Groups["revision"].Value);
                    var version = new Version(major, minor, build, revision);

                    // If using exact version - find exact package.
                    if (exactVersion && currentAppVersion == version)
                    {
                        filePath = file;
                        result = version;
                        break;
                    }
                    else if (!exactVersion)
                    {
                        if (result == null || result < version)
                        {
                            filePath = file;
                            result = version;
                        }
                    }
                }
            }

            packageVersion = result;
            return filePath;
        }

        /// <summary>
        /// Every check runs so all problems are logged. A missing TempFolder is logged at info
        /// level, as no update is waiting, but it still returns false.
        /// </summary>
        private bool ValidateParameters(PrepareFilesToUpdateParametersDto parameters)
        {
            var output = true;

            if (parameters == null)
            {
                LogError("Brak parametrów");
                output = false;
            }

            if (parameters != null && string.IsNullOrWhiteSpace(parameters.TempFolder))
            {
                LogError("Brak parametru TempFolder");
                output = false;
            }

            if (parameters != null && string.IsNullOrWhiteSpace(parameters.PackagePrefixName))
            {
                LogError("Brak parametru PackagePrefixName");
                output = false;
            }

            if (parameters != null && !Directory.Exists(parameters.TempFolder))
            {
                LogInfo("Folder {0} nie istnieje. Brak aktualizacji", parameters.TempFolder);
                output = false;
            }
            return output;
        }
    }
}
