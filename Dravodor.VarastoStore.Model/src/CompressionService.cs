/*
 * Zips the given files into one archive, optionally split into segments of a set size in
 * megabytes, and returns how many segment files the save produced; any failure is logged and
 * returned as -1, so callers check the number rather than catch exceptions.
 */
using NLog;
using System;
using Ionic.Zip;
using System.Collections.Generic;

namespace Dravodor.VarastoStore.Model
{
    public class CompressionService : ICompressionService, IAutoServiceRegister
    {
        private readonly ILogger _logger;

        public CompressionService(ILogger _logger)
        {
            this._logger = _logger;
        }
        public int CompressNlog(List<string> filePaths, string compressFilePath,int MBPackageSize = 0)
        {
            using (ZipFile zip = new ZipFile())
            {
                try
                {
                    foreach (var file in filePaths)
                    {
                        zip.AddItem(file, "");
                    }

                    if (MBPackageSize > 0)
                        zip.MaxOutputSegmentSize =  MBPackageSize * 1024 * 1024;
                    zip.Save(compressFilePath);

                    return zip.NumberOfSegmentsForMostRecentSave;

                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "CompressNlog - Nie udało się skompresować logów : {0}", ex.Message);
                    return -1;
                }

            }
        }
    }
}
