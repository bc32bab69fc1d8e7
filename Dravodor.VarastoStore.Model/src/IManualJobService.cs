/*
 * Runs jobs on demand from an instruction for the instance named by InstanceName: log compression
 * and sending returns a string synchronously, and the other call returns a string through a Task.
 */
using System.Threading.Tasks;
using System.Collections.Generic;

namespace Dravodor.VarastoStore.Model
{
    public interface IManualJobService : IAutoServiceRegister
    {
        string InstanceName { get; }

        string CompressAndSendLogsFiles(InstructionDTO instruction, Dictionary<string, object> parameters);

        Task<string> CallInstructionsQuartzJob(InstructionDTO instruction, System.Collections.Generic.IDictionary<string, object> parameters);
    }
}
