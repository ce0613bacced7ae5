// The racing-display themes and the dashboard cards the user can put into each
// slot of a theme.
//
// The order of the theme list matters: the truck theme stays last. Never
// reorder this array casually.
//
// What the user chooses — which card goes in each slot — is stored here as a
// field key (a short string). All UI text lives here too, nowhere in the
// client code.

using System.Text.Json.Serialization;

namespace BririRo.PC.Dashboards;

/// <summary>One dashboard card kind the user can place in a theme slot.</summary>
public sealed record DashField(string Key, string Name, string Caption);

/// <summary>
/// Every card kind. "none" draws nothing. Game-specific cards (speed limit,
/// cruise, range, navigation) only show anything in a game that actually has
/// the data.
/// </summary>
public static class DashFields
{
    /// <summary>
    /// Keys are what gets saved to JSON; renaming one turns saved choices for it into "none" on the
    /// next Normalize.
    /// </summary>
    public static readonly DashField[] All =
    {
        new("none",    "Boş",                 ""),
        new("speed",   "Hız",                 "HIZ"),
        new("gear",    "Vites",               "VİTES"),
        new("rpm",     "Devir",               "DEVİR"),
        new("fuel",    "Yakıt",               "YAKIT"),
        new("lap",     "Tur süresi",          "TUR"),
        new("best",    "En iyi tur",          "EN İYİ"),
        new("last",    "Son tur",             "SON TUR"),
        new("pos",     "Sıra",                "SIRA"),
        new("lapnum",  "Tur sayısı",          "TUR SAYISI"),
        new("spdlim",  "Hız sınırı",          "HIZ SINIRI"),
        new("cruise",  "Hız sabitleyici",     "HIZ SABİTLEYİCİ"),
        new("range",   "Menzil",              "MENZİL"),
        new("nav",     "Hedefe mesafe",       "HEDEF"),
        new("clock",   "Saat",                "SAAT"),
    };

    /// <summary>True when the key names a known card (or "none").</summary>
    public static bool IsKnown(string key) => All.Any(f => f.Key == key);
}

/// <summary>One dashboard design. SlotNames are the button labels.</summary>
public sealed record DashTheme(
    string Id,
    string Name,
    string Description,
    string[] SlotNames,
    string[] RaceDefaults,
    string[] TruckDefaults)
{
    /// <summary>Thumbnail image for the theme.</summary>
    [JsonIgnore]
    public string Preview => "pack://application:,,,/Assets/themes/" + Id + ".png";

    /// <summary>Field keys for a fresh page of this theme.</summary>
    public string[] Defaults(bool truck) => truck ? TruckDefaults : RaceDefaults;
}

/// <summary>
/// The themes BririRo offers, in order, each with its slot labels and the
/// default cards for race and truck pages.
/// </summary>
public static class DashThemes
{
    /// <summary>
    /// Returns null for an unknown id, which Normalize uses to fall back to the game's default
    /// theme.
    /// </summary>
    public static DashTheme? Find(string id) => All.FirstOrDefault(t => t.Id == id);

    /// <summary>
    /// Each theme's RaceDefaults and TruckDefaults must be at least as long as SlotNames, or
    /// Normalize indexes past them when padding.
    /// </summary>
    public static readonly DashTheme[] All =
    {
        new("digital", "Dijital",
            "Bölmeli devir ışıkları, parıltılı vites kutusu, büyük hız ve altta üç bilgi kartı.",
            new[] { "Sol üst", "Sağ üst", "Alt kart 1", "Alt kart 2", "Alt kart 3" },
            new[] { "pos", "rpm", "fuel", "lap", "best" },
            new[] { "spdlim", "cruise", "fuel", "range", "nav" }),

        new("analog", "Analog",
            "İbreli devir ve hız saatleri; vites devir saatinin içinde. Altta üç bilgi kartı.",
            new[] { "Alt kart 1", "Alt kart 2", "Alt kart 3" },
            new[] { "fuel", "lap", "best" },
            new[] { "fuel", "range", "nav" }),

        new("gt", "GT",
            "Yarış direksiyonu tarzı: vites ışıkları, ortada büyük vites, iki yanda kartlar, yakıt çubuğu.",
            new[] { "Sol büyük kart (üst)", "Sol büyük kart (alt)", "Sağ kart 1", "Sağ kart 2", "Sağ kart 3", "Sağ alt kart" },
            new[] { "speed", "rpm", "lap", "best", "last", "pos" },
            new[] { "speed", "rpm", "spdlim", "cruise", "range", "nav" }),

        new("minimal", "Minimal",
            "Sade ve okunaklı: kocaman hız, köşede vites, ince devir çizgisi.",
            new[] { "Sol üst", "Sol alt", "Sağ alt" },
            new[] { "pos", "fuel", "best" },
            new[] { "spdlim", "fuel", "nav" }),

        new("arc", "Sport Arc",
            "Ekranın üstünü saran kavisli devir göstergesi, ortada vites ve hız.",
            new[] { "Alt kart 1", "Alt kart 2", "Alt kart 3" },
            new[] { "fuel", "lap", "best" },
            new[] { "fuel", "range", "nav" }),

        // The classic truck cabin theme for ETS2 / ATS. Kept last.
        new("truck", "Kamyon Klasik",
            "İki ibreli saat, hız sınırı tabelası, hız sabitleyici, sinyaller ve " +
            "yakıt çubuğu. ETS2 / ATS için.",
            new[] { "Yakıt kartı alt satır", "Sağ alt kart" },
            new[] { "range", "nav" },
            new[] { "range", "nav" }),
    };
}

/// <summary>Which card fills each slot of one theme — field keys, in theme slot order.</summary>
public sealed class PageLayout
{
    /// <summary>Active theme id.</summary>
    public string Theme { get; set; } = "digital";

    /// <summary>Card key per theme id; each theme keeps its own choices.</summary>
    public Dictionary<string, List<string>> Slots { get; set; } = new();

    /// <summary>Deep copy, for local edits that may be cancelled.</summary>
    public PageLayout Clone() => new()
    {
        Theme = Theme,
        Slots = Slots.ToDictionary(kv => kv.Key, kv => kv.Value.ToList()),
    };

    /// <summary>Make every theme listed, default-filled, with only known keys and
    /// at most its slot count. Unknown theme ids map onto the game default.</summary>
    public void Normalize(bool truck)
    {
        // JSON with "Slots": null leaves this null despite the initializer.
        Slots ??= new Dictionary<string, List<string>>();
        if (DashThemes.Find(Theme) == null)
            Theme = truck ? "truck" : "digital";
        foreach (var t in DashThemes.All)
        {
            var defaults = t.Defaults(truck);
            // A missing theme or a null list gets that game's defaults; a present but short list
            // keeps the user's keys and is padded below.
            if (!Slots.TryGetValue(t.Id, out var keys) || keys == null)
                keys = defaults.ToList();
            // Extra keys beyond the slot count are dropped and unknown keys become "none", e.g.
            // ["fuel","bogus","lap","x"] on the 3-slot analog theme gives ["fuel","none","lap"].
            keys = keys.Take(t.SlotNames.Length)
                       .Select(k => DashFields.IsKnown(k) ? k : "none").ToList();
            // Pads from the default at the same slot position, e.g. ["pos"] on digital race
            // becomes ["pos","rpm","fuel","lap","best"].
            while (keys.Count < t.SlotNames.Length)
                keys.Add(defaults[keys.Count]);
            // Every theme is rewritten, so after Normalize the dictionary has an entry for each
            // theme, whichever is active.
            Slots[t.Id] = keys;
        }
    }
}

/// <summary>The whole dashboard design: one page per game type.</summary>
public sealed class DashLayouts
{
    public PageLayout Race { get; set; } = new() { Theme = "digital" };
    public PageLayout Truck { get; set; } = new() { Theme = "truck" };

    public DashLayouts Clone() => new() { Race = Race.Clone(), Truck = Truck.Clone() };

    public void Normalize()
    {
        // Deserialized JSON can set either page to null; the race page falls back to digital and
        // the truck page to truck.
        Race ??= new PageLayout { Theme = "digital" };
        Truck ??= new PageLayout { Theme = "truck" };
        Race.Normalize(false);
        Truck.Normalize(true);
    }

    public PageLayout Page(bool truck) => truck ? Truck : Race;
}

/// <summary>
/// Persists the dashboard design with an embedded default: the AppData copy
/// is a convenience, never a requirement — an unreadable file can never leave
/// the screen unset.
/// </summary>
public sealed class LayoutStore
{
    public string FilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "BririRo", "dash_themes.json");

    /// <summary>
    /// Starts from normalized defaults so Current is always usable even if Load is never called or
    /// fails.
    /// </summary>
    public DashLayouts Current { get; private set; } = Defaults();

    private static DashLayouts Defaults()
    {
        var d = new DashLayouts();
        d.Normalize();
        return d;
    }

    private static readonly System.Text.Json.JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
    };

    /// <summary>
    /// Returns null on success or when no file exists, otherwise the error message; on failure
    /// Current keeps its previous value.
    /// </summary>
    public string? Load()
    {
        try
        {
            if (!File.Exists(FilePath))
                return null;
            var layouts = System.Text.Json.JsonSerializer
                .Deserialize<DashLayouts>(File.ReadAllText(FilePath)) ?? new();
            layouts.Normalize();
            Current = layouts;
            return null;
        }
        catch (Exception e)
        {
            return e.Message;
        }
    }

    public string? Save(DashLayouts layouts)
    {
        try
        {
            // Normalizes the caller's object in place before writing, so the file always holds a
            // complete layout.
            layouts.Normalize();
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath,
                System.Text.Json.JsonSerializer.Serialize(layouts, Json));
            // Stores a copy so later edits to the caller's object do not change Current without a
            // Save.
            Current = layouts.Clone();
            return null;
        }
        catch (Exception e)
        {
            return e.Message;
        }
    }
}
