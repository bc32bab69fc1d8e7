/*
 * Carries an assembly file path and an optional application type, read from JSON parameters.
 */
using Dravodor.AutoUpdater.Interface;
using Dravodor.AutoUpdater.Model;

namespace Dravodor.AutoUpdater.MainModules
{
    class DetermineCurrentAppVersionParametersDto
    {
        public string AssemblyFilePath { get; set; }
        public ApplicationType? ApplicationType { get; set; }
    }
}
