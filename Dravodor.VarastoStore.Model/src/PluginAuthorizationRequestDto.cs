/*
 * Immutable payload with a plugin's name, auth key, version and interface version.
 * UpdatePluginAuthorizationHandler builds one from each registered plugin and sends it to the
 * central service. No values are checked.
 */
namespace Dravodor.VarastoStore.Model
{
    public class PluginAuthorizationRequestDto
    {
        public string PluginName { get; private set; }

        public string AuthKey { get; private set; }

        public string PluginVersion { get; private set; }

        public string InterfaceVersion { get; private set; }

        public PluginAuthorizationRequestDto(string pluginName, string authKey, string pluginVersion, string interfaceVersion)
        {
            this.PluginName = pluginName;
            this.AuthKey = authKey;
            this.PluginVersion = pluginVersion;
            this.InterfaceVersion = interfaceVersion;
        }
    }
}
