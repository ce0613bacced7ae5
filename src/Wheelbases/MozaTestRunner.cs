/*
 * Runs one command-line test mode, sends every message to both the console and a fresh log file,
 * and provides shared start-up and read helpers. RunProcessAsync builds the emit sink, creates one
 * SDK wrapper that is disposed at the end, and runs the matching test. A test that completes
 * returns 0, and any exception that escapes returns 2. StartAsync loads the SDK, installs it and
 * polls until the wheelbase reports a nonzero peak torque. Each test calls StartAsync first and
 * stops without writing if it returns false.
 */
using System.IO;
using System.Threading;

namespace BririRo.PC.Wheelbases;

/// <summary>
/// Moza testlerinin ortak çalıştırıcısı.
/// </summary>
public static class MozaTestRunner
{
    public const string LogFileName = "moza_probe.log";

    public static bool IsTestArgument(string? arg) =>
        arg == MozaReadOnlyProbe.Argument
        || arg == MozaAngleTest.Argument
        || arg == MozaWriteTest.ResistArgument
        || arg == MozaWriteTest.FfbArgument;

    /// <summary>
    /// <c>--moza-probe</c>, <c>--moza-angle-test</c>, <c>--moza-resist-test</c>
    /// veya <c>--moza-ffb-test</c> modunda çalışır: tüm çıktı konsola ve
    /// moza_probe.log'a akar. Başarıda 0, hatada 2 döner.
    /// </summary>
    public static async Task<int> RunProcessAsync(string kind)
    {
        var logPath = AppPaths.Log(LogFileName);
        // With append set to false, each run overwrites the previous log. AutoFlush writes every
        // line out as soon as it is emitted.
        using var file = new StreamWriter(logPath, append: false) { AutoFlush = true };
        TextWriter stdout = Console.Out;

        // The file gets timestamped lines and the console gets plain ones. Each sink's exceptions
        // are swallowed, so one failing sink does not stop the other or the test.
        void emit(string line)
        {
            var stamped = $"{DateTime.Now:HH:mm:ss.fff}  {line}";
            try { file.WriteLine(stamped); } catch { }
            try { stdout.WriteLine(line); stdout.Flush(); } catch { }
        }

        emit($"Test: {kind}  ({(Environment.Is64BitProcess ? "64" : "32")} bit, {Thread.CurrentThread.GetApartmentState()}, .NET {Environment.Version})");

        using var sdk = new MozaSdk();
        try
        {
            if (kind == MozaAngleTest.Argument)
                await MozaAngleTest.RunAsync(sdk, emit);
            else if (kind == MozaWriteTest.ResistArgument || kind == MozaWriteTest.FfbArgument)
                await MozaWriteTest.RunAsync(sdk, emit, kind);
            else
                await MozaReadOnlyProbe.RunAsync(sdk, emit);
            // This also returns 0 when a test stopped early, for example because StartAsync
            // failed. Only an escaped exception gives 2.
            return 0;
        }
        catch (Exception ex)
        {
            emit("HATA: " + ex.GetType().Name + ": " + ex.Message);
            return 2;
        }
    }

    /// <summary>
    /// SDK'yi yükleyip kurar ve Base'ten gerçek veri (sıfırdan farklı tepe
    /// tork) gelmesini en fazla 20 sn bekler.
    /// </summary>
    public static async Task<bool> StartAsync(MozaSdk sdk, Action<string> emit)
    {
        emit("-> SDK DLL'i yükleniyor");
        if (!sdk.Load())
        {
            emit("Moza SDK yüklenemedi: " + sdk.LoadError);
            return false;
        }

        emit("-> installMozaSDK çağrılıyor");
        sdk.Install();

        emit("-> Base verisi bekleniyor (en fazla 20 sn)");
        // Polls up to 20 times, one second apart. An exception from Invoke is not caught here and
        // goes to the caller.
        for (int second = 1; second <= 20; second++)
        {
            var (value, code) = sdk.Invoke("getMotorPeakTorque");
            // A non-int result or a peak torque of zero both count as "no real data yet".
            if (value is int peak && peak != 0)
            {
                emit($"   Hazır ({second} sn). getMotorPeakTorque = {peak} [{code}]");
                return true;
            }
            await Task.Delay(1000);
        }

        emit("   20 sn içinde gerçek veri gelmedi: SDK Base'e/Pit House'a bağlanamadı. Pit House açık mı, Base bağlı mı?");
        return false;
    }

    public static string Read(MozaSdk sdk, Action<string> emit, string name, params object[] inputs)
    {
        emit($"-> {name}");
        try
        {
            var (value, code) = sdk.Invoke(name, inputs);
            emit($"   {name} = {MozaSdk.Format(value)}   [{(code == "" ? "?" : code)}]");
            // Returns the error-code text, or an empty string when there is none. If Invoke
            // throws, the exception is logged and "EXCEPTION" is returned instead of rethrowing.
            return code;
        }
        catch (Exception ex)
        {
            emit($"   {name}: {ex.GetType().Name}: {ex.Message}");
            return "EXCEPTION";
        }
    }
}
