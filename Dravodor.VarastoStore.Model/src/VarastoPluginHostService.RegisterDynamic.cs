/*
 * Registers a plugin object whose members are bound at run time instead of through a typed
 * interface. A repeat registration for the same instance and plugin name succeeds without changing
 * anything. A new plugin is stored with its type, assembly version, interface type and, when
 * available, the version of the interface library found beside its assembly. Each new registration
 * is logged.
 */
using Dravodor.VarastoStore.PluginInterface;
using System;
using System.IO;
using System.Reflection;

namespace Dravodor.VarastoStore.Model
{
    public partial class VarastoPluginHostService : IVarastoPluginHostService, IVarastoHost, IDisposable
    {
        public bool Register(object plugin, string authKey, string instanceName)
        {
            // Binding is dynamic, so a plugin lacking a Name member fails here with a runtime
            // binder error.
            dynamic dynamicPlugin = plugin;
            if (dynamicPlugin == null || string.IsNullOrWhiteSpace(dynamicPlugin.Name))
            {
                throw new ArgumentException("Could not load plugin");
            }
            // A duplicate counts as success, so calling this again is harmless.
            if (this.registeredPlugins.IsRegistered(instanceName, dynamicPlugin.Name))
            {
                return true;
            }
            var version = dynamicPlugin.GetType().Assembly.GetName().Version;
            var location = dynamicPlugin.GetType().Assembly.Location;
            var pluginDir = Path.GetDirectoryName(location);
            // The interface library is expected beside the plugin's own assembly; with no such
            // file there is no version.
            var interfaceFullPath = Path.Combine(pluginDir, interfaceDllFileName);
            var interfaceAssemblyName = File.Exists(interfaceFullPath) ? AssemblyName.GetAssemblyName(interfaceFullPath) : null;
            string interfaceVersion = null;
            if (interfaceAssemblyName != null && interfaceAssemblyName.Version != null)
            {
                interfaceVersion = interfaceAssemblyName.Version.ToString();
            }
            var pluginType = dynamicPlugin.GetType();
            var interfaceType = this.GetInterfaceType(pluginType);
            // The interface version stays null when no interface library sits beside the plugin.
            this.registeredPlugins.Add(instanceName, new PluginInfo(pluginType, dynamicPlugin.Name, authKey, version.ToString(), interfaceType, interfaceVersion, null));
            this.logger.Info(string.Format("{1}: Plugin {0} registered", dynamicPlugin.Name, instanceName));
            return true;
        }
    }
}
