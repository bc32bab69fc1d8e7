namespace Dravodor.VarastoStore.PluginInterface
{
    /// <summary>
    /// Value types that are supported by varasto parameters
    /// </summary>
    public enum ParameterValueType
    {
        /// <summary>
        /// 32-bit Integer
        /// </summary>
        Int = 1,

        /// <summary>
        /// Decimal
        /// </summary>
        Decimal = 2,

        /// <summary>
        /// String
        /// </summary>
        String = 3,

        /// <summary>
        /// DateTime
        /// </summary>
        DateTime = 4,

        /// <summary>
        /// Boolean
        /// </summary>
        Bool = 5,

        /// <summary>
        /// 64-bit Integer
        /// </summary>
        Int64 = 6,

        /// <summary>
        /// Other names used by the plugins: Memo and Text are strings, Numeric a 64-bit integer
        /// </summary>
        Memo = String,
        Text = String,
        Numeric = Int64,
    }
}
