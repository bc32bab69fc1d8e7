/*
 * Contract for listing the jobs of an update procedure once it has been set, and for running its
 * named jobs, its named events and its startup sequence.
 */
using Dravodor.AutoUpdater.Model.Entities;
using System.Collections.Generic;

namespace Dravodor.AutoUpdater.Model
{
    public interface IUpdateProcedureService : IAutoServiceRegister
    {
        void ExecuteJob(string name);

        void ExecuteEvent(string name);

        ExecutionResult ExecuteStartup();

        IEnumerable<UpdaterJob> GetJobs();

        void SetUpdateProcedure(UpdateProcedure updateProcedure);
    }
}
