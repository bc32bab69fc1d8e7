/*
 * Tracks registered plugins for each instance name: plugins are added or removed by name,
 * authorization is updated from a response DTO or cleared for the whole instance, and queries
 * return all plugins, only authorized ones, or a single plugin's info.
 */
using System.Collections.Generic;

namespace Dravodor.VarastoStore.Model
{
    public interface IInstanceRegisteredPlugins
    {
        void Add(string instanceName, PluginInfo pluginInfo);
        IEnumerable<PluginInfo> GetAuthorizedPlugins(string instanceName);
        IEnumerable<PluginInfo> GetAll(string instanceName);
        PluginInfo GetPluginInfo(string instanceName, string pluginName);
        bool IsRegistered(string instanceName, string pluginName);
        void RemoveIfExists(string instanceName, string pluginName);
        void UpdatePluginAuthorization(string instanceName, PluginAuthorizationResponseDetailsDto pluginAuthorization);
        void RemoveAllPluginAuthorization(string instanceName);

        bool IsAuthorized(string instanceName, string pluginName);
    }
}
