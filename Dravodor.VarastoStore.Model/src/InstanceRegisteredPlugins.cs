using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Dravodor.VarastoStore.Model
{
    /// <summary>
    /// Holds the registered plugins data and
    /// their authorisation information per instance
    /// </summary>
    public class InstanceRegisteredPlugins : IInstanceRegisteredPlugins
    {
        /// <summary>
        /// Instance - registered plugins map
        /// </summary>
        private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, PluginInfo>> instanceRegisteredPlugins = new ConcurrentDictionary<string, ConcurrentDictionary<string, PluginInfo>>();

        /// <summary>
        /// ctor
        /// </summary>
        public InstanceRegisteredPlugins()
        {

        }

        /// <summary>
        /// Adds the plugin with data.
        /// </summary>
        /// <param name="instanceName"></param>
        /// <param name="pluginInfo"></param>
        public void Add(string instanceName, PluginInfo pluginInfo)
        {
            // Every public method first creates the instance map, so even a read adds an empty
            // entry for an unknown instance. A null instance name throws from
            // ConcurrentDictionary.
            EnsureInstanceExists(instanceName);
            // TryAdd keeps the first entry when a plugin name is a duplicate, so re-adding a
            // plugin does not replace its info or authorisation. To replace it, call
            // RemoveIfExists first.
            instanceRegisteredPlugins[instanceName].TryAdd(pluginInfo.Name, pluginInfo);
        }

        /// <summary>
        /// Checks if certain instance has the plugin registered or no
        /// </summary>
        /// <param name="instanceName">The instance's name</param>
        /// <param name="pluginName">plugin name</param>
        /// <returns>IsRegistered</returns>
        public bool IsRegistered(string instanceName, string pluginName)
        {
            EnsureInstanceExists(instanceName);
            return instanceRegisteredPlugins[instanceName].ContainsKey(pluginName);
        }

        /// <summary>
        /// Gets registered plugin. If plugin is not registerd then value is null
        /// </summary>
        /// <param name="instanceName"></param>
        /// <param name="pluginName"></param>
        /// <returns></returns>
        public PluginInfo GetPluginInfo(string instanceName, string pluginName)
        {
            EnsureInstanceExists(instanceName);
            PluginInfo info;
            // On a miss, info is left at its default of null, which is what callers receive.
            instanceRegisteredPlugins[instanceName].TryGetValue(pluginName, out info);
            return info;
        }

        /// <summary>
        /// Removes plugin is it exists otherwise does nothing
        /// </summary>
        /// <param name="instanceName">The instance's name</param>
        /// <param name="pluginName">plugin name</param>
        public void RemoveIfExists(string instanceName, string pluginName)
        {
            EnsureInstanceExists(instanceName);
            PluginInfo info;
            // The removed value is discarded. Removing an unknown plugin does nothing.
            instanceRegisteredPlugins[instanceName].TryRemove(pluginName, out info);
        }

        /// <summary>
        /// Updates plugin authorization detail to the instance
        /// </summary>
        /// <param name="instanceName">The instance's name</param>
        /// <param name="pluginAuthorization">authorisationmodels plugin authorization respond that holds authorisation data for plugins</param>
        public void UpdatePluginAuthorization(string instanceName, PluginAuthorizationResponseDetailsDto pluginAuthorization)
        {
            // An authorisation for a plugin that was never registered is ignored, not stored.
            EnsureInstanceExists(instanceName);
            PluginInfo existingPlugin;
            // get original plugin info if exists and create new object with updated authorization
            if (instanceRegisteredPlugins[instanceName].TryGetValue(pluginAuthorization.PluginName, out existingPlugin) 
                && existingPlugin != null)
            {
                // A null ConnectionStringAllowed becomes false.
                var newAuthInfo = new PluginAuthorizationDto(pluginAuthorization.IsAuthorized,
                pluginAuthorization.ConnectionStringAllowed.GetValueOrDefault(),
                pluginAuthorization.CronExpression,
                pluginAuthorization.Parameters);

                // Type, auth key, version and interface data are copied from the registered entry,
                // and only the authorisation is replaced.
                var newPluginInfo = new PluginInfo(existingPlugin.PluginType, pluginAuthorization.PluginName, existingPlugin.AuthKey, existingPlugin.Version,
                    existingPlugin.InterfaceType, existingPlugin.InterfaceVersion, newAuthInfo);

                // TryUpdate swaps only while the entry is still the same object as existingPlugin.
                // If another thread replaced it in between, this update is silently dropped.
                instanceRegisteredPlugins[instanceName].TryUpdate(pluginAuthorization.PluginName, newPluginInfo, existingPlugin);   
            }
        }

        /// <summary>
        /// Returns the authorised plugins of the instance
        /// </summary>
        /// <param name="instanceName">The instance's name</param>
        /// <returns></returns>
        public IEnumerable<PluginInfo> GetAuthorizedPlugins(string instanceName)
        {
            EnsureInstanceExists(instanceName);
            // ConcurrentDictionary.Values returns a snapshot of all plugins; as in IsAuthorized,
            // only those whose AuthInfo reports true are kept.
            return instanceRegisteredPlugins[instanceName].Values.Where(p => p.AuthInfo?.Result ?? false);
        }

        /// <summary>
        /// Ensures that the instance name exists. If the instance spesific map is not Created
        /// this method will create it. Needed e.g. with add-method.
        /// </summary>
        /// <param name="instanceName"></param>
        private void EnsureInstanceExists(string instanceName)
        {
            // TryAdd keeps any existing map, so concurrent callers all end up using the same inner
            // dictionary.
            instanceRegisteredPlugins.TryAdd(instanceName, new ConcurrentDictionary<string, PluginInfo>());
        }

        /// <summary>
        /// Removes all plugin authorization data in the spesific instance.
        /// </summary>
        /// <param name="instanceName"></param>
        public void RemoveAllPluginAuthorization(string instanceName)
        {
            EnsureInstanceExists(instanceName);
            foreach (var pluginInfo in instanceRegisteredPlugins[instanceName].Values)
            {
                // Plugins with no AuthInfo are left with null. Either way IsAuthorized reports
                // false for them.
                if (pluginInfo.AuthInfo != null)
                {
                    // AuthInfo is replaced in place on the shared PluginInfo object, so anyone
                    // holding that object also sees the reset.
                    pluginInfo.AuthInfo = new PluginAuthorizationDto(false, false, null, null);
                }
            }
        }

        /// <summary>
        /// Checks if the plugin is allowed to work 
        /// base on the authorization information from
        /// authorisation model. Default value is false
        /// </summary>
        /// <param name="instanceName">instance name</param>
        /// <param name="pluginName">pluginname</param>
        /// <returns>IsAuthorized</returns>
        public bool IsAuthorized(string instanceName, string pluginName)
        {
            EnsureInstanceExists(instanceName);
            PluginInfo plugin;
            instanceRegisteredPlugins[instanceName].TryGetValue(pluginName, out plugin);

            if(plugin == null)
            {
                return false;
            }

            // A plugin is authorised only when its AuthInfo exists and reports true. Missing data
            // counts as false.
            return plugin.AuthInfo?.Result ?? false;
        }

        /// <summary>
        /// Returns all plugins registered to the instance
        /// </summary>
        /// <param name="instanceName">the instance's name</param>
        /// <returns>Plugins info (Name, typet etc)</returns>
        public IEnumerable<PluginInfo> GetAll(string instanceName)
        {
            EnsureInstanceExists(instanceName);
            // This is evaluated lazily over the live dictionary, so plugins added or removed
            // before enumeration show up in the result.
            return instanceRegisteredPlugins[instanceName].Select(p => p.Value);
        }
    }
}
