/*
 * Reads the file version of a given assembly file and publishes it on Host for later modules.
 * Without an ApplicationType, the version goes to the global property "App.AssemblyVersion". With
 * one, it goes to a property scoped by propertyContext and named "App." plus the type's
 * GetDescription() text. PrepareFilesToUpdateModule reads from the same keys, so this module has
 * to run before it.
 */
using Dravodor.AutoUpdater.Interface;
using Dravodor.AutoUpdater.Model;
using System;
using System.Diagnostics;
using System.IO;

namespace Dravodor.AutoUpdater.MainModules
{
    public class DetermineCurrentAppVersionModule : ModuleAbstract, IAutoUpdaterModule
    {
        public DetermineCurrentAppVersionModule() { }

        public override bool Execute(string jsonParams, string propertyContext = null)
        {
            var parameters = DeserializeParameters<DetermineCurrentAppVersionParametersDto>(jsonParams);
            FillVariables(parameters);

            if (!ValidateParameters(parameters))
            {
                // brak wymaganych opcji konfiguracyjnych lub jakiś inny problem
                return false;
            }

            try
            {
                var versionPath = parameters.AssemblyFilePath;
                // Validation only logs a missing file, so this check is what turns it into a false
                // result.
                if (File.Exists(versionPath))
                {
                    FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(versionPath);

                    if (Version.TryParse(fileVersionInfo.FileVersion, out var assemblyVersion))
                    {
                        LogInfo("Current application version is : {0}", assemblyVersion);

                        if (parameters.ApplicationType != null)
                        {
                            Host.SetContextProperty(propertyContext, "App." + parameters.ApplicationType.GetDescription(), assemblyVersion);
                        }
                        else
                        {
                            Host.SetProperty("App.AssemblyVersion", assemblyVersion);
                        }

                        return true;
                    }
                    else
                    {
                        LogError("Could not parse version from file {0}. Other info is: {1}, {2} ", parameters.AssemblyFilePath, fileVersionInfo.FileVersion, fileVersionInfo.ProductVersion);
                        return false;
                    }
                }
                else
                {
                    LogWarning("Missing file: {0}", parameters.AssemblyFilePath);
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged with its message and becomes a false result.
                LogError(ex, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Runs before validation; null parameters are left for validation to report.
        /// </summary>
        private static void FillVariables(DetermineCurrentAppVersionParametersDto parameters)
        {
            if (parameters == null) return;
            parameters.AssemblyFilePath = SetupVariables(parameters.AssemblyFilePath);
        }

        /// <summary>
        /// Every check runs even after one fails, so all problems are logged in one pass; a missing
        /// file is logged but does not change the result.
        /// </summary>
        private bool ValidateParameters(DetermineCurrentAppVersionParametersDto parameters)
        {
            var output = true;

            if (parameters == null)
            {
                LogError("Brak parametrów");
                output = false;
            }

            if (parameters != null && string.IsNullOrWhiteSpace(parameters.AssemblyFilePath))
            {
                LogError("Brak parametru AssebmblyFilePath");
                output = false;
            }

            if (parameters != null && !File.Exists(parameters.AssemblyFilePath))
            {
                LogError("Plik {0} nie istnieje", parameters.AssemblyFilePath);
            }

            return output;
        }
    }
}
