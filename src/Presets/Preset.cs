namespace BririRo.PC.Presets;

/// <summary>
/// One wheelbase preset. A null value leaves that setting of the base alone.
/// </summary>
public sealed class Preset
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public int? FfbPercent { get; set; }
    public int? RotationDeg { get; set; }
    public int? DamperPercent { get; set; }
    public int? FrictionPercent { get; set; }
    public int? SpringPercent { get; set; }
    public int? InertiaPercent { get; set; }

    public Preset Clone() => (Preset)MemberwiseClone();

    /// <summary>Short one-line summary of the values that are set, e.g. "FFB %80, 900°, damper %10".</summary>
    public string Describe()
    {
        var parts = new List<string>();
        if (FfbPercent != null) parts.Add($"FFB %{FfbPercent}");
        if (RotationDeg != null) parts.Add($"{RotationDeg}°");
        if (DamperPercent != null) parts.Add($"damper %{DamperPercent}");
        if (FrictionPercent != null) parts.Add($"sürtünme %{FrictionPercent}");
        if (SpringPercent != null) parts.Add($"yay %{SpringPercent}");
        if (InertiaPercent != null) parts.Add($"atalet %{InertiaPercent}");
        return parts.Count > 0 ? string.Join(", ", parts) : "Ayar yok";
    }
}
