namespace Dravodor.VarastoStore.PluginInterface
{
    /// <summary>
    /// Type of varasto parameters
    /// </summary>
    public enum ParameterTypes
    {
        /// <summary>
        /// Global parameter that is used to define plugin defaults
        /// </summary>
        Global = 1,

        /// <summary>
        /// User specific parameter that overrides what ever settings are in Global parameters
        /// </summary>
        User = 2,

        /// <summary>
        /// Kinds of plugin-defined parameters named by the plugins
        /// </summary>
        Source = 3,
        Parameter = 4,
        Input = 5,
        Static = 6,
        System = 7
    }
}
