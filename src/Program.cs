/*
 * Starts in one of three ways chosen from the arguments: the Moza agent and the Moza test modes
 * return their own exit codes at once, and any other start runs the card session. The session
 * loads the three stores, hands them to a DeviceManager with a telemetry source and an optional
 * Moza base, and prints the manager's events. It then checks for an update, starts the manager and
 * blocks on standard input; on return both the manager and the base are disposed.
 */
using BririRo.PC.Dashboards;
using BririRo.PC.Devices;
using BririRo.PC.Lighting;
using BririRo.PC.Presets;
using BririRo.PC.Telemetry;
using BririRo.PC.Telemetry.Games;
using BririRo.PC.Updates;
using BririRo.PC.Wheelbases;

namespace BririRo.PC;

/// <summary>
/// The start: <c>--moza-agent</c> and the Moza test modes run alone; otherwise the card session runs
/// with the saved presets, layouts and lighting until Enter is pressed.
/// </summary>
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        // With no arguments mode is null and matches neither early exit.
        var mode = args.FirstOrDefault();
        // The agent's stdout carries only its protocol, so nothing else is printed in that mode.
        if (mode == MozaAgent.Argument) return await MozaAgent.RunProcessAsync();
        if (MozaTestRunner.IsTestArgument(mode)) return await MozaTestRunner.RunProcessAsync(mode!);

        var presets = new PresetStore();
        var layouts = new LayoutStore();
        var lighting = new LightingStore();
        // A store that fails to load is reported, and the session still runs with whatever that
        // store holds.
        foreach (var (file, error) in new[] { (presets.FilePath, presets.Load()), (layouts.FilePath, layouts.Load()), (lighting.FilePath, lighting.Load()) })
            if (error != null) Console.WriteLine($"{file} okunamadı: {error}");

        using var moza = args.Contains("--moza") ? new MozaWheelbase() : null;
        // Declared after moza, so the manager is disposed first and stops using the base before
        // the base itself is disposed.
        using var manager = new DeviceManager { PresetStore = presets, Layouts = layouts, Lighting = lighting };
        manager.Source = args.Contains("--fake") ? new FakeTelemetrySource() : new AssettoCorsaSource();
        if (moza != null)
        {
            moza.Log += Console.WriteLine;
            manager.Wheelbase = moza;
        }

        manager.Log += Console.WriteLine;
        manager.ConnectionChanged += info => Console.WriteLine(info == null ? "Kart bağlantısı yok." : $"Kart bağlı: {ProductNames.For(info)} ({info.Port})");
        manager.ActivePresetChanged += id => Console.WriteLine("Aktif preset: " + id);
        manager.CardBrightnessChanged += b => Console.WriteLine("Kart parlaklığı: " + b);
        manager.CardThemeChanged += (truck, theme) => Console.WriteLine($"Kart teması ({(truck ? "kamyon" : "yarış")}): {theme}");
        manager.LiveValuesChanged += p => Console.WriteLine("Live Tuning: " + p.Describe());
        manager.PresetsEdited += () => Console.WriteLine("Presetler kaydedildi.");

        Console.WriteLine($"{manager.Source.Name} · {manager.Wheelbase.Name} · {presets.Presets.Count} preset");
        UpdateService.CleanupOldDownloads();
        Console.WriteLine((await UpdateService.CheckAsync(null)).Message);

        manager.Start();
        Console.WriteLine("Çıkmak için Enter'a basın.");
        // Returns on Enter or at end of input, which ends the session with exit code 0.
        Console.ReadLine();
        return 0;
    }
}
