/*
 * Wheelbase contract: apply a preset asynchronously, read back a reading that may be null, and
 * flag dry runs.
 */
using BririRo.PC.Presets;

namespace BririRo.PC.Wheelbases;

/// <summary>A wheelbase BririRo can configure.</summary>
public interface IWheelbase
{
    string Name { get; }
    bool IsDryRun { get; }
    Task<WheelbaseResult> ApplyAsync(Preset preset);
    Task<WheelbaseReading?> ReadAsync();
}
