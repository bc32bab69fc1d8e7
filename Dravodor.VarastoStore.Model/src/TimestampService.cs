/*
 * Stores one long timestamp as a text line in a file and reads it back. GetTimestamp returns -1
 * for an empty path, an empty file or any exception. A missing file is created holding 0, and 0 is
 * returned.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using NLog;

namespace Dravodor.VarastoStore.Model
{
    public class TimestampService : ITimestampService, IAutoServiceRegister
    {
        private static readonly object timestampLock = new object();
        private readonly ILogger _logger;

        public TimestampService(ILogger _logger)
        {
            this._logger = _logger;
        }

        public async Task<bool> SaveTimestamp(long ts, string timestampPath)
        {
            try
            {
                // Passing append as false truncates any earlier content.
                using (StreamWriter outputFile = new StreamWriter(timestampPath, false))
                {
                    await outputFile.WriteLineAsync(ts.ToString()).ConfigureAwait(false);
                    return true;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Nie udało się zapisać timestampa.");
                return false;
            }
        }

        public async Task<long> GetTimestamp(string timestampPath)
        {
            long timestampTmp = -1;

            try
            {
                if (string.IsNullOrEmpty(timestampPath))
                {
                    return -1;
                }

                if (!string.IsNullOrEmpty(timestampPath) && File.Exists(timestampPath))
                {
                    FileStream fileStream = new FileStream(timestampPath, FileMode.Open, FileAccess.Read);
                    using (StreamReader sr = new StreamReader(fileStream, System.Text.Encoding.UTF8))
                    {
                        var timestampFile = await sr.ReadToEndAsync().ConfigureAwait(false);
                        // An empty file skips the parse and leaves -1. A failed parse sets
                        // timestampTmp to 0, so non-numeric text yields 0. The newline written by
                        // SaveTimestamp parses, since long.TryParse allows trailing white space.
                        if (!string.IsNullOrEmpty(timestampFile) && long.TryParse(timestampFile, out timestampTmp))
                        {
                            return timestampTmp;
                        }
                    }
                }
                else
                {
                    timestampTmp = 0;
                    // 0 is returned whether or not this save succeeds; a failed save is only
                    // logged inside SaveTimestamp.
                    await SaveTimestamp(timestampTmp, timestampPath).ConfigureAwait(false);
                }

                return timestampTmp;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Nie udało się odczytać timestampa.");
                return -1;
            }
        }
    }
}
