/*
 * Base class for updater modules: it takes its identity name from the runtime type, holds the host
 * and logger handed in by the caller, and offers helpers for logging, JSON parameter parsing, file
 * and folder deletion, and expanding path placeholders. Derived classes implement Execute and call
 * these helpers from it. The logger stays null until SetLoggerFactory runs, so logging helpers do
 * nothing before then. Deletion and deserialization helpers catch exceptions, log them and report
 * failure through their return value instead of throwing.
 */
using System;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System.IO;

namespace Dravodor.AutoUpdater.Interface
{
    public abstract class ModuleAbstract : IAutoUpdaterModule
    {
        /// <summary>
        /// By default the identity key is the concrete type's full name, such as
        /// "MyCompany.Modules.CopyFiles"; override it to use a different key.
        /// </summary>
        public virtual string Name => GetType().FullName;

        protected ILoggerFactory loggerFactory;
        protected ILogger logger;

        public void SetLoggerFactory(ILoggerFactory loggerFactory)
        {
            this.loggerFactory = loggerFactory;
            // The logger category is the derived type's full name, not ModuleAbstract. The factory
            // must not be null, because CreateLogger is called on it directly.
            logger = loggerFactory.CreateLogger(GetType().FullName);
        }


        private IAutoUpdaterHost host;
        public IAutoUpdaterHost Host
        {
            get => host;
            set
            {
                host = value;
            }
        }


        public abstract bool Execute(string jsonParams, string propertyContext = null);


        protected void LogDebug(string message, params object[] args)
        {
            logger?.LogDebug(message, args);
        }

        protected void LogInfo(string message, params object[] args)
        {
            logger?.LogInformation(message, args);
        }

        protected void LogWarning(string message, params object[] args)
        {
            logger?.LogWarning(message, args);
        }

        protected void LogError(string message, params object[] args)
        {
            logger?.LogError(message, args);
        }

        /// <summary>
        /// If the message is null or whitespace, a fixed text is logged and args are ignored.
        /// Nothing is logged when no logger factory has been set.
        /// </summary>
        protected void LogError(Exception ex, string message = null, params object[] args)
        {
            if (logger != null)
            {
                if (string.IsNullOrWhiteSpace(message)) logger.LogError(ex, "An error occurred");
                else logger.LogError(ex, message, args);
            }
        }



        /// <summary>
        /// Returns null when parsing fails, after logging the error, and also when the JSON is the
        /// literal null. Callers must check for null either way.
        /// </summary>
        protected T DeserializeParameters<T>(string jsonParams) where T : class
        {
            try
            {
                return JsonConvert.DeserializeObject<T>(jsonParams);
            }
            catch (Exception ex)
            {
                LogError(ex, "Deserialization failed");
                return null;
            }
        }


        /// <summary>
        /// With preferX64 only ProgramW6432 is read, so the result may be null. Otherwise the x86
        /// folder is preferred, and programfiles is used when programfiles(x86) is unset.
        /// </summary>
        protected static string GetProgramFilesFolder(bool preferX64 = false)
        {
            if (preferX64)
            {
                return Environment.GetEnvironmentVariable("ProgramW6432");
            }
            return Environment.GetEnvironmentVariable("programfiles(x86)") ?? Environment.GetEnvironmentVariable("programfiles");
        }


        protected static string GetEnvironmentVariable(string variableName)
        {
            return Environment.GetEnvironmentVariable(variableName);
        }


        /// <summary>
        /// File.Delete does not throw for a missing file, so a missing file still returns true.
        /// Other failures log only the exception message as a warning and return false.
        /// </summary>
        protected bool DeleteFile(string filePath)
        {
            try
            {
                File.Delete(filePath);
                LogInfo($"Usunieto plik: {filePath}");
                return true;
            }
            catch (Exception e)
            {
                LogWarning(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Deletes recursively, including all contents. A missing folder throws inside the try, so
        /// it returns false. Unlike DeleteFile, a successful delete is not logged.
        /// </summary>
        protected bool DeleteFolder(string folderPath)
        {
            try
            {
                Directory.Delete(folderPath, true);
                return true;
            }
            catch (Exception e)
            {
                LogWarning(e.Message);
                return false;
            }
        }

        /// <summary>
        /// Public and static so callers can expand paths without a module instance. Tokens match
        /// case-insensitively, and {date} uses local time formatted as yyyyMMdd.
        /// </summary>
        public static string SetupVariables(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return value;
            // Order matters: {programfilesx64} is replaced before {programfiles}, otherwise the
            // shorter pattern would never match inside the longer one anyway, but keep specific
            // tokens first. Braces are regex quantifier syntax that .NET treats literally here. A
            // missing variable is replaced by an empty string (Regex.Replace throws on null). Example:
            // "{date}\log" becomes "20240131\log".
            return Regex.Replace(
                Regex.Replace(
                    Regex.Replace(
                        Regex.Replace(value,
                            "{programfilesx64}", GetProgramFilesFolder(true) ?? string.Empty, RegexOptions.IgnoreCase),
                            "{programfiles}", GetProgramFilesFolder(false) ?? string.Empty, RegexOptions.IgnoreCase),
                            "{programdata}", GetEnvironmentVariable("programdata") ?? string.Empty, RegexOptions.IgnoreCase),
                            "{date}", DateTime.Now.ToString("yyyyMMdd"), RegexOptions.IgnoreCase);
        }
    }
}
