/*
 * Holds one plugin package found on disk: the plugin name, the package file path and the version
 * parsed from its file name.
 */
namespace Dravodor.AutoUpdater.VarastoStorePluginModules {
    public class PluginInfo {
        public string PluginName { get; private set; }
        public string FileName { get; private set; }
        public System.Version Version { get; private set; }
        public PluginInfo(string pluginName, string fileName, System.Version version) {
            PluginName = pluginName;
            FileName = fileName;
            Version = version;
        }
    }
}
