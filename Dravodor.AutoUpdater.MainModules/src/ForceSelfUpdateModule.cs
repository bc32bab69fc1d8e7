/*
 * Ends the whole process with exit code 1 as soon as Execute runs, so no later step in this
 * process runs.
 */
using Dravodor.AutoUpdater.Interface;
using System;

namespace Dravodor.AutoUpdater.MainModules
{
    public class ForceSelfUpdateModule : ModuleAbstract, IAutoUpdaterModule
    {
        public override bool Execute(string jsonParams, string propertyContext = null)
        {
            LogInfo("Exiting...");
            Environment.Exit(1);
            return true;
        }
    }
}
