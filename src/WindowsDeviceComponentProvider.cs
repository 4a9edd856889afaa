using System.Collections;
using System.Reflection;

namespace EvbeFen.BilingualManager;

/// <summary>
/// Reads the SMBIOS identifiers that DeviceIdentity approves through WMI's scripting API, which
/// Windows and Wine both provide (System.Management needs .NET Framework's native modules, which
/// Wine lacks). A query that fails adds nothing, so DeviceIdentity.Create reports the missing
/// identifiers itself.
/// </summary>
internal sealed class WindowsDeviceComponentProvider : IDeviceComponentProvider
{
    public IReadOnlyDictionary<string, string> GetComponents()
    {
        Dictionary<string, string> components = new(StringComparer.Ordinal);
        AddEach("Win32_ComputerSystemProduct", "UUID", _ => "smbios-system-uuid", components);
        AddEach("Win32_BaseBoard", "SerialNumber", _ => "smbios-baseboard-serial", components);
        AddEach("Win32_Processor", "ProcessorId", index => "smbios-processor-id-" + index, components);
        return components;
    }

    private static void AddEach(string wmiClass, string property, Func<int, string> keyFor, Dictionary<string, string> components)
    {
        try
        {
            object locator = Activator.CreateInstance(Type.GetTypeFromProgID("WbemScripting.SWbemLocator", throwOnError: true)!)!;
            object services = Invoke(locator, "ConnectServer", ".", @"root\cimv2")!;
            object results = Invoke(services, "ExecQuery", $"SELECT {property} FROM {wmiClass}")!;
            int index = 0;
            foreach (object item in (IEnumerable)results)
            {
                if (Invoke(item, property)?.ToString() is { } value)
                {
                    components.TryAdd(keyFor(index++), value);
                }
            }
        }
        catch
        {
            // A failed query leaves its identifiers out.
        }
    }

    private static object? Invoke(object target, string member, params object[] arguments) => target.GetType().InvokeMember(
        member, BindingFlags.InvokeMethod | BindingFlags.GetProperty, null, target, arguments);
}
