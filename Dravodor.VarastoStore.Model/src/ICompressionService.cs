/*
 * Compresses the given log files into an archive path and returns an integer; MBPackageSize
 * defaults to 0.
 */
using System.Collections.Generic;
namespace Dravodor.VarastoStore.Model
{
    public interface ICompressionService : IAutoServiceRegister
    {
        int CompressNlog(List<string> filePaths, string compressFilePath, int MBPackageSize = 0);

    }
}
