/*
 * Holds the JSON parameters for CopyFolderModule, whose FillVariables rewrites the two folder
 * paths in place. IgnoreFolders defaults to empty, while ExcludedFiles and FilesToDeleteFromTarget
 * stay null when absent and the module checks for that.
 */
using System.Collections.Generic;
using System.Linq;

namespace Dravodor.AutoUpdater.MainModules
{
    public class CopyFolderParametersDto
    {
        public string SourceFolder { get; set; }
        public string TargetFolder { get; set; }
        public bool DeleteAfterCopy { get; set; }
        public bool DeleteSourceFolder { get; set; }
        public IEnumerable<string> ExcludedFiles { get; set; }
        public IEnumerable<string> FilesToDeleteFromTarget { get; set; }
        public bool DoNotCopySubfolders { get; set; }
        public bool RunBeforeCopyScript { get; set; }
        public bool RunAfterCopyScript { get; set; }
        public IEnumerable<string> IgnoreFolders { get; set; } = Enumerable.Empty<string>();
    }
}
