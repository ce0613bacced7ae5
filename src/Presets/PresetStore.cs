using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BririRo.PC.Presets;

/// <summary>
/// Holds the preset list on disk and an in-memory copy; methods return an error message or null on
/// success.
/// </summary>
public sealed class PresetStore
{
    public string FilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "BririRo", "presets.json");

    /// <summary>Empty until a saved list is loaded.</summary>
    public IReadOnlyList<Preset> Presets { get; private set; } = new List<Preset>();

    /// <summary>
    /// Fingerprint of the list: the same for the same list across restarts and different after any
    /// change, so the card's PVER answer tells whether its copy is current.
    /// </summary>
    public uint Version { get; private set; }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    public PresetStore() => Set(new List<Preset>());

    public Preset? Find(string id) => Presets.FirstOrDefault(p => p.Id == id);

    /// <summary>Loads the saved list, keeping the empty list when there is none yet.</summary>
    public string? Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            // A file holding JSON null gives an empty list.
            Set(JsonSerializer.Deserialize<List<Preset>>(File.ReadAllText(FilePath)) ?? new());
            return null;
        }
        catch (Exception e)
        {
            return e.Message;
        }
    }

    public string? Save(List<Preset> presets)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(presets, Json));
            // Keeps copies so later edits to the caller's presets do not change this list.
            Set(presets.Select(p => p.Clone()).ToList());
            return null;
        }
        catch (Exception e)
        {
            return e.Message;
        }
    }

    private void Set(List<Preset> presets)
    {
        Presets = presets;
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(presets)));
        Version = BitConverter.ToUInt32(hash, 0);
    }
}
