/*
 * Resolves and creates folders for file and folder paths, checks read and write rights on a
 * directory through its access control list, lists dated log files, and locates the NLog log
 * folder. A relative path whose folder is missing is anchored at this assembly's folder and
 * created there. The path and permission methods log any exception and return null or false
 * instead of throwing. The log-folder lookup reads the "logfile" target from an NLog configuration
 * loaded once in the constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using NLog;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using NLog.Targets;
using System.Diagnostics;
using System.Globalization;

namespace Dravodor.VarastoStore.Model
{
    class FileService : IFileService, IAutoServiceRegister
    {
        // organize by regular for name with date and extension
        private static readonly Regex logFileWithDateRegex = new Regex(@"^(?<prefix>.*?)(?<date>\d{8})\.log$", RegexOptions.Compiled);
        private readonly ILogger _logger;

        private readonly NLog.LogFactory logFactory;

        public FileService(ILogger _logger)
        {
            this._logger = _logger;
            // A separate LogFactory is built from nlog.config so that GetAbsolutePathToLogsFolder
            // can look up its targets by name.
            logFactory = NLog.LogManager.Setup().LoadConfigurationFromFile("nlog.config", true).LogFactory;
        }


        /// <summary>
        /// Returns the path unchanged when its folder exists. Otherwise it creates the folder under
        /// the assembly folder and returns the path rebuilt there. A bare file name with no folder
        /// part, or any error, gives null. Example: "logs/a.txt" with no logs folder in the working
        /// directory becomes &lt;assemblyDir&gt;/logs/a.txt.
        /// </summary>
        public string CheckFilePathAndCreateFolderIfDoesNotExist(string path)
        {
            try
            {
                var directoryPath = Path.GetDirectoryName(path);

                if (String.IsNullOrEmpty(directoryPath))
                {
                    return null;
                }

                if (!Directory.Exists(directoryPath))
                {
                    // A missing directory is resolved relative to the executable's folder (this
                    // assembly's, beside it; on Mono the process's main module is mono itself), not
                    // the working directory.
                    var absoluteDirectoryPath = Path.Combine(Path.GetDirectoryName(typeof(FileService).Assembly.Location), directoryPath);
                    var fileName = Path.GetFileName(path);
                    var filepath = Path.Combine(absoluteDirectoryPath, fileName);

                    if (!Directory.Exists(absoluteDirectoryPath))
                        Directory.CreateDirectory(absoluteDirectoryPath);

                    return filepath;
                }

                return path;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "CheckFilePathAndCreateFolderIfDoesNotExist - błąd IO");
                return null;
            }
        }

        /// <summary>
        /// Uses the same resolution as the file variant, but returns the folder itself after
        /// creating it, and returns the unchanged input path when the folder already exists.
        /// Example: "data/x" with data missing returns &lt;assemblyDir&gt;/data, and with data
        /// present it returns "data/x".
        /// </summary>
        public string CheckFolderPathAndCreateFolderIfDoesNotExist(string path)

        {
            try
            {
                var folderPath = Path.GetDirectoryName(path);

                if (String.IsNullOrEmpty(folderPath))
                {
                    return null;
                }

                if (!Directory.Exists(folderPath))
                {
                    var absoluteDirectoryPath = Path.Combine(Path.GetDirectoryName(typeof(FileService).Assembly.Location), folderPath);

                    if (!Directory.Exists(absoluteDirectoryPath))
                        Directory.CreateDirectory(absoluteDirectoryPath);

                    return absoluteDirectoryPath;
                }

                return path;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "CheckFolderPathAndCreateFolderIfDoesNotExist - błąd IO");
                return null;
            }
        }

        /// <summary>
        /// Reports read access only when some rule, explicit or inherited, allows the full Read
        /// right set and no such rule denies it, so any deny wins. No identity filter is applied,
        /// so the rules for every account count.
        /// </summary>
        public bool HasReadPermissionOnDir(string folderPath)
        {
            try
            {
                var readAllow = false;
                var readDeny = false;
                var accessControlList = Directory.GetAccessControl(folderPath);
                if (accessControlList == null)
                    return false;
                var accessRules = accessControlList.GetAccessRules(true, true, typeof(SecurityIdentifier));
                if (accessRules == null)
                    return false;

                foreach (FileSystemAccessRule rule in accessRules)
                {
                    // Read is a combined flag, so a rule holding only some of its bits, such as
                    // ReadData alone, is skipped.
                    if ((FileSystemRights.Read & rule.FileSystemRights) != FileSystemRights.Read) continue;

                    if (rule.AccessControlType == AccessControlType.Allow)
                        readAllow = true;
                    else if (rule.AccessControlType == AccessControlType.Deny)
                        readDeny = true;
                }

                return readAllow && !readDeny;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "HasReadPermissionOnDir - błąd IO");
                return false;
            }

        }

        /// <summary>
        /// Mirrors HasReadPermissionOnDir using the full Write flag set, and any exception gives
        /// false.
        /// </summary>
        public bool HasWritePermissionOnDir(string folderPath)
        {
            try
            {
                var writeAllow = false;
                var writeDeny = false;
                var accessControlList = Directory.GetAccessControl(folderPath);
                if (accessControlList == null)
                    return false;

                var accessRules = accessControlList.GetAccessRules(true, true, typeof(SecurityIdentifier));
                if (accessRules == null)
                    return false;

                foreach (FileSystemAccessRule rule in accessRules)
                {
                    if ((FileSystemRights.Write & rule.FileSystemRights) != FileSystemRights.Write) continue;

                    if (rule.AccessControlType == AccessControlType.Allow)
                        writeAllow = true;
                    else if (rule.AccessControlType == AccessControlType.Deny)
                        writeDeny = true;
                }

                return writeAllow && !writeDeny;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "HasWritePermissionOnDir - błąd IO");
                return false;
            }

        }

        /// <summary>
        /// Returns the .log files directly in the folder whose names end in an eight-digit yyyyMMdd
        /// date within the inclusive range. An empty or missing folder gives null, and no matches
        /// give an empty list. The parsed date is midnight, so a dateFrom later than midnight on
        /// that day excludes the file.
        /// </summary>
        public List<string> GetLogFiles(string path, DateTime dateFrom, DateTime dateTo)
        {
            var logFiles = new List<string>();

            if (!string.IsNullOrEmpty(path) && Directory.Exists(path))
            {
                foreach (string fullFilePath in Directory.GetFiles(path, "*.log"))
                {
                    var match = logFileWithDateRegex.Match(Path.GetFileName(fullFilePath));
                    // A name like run_99999999.log fits the pattern but fails the exact parse, so
                    // it is skipped.
                    if (match.Success &&
                        DateTime.TryParseExact(match.Groups["date"].Value,
                        "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dt) &&
                        dt.CompareTo(dateFrom) >= 0 && dt.CompareTo(dateTo) <= 0)
                    {
                        logFiles.Add(fullFilePath);
                    }
                }
            }
            else
                return null;
            return logFiles;
        }

        /// <summary>
        /// Takes the folder of the "logfile" target's FileName layout text, with single quotes
        /// removed. An absolute folder is returned only if it exists, otherwise null. A relative
        /// folder is anchored at the assembly folder and created if missing. A missing or non-file
        /// target throws here, since nothing catches.
        /// </summary>
        public string GetAbsolutePathToLogsFolder()
        {
            var logFilePath = Path.GetDirectoryName(((FileTarget)logFactory.Configuration.FindTargetByName("logfile")).FileName.ToString().Replace("'", string.Empty));

            if (Path.IsPathRooted(logFilePath))
            {
                if (Directory.Exists(logFilePath))
                {
                    return logFilePath;
                }
                else
                    return null;
            }
            else
            {
                var fullPath = Path.Combine(Path.GetDirectoryName(typeof(FileService).Assembly.Location), logFilePath);
                if (!Directory.Exists(fullPath))
                    Directory.CreateDirectory(fullPath);

                return fullPath;
            }
        }
    }
}
