/*
 * Three settable strings, null until assigned; they have the same names as three properties of
 * PrepareFilesToUpdateParametersDTO, which adds ExactVersion and ApplicationType.
 */
namespace Dravodor.AutoUpdater.MainModules
{
    public class PrepareOtherFilesToUpdateParametersDTO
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
    }
}
