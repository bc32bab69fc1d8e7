/*
 * Runs one self-update pass: it sets up NLog logging to a file and the console, builds a
 * GenericHost on the same logger factory, and reads its settings from the app configuration. After
 * a configured wait, CopyFolderModule copies the new version from the source folder to the target
 * folder. Only if that copy reports success does ServiceStartModule start the named service. Both
 * module calls get their parameters as JSON and share one command id.
 */
using Dravodor.AutoUpdater.Interface;
using Dravodor.AutoUpdater.MainModules;

using Microsoft.Extensions.Logging;

using NLog.Extensions.Logging;

using Newtonsoft.Json;

using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;

namespace Dravodor.AutoUpdater.SelfUpdate
{
    static class Program
    {
        static ILogger logger; 

        static void Main()
        {
            var logFile = ConfigurationManager.AppSettings["LogFileLocation"];

            var config = new NLog.Config.LoggingConfiguration();

            // Targets where to log to: File and Console
            var logfile = new NLog.Targets.FileTarget("logfile")
            {
                FileName = logFile
            };
            var logconsole = new NLog.Targets.ConsoleTarget("console");

            // Rules for mapping loggers to targets            
            config.AddTarget(logfile);
            config.AddTarget(logconsole);
            config.AddRule(NLog.LogLevel.Debug, NLog.LogLevel.Fatal, logfile);
            config.AddRule(NLog.LogLevel.Debug, NLog.LogLevel.Fatal, logconsole);

            //// Apply config           
            NLog.LogManager.Configuration = config;

            // The same factory feeds the Main logger, the host and both modules, so all their
            // output reaches the two NLog targets above.
            var logFact = LoggerFactory.Create(c =>
            {
                c.AddNLog(config);
            });

            logger = logFact.CreateLogger("Main");

            var host = new GenericHost(logFact);

            // The first command-line argument is the program path, and a bare file name gives an
            // empty directory, hence the "." fallback. Setting the current directory here is what
            // lets GetFilesToDelete find FilesToDelete.json next to the program.
            String path = Path.GetDirectoryName(Environment.GetCommandLineArgs()[0]);            
            Directory.SetCurrentDirectory(string.IsNullOrWhiteSpace(path) ? "." : path);

            // These reads run outside the try below, so a non-numeric WaitBeforeRun throws a
            // FormatException that the handler there does not catch. A missing WaitBeforeRun
            // converts to 0, so there is no wait.
            var waitBeforeRun = Convert.ToInt32(ConfigurationManager.AppSettings["WaitBeforeRun"]);
            var sourceFolder = ConfigurationManager.AppSettings["SourceFolder"];
            var targetFolder = ConfigurationManager.AppSettings["TargetFolder"];
            var autoUpdaterServiceName = ConfigurationManager.AppSettings["AutoUpdaterServiceName"];
            string[] excludeFiles = null;
            // Semicolons separate the entries and empty ones are dropped, so "a.dll;;b.config;"
            // gives two names. Without the key, the DTO gets null.
            if (ConfigurationManager.AppSettings.AllKeys.Contains("ExcludeFiles"))
                excludeFiles = ConfigurationManager.AppSettings["ExcludeFiles"].Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

            // WaitBeforeRun is in milliseconds, and the log shows whole seconds by integer
            // division, so 2500 logs as 2.
            logger.LogInformation("Waiting a bit...({0} sec.)", waitBeforeRun / 1000);
            Thread.Sleep(waitBeforeRun);

            // One id is passed to both Execute calls, tying the copy and the service start to the
            // same command.
            var commandId = Guid.NewGuid().ToString();

            // Any failure is logged and swallowed; if copying fails, the service is not
            // restarted.
            try
            {
                // deleting old files
                var filesToDelete = GetFilesToDelete();
                // preserving SelfUpdate folder
                List<string> ignoredFolders = new List<String>()
                {
                    "SelfUpdater"
                };

                // copying new files
                var cfPars = new CopyFolderParametersDto()
                {
                    SourceFolder = sourceFolder,
                    TargetFolder = targetFolder,
                    DeleteAfterCopy = true,
                    DeleteSourceFolder = true,
                    FilesToDeleteFromTarget = filesToDelete,
                    DoNotCopySubfolders = false,
                    IgnoreFolders = ignoredFolders.ToArray(),                    
                    ExcludedFiles = excludeFiles,
                    RunBeforeCopyScript = true,
                    RunAfterCopyScript = true                    
                };
                var mCopy = new CopyFolderModule();
                mCopy.Host = host;
                mCopy.SetLoggerFactory(logFact);

                // The service start only runs after the copy succeeds, so the service restarts with
                // the new files in place. CopyFolderModule catches its own errors and returns false,
                // so a failed copy is turned into an exception here and skips the start.
                if (!mCopy.Execute(JsonConvert.SerializeObject(cfPars), commandId))
                    throw new MainModuleException("Copying the new version failed; the service is not started");

                // starting services
                var cServiceDTO = new ServiceStartStopDTO()
                {
                    ServiceName = autoUpdaterServiceName
                };
                var mStartService = new ServiceStartModule();
                mStartService.Host = host;
                mStartService.SetLoggerFactory(logFact);
                mStartService.Execute(JsonConvert.SerializeObject(cServiceDTO), commandId);
            }
            catch (Exception ex)
            {
                // Because the error is only logged, Main still returns normally after any failure,
                // and the process exits with code 0.
                logger.LogError(ex, "Main program exception");

            }
        }

        /// <summary>
        /// Reads a JSON array of strings, such as ["old.dll","x.config"], from FilesToDelete.json
        /// in the current directory. A missing file or unparsable content gives an empty array,
        /// while the JSON text null deserializes to a null array and is returned as it is.
        /// </summary>
        private static String[] GetFilesToDelete()
        {
            FileInfo f = new FileInfo("FilesToDelete.json");
            if (f.Exists)
            {
                try
                {
                    return JsonConvert.DeserializeObject<String[]>(File.ReadAllText(f.FullName));
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "GetFilesToDelete exception");
                }
            }
            return new string[0];
        }
    }
}
