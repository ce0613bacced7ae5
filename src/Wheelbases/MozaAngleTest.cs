/*
 * Proves that a set command reaches the wheelbase by writing a different rotation angle, reading
 * it back, and then restoring the original pair. After the shared start-up check succeeds, it
 * reads the current (limit, game angle) pair and refuses to write if that read fails. Otherwise it
 * writes the target to both values, waits, verifies the result and pauses 8 s for a manual check.
 * The finally block restores the originals only if the write call returned, and the restore is
 * read back before the SDK session is released.
 */
namespace BririRo.PC.Wheelbases;

/// <summary>
/// Dönüş açısını geçici olarak değiştirip okuyarak doğrular, sonra eski
/// değere geri alır: bir set komutunun Base'e ulaştığını kanıtlar.
/// </summary>
public static class MozaAngleTest
{
    public const string Argument = "--moza-angle-test";

    private const int MinAngle = 90;
    private const int MaxAngle = 2000;

    public static async Task RunAsync(MozaSdk sdk, Action<string> emit)
    {
        emit("AÇI YAZMA TESTİ: yalnızca dönüş açısı değişecek. Direksiyon ortada olmalı, elin üstünde olmamalı.");
        if (!await MozaTestRunner.StartAsync(sdk, emit)) return;

        var origin = ReadAngle(sdk, emit);
        // A null read, a value that is not a Tuple<int,int>, or a limit under MinAngle all end the
        // test here, before anything is written.
        if (origin?.limit is not int origLimit || origLimit < MinAngle)
        {
            emit("Mevcut açı okunamadı veya geçersiz: test iptal, hiçbir şey yazılmadı.");
            return;
        }
        int origGame = origin.Value.gameAngle;

        // The target always differs from the original, so the read-back can tell old from new. An
        // original of 900 becomes 1080, and any other value becomes 900.
        int target = origLimit == 900 ? 1080 : 900;
        bool written = false;
        try
        {
            emit($"-> setMotorLimitAngle({target}, {target}) yazılıyor (eski değer {origLimit}/{origGame})");
            var result = sdk.Invoke("setMotorLimitAngle", target, target);
            // This is set only after Invoke returns. If Invoke itself throws, the finally block
            // skips the restore.
            written = true;
            emit("   sonuç: " + result.error);

            // Base'e yeni değeri uygulaması için zaman tanı.
            await Task.Delay(3000);
            var now = ReadAngle(sdk, emit);
            // Both the limit and the game angle must equal the target. A null read counts as a
            // mismatch.
            emit(now is (var l, var g) && l == target && g == target
                ? $"   DOĞRULANDI: Base şimdi {target}°. Pit House'ta da {target}° görünmeli."
                : $"   UYUŞMADI: beklenen {target}/{target}, okunan {MozaSdk.Format(now)}");

            emit("   8 sn sonra eski değere dönülecek. Pit House'a bak.");
            await Task.Delay(8000);
        }
        finally
        {
            if (written)
            {
                // The original limit and game angle are restored separately, because the write
                // used the target for both.
                emit($"-> Geri alınıyor: setMotorLimitAngle({origLimit}, {origGame})");
                var restore = sdk.Invoke("setMotorLimitAngle", origLimit, origGame);
                emit("   sonuç: " + restore.error);
            }
        }

        await Task.Delay(3000);
        var back = ReadAngle(sdk, emit);
        emit(back is (var l2, var g2) && l2 == origLimit && g2 == origGame
            ? $"GERİ ALINDI: Base yine {origLimit}/{origGame}. Test bitti."
            : $"DİKKAT: geri alma doğrulanamadı, okunan {MozaSdk.Format(back)}. Pit House'tan açıyı {origLimit} yap.");

        emit("-> removeMozaSDK çağrılıyor");
        // Ends the SDK session. The process-level using later calls Dispose again, which does
        // nothing because the installed flag is already cleared.
        sdk.Dispose();
    }

    /// <summary>
    /// Returns the pair only when getMotorLimitAngle returns a Tuple&lt;int,int&gt;; any other
    /// return value gives null. The raw value and error code are always logged.
    /// </summary>
    private static (int limit, int gameAngle)? ReadAngle(MozaSdk sdk, Action<string> emit)
    {
        var (value, code) = sdk.Invoke("getMotorLimitAngle");
        emit($"   getMotorLimitAngle = {MozaSdk.Format(value)} [{code}]");
        return value is Tuple<int, int> t ? (t.Item1, t.Item2) : null;
    }
}
