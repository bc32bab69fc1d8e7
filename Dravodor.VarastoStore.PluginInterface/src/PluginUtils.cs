using Dravodor.VarastoStore.PluginInterface.Exceptions;

namespace Dravodor.VarastoStore.PluginInterface
{
    /// <summary>
    /// utils for Varasto plugin objects
    /// </summary>
    public static class PluginUtils
    {
        /// <summary>
        /// Returns plugin name if object is <see cref="IVarastoPlugin"/> or <see cref="IVarastoPluginV5"/>.
        /// </summary>
        /// <exception cref="NotAPluginException">Exception is thrown if pluginInstance is null or is not type of Varasto plugin</exception>
        public static string GetPluginName(object pluginInstance)
        {
            // V5 is checked first, so an object implementing both interfaces reports its name
            // through IVarastoPluginV5.
            var pluginV5 = pluginInstance as IVarastoPluginV5;
            if (pluginV5 != null)
            {
                return pluginV5.Name;
            }

            var plugin = pluginInstance as IVarastoPlugin;
            if (plugin != null)
            {
                return plugin.Name;
            }

            // Also reached when pluginInstance is null, since both casts then yield null.
            throw new NotAPluginException();
        }
    }
}
