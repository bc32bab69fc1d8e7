// Stand-in for DeviceId.Windows (its WMI part): the processor id component that the AutoUpdater's
// GetConfigModule (005) adds, in the DeviceId.Windows namespace that module imports. Like the other
// Windows components it is only asked for on Windows.
using System.Linq;
using System.Management;
using DeviceId.Components;

namespace DeviceId.Windows
{
    public static class ProcessorIdExtensions
    {
        public static WindowsDeviceIdBuilder AddProcessorId(this WindowsDeviceIdBuilder builder) =>
            builder.AddComponent("ProcessorId", new DeviceIdComponent(() =>
            {
                using (var searcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor"))
                    return searcher.Get().Cast<ManagementBaseObject>().Select(o => (o["ProcessorId"] as string)?.Trim()).FirstOrDefault(v => !string.IsNullOrEmpty(v));
            }));
    }
}
