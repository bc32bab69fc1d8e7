using Dravodor.AutoUpdater.Interface;
using System;

namespace Dravodor.AutoUpdater.MainModules
{
    // This module provides mock values for critical configuration properties.

    public class MockConfigModule : ModuleAbstract, IAutoUpdaterModule
    {
        /// <summary>
        /// Overwrites identity and server properties with fixed test values, and the ID changes
        /// with the machine name.
        /// </summary>
        public override bool Execute(string jsonParams, string propertyContext = null)
        {
            // Set mock values for secret variables
            Host.SetProperty("kolex.PS_ID", "MOCK-" + Environment.MachineName);
            Host.SetProperty("Kolex.Nip", "0000000000");
            
            Host.SetProperty("Kolex.Host", "localhost\\sqlserver2022");
            
            return true;
        }
    }
}
