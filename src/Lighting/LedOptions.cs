namespace BririRo.PC.Lighting;

/// <summary>One LED group in the chain, in wiring order from the card's LED0.</summary>
public sealed class ChainItem
{
    /// <summary>Zone id, one of <see cref="LedOptions.Zones"/>.</summary>
    public string Zone { get; set; } = "";
    public int Count { get; set; }
    /// <summary>True when the group is wired in the opposite direction.</summary>
    public bool Reversed { get; set; }
}

public sealed record LedChoice(string Id, string Name);
public sealed record LedPin(int Pin);

/// <summary>The values the card accepts in the lighting plan.</summary>
public static class LedOptions
{
    public static readonly LedPin[] Pins = { new(13) };

    public static readonly LedChoice[] Zones =
    {
        new("T", "Üst"), new("R", "Sağ"), new("B", "Alt"), new("L", "Sol"),
    };

    public static readonly LedChoice[] IdleModes = { new("breath", "Nefes") };

    public static readonly LedChoice[] Roles =
    {
        new("rpm", "Devir ışıkları"), new("blinkL", "Sol sinyal"), new("blinkR", "Sağ sinyal"),
        new("status", "Durum"), new("idle", "Boşta efekti"),
    };
}
