namespace BririRo.PC.Devices;

/// <summary>Product names shown in the UI regardless of which hardware we talk to.</summary>
public static class ProductNames
{
    /// <summary>What the DASH board calls itself (3.5" units).</summary>
    public const string DriveHub35 = "DriveHub 3.5";

    /// <summary>Pretty name for whatever the device reported.</summary>
    public static string For(DeviceInfo? info) => info?.Type switch
    {
        "DASH" or "DRIVEHUB35" => DriveHub35,
        null => "-",
        var t => t,
    };
}
