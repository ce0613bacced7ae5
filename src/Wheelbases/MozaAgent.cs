namespace BririRo.PC.Wheelbases;

/// <summary>
/// The Moza SDK backend, running as its own process.
///
/// The agent owns one MozaSdk for its lifetime, starts it through MozaTestRunner.StartAsync, then
/// serves READ/APPLY requests off the stdin pipe, answering each command with a single RESULT line.
///
/// Protocol (tab-separated): host -> agent: QUIT | READ &lt;corr&gt; | APPLY &lt;corr&gt; &lt;ffb&gt; &lt;angle&gt; &lt;damper&gt; &lt;friction&gt;
///           ("-" leaves a setting alone)
///           agent -> host: READY after StartAsync (FAIL &lt;reason&gt; if it could not start),
///                          RESULT &lt;corr&gt; &lt;OK|ERR&gt; &lt;detail&gt; per command, LOG &lt;text&gt; for each log line.
/// Stdout is exclusively this protocol (behind a write lock); log lines also go to the
/// moza_agent.log file in the app's log folder.
/// </summary>
public static class MozaAgent
{
    /// <summary>argv argument that switches the app into agent mode.</summary>
    public const string Argument = "--moza-agent";

    /// <summary>Agent log file name, resolved through AppPaths.Log.</summary>
    public const string LogFileName = "moza_agent.log";

    /// <summary>Settings written through the SDK. Angle is the 90-2000 degree lock. FFB and Angle
    /// can be read back through the SDK getters; Damper and Friction are marked not verifiable.</summary>
    private static readonly Field Ffb = new("FFB", "getMotorFfbStrength", "setMotorFfbStrength", 0, 100, true);
    private static readonly Field Angle =
        new("açı", "getMotorLimitAngle", "setMotorLimitAngle", 90, 2000, true);
    private static readonly Field Damper =
        new("damper", "getMotorNaturalDamper", "setMotorNaturalDamper", 0, 100, false);
    private static readonly Field Friction =
        new("friction", "getMotorNaturalFriction", "setMotorNaturalFriction", 0, 100, false);

    /// <summary>
    /// Timing profile: setter calls are spaced apart so they don't pile up on the SDK, the SDK gets
    /// time to settle after writing, and a read-back is polled for a bounded number of seconds.
    /// </summary>
    private const int GapBetweenWritesMs = 300;
    private const int SettleMs = 2000;
    private const int VerifyPollSeconds = 6;

    /// <summary>
    /// Agent entry point. Returns the process exit code (0 ok / 3 couldn't start / 2 fatal).
    /// Runs until the host sends QUIT or closes its stdin; the SDK is disposed on the way out.
    /// </summary>
    public static async Task<int> RunProcessAsync()
    {
        var stdout = Console.Out;
        var stdin = Console.In;
        var outLock = new object();
        void Emit(string line)
        {
            // Emit runs from both the command loop and logging callbacks. The lock keeps protocol
            // lines whole on stdout.
            lock (outLock)
            {
                // A broken pipe is swallowed here, so logging and replies can keep going after the
                // host has gone.
                try { stdout.WriteLine(line); stdout.Flush(); } catch { /* host gone */ }
            }
        }

        // The log file is appended across runs and flushed on every line, so a crash still leaves
        // the last entries on disk.
        using var file = new StreamWriter(AppPaths.Log(LogFileName), append: true) { AutoFlush = true };
        void Log(string text)
        {
            try { file.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}  {text}"); } catch { /* disk trouble mustn't break the agent */ }
            // Tabs are the field separator, so they are replaced in log text to keep each LOG line
            // two fields.
            Emit("LOG\t" + text.Replace('\t', ' ')); // log lines also go up the pipe for the in-app log
        }

        Log("---- Moza ajanı başladı ----");
        using var sdk = new MozaSdk();
        try
        {
            if (!await MozaTestRunner.StartAsync(sdk, Log))
            {
                // READY and FAIL are mutually exclusive. The host gets exactly one of them before
                // any RESULT.
                Emit("FAIL\tMoza SDK başlatılamadı (Pit House açık mı, Base bağlı mı?)");
                return 3;
            }

            Emit("READY");
            // One command per line; a closed stdin ends the loop just like QUIT.
            while (await Task.Run(stdin.ReadLine) is { } line and not "QUIT")
            {
                var cmd = line.Split('\t');
                if (cmd.Length >= 2 && cmd[0] == "READ")
                {
                    var values = new List<string>();
                    foreach (var f in new[] { Ffb, Angle })
                    {
                        var (value, _) = sdk.Invoke(f.Getter);
                        // Getters may return a plain int or a pair. Only the first item of a pair
                        // is reported, and any other shape counts as "no value", so that setting
                        // is left out of the reply.
                        int? v = value switch { int i => i, Tuple<int, int> t => t.Item1, _ => null };
                        if (v is not null) values.Add($"{(f.IsAngle ? "angle" : "ffb")}={v}");
                    }
                    Log("Base'den okundu: " + (values.Count > 0 ? string.Join(", ", values) : "değer yok"));
                    // The reply is ERR only when neither FFB nor angle could be read. If only one
                    // reads back, the reply is OK with just that one, e.g. "ffb=80".
                    Emit($"RESULT\t{cmd[1]}\t{(values.Count > 0 ? "OK" : "ERR")}\t{string.Join(";", values)}");
                    continue;
                }
                // READ needs at least 2 fields and APPLY needs at least 6. Any shorter or unknown
                // line gets no RESULT at all, so the host must not wait on it.
                if (cmd.Length < 6 || cmd[0] != "APPLY") continue; // unknown commands are ignored, never fatal
                var corr = cmd[1];
                try
                {
                    // Each APPLY is awaited before the next line is read. Commands never overlap
                    // on the one SDK, and a slow apply delays every later command.
                    var (ok, detail) = await ApplyAsync(sdk, Log, cmd[2], cmd[3], cmd[4], cmd[5]);
                    Emit($"RESULT\t{corr}\t{(ok ? "OK" : "ERR")}\t{detail}");
                }
                catch (Exception ex)
                {
                    Log($"HATA: {ex.GetType().Name}: {ex.Message}");
                    Emit($"RESULT\t{corr}\tERR\t{ex.Message}");
                }
            }
            Log("---- Moza ajanı kapanıyor ----");
            return 0;
        }
        catch (Exception ex)
        {
            // Fatal errors return 2. Startup failure returns 3 and a normal exit returns 0. The
            // SDK and the log file are still disposed by the using declarations.
            Log($"HATA: {ex.GetType().Name}: {ex.Message}");
            return 2;
        }
    }

    /// <summary>
    /// Writes each given setting ("-" or a non-number leaves it alone; values are clamped to the
    /// setting's safe range) with a short gap between calls, waits for the SDK to settle, reads
    /// FFB and angle back, then reports the verified and the written values.
    /// </summary>
    private static async Task<(bool Ok, string Detail)> ApplyAsync(
        MozaSdk sdk, Action<string> emit, string ffb, string angle, string damper, string friction)
    {
        var wanted = new List<(Field Field, int Value)>();
        void Want(Field f, string raw)
        {
            // A "-" or anything int.TryParse rejects is skipped without a message. Only an
            // out-of-range number is logged, e.g. angle 3000 becomes 2000 with a note.
            if (raw == "-" || !int.TryParse(raw, out var v)) return;
            var clamped = Math.Clamp(v, f.Min, f.Max);
            if (clamped != v) emit($"   {f.Label} {v} güvenli aralığa sınırlandı: {clamped} ({f.Min}-{f.Max})");
            wanted.Add((f, clamped));
        }
        // Settings are written in this order: angle, damper, friction, then FFB. This does not
        // follow the order of the arguments, so keep it in mind when changing the sequence.
        Want(Angle, angle); Want(Damper, damper); Want(Friction, friction); Want(Ffb, ffb);
        if (wanted.Count == 0) return (true, "Uygulanacak ayar yok.");

        emit("Uygulanıyor: " + string.Join(", ", wanted.Select(w => $"{w.Field.Label} {w.Value}")));
        foreach (var (f, value) in wanted)
        {
            await WriteAsync(sdk, emit, f, value);
        }

        var verifiable = wanted.Where(w => w.Field.Verifiable).ToList();   // FFB, Angle: have getters
        var unverifiable = wanted.Where(w => !w.Field.Verifiable).ToList(); // Damper, Friction: write-only
        await Task.Delay(SettleMs);
        var mismatch = verifiable.Count > 0 ? await VerifyAsync(sdk, emit, verifiable) : new();
        var verified = verifiable.Except(mismatch).ToList();
        if (mismatch.Count > 0) return (false, "Şunlar Base'e geçmedi: " + Describe(mismatch));
        var msg = verified.Count > 0 ? "Doğrulandı: " + Describe(verified) + "." : "Uygulandı.";
        if (unverifiable.Count > 0) msg += " Yazıldı (Pit House'tan bakılabilir): " + Describe(unverifiable) + ".";
        return (true, msg);
    }

    /// <summary>
    /// Calls one setter (the angle setter takes the lock value twice), logs the SDK's answer and
    /// pauses so the next setter isn't sent right behind it.
    /// </summary>
    private static async Task WriteAsync(MozaSdk sdk, Action<string> emit, Field f, int value)
    {
        // The angle setter receives the lock value twice and every other setter receives it once.
        // IsAngle picks the overload by comparing setter names, so renaming the angle setter
        // string would silently send a single argument.
        var raw = f.IsAngle ? sdk.Invoke(f.Setter, value, value) : sdk.Invoke(f.Setter, value);
        emit($"   {f.Setter}({value}{(f.IsAngle ? $", {value}" : "")}) -> {raw.error}");
        await Task.Delay(GapBetweenWritesMs); // space the setters so the SDK isn't flooded
    }

    /// <summary>
    /// Restarts the SDK, then polls the getters once a second (up to VerifyPollSeconds) until the
    /// expected values read back, logging each match and the final reading of each miss.
    /// Returns the settings that never matched.
    /// </summary>
    private static async Task<List<(Field Field, int Value)>> VerifyAsync(
        MozaSdk sdk, Action<string> emit, List<(Field, int)> expected)
    {
        await Task.Delay(SettleMs);
        // The SDK is disposed and then started again on the same instance before read-back. This
        // wait gives it a second between the two.
        sdk.Dispose();
        await Task.Delay(1000);
        if (!await MozaTestRunner.StartAsync(sdk, emit))
        {
            emit("   Doğrulama için SDK yeniden açılamadı.");
            // If restarting fails, every expected setting is returned as unmatched.
            return expected.ToList();
        }

        var mismatch = expected.ToList();
        // The bound is inclusive, so there are up to VerifyPollSeconds + 1 reads. With 6 that
        // means 7 reads over about 6 seconds.
        for (var attempt = 0; mismatch.Count > 0 && attempt <= VerifyPollSeconds; attempt++)
        {
            if (attempt > 0) await Task.Delay(1000);
            var still = new List<(Field, int)>();
            foreach (var (f, want) in mismatch)
            {
                var read = sdk.Invoke(f.Getter).returnValue;
                int? got = read switch { int i => i, Tuple<int, int> t => t.Item1, _ => null };
                bool ok = got == want;
                // A match is logged as soon as it is seen. A miss is logged only on the last
                // attempt, with the final value read.
                if (ok || attempt == VerifyPollSeconds)
                    emit($"   {f.Label}: okunan {got?.ToString() ?? "?"}, beklenen {want} {(ok ? "✓" : "✗")}{(ok && attempt > 0 ? $" ({attempt} sn sonra)" : "")}");
                if (!ok) still.Add((f, want));
            }
            mismatch = still;
        }
        return mismatch;
    }

    private static string Describe(IEnumerable<(Field Field, int Value)> items) =>
        string.Join(", ", items.Select(w => $"{w.Field.Label} {w.Value}"));

    /// <summary>One SDK-backed setting: display label, SDK getter/setter names, safety clamp,
    /// and whether it can be verified through a getter.</summary>
    private sealed record Field(string Label, string Getter, string Setter, int Min, int Max, bool Verifiable)
    {
        /// <summary>
        /// IsAngle is keyed on the setter name, not the label.
        /// </summary>
        public bool IsAngle => Setter == "setMotorLimitAngle";
    }
}
