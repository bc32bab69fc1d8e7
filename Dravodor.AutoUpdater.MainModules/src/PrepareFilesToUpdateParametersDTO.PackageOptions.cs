/*
 * Internal property bag of five settings with no logic; until assigned, the strings default to
 * null and ExactVersion to false.
 */
using Dravodor.AutoUpdater.Model;


namespace Dravodor.AutoUpdater.MainModules
{
    internal class PrepareFilesToUpdateParametersDTO
    {
        public string TempFolder
        {
            get;
            set; 
        }

        public string PackagePrefixName
        {
            get;
            set;
        }

        public string TempAppFolder
        {
            get;
            set;
        }

        public bool ExactVersion
        {
            get;
            set;
        }

        /// <summary>
        /// Nullable, so leaving it unset gives null rather than the enum's zero value.
        /// </summary>
        public ApplicationType? ApplicationType
        {
            get;
            set;
        }
    }
}
