/*
 * Stores one long timestamp as text in a file, reading it and rewriting it for the price plugin.
 * GetTimestamp creates the file holding 0 when it is missing. Both methods catch exceptions and
 * log them through the host for the plugin passed in. They then report failure as false or -1
 * instead of throwing.
 */
using Dravodor.VarastoStore.PluginInterface;

using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Dravodor.VarastoStore.SendPricePlugin
{
    public class TimestampService : ITimestampService
    {
        private readonly IVarastoHost host;
        private readonly IVarastoPluginV5 plugin;

        public TimestampService(IVarastoPluginV5 plugin, IVarastoHost host) 
        {
            this.host   = host;
            this.plugin = plugin;
        }

        /// <summary>
        /// Replaces the file's contents with the number followed by a line break. False means the
        /// write threw and was logged.
        /// </summary>
        public async Task<bool> SaveTimestamp(long ts, string timestampPath)
        {
            try
            {
                using (StreamWriter outputFile = new StreamWriter(timestampPath, false))
                {
                    await outputFile.WriteLineAsync(ts.ToString()).ConfigureAwait(false);
                    return true;
                }
            }
            catch(Exception e)
            {
                host.LogError(this.plugin, "Nie udało się zapisać timestampa.", e);
                return false;
            }            
        }

        /// <summary>
        /// Returns -1 for an empty path, an empty file or a read error, and the parsed number for
        /// valid text. It returns 0 for a missing file, and also for text that is not a number,
        /// because TryParse sets its out value to 0 when it fails.
        /// </summary>
        public async Task<long> GetTimestamp(string timestampPath)
        {
             var timestamp = -1L;
            
            try
            {
                if(string.IsNullOrEmpty(timestampPath)) 
                    return -1L;

                if (File.Exists(timestampPath))
                {                   
                    // The StreamReader disposes this stream when it is disposed itself.
                    var fs = new FileStream(timestampPath, FileMode.Open, FileAccess.Read);
                    using (var streamReader = new StreamReader(fs, Encoding.UTF8))
                    {
                        var timestampText = await streamReader.ReadToEndAsync().ConfigureAwait(false);

                        // long.TryParse accepts the trailing line break that SaveTimestamp writes,
                        // since leading and trailing whitespace is allowed.
                        if (!string.IsNullOrEmpty(timestampText) && long.TryParse(timestampText, out timestamp))
                        {
                            return timestamp;
                        }
                    }
                }
                else
                { timestamp = 0L;
                    // The first run creates the folder (none for a bare file name) and a file
                    // holding 0, so the reading starts from the beginning.
                    var timestampFolder = Path.GetDirectoryName(timestampPath);
                    if (!string.IsNullOrEmpty(timestampFolder))
                        Directory.CreateDirectory(timestampFolder);
                    await SaveTimestamp(timestamp, timestampPath).ConfigureAwait(false);
                }

                return timestamp;
            }
            catch(Exception e)
            {
                host.LogError(this.plugin, "Nie udało się odczytać timestampa.", e);
                return -1L;
            }
        }
    }
}
