namespace Dravodor.VarastoStore.PluginInterface
{
    /// <summary>
    /// Type of the request result to parse from result
    /// </summary>
    public enum ResultType
    {
        /// <summary>
        /// String data
        /// </summary>
        String = 0,

        /// <summary>
        /// Byte-array data (eg. image)
        /// </summary>
        ByteArray = 1
    }
}
