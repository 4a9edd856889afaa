using System.Management;

namespace EvbeFen.BilingualManager;

/// <summary>
/// Reads the SMBIOS identifiers that DeviceIdentity approves through WMI; a query that fails adds
/// nothing, so DeviceIdentity.Create reports the missing identifiers itself.
/// </summary>
internal sealed class WindowsDeviceComponentProvider : IDeviceComponentProvider
{
    public IReadOnlyDictionary<string, string> GetComponents()
    {
        Dictionary<string, string> components = new(StringComparer.Ordinal);
        AddEach("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID", _ => "smbios-system-uuid", components);
        AddEach("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber", _ => "smbios-baseboard-serial", components);
        AddEach("SELECT ProcessorId FROM Win32_Processor", "ProcessorId", index => "smbios-processor-id-" + index, components);
        return components;
    }

    private static void AddEach(string query, string property, Func<int, string> keyFor, Dictionary<string, string> components)
    {
        try
        {
            using ManagementObjectSearcher searcher = new(query);
            using ManagementObjectCollection results = searcher.Get();
            int index = 0;
            foreach (ManagementBaseObject item in results)
            {
                using (item)
                {
                    if (item[property]?.ToString() is { } value)
                    {
                        components.TryAdd(keyFor(index++), value);
                    }
                }
            }
        }
        catch
        {
            // A failed query leaves its identifiers out.
        }
    }
}
