/*
 * Update-step parameters from JSON, adding the folder that receives one copied subfolder per
 * plugin.
 */
namespace Dravodor.AutoUpdater.VarastoStorePluginModules {
    public class PluginUpdateParametersDTO {
        public string TempFolder { get; set; }
        public string PackagePrefixName { get; set; }
        public string TempPluginFolder { get; set; }
        public string TargetPluginFolder { get; set; }
    }
}
