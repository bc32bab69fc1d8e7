/*
 * Pairs a module's name with the class type registered for it.
 */
using System;

namespace Dravodor.AutoUpdater.Model.Entities
{
    public class ModuleInfo
    {
        public string Name { get; set; }
        public Type ModuleType { get; set; }
    }
}
