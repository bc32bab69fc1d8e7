/*
 * Holds a file path and an optional application type with no logic; both stay null until set.
 */
using Dravodor.AutoUpdater.Model;


namespace Dravodor.AutoUpdater.MainModules
{
    internal class DetermineCurrentAppVersionParametersDTO
    {
        public string AssemblyFilePath
        {
            get;
            set;
        }

        public ApplicationType? ApplicationType
        {
            get;
            set;
        }
    }
}
