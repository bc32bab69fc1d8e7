using System;

namespace Dravodor.VarastoStore.Model
{
    /// <summary>
    /// Plugin information after authorisation response request
    /// </summary>
    internal class PluginDiscoverInfo
    {
        /// <summary>
        /// plugin name
        /// </summary>
        public string PluginName { get; private set; }

        /// <summary>
        /// plugin's type
        /// </summary>
        public Type PluginType { get; private set; }

        /// <summary>
        /// plugin's interface type
        /// </summary>
        public Type InterfaceType { get; private set; }

        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="pluginName"></param>
        /// <param name="pluginType"></param>
        /// <param name="interfaceType"></param>
        public PluginDiscoverInfo(string pluginName, Type pluginType, Type interfaceType)
        {
            // The values are set only here, because the setters are private. After construction
            // the object does not change.
            PluginName = pluginName;
            PluginType = pluginType;
            InterfaceType = interfaceType;
        }
    }
}
