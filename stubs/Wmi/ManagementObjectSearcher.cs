// Stand-in for the System.Management (WMI) members PortScanner calls, compiled only off Windows, where
// there is no WMI. Whatever the query, it lists each COM<n> entry of the current folder (such as the
// link the card stand-in in stubs/DriveHub makes) as a CH340 USB serial device.
namespace System.Management;

public sealed class ManagementObjectSearcher : IDisposable
{
    public ManagementObjectSearcher(string queryString) { }

    public IEnumerable<ManagementObject> Get() =>
        Directory.GetFileSystemEntries(".", "COM*")
            .Select(Path.GetFileName)
            .Where(n => n!.Length > 3 && n[3..].All(char.IsAsciiDigit))
            .Select(n => new ManagementObject(new()
            {
                ["Name"] = $"USB-SERIAL CH340 ({n})",
                ["PNPDeviceID"] = $@"USB\VID_1A86&PID_7523\{n}",
            }));

    public void Dispose() { }
}

public sealed class ManagementObject : IDisposable
{
    private readonly Dictionary<string, object?> _properties;

    internal ManagementObject(Dictionary<string, object?> properties) => _properties = properties;

    public object? this[string propertyName] => _properties[propertyName];

    public void Dispose() { }
}
