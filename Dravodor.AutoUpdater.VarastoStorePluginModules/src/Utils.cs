using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Dravodor.AutoUpdater.VarastoStorePluginModules {
    public static class Utils {
#pragma warning disable S1075 // URIs should not be hardcoded
        /// <summary>
        /// Four dot-separated groups of up to 6 digits each; any text after them is allowed before
        /// the ".zip" added by callers.
        /// </summary>
        private static readonly string fileNamePattern = @"(?<fileNameSuffix>(.)*)\.(?<major>\d{1,6})\.(?<minor>\d{1,6})\.(?<build>\d{1,6})\.(?<revision>\d{1,6})(?<suffix>(.)*)";
#pragma warning restore S1075 

        /// <summary>
        /// Gets the plugin packages in the temporary updates folder.
        /// </summary>
        /// <param name="packagePrefixName">Package name.</param>
        /// <param name="tempFolder">Temporary update folder.</param>
        /// <returns><see cref="IList{T}"/> containing <see cref="PluginInfo"/>. If plugin has many versions, only the latest is returned.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="packagePrefixName"/> is null.</exception>
        /// <exception cref="DirectoryNotFoundException"><paramref name="tempFolder"/> is invalid.</exception>
        public static IList<PluginInfo> GetPluginPackages(string packagePrefixName, string tempFolder) {
            // The trailing "*" after ".zip" widens the search; the regex then keeps only names
            // ending exactly in ".zip".
            string[] files = Directory.GetFiles(tempFolder, packagePrefixName + @"*.zip*");
            // The prefix goes into the pattern unescaped, so characters like "." in it act as
            // regex syntax.
            var regex = new Regex($@"^{packagePrefixName}{fileNamePattern}\.zip$");

            // Keyed by plugin name, so several versions of one plugin collapse into a single
            // entry.
            var packages = new Dictionary<string, PluginInfo>(); // FileNameSuffix = PluginInfo
            foreach (var file in files) {
                var match = regex.Match(Path.GetFileName(file));
                if (match.Success) {
                    // At most 6 digits, so the value always fits an int.
                    int major = Convert.ToInt32(match.Groups["major"].Value);
                    int minor = Convert.ToInt32(match.Groups["minor"].Value);
                    int build = Convert.ToInt32(match.Groups["build"].Value);
                    int revision = Convert.ToInt32(match.Groups["revision"].Value);
                    var version = new Version(major, minor, build, revision);

                    // Greedy, so with several version-like groups the last one is taken as the
                    // version, e.g. "A.1.0.0.0.2.0.0.0.zip" gives name "A.1.0.0.0", version
                    // 2.0.0.0.
                    string fileNameSuffix = match.Groups["fileNameSuffix"].Value;
                    if (packages.ContainsKey(fileNameSuffix)) {
                        if (version > packages[fileNameSuffix].Version) {
                            packages[fileNameSuffix] = new PluginInfo(fileNameSuffix, file, version);
                        }
                    }
                    else {
                        packages.Add(fileNameSuffix, new PluginInfo(fileNameSuffix, file, version));
                    }
                }
            }

            return packages.Values.ToList();
        }

        /// <summary>
        /// Gets the plugin packages in the temporary updates folder.
        /// </summary>
        /// <param name="packagePrefixName">Package name.</param>
        /// <param name="tempFolder">Temporary update folder.</param>
        /// <returns><see cref="IList{T}"/> containing the package file names. All plugins are returned.</returns>
        /// <exception cref="ArgumentNullException"><paramref name="packagePrefixName"/> is null.</exception>
        /// <exception cref="DirectoryNotFoundException"><paramref name="tempFolder"/> is invalid.</exception>
        public static IList<string> GetAllPluginPackages(string packagePrefixName, string tempFolder) {
            // Same filter as GetPluginPackages but without keeping only the newest, so cleanup
            // removes every version.
            IList<string> fileNames = new List<string>();
            string[] files = Directory.GetFiles(tempFolder, packagePrefixName + @"*.zip*");
            var regex = new Regex($@"^{packagePrefixName}{fileNamePattern}\.zip$");
            foreach (var file in files) {
                var match = regex.Match(Path.GetFileName(file));
                if (match.Success) {
                    fileNames.Add(file);
                }
            }

            return fileNames;
        }
    }
}
