/*
 * Lists CH340 serial ports by asking WMI for Plug and Play devices whose name contains "(COM". It
 * keeps those whose device ID holds vendor ID 1A86 and takes the port name from the display name.
 */
using System.Management;
using System.Text.RegularExpressions;

namespace BririRo.PC.Devices;

/// <summary>Finds CH340 serial ports on Windows (USB vendor ID 1A86).</summary>
public static class PortScanner
{
    public const string Ch340Vid = "VID_1A86";
    /// <summary>
    /// Captures the port from a name such as "USB-SERIAL CH340 (COM7)", giving "COM7".
    /// </summary>
    private static readonly Regex ComName = new(@"\((COM\d+)\)", RegexOptions.Compiled);

    public static List<string> FindCh340Ports()
    {
        var ports = new List<string>();
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT Name, PNPDeviceID FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'");
            foreach (ManagementObject obj in searcher.Get())
            {
                using (obj)
                {
                    string pnp = obj["PNPDeviceID"] as string ?? "";
                    string name = obj["Name"] as string ?? "";
                    if (!pnp.Contains(Ch340Vid, StringComparison.OrdinalIgnoreCase))
                        continue;
                    var m = ComName.Match(name);
                    // A port reported twice is added only once, and the order follows WMI
                    // enumeration.
                    if (m.Success && !ports.Contains(m.Groups[1].Value))
                        ports.Add(m.Groups[1].Value);
                }
            }
        }
        catch (Exception)
        {
            // WMI can be unavailable; an empty list is returned then.
        }
        return ports;
    }
}
