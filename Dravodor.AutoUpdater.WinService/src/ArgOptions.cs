/*
 * Holds the procedure name given on the command line with the -p option.
 */
using CommandLine;

namespace Dravodor.AutoUpdater.WinService
{
    class ArgOptions
    {
        [Option('p')]
        public string ProcedureName { get; set; }
    }
}
