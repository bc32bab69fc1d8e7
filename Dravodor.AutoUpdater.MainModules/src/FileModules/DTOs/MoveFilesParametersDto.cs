/*
 * Plain property bag for a file-move step; the strings start null and RemoveOlderVersions starts
 * false.
 */
namespace Dravodor.AutoUpdater.MainModules.FileModules.DTOs
{
    public class MoveFilesParametersDto
    {
        public string TempFolder { get; set; }
        public string PackagePrefixName { get; set; }
        public string TargetFolder { get; set; }
        public bool RemoveOlderVersions { get; set; }
    }
}
