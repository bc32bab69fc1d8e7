/*
 * Copies the plugins that the prepare step extracted from the temporary plugin folder to the
 * target plugin folder, then deletes the downloaded packages. For the newest package of each
 * plugin, CopyPlugin gives a nested CopyFolderModule the source TempPluginFolder/PluginName and
 * the target TargetPluginFolder/PluginName, sharing this module's Host and logger factory. A
 * failed plugin copy or package deletion is only logged, and Execute returns true even when an
 * exception escapes. The folder layout must match the one used when the packages were unzipped.
 */
using Dravodor.AutoUpdater.MainModules;
using Dravodor.AutoUpdater.Interface;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;

namespace Dravodor.AutoUpdater.VarastoStorePluginModules {
    public class PluginUpdateModule : ModuleAbstract, IAutoUpdaterModule {
        /// <summary>
        /// Executes the plugin update.
        /// </summary>
        /// <param name="jsonParams">Parameters in JSON format</param>
        /// <param name="propertyContext">Property context</param>
        /// <returns>True in case of success, false otherwise</returns>
        public override bool Execute(string jsonParams, string propertyContext = null) {
            var parameters = DeserializeParameters<PluginUpdateParametersDTO>(jsonParams);
            // When deserialization yields null, the first access inside the try throws, and
            // Execute still returns true.
            FillVariables(parameters);

            try {
                // Lists the same newest-per-plugin packages as the prepare step, so each name maps
                // to the subfolder it extracted.
                IEnumerable<PluginInfo> plugins = Utils.GetPluginPackages(parameters.PackagePrefixName, parameters.TempFolder);
                foreach (var plugin in plugins) {
                    // A plugin whose extracted folder is missing, for example after a failed
                    // unzip, is logged here and the loop continues.
                    if (!CopyPlugin(plugin, parameters.TempPluginFolder, parameters.TargetPluginFolder, propertyContext)) {
                        LogError(string.Format("Unable to copy plugin {0}", plugin.PluginName));
                    }

                }
                // Deletes every matching package, including older versions that the listing above
                // skipped.
                CleanUpPluginPackages(parameters.PackagePrefixName, parameters.TempFolder);
                return true;
            }
            catch (Exception e) {
                LogError(e, "Error in PluginUpdateModule");
                return true; // Plugin installation does not stops updating.
            }
        }

        /// <summary>
        /// Copies the plugin.
        /// </summary>
        /// <param name="pluginInfo"><see cref="PluginInfo"/> to copy</param>
        /// <param name="tempPluginFolderFromParameters">Temporary plugin folder</param>
        /// <param name="targetPluginFolderFromParameters">Target plugin folder</param>
        /// <param name="propertyContext"> Property context</param>
        /// <returns>Result from CopyFolderModule.Exectue(). True in case of success, false otherwise</returns>
        private bool CopyPlugin(PluginInfo pluginInfo, string tempPluginFolderFromParameters, string targetPluginFolderFromParameters, string propertyContext) {
            // Same path the prepare step extracted into; the two must stay in step.
            string tempPluginFolder = Path.Combine(tempPluginFolderFromParameters, pluginInfo.PluginName);

            if (!Directory.Exists(tempPluginFolder)) {
                LogError("Source folder {0} does not exists", tempPluginFolder);
                return false;
            }

            string targetPluginFolder = Path.Combine(targetPluginFolderFromParameters, pluginInfo.PluginName);
            // Creates the target folder, or leaves it as is when it already exists.
            Directory.CreateDirectory(targetPluginFolder);
            var copyFolderModule = new CopyFolderModule();
            // The nested module gets this module's host and logger factory, so its work is logged
            // through the same factory.
            copyFolderModule.Host = Host;
            copyFolderModule.SetLoggerFactory(loggerFactory);

            string moduleParameters = JsonConvert.SerializeObject(new CopyFolderParametersDto {
                SourceFolder = tempPluginFolder,
                TargetFolder = targetPluginFolder,
                DeleteAfterCopy = true,
                DeleteSourceFolder = true,
                DoNotCopySubfolders = false,
                // don't copy debug symbols
                ExcludedFiles = new List<string> { @"\.pdb$" }
            });

            // The nested module's result becomes this plugin's result, which Execute only logs on
            // failure.
            return copyFolderModule.Execute(moduleParameters, propertyContext);
        }

        /// <summary>
        /// Cleanup temporary plugin packages
        /// </summary>
        /// <param name="packagePrefixName">Package prefix name</param>
        /// <param name="tempFolder">Temporary folder</param>
        private void CleanUpPluginPackages(string packagePrefixName, string tempFolder) {
            IEnumerable<string> pluginPackages = Utils.GetAllPluginPackages(packagePrefixName, tempFolder);
            foreach (string pluginPackage in pluginPackages) {
                // Each deletion is guarded on its own, so one file that cannot be deleted does not
                // stop the others.
                try {
                    File.Delete(pluginPackage);
                }
                catch (Exception e) {
                    LogError(e, "Unable to delete package file {0}: {1}", pluginPackage, e.Message);
                }
            }
        }

        /// <summary>
        /// All three folder paths pass through SetupVariables; PackagePrefixName is used as given.
        /// </summary>
        private static void FillVariables(PluginUpdateParametersDTO parameters) {
            if (parameters != null) {
                parameters.TargetPluginFolder = SetupVariables(parameters.TargetPluginFolder);
                parameters.TempFolder = SetupVariables(parameters.TempFolder);
                parameters.TempPluginFolder = SetupVariables(parameters.TempPluginFolder);
            }
        }
    }
}
