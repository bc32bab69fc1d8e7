/*
 * Parameters for the pool start and stop steps: pool names and an optional timeout.
 */
using System.Collections.Generic;

namespace Dravodor.AutoUpdater.MainModules
{
    public class AppPoolParameterDto
    {
        public List<string> PoolNames { get; set; }
        public int? AppPoolOperationTimeoutSeconds { get; set; }
    }
}
