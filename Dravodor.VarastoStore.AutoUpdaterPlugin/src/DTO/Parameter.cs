/*
 * Carries the auto-updater path and service name as two settable strings.
 */
namespace Dravodor.VarastoStore.AutoUpdaterPlugin.DTO
{
    public class Parameter
    {
        public string AutoUpdaterPath { get; set; }
        public string AutoUpdaterServiceName { get; set; }
    }
}
