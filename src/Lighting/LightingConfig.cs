using System.Text.Json.Serialization;

namespace BririRo.PC.Lighting;

/// <summary>
/// Lighting plan: a chain of LED groups in a fixed order starting at the card's
/// LED0, a global brightness, a global current cap, the idle mode and the
/// per-group display roles.
/// </summary>
public sealed class LightingConfig
{
    /// <summary>Master switch.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>LED data pin.</summary>
    public int Pin { get; set; } = 13;

    /// <summary>
    /// Sum of every group's count in chain order; Normalize keeps it at or below 160.
    /// </summary>
    public int TotalLeds => Chain.Sum(c => c.Count);

    /// <summary>Global brightness applied on top of the effects (0–100%).</summary>
    public int BrightnessPercent { get; set; } = 50;

    /// <summary>Current cap for the whole strip in mA (100–10000).</summary>
    public int MaxCurrentMa { get; set; } = 500;

    /// <summary>Ordered chain starting at LED0, wired in from the card.</summary>
    public List<ChainItem> Chain { get; set; } = new()
    {
        new ChainItem { Zone = "L", Count = 7 },
        new ChainItem { Zone = "T", Count = 18 },
        new ChainItem { Zone = "R", Count = 7 },
        new ChainItem { Zone = "B", Count = 18 },
    };

    /// <summary>Mode shown while idle.</summary>
    public string IdleMode { get; set; } = "breath";

    /// <summary>RRGGBB base colour.</summary>
    public string Color { get; set; } = "E10600";

    /// <summary>Effect speed, 1–100.</summary>
    public int Speed { get; set; } = 50;

    /// <summary>Display role per group zone id (T, R, B, L).</summary>
    public Dictionary<string, string> Roles { get; set; } = new()
    {
        ["T"] = "rpm",
        ["R"] = "blinkR",
        ["B"] = "status",
        ["L"] = "blinkL",
    };

    /// <summary>
    /// Derived, so it stays out of the saved file. At 50 LEDs and 50% brightness: 50 * (30 + 1) =
    /// 1550 mA.
    /// </summary>
    [JsonIgnore]
    public int EstimatedMaxMa => (int)(TotalLeds * (60.0 * BrightnessPercent / 100 + 1.0));

    /// <summary>
    /// Chain items and the role map are copied, so editing the clone never changes this instance.
    /// </summary>
    public LightingConfig Clone() => new()
    {
        Enabled = Enabled,
        Pin = Pin,
        BrightnessPercent = BrightnessPercent,
        MaxCurrentMa = MaxCurrentMa,
        Chain = Chain.Select(i => new ChainItem { Zone = i.Zone, Count = i.Count, Reversed = i.Reversed }).ToList(),
        IdleMode = IdleMode,
        Color = Color,
        Speed = Speed,
        Roles = new Dictionary<string, string>(Roles),
    };

    /// <summary>Clamps every value into the card's accepted range and fills any
    /// missing zone so an old or hand-edited file can never send a bad command.</summary>
    public void Normalize()
    {
        // A pin not in the allowed list falls back to the default rather than being clamped.
        if (!LedOptions.Pins.Any(p => p.Pin == Pin)) Pin = 13;
        BrightnessPercent = Math.Clamp(BrightnessPercent, 0, 100);
        MaxCurrentMa = Math.Clamp(MaxCurrentMa, 100, 10000);
        Speed = Math.Clamp(Speed, 1, 100);
        if (!LedOptions.IdleModes.Any(m => m.Id == IdleMode)) IdleMode = "breath";
        // Needs exactly six hex digits; anything else, including null, resets to the default
        // colour.
        if (Color is not { Length: 6 } || !int.TryParse(Color, System.Globalization.NumberStyles.AllowHexSpecifier, null, out _))
            Color = "E10600";
        Color = Color.ToUpperInvariant();

        // A null chain from JSON becomes empty, so every zone is added below with zero LEDs.
        Chain ??= new();
        var seen = new HashSet<string>();
        // Drops null items, unknown zones and repeats; the first occurrence of a zone wins and
        // keeps its position.
        Chain = Chain.Where(c => c != null && LedOptions.Zones.Any(z => z.Id == c.Zone) && seen.Add(c.Zone)).ToList();
        // Missing zones are appended at the end with zero LEDs, so every zone always appears once.
        foreach (var (id, _) in LedOptions.Zones)
            if (!seen.Contains(id)) Chain.Add(new ChainItem { Zone = id, Count = 0 });
        // Each group is capped at 60. The total is then trimmed from the earliest non-empty group,
        // so four groups of 60 lose 80 from the front.
        foreach (var c in Chain) c.Count = Math.Clamp(c.Count, 0, 60);
        while (TotalLeds > 160) Chain.First(c => c.Count > 0).Count--;

        // Any missing or unknown role becomes "idle", so the four role lookups in ToCardLine
        // always find a key.
        Roles ??= new();
        foreach (var (id, _) in LedOptions.Zones)
            if (!Roles.TryGetValue(id, out var r) || !LedOptions.Roles.Any(x => x.Id == r))
                Roles[id] = "idle";
    }

    /// <summary>The single line the app sends to the firmware.</summary>
    public string ToCardLine()
    {
        // Maps 0–100% onto 0–255 with rounding; 50% gives 128.
        var brightnessByte = (int)Math.Round(BrightnessPercent * 255 / 100.0);
        var chain = string.Join("+", Chain.Select(c => $"{c.Zone}{c.Count}"));
        // One digit per group in chain order, so it lines up with the z= list.
        var rev = string.Concat(Chain.Select(c => c.Reversed ? '1' : '0'));
        return $"on={(Enabled ? 1 : 0)},pin={Pin},br={brightnessByte},ma={MaxCurrentMa},z={chain},rv={rev}," +
               $"idle={IdleMode},col={Color},spd={Speed}," +
               $"rt={Roles["T"]},rr={Roles["R"]},rb={Roles["B"]},rl={Roles["L"]}";
    }
}
