/*
 * Extracts each plugin package found in the temporary folder into its own subfolder, ready for the
 * update step to copy. Execute deserializes the JSON parameters, expands the folder paths, asks
 * Utils for the newest package of each plugin and unzips each one into
 * TempPluginFolder/PluginName. Before anything is extracted, every zip entry's resolved path is
 * checked against that subfolder, and one entry outside it rejects the whole package. The
 * subfolder of a plugin whose unzip fails or throws is deleted, and Execute returns true when at
 * least one plugin was extracted.
 */
namespace Dravodor.AutoUpdater.VarastoStorePluginModules {
    using Dravodor.AutoUpdater.Interface;
    using Ionic.Zip;
    using System;
    using System.Collections.Generic;
    using System.IO;

    public class PluginPrepareToUpdateModule : ModuleAbstract, IAutoUpdaterModule {
        /// <summary>
        /// Executes the module.
        /// </summary>
        /// <param name="jsonParams">Parameters in JSON format.</param>
        /// <param name="propertyContext">Additional parameter from code. May be null.</param>
        /// <returns>True in case the update has been prepared, false otherwise.</returns>
        public override bool Execute(string jsonParams, string propertyContext = null) {
            var parameters = DeserializeParameters<PluginPrepareToUpdateParametersDTO>(jsonParams);
            // A null result is tolerated here, but the first property access inside the try then
            // throws, and Execute returns false.
            FillVariables(parameters);

            try {
                IList<PluginInfo> plugins = Utils.GetPluginPackages(parameters.PackagePrefixName, parameters.TempFolder);
                // Stays false when the folder holds no matching package, so an empty folder also
                // yields false.
                bool atLeastOneSuccessfulUnzip = false;

                foreach (var plugin in plugins) {
                    // A corrupt or unreadable package fails only itself and is removed below.
                    bool unzipped = false;
                    // Catching per plugin keeps a corrupt or unreadable package from stopping the
                    // others.
                    try { unzipped = Unzip(plugin, parameters.TempPluginFolder); }
                    catch (Exception e) { LogError(e, "Failed to unzip {0}", plugin.FileName); }
                    if (unzipped) {
                        atLeastOneSuccessfulUnzip = true;
                    }
                    else {
                        // Removing the folder makes CopyPlugin in the update step find no source
                        // folder and skip this plugin.
                        CleanUpTempFolder(plugin, parameters.TempPluginFolder);
                    }
                }

                return atLeastOneSuccessfulUnzip;
            }
            catch (Exception e) {
                // Also reached when the package listing fails or a cleanup delete throws; in the
                // latter case the remaining plugins are not processed.
                LogError(e, "Failed to prepare plugin to update");
                return false;
            }
        }

        /// <summary>
        /// Cleans up the temporary folder.
        /// </summary>
        /// <param name="pluginInfo"><see cref="PluginInfo"/></param>
        /// <param name="tempPluginFolderFromParameters">Temporary folder.</param>
        private static void CleanUpTempFolder(PluginInfo pluginInfo, string tempPluginFolderFromParameters) {
            // Must build the same TempPluginFolder/PluginName path that Unzip extracts into.
            string tempPluginFolder = Path.Combine(tempPluginFolderFromParameters, pluginInfo.PluginName);
            if (Directory.Exists(tempPluginFolder)) {
                Directory.Delete(tempPluginFolder, true);
            }
        }

        /// <summary>
        /// Unzips the plugin package to the temporary folder.
        /// </summary>
        /// <param name="pluginInfo"><see cref="PluginInfo"/> containing necessary info about the plugin.</param>
        /// <param name="tempPluginFolderFromParameters">URL pointing to the temporary plugin folder.</param>
        /// <returns>True in case of a successful unzip, false otherwise.</returns>
        private bool Unzip(PluginInfo pluginInfo, string tempPluginFolderFromParameters) {
            if (pluginInfo == null) {
                throw new ArgumentNullException("pluginInfo");
            }

            // FileName is the path returned by the directory listing, including the temporary
            // folder.
            if (File.Exists(pluginInfo.FileName)) {
                string tempPluginFolder = Path.Combine(tempPluginFolderFromParameters, pluginInfo.PluginName);
                if (Directory.Exists(tempPluginFolder)) {
                    // A leftover folder from an earlier run is removed so the extracted content
                    // comes only from this package.
                    Directory.Delete(tempPluginFolder, true);
                }

                Directory.CreateDirectory(tempPluginFolder);

                using (ZipFile zip = ZipFile.Read(pluginInfo.FileName)) {
                    // The full path of the plugin folder is the base that every entry path is
                    // compared against.
                    string baseFolder = Path.GetFullPath(tempPluginFolder);
                    // The trailing separator keeps sibling folders from passing: with base
                    // C:\t\Foo, entry ..\Foo2\a.dll resolves to C:\t\Foo2\a.dll, which starts with
                    // C:\t\Foo but not with C:\t\Foo\.
                    string basePrefix = baseFolder.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal)
                        ? baseFolder
                        : baseFolder + Path.DirectorySeparatorChar;
                    // All entries are checked before ExtractAll runs, so a rejected package
                    // extracts no files.
                    foreach (ZipEntry entry in zip) {
                        // GetFullPath resolves ".." segments, so the comparison sees where an
                        // entry really lands.
                        string entryPath = Path.GetFullPath(Path.Combine(baseFolder, entry.FileName));
                        // An entry that resolves exactly to the base folder, such as a "./" entry,
                        // is accepted.
                        if (!entryPath.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase)
                            && !string.Equals(entryPath, baseFolder, StringComparison.OrdinalIgnoreCase)) {
                            LogError("Entry {0} in file {1} is outside the plugin folder", entry.FileName, pluginInfo.FileName);
                            // Returning false makes Execute delete the empty folder created above.
                            return false;
                        }
                    }

                    zip.ExtractAll(tempPluginFolder);
                }

                return true;
            }
            else {
                LogError("File {0} does not exists", pluginInfo.FileName);
                return false;
            }
        }

        /// <summary>
        /// Only the two folder paths are passed through SetupVariables; PackagePrefixName is used
        /// as given.
        /// </summary>
        private static void FillVariables(PluginPrepareToUpdateParametersDTO parameters) {
            if (parameters != null) {
                parameters.TempFolder = SetupVariables(parameters.TempFolder);
                parameters.TempPluginFolder = SetupVariables(parameters.TempPluginFolder);
            }
        }
    }
}
