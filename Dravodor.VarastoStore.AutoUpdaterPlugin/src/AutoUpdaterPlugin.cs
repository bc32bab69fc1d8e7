/*
 * Reports to a central server which of four host values have changed since the last run: the file
 * version of a configured executable, the status of a named Windows service, the runtime
 * description and the OS description. Each check reads its current value and compares it with the
 * text kept in its own file beside the plugin assembly. When the value differs, the check rewrites
 * that file and returns a log entry. Execute gathers these entries and posts them as one indented
 * JSON batch, and sends nothing when no value changed.
 */
using Dravodor.VarastoStore.AutoUpdaterPlugin.DTO;
using Dravodor.VarastoStore.AutoUpdaterPlugin.Enum;
using Dravodor.VarastoStore.PluginInterface;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Parameter = Dravodor.VarastoStore.PluginInterface.Parameter;

namespace Dravodor.VarastoStore.AutoUpdaterPlugin
{
    public sealed class AutoUpdaterPlugin : VarastoPluginAbstractV5
    {
        /// <summary>
        /// Each of these four files holds the last value seen by one check; they sit in the plugin
        /// assembly's directory and are created on the first run.
        /// </summary>
        private readonly string versionFilePath;

        private readonly string serviceStatusFilePath;

        private readonly string netFrameworkVersionFilePath;

        private readonly string osVersionFilePath;

        public AutoUpdaterPlugin()
        {
            var assembly = GetType().Assembly;

            var currentDirectoryPath = Path.GetDirectoryName(assembly.Location);

            versionFilePath = Path.Combine(currentDirectoryPath, "VersionAutoUpdate.txt");
            serviceStatusFilePath = Path.Combine(currentDirectoryPath, "StatusAutoUpdate.txt");
            netFrameworkVersionFilePath = Path.Combine(currentDirectoryPath, "NetFrameworkVersionUpdate.txt");
            osVersionFilePath = Path.Combine(currentDirectoryPath, "OsVersionUpdate.txt");
        }

        public override async Task<bool> Execute(string connectionString, IList<Parameter> parameters,
            CancellationToken cancellationToken)
        {
            try
            {
                // The path may hold placeholders such as {ProgramFiles}, which SetupVariables
                // expands before the file is looked up.
                var path = GetParameterValue<string>(parameters, "AutoUpdaterPath", null);

                path = SetupVariables(path);

                // Each check catches its own errors and returns null, so one failing check does
                // not stop the rest; entries are added in the order version, service, runtime, OS.
                var logList = new AutoUpdaterLogListDto();

                var versionLog = GetAutoUpdaterVersion(path);
                if (versionLog != null) logList.List.Add(versionLog);

                var serviceStatusLog = GetAutoUpdaterServiceStatus(GetParameterValue<string>(parameters, "AutoUpdaterServiceName", null));
                if (serviceStatusLog != null) logList.List.Add(serviceStatusLog);

                var frameworkVersionLog = CheckNetFrameworkVersion();
                if (frameworkVersionLog != null) logList.List.Add(frameworkVersionLog);

                var osVersionLog = CheckOsVersion();
                if (osVersionLog != null) logList.List.Add(osVersionLog);

                // Example: if only the service went from Running to Stopped, the body is one entry
                // with Operation 2 and Details Stopped.
                if (logList.List.Count > 0)
                {
                    var json = JsonConvert.SerializeObject(logList, Formatting.Indented);

                    // The checks have already rewritten their stored files, so next run compares
                    // against the new values whether or not this post succeeds.
                    await Host.SendPostToAuthServer(this, InstanceName, "/api/AutoUpdater/SaveLog", null, json, null)
                        .ConfigureAwait(false);

                    LogInfo($"Wysłano nowe dane do centrali: {json}");

                    return true;
                }

                LogDebug("Brak danych do wysłania");

                // Nothing to send still counts as success; false comes only from an exception
                // escaping here, such as one thrown by the post or the path expansion.
                return true;
            }
            catch (Exception exception)
            {
                LogError("error:" + exception.Message, exception);
                return false;
            }
        }

        protected override string GetAuthKey()
        {
            return "<AUTH_KEY>";
        }

        private AutoUpdaterLogDto CheckNetFrameworkVersion()
        {
            try
            {
                // Trimming stops surrounding whitespace from making an otherwise equal value look
                // changed.
                var currentVersion = RuntimeInformation.FrameworkDescription?.Trim();
                if (string.IsNullOrWhiteSpace(currentVersion))
                    return null;

                if (!IsDifferentThanPrevious(currentVersion, netFrameworkVersionFilePath))
                    return null;

                return new AutoUpdaterLogDto(AutoUpdaterLogOperation.FrameworkVersion, currentVersion);
            }
            catch (Exception exception)
            {
                LogError("error:" + exception.Message, exception);
                return null;
            }
        }

        private AutoUpdaterLogDto CheckOsVersion()
        {
            try
            {
                var currentOsVersion = RuntimeInformation.OSDescription?.Trim();
                if (string.IsNullOrWhiteSpace(currentOsVersion))
                    return null;

                if (!IsDifferentThanPrevious(currentOsVersion, osVersionFilePath))
                    return null;

                return new AutoUpdaterLogDto(AutoUpdaterLogOperation.OsVersion, currentOsVersion);
            }
            catch (Exception exception)
            {
                LogError("error:" + exception.Message, exception);
                return null;
            }
        }

        /// <summary>
        /// Compares with the stored text by exact, case-sensitive equality and stores currentValue
        /// whenever it returns true. A missing file counts as a change, so the first run reports
        /// every value. Example: stored Running, current Stopped: the file becomes Stopped and the
        /// method returns true; the next run with Stopped returns false.
        /// </summary>
        private bool IsDifferentThanPrevious(string currentValue, string previousValueFilePath)
        {
            try
            {
                if (File.Exists(previousValueFilePath))
                {
                    var previousValue = File.ReadAllText(previousValueFilePath);

                    if (currentValue != previousValue)
                    {
                        File.WriteAllText(previousValueFilePath, currentValue);
                        return true;
                    }

                    return false;
                }

                if (currentValue != null)
                {
                    File.WriteAllText(previousValueFilePath, currentValue);

                    return true;
                }

                return false;
            }
            catch (Exception exception)
            {
                // A read or write failure reports the value as changed rather than hiding it, so
                // it may be sent again on every run while the file stays unusable.
                LogError("error:" + exception.Message, exception);

                //let's send this version just in case
                return true;
            }
        }

        private AutoUpdaterLogDto GetAutoUpdaterServiceStatus(string serviceName)
        {
            try
            {
                // All returned controllers are disposed right after the lookup, keeping only the
                // status text; the name match is exact and case-sensitive.
                var services = ServiceController.GetServices();
                var serviceStatus = services.FirstOrDefault(p => p.ServiceName == serviceName)?.Status.ToString();
                foreach (var service in services) service.Dispose();
                // An unknown or null service name yields a null status, which is warned about here
                // and then reported as nothing.
                if (serviceStatus == null) LogWarning(serviceName + " is not found.");

                if (string.IsNullOrWhiteSpace(serviceStatus))
                    return null;

                if (!IsDifferentThanPrevious(serviceStatus, serviceStatusFilePath))
                    return null;

                return new AutoUpdaterLogDto(AutoUpdaterLogOperation.ServiceStatus, serviceStatus);
            }
            catch (Exception exception)
            {
                LogError("error:" + exception.Message, exception);
                return null;
            }
        }

        private AutoUpdaterLogDto GetAutoUpdaterVersion(string path)
        {
            try
            {
                // A missing file, or one whose version resource gives a null or blank FileVersion,
                // produces no entry.
                var fileVersion = GetActualFileVersion(path);
                if (string.IsNullOrWhiteSpace(fileVersion))
                    return null;

                if (!IsDifferentThanPrevious(fileVersion, versionFilePath))
                    return null;

                return new AutoUpdaterLogDto(AutoUpdaterLogOperation.Version, fileVersion);
            }
            catch (Exception exception)
            {
                LogError("error:" + exception.Message, exception);
                return null;
            }
        }

        private string GetActualFileVersion(string path)
        {
            // File.Exists is false for a null or empty path, so a missing parameter ends up in the
            // warning branch.
            if (File.Exists(path))
            {
                LogDebug("Plik " + path + " istnieje. Odczytujemy wersje pliku");
                return System.Diagnostics.FileVersionInfo.GetVersionInfo(path).FileVersion;
            }

            LogWarning("Plik " + path + " nie istnieje!");
            return null;
        }

        /// <summary>
        /// Placeholders match case-insensitively, so the default {ProgramFiles} is replaced; {date}
        /// becomes the local date as yyyyMMdd. Blank input is returned unchanged.
        /// </summary>
        private static string SetupVariables(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return value;

            return Regex.Replace(
                Regex.Replace(
                    Regex.Replace(value, "{programfilesx64}", GetProgramFilesFolder(true), RegexOptions.IgnoreCase),
                    "{programfiles}", GetProgramFilesFolder(), RegexOptions.IgnoreCase), "{date}",
                DateTime.Now.ToString("yyyyMMdd"), RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// The plain variant prefers programfiles(x86) and falls back to programfiles where that is
        /// unset, as on 32-bit Windows; preferX64 reads ProgramW6432 and falls back to the plain
        /// variant.
        /// </summary>
        private static string GetProgramFilesFolder(bool preferX64 = false)
        {
            if (preferX64)
                return Environment.GetEnvironmentVariable("ProgramW6432") ?? GetProgramFilesFolder();

            return Environment.GetEnvironmentVariable("programfiles(x86)") ??
                               Environment.GetEnvironmentVariable("programfiles");
        }

        /// <summary>
        /// The parameter names are the keys Execute looks up.
        /// </summary>
        public override IList<Parameter> GetParameters()
        {
            return new List<Parameter>
            {
                new Parameter
                {
                    Name = "AutoUpdaterPath",
                    Type = ParameterTypes.Static,
                    ValueType = ParameterValueType.Text,
                    // Joined by Path.Combine: the backslashes did not make a path on Mono, so the file was never found.
                    DefaultValue = Path.Combine("{ProgramFiles}", "Dravodor.AutoUpdater.WinService", "Dravodor.AutoUpdater.WinService.exe"),
                    DisplayName = "Auto updater path",
                    ReadOnly = true,
                    Description = "Auto updater path to retrieve assembly version",
                    Visable = true
                },
                new Parameter
                {
                    Name = "AutoUpdaterServiceName",
                    Type = ParameterTypes.Static,
                    ValueType = ParameterValueType.Text,
                    DefaultValue = @"RalroTorService",
                    DisplayName = "Auto updater service name",
                    ReadOnly = true,
                    Description = "Auto updater service name to retrieve current status of the service",
                    Visable = true
                }
            };
        }
    }
}
