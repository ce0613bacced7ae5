namespace BririRo.PC.Wheelbases;

/// <summary>Outcome of writing a preset to a wheelbase; Message is shown to the user.</summary>
public sealed record WheelbaseResult(bool Ok, string Message);

/// <summary>Values read back from a wheelbase; a null value could not be read.</summary>
public sealed record WheelbaseReading(bool Ok, string Message, int? FfbPercent = null, int? RotationDeg = null,
    int? DamperPercent = null, int? FrictionPercent = null);
