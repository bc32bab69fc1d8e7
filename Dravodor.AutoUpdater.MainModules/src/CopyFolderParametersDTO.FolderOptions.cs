/*
 * Mutable property bag of seven auto-properties with no logic or validation; until assigned, the
 * strings and both sequences default to null and the three flags to false.
 */
using System.Collections.Generic;


namespace Dravodor.AutoUpdater.MainModules
{
    public class CopyFolderParametersDTO
    {
        public string SourceFolder
        {
            get;
            set; 
        }

        public string TargetFolder
        {
            get;
            set; 
        }

        public bool DeleteAfterCopy
        {
            get;
            set;
        }

        public bool DeleteSourceFolder
        {
            get;
            set;
        }

        /// <summary>
        /// Typed as IEnumerable, so any sequence, including a lazily evaluated query, can be
        /// assigned; it stays null unless set.
        /// </summary>
        public IEnumerable<string> ExcludedFiles
        {
            get;
            set;
        }

        public IEnumerable<string> FilesToDeleteFromTarget
        {
            get;
            set;
        }

        public bool DoNotCopySubfolders
        {
            get;
            set;
        }
    }
}
