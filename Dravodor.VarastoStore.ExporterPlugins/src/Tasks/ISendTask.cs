using System.Collections.Generic;

namespace Dravodor.VarastoStore.ExporterPlugins.Tasks
{
    /// <summary>
    /// Uploads the given files to the store's server; true when all went up.
    /// </summary>
    internal interface ISendTask
    {
        bool Send(IEnumerable<string> files);
    }
}
