using System.Management;

namespace VHDBuilder
{
    /// <summary>
    /// Hardware identifiers that make up the machine ID. A WMI failure is left to reach
    /// GetMachineId, which then falls back to the machine name.
    /// </summary>
    public partial class LicenseManager
    {
        private static string GetCpuId() => ReadFirstWmiValue("Win32_Processor", "ProcessorId");

        private static string GetDiskId() => ReadFirstWmiValue("Win32_DiskDrive", "SerialNumber");

        private static string GetMotherboardId() => ReadFirstWmiValue("Win32_BaseBoard", "SerialNumber");

        // The property of the first object of the class; empty text when there is none
        private static string ReadFirstWmiValue(string wmiClass, string property)
        {
            using (var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {wmiClass}"))
            {
                foreach (ManagementBaseObject item in searcher.Get())
                {
                    return item[property]?.ToString().Trim() ?? "";
                }
            }
            return "";
        }
    }
}
