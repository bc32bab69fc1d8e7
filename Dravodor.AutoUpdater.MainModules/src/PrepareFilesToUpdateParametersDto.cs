/*
 * Holds deserialized parameters: a temp folder, a package name prefix, an application folder, an
 * exact-version flag and an optional application type.
 */
using Dravodor.AutoUpdater.Interface;
using Dravodor.AutoUpdater.Model;

namespace Dravodor.AutoUpdater.MainModules
{
    class PrepareFilesToUpdateParametersDto
    {
        public string TempFolder { get; set; }
        public string PackagePrefixName { get; set; }
        public string TempAppFolder { get; set; }
        public bool ExactVersion { get; set; }
        public ApplicationType? ApplicationType { get; set; }
    }
}
