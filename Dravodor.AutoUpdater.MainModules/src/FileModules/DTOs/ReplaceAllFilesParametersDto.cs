/*
 * Property bag for a replace-all-files step; both arrays start empty rather than null, so
 * enumerating them is safe unless null is assigned.
 */
namespace Dravodor.AutoUpdater.MainModules.FileModules.DTOs
{
    public class ReplaceAllFilesParametersDto
    {
        public string SourceFolder { get; set; }
        public string TargetFolder { get; set; }
        public string[] FilesToBackup { get; set; } = System.Array.Empty<string>();
        public bool RemoveAllBeforeReplace { get; set; }
        public string[] NotRemovableFolders { get; set; } = System.Array.Empty<string>();
    }
}
