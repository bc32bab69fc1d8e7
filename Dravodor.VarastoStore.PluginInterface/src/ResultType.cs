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
        ByteArray = 1,

        /// <summary>
        /// Other names, used by the plugins and the host, of the two kinds above: text results
        /// </summary>
        Json = String,
        JSON = String,
        SimpleResult = String,
        UNDEFINED = String,
        NoError = String,
        NotSet = String,

        /// <summary>
        /// Raw bytes (eg. a zip file), another name of ByteArray
        /// </summary>
        Raw = ByteArray
    }
}
