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
        User = 2
    }
}
