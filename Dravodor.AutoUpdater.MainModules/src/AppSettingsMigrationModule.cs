/*
 * Copies the appSettings section from an older configuration file into the freshly unpacked
 * configuration in the temp app folder. Execute expands the path parameters, checks that both
 * files exist, then reads the previous version that DetermineCurrentAppVersionModule stores under
 * "App.AssemblyVersion" on Host, and migrates only when that version is below 1.2.0.0. Every skip
 * case returns true, so a pipeline can carry on. Only bad parameters, a source without appSettings
 * or an exception return false.
 */
using System;
using System.IO;
using System.Xml;
using Dravodor.AutoUpdater.Interface;
using Dravodor.AutoUpdater.MainModules.FileModules.DTOs;

namespace Dravodor.AutoUpdater.MainModules
{
    public class AppSettingsMigrationModule : ModuleAbstract, IAutoUpdaterModule
    {
        public override bool Execute(string jsonParams, string propertyContext = null)
        {
            var parameters = DeserializeParameters<AppSettingsMigrationParametersDto>(jsonParams);
            // FillVariables runs before the null check and only logs on null; the check below then
            // returns false.
            FillVariables(parameters);

            if (parameters == null || !ValidateParameters(parameters))
            {
                return false;
            }

            // get previous version from Host
            var originAssemblyVersion = Host.GetProperty<Version>("App.AssemblyVersion");
            // A missing version is treated as nothing to migrate, not as a failure.
            if (originAssemblyVersion != null)
            {
                // do not migrate if version is greater or equal to 1.2.0.0
                var migrationBoundaryVersion = new Version(1, 2, 0, 0);
                if (originAssemblyVersion >= migrationBoundaryVersion)
                {
                    LogInfo("Previous version {0} is greater than {1}. No migration will be done.", originAssemblyVersion, migrationBoundaryVersion);
                    return true;
                }
            }
            else
            {
                LogWarning("Previous version is not set or invalid. No migration will be done.");
                return true;
            }


            try
            {
                // load origin config
                var originConfig = new XmlDocument();
                originConfig.Load(parameters.OriginAppSettingsLocation);

                var destAppSettingsLocation = Path.Combine(parameters.TempAppFolder, parameters.TargetFileName);
                var destConfig = new XmlDocument();
                destConfig.Load(destAppSettingsLocation);
                // check if config already contains appSettings - if so, do not migrate
                var destinationAppSettings = destConfig.SelectSingleNode("/configuration/appSettings");
                // Settings already in the destination are never overwritten, so a second run finds
                // the inserted node and changes nothing.
                if (destinationAppSettings != null)
                {
                    LogInfo("Target config already contains appSettings node. No migration will be done.");
                    return true;
                }

                // load origin appSettings
                var originAppSettings = originConfig.SelectSingleNode("/configuration/appSettings");
                if (originAppSettings == null)
                {
                    LogWarning("No appSettings node found in {0}.", parameters.OriginAppSettingsLocation);
                    return false;
                }

                // insert origin appSettings after the first child of the configuration node in destConfig
                var destConfigNode = destConfig.SelectSingleNode("configuration");
                // ImportNode copies the node and all its children into destConfig, because a node
                // owned by originConfig cannot be inserted there directly. If configuration has no
                // children, the null reference node makes InsertAfter put the section first.
                destConfigNode.InsertAfter(destConfig.ImportNode(originAppSettings, true), destConfigNode.FirstChild);

                // save changes
                destConfig.Save(destAppSettingsLocation);
            }
            catch (Exception ex)
            {
                LogError(ex, "AppSettingsMigrationModule: {0}", ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Both files must exist before any XML is loaded; the first missing one is logged and ends
        /// validation.
        /// </summary>
        private bool ValidateParameters(AppSettingsMigrationParametersDto parameters)
        {
            // check if app settings origin file exists
            if (!System.IO.File.Exists(parameters.OriginAppSettingsLocation))
            {
                LogWarning("File {0} does not exist.", parameters.OriginAppSettingsLocation);
                return false;
            }

            // check if destination file exists - it should be created by now
            var destinationFilePath = Path.Combine(parameters.TempAppFolder, parameters.TargetFileName);
            if (!File.Exists(destinationFilePath))
            {
                LogWarning("File {0} does not exist.", destinationFilePath);
                return false;
            }

            return true;

        }

        /// <summary>
        /// Each of the three path strings is replaced by what SetupVariables returns, so validation
        /// and loading see the expanded values.
        /// </summary>
        private void FillVariables(AppSettingsMigrationParametersDto parameters)
        {
            if (parameters == null)
            {
                LogError("Parameters are null.");
                return;
            }

            parameters.TempAppFolder = SetupVariables(parameters.TempAppFolder);
            parameters.OriginAppSettingsLocation = SetupVariables(parameters.OriginAppSettingsLocation);
            parameters.TargetFileName = SetupVariables(parameters.TargetFileName);
        }
    }
}
