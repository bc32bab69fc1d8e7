/*
 * Holds variable name-value pairs and starts with an empty dictionary rather than null.
 */
using System.Collections.Generic;

namespace Dravodor.AutoUpdater.Model.Entities
{
    public class AutoUpdaterVariables
    {
        public Dictionary<string, string> Variables { get; set; } = new Dictionary<string, string>();
    }
}
