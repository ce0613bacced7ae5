using System.Diagnostics;
using BririRo.PC.Dashboards;
using BririRo.PC.Devices;
using BririRo.PC.Lighting;
using BririRo.PC.Presets;
using BririRo.PC.Telemetry;

namespace BririRo.PC.Tests;

/// <summary>The card session as the program joins it, against the card stand-in over a pty.</summary>
[Collection("user folders")]
public class CardTests
{
    /// <summary>
    /// Commas become spaces on the card, so this preset goes out as "GT3  Monza" with "FFB %70
    /// 540°  damper %20".
    /// </summary>
    public CardTests() => Assert.Null(new PresetStore().Save(new()
    {
        new() { Id = "gt3", Name = "GT3, Monza", FfbPercent = 70, RotationDeg = 540, DamperPercent = 20 },
        new() { Id = "drift", Name = "Drift", FfbPercent = 50 },
    }));

    [Fact]
    public async Task ConnectsSyncsStreamsSkipsAnUnchangedListAndSearchesAgainAfterUnplugging()
    {
        using var card = new Card();
        using (var s = new Session())
        {
            await TestEnv.WaitFor(s.Log, "DriveHub 3.5 bulundu: COM7  tip=DASH  fw=1.2.0  protokol=1  seri=BR000001");
            await TestEnv.WaitFor(card.Received, "< D,spd=");
            await TestEnv.WaitFor(card.Received, "< PING");
            var expected = new List<string>
            {
                "PVER", $"PCLR,{s.Presets.Version}", "PADD,gt3,GT3  Monza,FFB %70  540°  damper %20",
                "PADD,drift,Drift,FFB %50", "PEND", "PACTIVE,-",
            };
            foreach (var (page, layout) in new[] { ("RACE", s.Layouts.Current.Race), ("TRUCK", s.Layouts.Current.Truck) })
            {
                expected.AddRange(DashThemes.All.Select(t => $"LAYOUT,{page},{t.Id},{string.Join(",", layout.Slots[t.Id])}"));
                expected.Add($"THEME,{page},{layout.Theme}");
            }
            expected.Add("LED," + s.Lighting.Current.ToCardLine());
            expected.Add("PAGE,RACE");
            Assert.Equal(expected, card.Commands());
        }

        // The program starts again and finds the card holding the same list.
        using (var s = new Session())
        {
            await TestEnv.WaitFor(s.Log, "Karttaki preset listesi güncel (2 preset).");
            Assert.Single(card.Commands(), c => c.StartsWith("PCLR"));

            card.Dispose();
            await TestEnv.WaitFor(s.Log, "bağlantı: yok");
            await TestEnv.WaitFor(s.Log, "CH340 portu bulunamadı. Kart takılı mı?");
        }
    }

    [Fact]
    public async Task CardEventsAreAnswered()
    {
        using var card = new Card();
        using var s = new Session();
        s.Manager.ActivePresetChanged += id => s.Add("aktif: " + id);
        s.Manager.CardBrightnessChanged += b => s.Add("parlaklık: " + b);
        s.Manager.CardThemeChanged += (truck, theme) => s.Add($"tema: {truck} {theme}");
        await TestEnv.WaitFor(card.Received, "PAGE,RACE");

        card.Send("E,TUNE,ffb=10");
        await TestEnv.WaitFor(card.Received, "TOAST,Önce bir preset uygulayın");
        card.Send("E,PRESET,yok");
        await TestEnv.WaitFor(card.Received, "TOAST,Preset bulunamadı");

        card.Send("E,PRESET,gt3");
        await TestEnv.WaitFor(card.Received, "TOAST,Deneme: GT3  Monza");
        // TUNE carries ffb, angle, damper, friction and the base kind; friction is - because the
        // preset leaves it unset.
        Assert.Equal(new[] { "PACTIVE,gt3", "TUNE,70,540,20,-,DRY", "TOAST,Deneme: GT3  Monza" },
            card.Commands().SkipWhile(c => c != "PACTIVE,gt3"));
        await TestEnv.WaitFor(s.Log, "aktif: gt3");

        // Friction isn't in the preset, so it isn't tuned; the angle is clamped.
        card.Send("E,TUNE,ffb=60,angle=5000,friction=30");
        await TestEnv.WaitFor(card.Received, "TUNE,60,2000,20,-,DRY");
        card.Send("E,TUNESAVE");
        await TestEnv.WaitFor(card.Received, "TOAST,Kaydedildi: GT3  Monza");
        var saved = new PresetStore();
        Assert.Null(saved.Load());
        Assert.Equal("FFB %60, 2000°, damper %20", saved.Find("gt3")!.Describe());
        // The saved list has a new version, so the manager sends the card a fresh PCLR.
        await TestEnv.WaitFor(card.Received, $"PCLR,{saved.Version}");

        foreach (var e in new[] { "E,BRIGHT,300", "E,THEME,TRUCK,gt", "E,ENC,1", "E,PAGE,TRUCK", "LOG,merhaba" }) card.Send(e);
        // Brightness 300 comes back as 255, and card LOG lines are logged with a [kart] prefix.
        foreach (var l in new[] { "parlaklık: 255", "tema: True gt", "[kart] encoder: +1", "[kart] sayfa dokunarak değiştirildi: kamyon", "[kart] merhaba" })
            await TestEnv.WaitFor(s.Log, l);
    }

    [Fact]
    public async Task PcSideCallsReachTheCardOnlyWhenConnected()
    {
        using var s = new Session();
        Assert.False(await s.Manager.TestLedZoneAsync("T"));
        Assert.Equal(new CommandResult(false, "NOT_CONNECTED"), await s.Manager.CommandAsync("PING"));

        using var card = new Card();
        await TestEnv.WaitFor(card.Received, "PAGE,RACE");
        Assert.True(await s.Manager.TestLedZoneAsync("T"));
        Assert.Equal(new CommandResult(false, "UNKNOWN"), await s.Manager.CommandAsync("HELLO"));
        Assert.True((await s.Manager.ApplyPresetAsync("drift")).Ok);
        Assert.Contains("PACTIVE,drift", card.Commands());

        s.Manager.RequestLightingSync();
        s.Manager.RequestLayoutSync();
        s.Manager.Source = new TruckSource();
        await TestEnv.WaitFor(card.Received, "PAGE,TRUCK");
        await TestEnv.WaitFor(card.Received, "< D,spd=80");
        // The first sync sent one LED and two THEME lines; the requested resyncs send them again.
        await TestEnv.WaitFor(card.Received, ",LED,", 2);
        await TestEnv.WaitFor(card.Received, ",THEME,", 4);
    }

    [Fact]
    public async Task ProgramWithMozaAppliesAPresetChosenOnTheCardAndReadsItBack()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        using var card = new Card("COM8", dir);
        var output = new List<string>();
        using var app = TestEnv.Start("--moza --fake", output, dir);
        await TestEnv.WaitFor(output, "güncelleme anahtarı yok");
        await TestEnv.WaitFor(output, "DriveHub 3.5 bulundu: COM8");

        card.Send("E,PRESET,gt3");
        await TestEnv.WaitFor(card.Received, "TOAST,Uygulandı: GT3  Monza", seconds: 60);
        await TestEnv.WaitFor(output, "Doğrulandı: açı 540, FFB 70. Yazıldı (Pit House'tan bakılabilir): damper 20.");

        // An empty line ends the program's wait for Enter; it must then exit with 0 within 15 s.
        app.StandardInput.WriteLine();
        Assert.True(app.WaitForExit(15000));
        Assert.Equal(0, app.ExitCode);
    }

    /// <summary>The program's session: its stores, the fake race and the dry-run wheelbase.</summary>
    private sealed class Session : IDisposable
    {
        public readonly List<string> Log = new();
        public readonly PresetStore Presets = new();
        public readonly LayoutStore Layouts = new();
        public readonly LightingStore Lighting = new();
        public readonly DeviceManager Manager;

        public Session()
        {
            // The ?? chain stops at the first load error, so this passes only when all three
            // stores load.
            Assert.Null(Presets.Load() ?? Layouts.Load() ?? Lighting.Load());
            Manager = new DeviceManager { PresetStore = Presets, Layouts = Layouts, Lighting = Lighting, Source = new FakeTelemetrySource() };
            Manager.Log += Add;
            Manager.ConnectionChanged += info => Add("bağlantı: " + (info?.Port ?? "yok"));
            Manager.Start();
        }

        public void Add(string line) { lock (Log) Log.Add(line); }
        public void Dispose() => Manager.Dispose();
    }

    /// <summary>The card stand-in, plugged in as a COM link of a folder until disposed.</summary>
    private sealed class Card : IDisposable
    {
        public readonly List<string> Received = new();
        private readonly Process _process;

        public Card(string port = "COM7", string? dir = null)
        {
            dir ??= Environment.CurrentDirectory;
            _process = TestEnv.Start(port, Received, dir, Path.Combine(AppContext.BaseDirectory, "DriveHub"));
            // Waits up to 200 × 50 ms = 10 s for the link, then goes on either way.
            for (var i = 0; i < 200 && !File.Exists(Path.Combine(dir, port)); i++) Thread.Sleep(50);
        }

        public List<string> Commands()
        {
            // A received "< C,7,PVER" splits into "< C", "7" and "PVER", and only the command is
            // kept.
            lock (Received)
                return Received.Where(l => l.StartsWith("< C,")).Select(l => l.Split(',', 3)[2]).ToList();
        }

        public void Send(string line) => _process.StandardInput.WriteLine(line);

        public void Dispose() => _process.StandardInput.Close(); // unplugs it; the process ends on its own
    }

    /// <summary>
    /// A source on the TRUCK page whose every frame reports a speed of 80.
    /// </summary>
    private sealed class TruckSource : ITelemetrySource
    {
        public string Name => "Kamyon";
        public string Page => "TRUCK";
        public TelemetryFrame Poll() => new() { Speed = 80 };
        public void Dispose() { }
    }
}
