using BririRo.PC.Presets;

namespace BririRo.PC.Wheelbases;

/// <summary>Trial wheelbase: writes nothing and only reports what it would have written.</summary>
public sealed class DryRunWheelbase : IWheelbase
{
    public string Name => "Deneme (Base'e yazmaz)";
    public bool IsDryRun => true;

    public Task<WheelbaseResult> ApplyAsync(Preset preset) =>
        Task.FromResult(new WheelbaseResult(true, $"Deneme: \"{preset.Name}\" yazılırdı: {preset.Describe()}"));

    /// <summary>There is no base to read.</summary>
    public Task<WheelbaseReading?> ReadAsync() => Task.FromResult<WheelbaseReading?>(null);
}
