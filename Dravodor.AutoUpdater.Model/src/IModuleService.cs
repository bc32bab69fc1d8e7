/*
 * Extends the updater host contract with module handling. LoadModules loads the required modules
 * from a folder, the lookups find them by name, RunModule runs one with JSON parameters, and
 * RemoveParametersFromContext clears the properties of a run.
 */
using Dravodor.AutoUpdater.Interface;
using Dravodor.AutoUpdater.Model.Entities;
using System.Collections.Generic;

namespace Dravodor.AutoUpdater.Model
{
    public interface IModuleService : IAutoUpdaterHost
    {
        bool IsModuleRegistered(string moduleName);

        ModuleInfo GetModuleInfo(string moduleName);

        bool LoadModules(string path, IEnumerable<string> requiredModules);

        void RemoveParametersFromContext(string propertyContext);
        bool RunModule(string moduleName, string jsonParameters, string propertyContext);
    }
}
