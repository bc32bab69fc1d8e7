/*
 * Holds a temp folder, a package name prefix and an app unpack folder as settable strings.
 */
namespace Dravodor.AutoUpdater.MainModules
{
    public class PrepareOtherFilesToUpdateParametersDto
    {
        public string TempFolder { get; set; }
        public string PackagePrefixName { get; set; }
        public string TempAppFolder { get; set; }
    }
}
