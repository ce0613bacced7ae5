/*
 * Keeps the current lighting plan in memory and saves it as indented JSON under the user's
 * application data folder. Current starts as a normalized default. Load replaces it only when the
 * file exists and parses, and Save normalizes, writes, then keeps a copy. Both return null on
 * success and the exception message on failure instead of throwing.
 */
using System.IO;
using System.Text.Json;

namespace BririRo.PC.Lighting;

public sealed class LightingStore
{
    public string FilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "BririRo", "lighting.json");

    public LightingConfig Current { get; private set; } = Default();

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private static LightingConfig Default()
    {
        var c = new LightingConfig();
        c.Normalize();
        return c;
    }

    /// <summary>Loads the saved plan, keeping the default when there is none yet.</summary>
    public string? Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            // A JSON literal null falls back to a new config. Normalizing before assigning keeps
            // out-of-range values out of Current.
            var c = JsonSerializer.Deserialize<LightingConfig>(File.ReadAllText(FilePath)) ?? new LightingConfig();
            c.Normalize();
            Current = c;
            return null;
        }
        catch (Exception e)
        {
            // On failure Current keeps its previous value.
            return e.Message;
        }
    }

    public string? Save(LightingConfig config)
    {
        try
        {
            // Normalize also changes the caller's object.
            config.Normalize();
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(config, Json));
            // The copy is taken only after a successful write, so later edits to the caller's
            // instance do not reach Current.
            Current = config.Clone();
            return null;
        }
        catch (Exception e)
        {
            return e.Message;
        }
    }
}
