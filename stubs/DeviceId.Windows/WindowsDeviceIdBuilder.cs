// Stand-in for DeviceId.Windows (+ its WMI part): OnWindows and the Windows components the
// VarastoStore model adds. As with the real package, the Windows branch runs only on Windows.
using System;
using System.Linq;
using System.Management;
using DeviceId.Components;
using Microsoft.Win32;

namespace DeviceId
{
    public sealed class WindowsDeviceIdBuilder
    {
        private readonly DeviceIdBuilder baseBuilder;

        public WindowsDeviceIdBuilder(DeviceIdBuilder baseBuilder) { this.baseBuilder = baseBuilder; }

        public WindowsDeviceIdBuilder AddComponent(string name, IDeviceIdComponent component)
        {
            baseBuilder.AddComponent(name, component);
            return this;
        }
    }

    public static class WindowsDeviceIdBuilderExtensions
    {
        public static DeviceIdBuilder OnWindows(this DeviceIdBuilder builder, Action<WindowsDeviceIdBuilder> windowsBuilderConfiguration)
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                windowsBuilderConfiguration?.Invoke(new WindowsDeviceIdBuilder(builder));
            return builder;
        }

        public static WindowsDeviceIdBuilder AddMachineGuid(this WindowsDeviceIdBuilder builder) =>
            builder.AddComponent("MachineGuid", new DeviceIdComponent(() =>
            {
                using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    return key?.GetValue("MachineGuid") as string;
            }));

        public static WindowsDeviceIdBuilder AddMotherboardSerialNumber(this WindowsDeviceIdBuilder builder) =>
            builder.AddComponent("MotherboardSerialNumber", new DeviceIdComponent(() => Wmi("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber")));

        public static WindowsDeviceIdBuilder AddSystemDriveSerialNumber(this WindowsDeviceIdBuilder builder) =>
            builder.AddComponent("SystemDriveSerialNumber", new DeviceIdComponent(() =>
            {
                var drive = Environment.GetFolderPath(Environment.SpecialFolder.System).Substring(0, 2);
                foreach (var partition in Query($"ASSOCIATORS OF {{Win32_LogicalDisk.DeviceID='{drive}'}} WHERE AssocClass = Win32_LogicalDiskToPartition"))
                    foreach (var disk in Query($"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{partition["DeviceID"]}'}} WHERE AssocClass = Win32_DiskDriveToDiskPartition"))
                        return (disk["SerialNumber"] as string)?.Trim();
                return null;
            }));

        private static string Wmi(string query, string property) =>
            Query(query).Select(o => (o[property] as string)?.Trim()).FirstOrDefault(v => !string.IsNullOrEmpty(v));

        private static ManagementBaseObject[] Query(string query)
        {
            using (var searcher = new ManagementObjectSearcher(query))
                return searcher.Get().Cast<ManagementBaseObject>().ToArray();
        }
    }
}
