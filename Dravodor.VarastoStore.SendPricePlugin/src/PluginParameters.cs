/*
 * Holds plugin settings; record count and timeout default to 20000 and 300 unless set.
 */
using Dravodor.VarastoStore.PluginInterface;

namespace Dravodor.VarastoStore.SendPricePlugin
{
    class PluginParameters
    {
        /// <summary>
        /// Stays null unless a start timestamp is assigned.
        /// </summary>
        public long? StartFromTimestamp { get; set; }
        public int NumberOfRecords { get; set; } = 20000;
        public int Timeout { get; set; } = 300;
    }
}
