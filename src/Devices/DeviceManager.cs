/*
 * Runs a background loop that finds the card on a serial port, then streams telemetry frames to it
 * at about 30 per second with periodic pings and clock updates, and searches again whenever the
 * link dies. Preset, layout and lighting data are pushed to the card when request flags, set by
 * callers or by a fresh connection, are seen at the start of a pump tick. Events from the card run
 * on pool tasks that apply presets, merge and queue live-tuning changes, and save them back into
 * the preset store. One semaphore serializes every wheelbase write. Live tuning works on a copy of
 * the active preset that only a successful ApplyPresetAsync creates. Start launches the loop once,
 * and Dispose cancels it and releases the link and the source.
 */
using BririRo.PC.Lighting;
using BririRo.PC.Dashboards;
using BririRo.PC.Presets;
using BririRo.PC.Telemetry;
using BririRo.PC.Wheelbases;

namespace BririRo.PC.Devices;

/// <summary>
/// Kartı bulur, bağlantıyı kurar, telemetriyi gönderir, ping yollar.
/// Kopunca kendi kendine yeniden arar.
/// </summary>
public sealed class DeviceManager : IDisposable
{
    /// <summary>
    /// At 30 Hz the timer period is 1000/30 ≈ 33.3 ms, and each tick sends at most one frame.
    /// </summary>
    private const int SendHz = 30;
    /// <summary>
    /// Minimum gap between PINGs, measured on Environment.TickCount64 inside the pump; Dispose also
    /// uses it as its wait timeout.
    /// </summary>
    private const int PingIntervalMs = 1000;
    /// <summary>
    /// Pause after a failed search. Because identical reports are deduplicated, an unchanged
    /// diagnosis is logged once rather than every 2 s.
    /// </summary>
    private const int SearchIntervalMs = 2000;

    /// <summary>
    /// Only Dispose cancels it; its token stops both the search delay and the pump timer.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Set by Start; the ??= there stops a second call from launching a second loop.
    /// </summary>
    private Task? _loop;

    /// <summary>
    /// Written by the loop and read from caller and event threads; code outside the loop copies it
    /// to a local first, so a concurrent DropLink cannot null it between the check and the call.
    /// </summary>
    private volatile DeviceLink? _link;
    private volatile ITelemetrySource? _source;
    /// <summary>
    /// The last frame that was actually written. It is cleared when the source changes or the link
    /// drops, so LastFrame never carries data across sources or connections.
    /// </summary>
    private volatile TelemetryFrame? _lastFrame;
    /// <summary>
    /// Joined text of the previous failed search; SearchAsync compares against it to avoid
    /// relogging the same diagnosis.
    /// </summary>
    private string _lastSearchReport = "";
    /// <summary>
    /// Each sync flag is cleared just before its sync runs. A request made while that sync is in
    /// progress sets the flag again and is handled on the next tick.
    /// </summary>
    private volatile bool _presetSyncRequested;
    private volatile bool _layoutSyncRequested;
    private volatile bool _lightingSyncRequested;

    /// <summary>Preset listesini bir sonraki döngüde karta tekrar gönder.</summary>
    public void RequestPresetSync() => _presetSyncRequested = true;

    // Kart en fazla bu kadar preset tutar.
    private const int MaxCardPresets = 24;

    /// <summary>
    /// Raised from the loop, from event tasks and from tuning workers, so subscribers may be called
    /// on any thread.
    /// </summary>
    public event Action<string>? Log;
    /// <summary>
    /// Carries the device info on connect and null when a link is dropped.
    /// </summary>
    public event Action<DeviceInfo?>? ConnectionChanged;

    /// <summary>Tekerlek tabanı. Çağıran ayarından oluşturup geçirir; varsayılan yalnızca denemedir.</summary>
    public IWheelbase Wheelbase { get; set; } = new DryRunWheelbase();

    /// <summary>
    /// Read fresh at every sync, apply and save; when null, syncs are skipped and applies report
    /// the preset as not found.
    /// </summary>
    public PresetStore? PresetStore { get; set; }
    /// <summary>
    /// Changes only after a successful wheelbase apply; it is sent to the card as PACTIVE, with "-"
    /// when null.
    /// </summary>
    public string? ActivePresetId { get; private set; }
    public event Action<string?>? ActivePresetChanged;

    /// <summary>
    /// Carries the card's BRIGHT value clamped to 10..255; for example, a card value of 300 is
    /// reported as 255.
    /// </summary>
    public event Action<int>? CardBrightnessChanged;

    /// <summary>Kart üzerinde bir gösterge teması değiştirildi.</summary>
    public event Action<bool /*truck*/, string /*theme*/>? CardThemeChanged;

    /// <summary>
    /// When null or empty, SyncLayoutsAsync returns without sending anything.
    /// </summary>
    public LayoutStore? Layouts { get; set; }

    public void RequestLayoutSync() => _layoutSyncRequested = true;

    /// <summary>Karta gönderilecek ışık ayarının kaynağı.</summary>
    public LightingStore? Lighting { get; set; }

    /// <summary>Işık ayarını bir sonraki döngüde karta tekrar gönder.</summary>
    public void RequestLightingSync() => _lightingSyncRequested = true;  // bir sonraki döngüde işlenir

    /// <summary>Işıklandırma editöründen tek bir bölgeyi yakıp denemek için; kart onaylarsa true döner.</summary>
    public async Task<bool> TestLedZoneAsync(string zone)
    {
        // Returns false when not connected or when the card rejects the LEDTEST command.
        var link = _link;
        return link != null && (await link.CommandAsync($"LEDTEST,{zone}")).Ok;
    }

    public TelemetryFrame? LastFrame => _lastFrame;
    /// <summary>
    /// Null whenever no link is up.
    /// </summary>
    public DeviceInfo? Connected => _link?.Info;

    /// <summary>Aktif telemetri kaynağı. Kaynak değişince eskisi kapatılır.</summary>
    public ITelemetrySource? Source
    {
        get => _source;
        set
        {
            var old = _source;
            _source = value;
            _lastFrame = null; // stale kareyi bir sonraki bağlantıya taşıma
            // The old source is disposed only when a different instance is assigned, because
            // reassigning the same one must not dispose the live source. Assigning null, as
            // Dispose does, disposes the current source.
            if (!ReferenceEquals(old, value)) old?.Dispose();
        }
    }

    public void Start()
    {
        _loop ??= Task.Run(() => RunAsync(_cts.Token));
    }

    /// <summary>Karta bir komut yollar; bağlı değilse NOT_CONNECTED döner.</summary>
    public Task<CommandResult> CommandAsync(string command)
    {
        var link = _link;
        // With no link, the method returns an already completed failed result instead of throwing,
        // so callers treat "not connected" like any rejected command.
        return link == null ? Task.FromResult(new CommandResult(false, "NOT_CONNECTED")) : link.CommandAsync(command);
    }

    /// <summary>
    /// When there is no link, the loop searches and waits 2 s if nothing was found. When there is a
    /// link, it pumps until the pump returns, then drops the link and searches again. Cancellation
    /// exits the loop; any other exception is logged, the link is dropped, and the loop waits 1 s
    /// before retrying.
    /// </summary>
    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (_link == null)
                {
                    await SearchAsync(ct);
                    // The delay only follows a failed search, so a successful one goes straight to
                    // pumping on the next iteration.
                    if (_link == null) await Task.Delay(SearchIntervalMs, ct);
                    continue;
                }

                await PumpAsync(_link, ct);

                // If the pump returned without cancellation, the link died or a write failed, so
                // the link is dropped and the card searched for again.
                if (ct.IsCancellationRequested) break;
                Log?.Invoke("Bağlantı koptu, kart yeniden aranıyor...");
                DropLink();
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                Log?.Invoke("Hata: " + ex.Message);
                DropLink();
                // The 1 s pause stops a repeating error from spinning the loop.
                await Task.Delay(1000);
            }
        }
    }

    /// <summary>CH340 portlarını tara ve her birinde karta bağlanmayı dene.</summary>
    private async Task SearchAsync(CancellationToken ct)
    {
        // TryConnectAsync receives report.Add, so each port attempt can append its own diagnostic
        // lines.
        var report = new List<string>();
        var ports = PortScanner.FindCh340Ports();
        if (ports.Count == 0) report.Add("CH340 portu bulunamadı. Kart takılı mı?");

        foreach (var port in ports)
        {
            // Ports are tried in order, and the first one that connects wins; the remaining ports
            // are not probed.
            var link = await DeviceLink.TryConnectAsync(port, report.Add, ct);
            if (link == null) continue;

            link.Log += msg => Log?.Invoke(msg);
            // Card events are handled on pool tasks that are not awaited, so slow handlers do not
            // block the link; several handlers may run at the same time.
            link.DeviceEvent += parts => _ = Task.Run(() => OnDeviceEventAsync(parts));
            _link = link;
            // A newly found card may hold old presets, layouts or lighting, so all three syncs are
            // queued for the first pump tick.
            _presetSyncRequested = true;
            _layoutSyncRequested = true;
            _lightingSyncRequested = true;
            _lastSearchReport = ""; // bir sonraki başarısız turda teşhis tekrar yazılsın
            var info = link.Info;
            Log?.Invoke($"{ProductNames.For(info)} bulundu: {info.Port}  tip={info.Type}  fw={info.Firmware}  protokol={info.Protocol}  seri={info.Serial}");
            ConnectionChanged?.Invoke(info);
            return;
        }

        // Bulunamayınca ne olduğunu kullanıcı görsün — sessizce beklemiyoruz.
        // Aynı teşhis tekrar tekrar yazılmasın (her 2 saniyede bir).
        var reportText = string.Join("\n", report);
        // For example, the same "no port" text every 2 s is logged once; when the text changes,
        // such as a port appearing but its handshake failing, the new lines are logged.
        if (reportText != _lastSearchReport)
        {
            _lastSearchReport = reportText;
            foreach (var line in report) Log?.Invoke(line);
        }
    }

    /// <summary>Bağlantı yaşadığı sürece telemetri + ping gönder.</summary>
    private async Task PumpAsync(DeviceLink link, CancellationToken ct)
    {
        // A tick about every 33 ms. Ticks missed while one tick's awaits are running do not pile
        // up.
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(1000.0 / SendHz));
        // Starting at 0 makes the first tick send a PING at once, since TickCount64 counts
        // milliseconds since boot.
        long lastPing = 0;
        // Günün saniyesi: kartın saat göstergelerini besler; 15 sn'de bir gönderilir.
        long lastClock = -60000;
        // Starting at null makes the first tick of every connection send PAGE.
        string? cardPage = null; // karta yollanan son sayfa — değişince yeniden gönderilir

        // Once cancelled, the wait throws OperationCanceledException, which RunAsync catches to
        // exit.
        while (await timer.WaitForNextTickAsync(ct))
        {
            // Returning ends the pump, and RunAsync then drops the link and searches again.
            if (!link.IsAlive) return;

            // Preset listesi/aktif preset istenmişse veya karta yeni bağlanıldıysa önce onu gönder.
            if (_presetSyncRequested)
            {
                _presetSyncRequested = false;
                await SyncPresetsAsync(link);
            }

            // Gösterge düzeni/teması istenmişse aynı şekilde.
            if (_layoutSyncRequested)
            {
                _layoutSyncRequested = false;
                await SyncLayoutsAsync(link);
            }

            // Arayüzden ışıklandırma kaydedildiyse / karta yeni bağlanıldıysa ışık ayarını
            // LED komutuyla gönder.
            if (_lightingSyncRequested)
            {
                _lightingSyncRequested = false;
                // With no lighting store or no current config, the flag is consumed and nothing is
                // sent.
                var cfg = Lighting?.Current;
                if (cfg != null)
                {
                    var r = await link.CommandAsync("LED," + cfg.ToCardLine());
                    if (!r.Ok)
                        Log?.Invoke("Işık ayarı karta gönderilemedi (" + r.Detail + "). DriveHub firmware'i 0.9 veya üstü mü?");
                }
            }

            // Kart sayfası değiştiyse bildir.
            var wantPage = _source?.Page ?? "RACE";
            // A null source falls back to the RACE page.
            if (wantPage != cardPage)
            {
                var r = await link.CommandAsync("PAGE," + wantPage);
                if (r.Ok) Log?.Invoke("Kart sayfası: " + (wantPage == "TRUCK" ? "kamyon" : "yarış"));
                else Log?.Invoke("Kart sayfası değiştirilemedi (" + r.Detail + "). Kart firmware'i güncel mi?");
                // cardPage is updated even after a rejection, so a refused PAGE is not retried on
                // every tick and is sent again only when the page changes.
                cardPage = wantPage;
            }

            TelemetryFrame? frame = null;
            // Source errors are logged and treated as having no frame, so pings and the clock
            // still go out and the link stays alive.
            try { frame = _source?.Poll(); }
            catch (Exception ex) { Log?.Invoke("Telemetri kaynağı hatası: " + ex.Message); }

            try
            {
                var now = Environment.TickCount64;
                if (now - lastPing >= PingIntervalMs)
                {
                    link.Send("PING");
                    lastPing = now;
                }
                // lastClock starts at -60000 so the first tick sends the clock, and after that it
                // goes out every 15 s.
                if (now - lastClock >= 15000)
                {
                    // Whole seconds since midnight in local time; for example, 13:05:00 gives
                    // clock=47100.
                    link.Send($"D,clock={(int)DateTime.Now.TimeOfDay.TotalSeconds}");
                    lastClock = now;
                }

                // When there is no frame, only the ping or clock lines go out on this tick.
                if (frame != null) link.Send(frame.ToLine());
            }
            catch (Exception ex)
            {
                // Any write failure ends the pump, which leads to a reconnect.
                Log?.Invoke("Karta yazılamadı: " + ex.Message);
                return;
            }

            // Runs only after the writes succeed. A null frame also clears LastFrame.
            _lastFrame = frame;
        }
    }

    /// <summary>Kayıtlı gösterge düzenlerini karta yazar; iki sayfa için.</summary>
    private async Task SyncLayoutsAsync(DeviceLink link)
    {
        var layouts = Layouts?.Current;
        if (layouts == null) return;

        // Pages go in fixed order, RACE then TRUCK. Each page gets one LAYOUT line per theme,
        // followed by its selected THEME.
        foreach (var (page, layout) in new[] { ("RACE", layouts.Race), ("TRUCK", layouts.Truck) })
        {
            // Her tema ayrı bir satırla gönderilir.
            foreach (var theme in DashThemes.All)
            {
                // Saved slots for the theme id are used, or the theme's defaults for a truck or
                // race page when none are saved; the slots are sent comma-joined.
                var slots = layout.Slots.TryGetValue(theme.Id, out var chosen)
                    ? chosen
                    : theme.Defaults(page == "TRUCK").ToList();
                var r = await link.CommandAsync($"LAYOUT,{page},{theme.Id},{string.Join(",", slots)}");
                if (!r.Ok)
                {
                    Log?.Invoke("Gösterge teması karta gönderilemedi (" + r.Detail + "). DriveHub firmware'i güncel mi?");
                    // The first rejection aborts the rest of the sync, including the other page
                    // and the summary log. The flag is already cleared, so there is no automatic
                    // retry.
                    return;
                }
            }
            await link.CommandAsync("THEME," + page + "," + layout.Theme);
        }
        // Find may return null, in which case the name is left blank in the log.
        Log?.Invoke($"Gösterge temaları DriveHub'a gönderildi (yarış: {DashThemes.Find(layouts.Race.Theme)?.Name}, kamyon: {DashThemes.Find(layouts.Truck.Theme)?.Name}).");
    }

    /// <summary>
    /// Karttaki presetleri PC'deki listeyle eşitler. Kartın bildirdiği sürüm
    /// <see cref="PresetStore.Version"/> ile aynıysa liste yeniden gönderilmez; değilse
    /// liste baştan yazılır. Her durumda aktif preset karta bildirilir.
    /// </summary>
    private async Task SyncPresetsAsync(DeviceLink link)
    {
        var store = PresetStore;
        if (store == null) return;

        // The card's stored list version is compared with store.Version; a failed command, an
        // unparsable reply or a mismatch all cause a full rewrite.
        var ver = await link.CommandAsync("PVER");
        if (ver.Ok && uint.TryParse(ver.Detail, out var cardVer) && cardVer == store.Version)
        {
            Log?.Invoke($"Karttaki preset listesi güncel ({store.Presets.Count} preset).");
        }
        else
        {
            // The rewrite is PCLR with the new version, then one PADD per preset, then PEND.
            var begin = await link.CommandAsync($"PCLR,{store.Version}");
            if (!begin.Ok)
            {
                Log?.Invoke("Presetler karta gönderilemedi (" + begin.Detail + "). Kart firmware'i güncel mi?");
                return;
            }

            // Only the first 24 presets are sent; for example, with 30 in the store, 24 are sent
            // and the limit is noted in the log.
            var toSend = store.Presets.Take(MaxCardPresets).ToList();
            foreach (var p in toSend)
            {
                // The name and description pass through CardText.Sanitize with limits of 31 and
                // 39.
                var r = await link.CommandAsync($"PADD,{p.Id},{CardText.Sanitize(p.Name, 31)},{CardText.Sanitize(p.Describe(), 39)}");
                // A rejected PADD stops the sync before PEND and before PACTIVE.
                if (!r.Ok) { Log?.Invoke($"Preset gönderilemedi: {p.Name} ({r.Detail})"); return; }
            }

            var end = await link.CommandAsync("PEND");
            if (!end.Ok) { Log?.Invoke("Preset listesi tamamlanamadı (" + end.Detail + ")"); return; }

            Log?.Invoke($"Karta {toSend.Count} preset gönderildi." +
                (store.Presets.Count > MaxCardPresets ? $" (Kart en fazla {MaxCardPresets} tane tutuyor.)" : ""));
        }

        // Aktif preset'i her senkronizasyonda gönder — liste aynı kaldıysa bile.
        await link.CommandAsync("PACTIVE," + (ActivePresetId ?? "-"));
    }

    /// <summary>
    /// Events arrive as comma-split parts, with the event kind in parts[1]. Checks run in order and
    /// the first match handles the event; kinds that are unknown or too short are ignored.
    /// </summary>
    private async Task OnDeviceEventAsync(string[] parts)
    {
        // E,THEME,<sayfa>,<tema> — kartta bir gösterge teması seçildi.
        if (parts.Length >= 4 && parts[1] == "THEME" && DashThemes.Find(parts[3]) != null)
        {
            // Only themes known to DashThemes are accepted, and any page other than TRUCK is
            // treated as race.
            Log?.Invoke($"[kart] {(parts[2] == "TRUCK" ? "kamyon" : "yarış")} teması değiştirildi: {DashThemes.Find(parts[3])!.Name}");
            CardThemeChanged?.Invoke(parts[2] == "TRUCK", parts[3]);
            return;
        }
        // E,ENC,+1/-1 — encoder ile liste gezildi: yalnızca kaydedilir.
        if (parts.Length >= 3 && parts[1] == "ENC")
        {
            // A sign is added for display: "1" becomes "+1", while "-1" stays as it is.
            Log?.Invoke("[kart] encoder: " + (parts[2].StartsWith("-") ? parts[2] : "+" + parts[2]));
            return;
        }
        // Kart Live Tuning'e geçti: şu anki değerleri karta gönder.
        if (parts.Length >= 2 && parts[1] == "TUNEGET")
        {
            // If no link is up, nothing is sent.
            if (_link is { } link) await SendTuneStateAsync(link);
            return;
        }

        // Kart Live Tuning ekranında bir ayar değiştirdi: sıraya al.
        if (parts.Length >= 3 && parts[1] == "TUNE")
        {
            var change = ParseTune(parts);
            Log?.Invoke("[kart] Live Tuning: " + change.Describe());
            // Changes are queued rather than applied here, so rapid changes from the card merge
            // into fewer wheelbase writes.
            QueueTune(change);
            return;
        }

        // Live Tuning değerleri aktif profile kaydedilir.
        if (parts.Length >= 2 && parts[1] == "TUNESAVE")
        {
            await SaveLiveToActivePresetAsync();
            return;
        }

        // A BRIGHT event with a non-numeric value falls through and is ignored.
        if (parts.Length >= 3 && parts[1] == "BRIGHT" && int.TryParse(parts[2], out var bright))
        {
            Log?.Invoke($"[kart] parlaklık kartta değiştirildi: {bright}");
            CardBrightnessChanged?.Invoke(Math.Clamp(bright, 10, 255));
            return;
        }

        // E,PRESET,<id> — kartta bir preset seçildi: bildir VE uygula.
        if (parts.Length >= 3 && parts[1] == "PRESET")
        {
            Log?.Invoke("[kart] preset seçildi: " + parts[2]);
            // The card's selection goes through the same path as a PC-side apply, including the
            // replies sent back to the card.
            await ApplyPresetAsync(parts[2]);
        }
    }

    /// <summary>
    /// Preset'i gerçekten uygular: aktif base'e yazar, aktif preset olarak işaretler, karta cevap verir.
    /// </summary>
    public async Task<WheelbaseResult> ApplyPresetAsync(string id)
    {
        // Shared with ApplyTuneAsync and the save, so a preset apply, a tuning write and a save
        // never touch the wheelbase or _live at the same time.
        await _applyLock.WaitAsync();
        try
        {
        var link = _link;
        var preset = PresetStore?.Find(id);
        if (preset == null)
        {
            var missing = new WheelbaseResult(false, "Preset bulunamadı: " + id);
            Log?.Invoke(missing.Message);
            if (link != null) await link.CommandAsync("TOAST,Preset bulunamadı");
            return missing;
        }

        WheelbaseResult result;
        // Wheelbase exceptions become failed results, so callers get a result either way and the
        // lock is still released.
        try { result = await Wheelbase.ApplyAsync(preset); }
        catch (Exception ex) { result = new WheelbaseResult(false, "Base hatası: " + ex.Message); }

        Log?.Invoke(result.Message);
        if (result.Ok)
        {
            // Only on success; after a failure, ActivePresetId and _live keep the previous preset.
            ActivePresetId = preset.Id;
            // Live Tuning bu preset'in değerlerinden başlar.
            _live = preset.Clone();
            // A clone of the preset goes into _live first, so tuning later changes the copy rather
            // than the stored preset.
            ActivePresetChanged?.Invoke(preset.Id);
        }

        if (link != null)
        {
            // Önce aktif preset, sonra Live Tuning değerleri karta bildirilir.
            if (result.Ok)
            {
                // The card is told the active preset before it receives that preset's tuning
                // values.
                await link.CommandAsync("PACTIVE," + preset.Id);
                await SendTuneStateAsync(link);
            }
            // The toast says whether the apply failed, was only a dry run, or was written to the
            // wheelbase.
            var msg = !result.Ok ? "Hata: " + preset.Name
                    : Wheelbase.IsDryRun ? "Deneme: " + preset.Name
                    : "Uygulandı: " + preset.Name;
            await link.CommandAsync("TOAST," + CardText.Sanitize(msg, 40));
        }

        return result;
        }
        finally { _applyLock.Release(); }
    }

    /// <summary>Kartın Live Tuning çubuklarını ve rakamlarını şu anki değerlerle hizalar.</summary>
    private async Task SendTuneStateAsync(DeviceLink link)
    {
        // A null _live sends a dash in all four value fields.
        var live = _live;
        var mode = Wheelbase.IsDryRun ? "DRY" : "LIVE"; // kart hangi modda olduğunu gösterebilsin
        // For example, ffb 70, rotation 900, no damper, friction 10 and a live wheelbase give
        // "TUNE,70,900,-,10,LIVE".
        await link.CommandAsync($"TUNE,{ValueOrDash(live?.FfbPercent)},{ValueOrDash(live?.RotationDeg)},{ValueOrDash(live?.DamperPercent)},{ValueOrDash(live?.FrictionPercent)},{mode}");
    }
    /// <summary>
    /// A null value becomes "-", so the card can show that a field is not set.
    /// </summary>
    internal static string ValueOrDash(int? v) => v?.ToString() ?? "-";

    /// <summary>
    /// Reads key=value pairs after the event kind. Pairs with a missing or leading '=', an unknown
    /// key or a non-integer value are skipped, and values are clamped, so "ffb=120" becomes 100 and
    /// "angle=45" becomes 90. Fields that are not mentioned stay null, meaning unchanged.
    /// </summary>
    private static Preset ParseTune(string[] parts)
    {
        var p = new Preset { Id = "live", Name = "Live Tuning" };
        foreach (var kv in parts.Skip(2))
        {
            var eq = kv.IndexOf('=');
            if (eq <= 0 || !int.TryParse(kv[(eq + 1)..], out var v)) continue;
            switch (kv[..eq])
            {
                case "ffb": p.FfbPercent = Math.Clamp(v, 0, 100); break;
                case "angle": p.RotationDeg = Math.Clamp(v, 90, 2000); break;
                case "damper": p.DamperPercent = Math.Clamp(v, 0, 100); break;
                case "friction": p.FrictionPercent = Math.Clamp(v, 0, 100); break;
            }
        }
        return p;
    }

    /// <summary>
    /// Serializes preset applies, tuning writes and saves.
    /// </summary>
    private readonly SemaphoreSlim _applyLock = new(1, 1);
    /// <summary>
    /// Guards _pendingTune and _tuneRunning between event tasks and the worker.
    /// </summary>
    private readonly object _tuneGate = new();

    /// <summary>
    /// Kartın ardışık ayar değişiklikleri birleştirilerek biriktirilir; biri işlenirken
    /// gelenler kaybolmadan bir sonraki turda uygulanır.
    /// </summary>
    private void QueueTune(Preset change)
    {
        // Newer non-null fields overwrite the pending ones, and the rest are kept; for example, a
        // pending ffb=60 plus a change of angle=900 gives both.
        lock (_tuneGate)
        {
            var latest = _pendingTune ??= new Preset { Id = "live", Name = "Live Tuning" };
            latest.FfbPercent = change.FfbPercent ?? latest.FfbPercent;
            latest.RotationDeg = change.RotationDeg ?? latest.RotationDeg;
            latest.DamperPercent = change.DamperPercent ?? latest.DamperPercent;
            latest.FrictionPercent = change.FrictionPercent ?? latest.FrictionPercent;
            // A running worker takes the merged values on its next pass.
            if (_tuneRunning) return; // çalışan döngü gelen eki de uygulayacak
            _tuneRunning = true;
        }
        // A worker starts only after _tuneRunning was set under the lock, so at most one runs at a
        // time.
        _ = Task.Run(TuneWorkerAsync);
    }

    /// <summary>
    /// Each pass takes and clears the whole pending batch, then applies it. Clearing _tuneRunning
    /// under the same lock as the empty check means a racing QueueTune either lands in this
    /// worker's next pass or starts a new worker.
    /// </summary>
    private async Task TuneWorkerAsync()
    {
        while (true)
        {
            Preset? latest;
            lock (_tuneGate)
            {
                latest = _pendingTune;
                _pendingTune = null;
                if (latest == null) { _tuneRunning = false; break; }
            }
            // Errors are logged so the worker keeps draining later changes.
            try { await ApplyTuneAsync(latest); }
            catch (Exception ex) { Log?.Invoke("Live Tuning hatası: " + ex.Message); }
        }
    }

    /// <summary>
    /// Live Tuning: kartın değiştirdiği alanları aktif preset'in canlı değerlerine uygular;
    /// kaydedilmez, kayıt için bkz. <see cref="SaveLiveToActivePresetAsync"/>.
    /// Preset uygulanmamışsa reddedilir.
    /// </summary>
    private async Task ApplyTuneAsync(Preset change)
    {
        await _applyLock.WaitAsync();
        try
        {
            var link = _link;
            var live = _live;
            if (live == null)
            {
                Log?.Invoke("Live Tuning: önce bir preset uygulanmalı.");
                if (link != null) await link.CommandAsync("TOAST,Önce bir preset uygulayın");
                return;
            }

            var apply = new Preset { Id = "live", Name = "Live Tuning" };
            // Only fields the active preset defines are forwarded; for example, a damper change is
            // ignored when the preset has no damper value.
            if (live.FfbPercent.HasValue) apply.FfbPercent = change.FfbPercent;
            if (live.RotationDeg.HasValue) apply.RotationDeg = change.RotationDeg;
            if (live.DamperPercent.HasValue) apply.DamperPercent = change.DamperPercent;
            if (live.FrictionPercent.HasValue) apply.FrictionPercent = change.FrictionPercent;

            // If nothing applicable remains, the state is sent back so the card's bars return to
            // the real values.
            if (apply.FfbPercent == null && apply.RotationDeg == null && apply.DamperPercent == null && apply.FrictionPercent == null)
            {
                if (link != null) await SendTuneStateAsync(link);
                return; // preset'in hiçbir alanını dokunmamış
            }

            WheelbaseResult result;
            try { result = await Wheelbase.ApplyAsync(apply); }
            catch (Exception ex) { result = new WheelbaseResult(false, "Base hatası: " + ex.Message); }

            Log?.Invoke("Live Tuning: " + result.Message);
            if (result.Ok)
            {
                // _live is merged only after the wheelbase accepted the values.
                live.FfbPercent = apply.FfbPercent ?? live.FfbPercent;
                live.RotationDeg = apply.RotationDeg ?? live.RotationDeg;
                live.DamperPercent = apply.DamperPercent ?? live.DamperPercent;
                live.FrictionPercent = apply.FrictionPercent ?? live.FrictionPercent;
                // Subscribers get a copy and cannot change _live.
                LiveValuesChanged?.Invoke(live.Clone());
            }

            if (link != null)
            {
                // Kartın çubukları gerçek değerlerle hizalanır.
                await SendTuneStateAsync(link);
                var msg = !result.Ok ? "Hata: ayar uygulanamadı"
                        : Wheelbase.IsDryRun ? "Deneme: Base'e yazılmadı"
                        : "Uygulandı";
                await link.CommandAsync("TOAST," + msg);
            }
        }
        finally { _applyLock.Release(); }
    }

    /// <summary>Live Tuning değerlerini aktif preset'e yazar ve preset listesini kaydeder.</summary>
    private async Task SaveLiveToActivePresetAsync()
    {
        // Bekleyen Live Tuning değişiklikleri bitsin (en çok ~30 sn).
        for (var i = 0; i < 300; i++)
        {
            // Polls up to 300 times at 100 ms, about 30 s, then continues even if tuning is still
            // busy.
            lock (_tuneGate)
            {
                if (!_tuneRunning && _pendingTune == null) break;
            }
            await Task.Delay(100);
        }

        // Taken after the wait, so a save does not overlap a tuning write that starts later.
        await _applyLock.WaitAsync();
        try
        {
            var link = _link;
            var store = PresetStore;
            var live = _live;
            var id = ActivePresetId;
            // The edits go to cloned presets, and the whole list is handed to Save.
            var list = store?.Presets.Select(p => p.Clone()).ToList();
            var active = list?.FirstOrDefault(p => p.Id == id);

            // Any missing piece, including an active id that is absent from the list, stops the
            // save with only a toast.
            if (store == null || live == null || list == null || active == null)
            {
                if (link != null) await link.CommandAsync("TOAST,Aktif preset yok");
                return;
            }

            // Preset'te tanımlı olmayan alanlar kaydedilmez.
            if (active.FfbPercent != null) active.FfbPercent = live.FfbPercent;
            if (active.RotationDeg != null) active.RotationDeg = live.RotationDeg;
            if (active.DamperPercent != null) active.DamperPercent = live.DamperPercent;
            if (active.FrictionPercent != null) active.FrictionPercent = live.FrictionPercent;

            // Returns error text, or null on success.
            var error = store.Save(list);

            if (error != null)
            {
                Log?.Invoke($"Live Tuning kaydedilemedi: {error}");
                if (link != null) await link.CommandAsync("TOAST,Kaydedilemedi");
                return;
            }

            Log?.Invoke($"Live Tuning değerleri \"{active.Name}\" profiline kaydedildi: {active.Describe()}");
            // Queues a preset resend so the card's list reflects the saved values.
            RequestPresetSync();
            PresetsEdited?.Invoke();

            if (link != null) await link.CommandAsync("TOAST," + CardText.Sanitize($"Kaydedildi: {active.Name}", 40));
        }
        finally { _applyLock.Release(); }
    }

    // Live Tuning durumu:
    private Preset? _live;
    /// <summary>
    /// Merged changes waiting for the worker, guarded by _tuneGate.
    /// </summary>
    private Preset? _pendingTune;
    /// <summary>
    /// True while a worker owns the queue, guarded by _tuneGate.
    /// </summary>
    private bool _tuneRunning;

    /// <summary>
    /// Raised with a copy of _live after each accepted tuning write.
    /// </summary>
    public event Action<Preset>? LiveValuesChanged;
    /// <summary>
    /// Raised after live values are saved into the preset store.
    /// </summary>
    public event Action? PresetsEdited;

    /// <summary>
    /// The field is cleared before disposal so other threads stop picking up this link.
    /// ConnectionChanged(null) fires only if a link existed, so repeated drops do not raise it
    /// again.
    /// </summary>
    private void DropLink()
    {
        var link = _link;
        _link = null;
        _lastFrame = null;
        if (link != null)
        {
            link.Dispose();
            ConnectionChanged?.Invoke(null);
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        // Waits up to 1 s for the loop to exit, and any exception from the wait is swallowed.
        try { _loop?.Wait(PingIntervalMs); }
        catch { }
        DropLink();
        // The Source setter disposes the current source when it is replaced with null.
        Source = null;
        _cts.Dispose();
    }
}
