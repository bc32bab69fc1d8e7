using Dravodor.VarastoStore.ExporterPlugins.Tasks;
using System.Threading;
using System.Threading.Tasks;

namespace Dravodor.VarastoStore.ExporterPlugins
{
    /// <summary>
    /// One export of a data type (TypDanych) to an XML file.
    /// </summary>
    public interface IGetXml
    {
        string TypDanych { get; }
        Task<TaskResult> RunTask(string connectionString, DatabaseSettings databaseSettings, ExporterParameters parameters, CancellationToken cancellationToken);
    }
}
