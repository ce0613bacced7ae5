namespace BririRo.PC.Wheelbases;

/// <summary>
/// Moza SDK'sinin Base ile çalışıp çalışmadığını SALT OKUMA ile doğrular.
/// Hiçbir <c>set*</c> metodu çağrılmaz; Base'in ayarlarına dokunulmaz.
/// </summary>
public static class MozaReadOnlyProbe
{
    public const string Argument = "--moza-probe";

    /// <summary>
    /// Only get* names appear here; adding a set* method would break this class's no-write promise.
    /// </summary>
    private static readonly string[] Getters =
    {
        "getMotorLimitAngle", "getMotorFfbStrength", "getMotorNaturalDamper",
        "getMotorNaturalFriction", "getMotorSpringStrength", "getMotorNaturalInertia",
        "getMotorPeakTorque", "getMotorRoadSensitivity", "getMotorLimitWheelSpeed",
        "getMotorSpeedDamping", "getMotorSpeedDampingStartPoint",
        "getMotorNaturalInertiaRatio", "getMotorHandsOffProtection", "getMotorFfbReverse",
    };

    public static async Task RunAsync(MozaSdk sdk, Action<string> emit)
    {
        // If startup fails the SDK stays installed and is removed by the runner's using block.
        if (!await MozaTestRunner.StartAsync(sdk, emit)) return;

        // Salt-okuma ayarları sırayla okunur.
        foreach (var getter in Getters)
            MozaTestRunner.Read(sdk, emit, getter);

        emit("-> removeMozaSDK çağrılıyor");
        // Disposed explicitly before the final message, so the log shows removal happening before
        // "nothing was written".
        sdk.Dispose();
        emit("Okuma bitti. Base'e hiçbir şey yazılmadı.");
    }
}
