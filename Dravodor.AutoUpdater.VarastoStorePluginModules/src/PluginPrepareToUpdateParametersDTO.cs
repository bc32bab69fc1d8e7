/*
 * JSON parameters for the prepare step; folder values pass through SetupVariables.
 */
namespace Dravodor.AutoUpdater.VarastoStorePluginModules {
    public class PluginPrepareToUpdateParametersDTO {
        public string TempFolder { get; set; }
        public string PackagePrefixName { get; set; }
        public string TempPluginFolder { get; set; }
    }
}
