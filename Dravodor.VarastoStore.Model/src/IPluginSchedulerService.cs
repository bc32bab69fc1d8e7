/*
 * Reschedules plugin execution for one named instance, asynchronously.
 */
using System.Threading.Tasks;

namespace Dravodor.VarastoStore.Model
{
    public interface IPluginSchedulerService
    {
        Task ReschedulePluginExecution(string instanceName);
    }
}
