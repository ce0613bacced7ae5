/*
 * Applies and reads wheelbase force-feedback settings through a child copy of this executable. The
 * child is started on demand and kept alive. A semaphore lets only one Apply or Read run at a
 * time, because each request uses the single _result and _pendingId slot. Each request gets a new
 * sequence id, and the output handler completes _result only for a RESULT line that carries that
 * id. The exit handler fails any pending start or request, so waiters return at once instead of
 * waiting for their timeouts.
 */
using System.Diagnostics;
using BririRo.PC.Presets;

namespace BririRo.PC.Wheelbases;

/// <summary>
/// Moza Racing tabanına resmi SDK ile yazar.
///
/// SDK çağrıları ayrı bir ajan sürecinde yapılır: aynı exe <c>--moza-agent</c>
/// modunda başlatılır ve bu sınıf onunla stdin/stdout satır protokolüyle konuşur
/// (APPLY / READ / QUIT gönderilir; LOG / READY / FAIL / RESULT okunur).
///
/// Spring/Inertia desteklenmiyor; preset'te dolu gelirse atlanır ve loglanır.
/// </summary>
public sealed class MozaWheelbase : IWheelbase, IDisposable
{
    public string Name => "Moza (resmi SDK) — Base'e GERÇEKTEN yazar";
    public bool IsDryRun => false;
    public event Action<string>? Log;

    private Process? _agent;
    private TaskCompletionSource<bool>? _ready;
    /// <summary>
    /// Replaced for each request and completed by OnAgentLine or by the exit handler.
    /// </summary>
    private TaskCompletionSource<string>? _result;
    /// <summary>
    /// Cleared in finally, so a RESULT that arrives after a timeout is ignored.
    /// </summary>
    private string? _pendingId;
    private int _seq;
    private readonly SemaphoreSlim _lock = new(1, 1);
    private const int ApplyTimeoutMs = 60000;

    public async Task<WheelbaseResult> ApplyAsync(Preset preset)
    {
        await _lock.WaitAsync();
        try
        {
            // These values are only logged; the APPLY line below carries no field for them.
            if (preset.SpringPercent != null || preset.InertiaPercent != null)
                Log?.Invoke("[moza] spring/inertia henüz doğrulanmadı, atlanıyor.");

            if (!await EnsureAgentAsync())
                return new WheelbaseResult(false, "Moza ajanı başlatılamadı (Pit House açık mı, Base bağlı mı?)");

            var id = (++_seq).ToString();
            _pendingId = id;
            // Continuations run asynchronously, so the awaiting code doesn't resume on the thread
            // that reads the child's output.
            _result = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Missing values are sent as "-": FFB 80, no rotation, damper 20 and friction 10
            // become "APPLY\t5\t80\t-\t20\t10".
            await _agent!.StandardInput.WriteLineAsync(
                $"APPLY\t{id}\t{ValueOrDash(preset.FfbPercent)}\t{ValueOrDash(preset.RotationDeg)}\t{ValueOrDash(preset.DamperPercent)}\t{ValueOrDash(preset.FrictionPercent)}");
            await _agent.StandardInput.FlushAsync();

            if (await Task.WhenAny(_result.Task, Task.Delay(ApplyTimeoutMs)) != _result.Task)
            {
                // A child that stops answering is shut down, so the next call starts a fresh one.
                StopAgent();
                return new WheelbaseResult(false, "Moza ajanı 60 sn içinde cevap vermedi, durduruldu.");
            }
            // The payload is "status\tmessage"; any status other than OK, such as the ERR from the
            // exit handler, counts as failure.
            var parts = _result.Task.Result.Split('\t', 2);
            var ok = parts[0] == "OK";
            var msg = parts.Length > 1 ? parts[1] : "";
            return new WheelbaseResult(ok, $"[moza] \"{preset.Name}\": {msg}");
        }
        finally { _pendingId = null; _lock.Release(); }
    }

    public async Task<WheelbaseReading> ReadAsync()
    {
        await _lock.WaitAsync();
        try
        {
            if (!await EnsureAgentAsync())
                return new WheelbaseReading(false, "Moza'ya bağlanılamadı (Pit House açık mı, Base bağlı mı?)");

            var id = (++_seq).ToString();
            _pendingId = id;
            _result = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            await _agent!.StandardInput.WriteLineAsync("READ\t" + id);
            await _agent.StandardInput.FlushAsync();

            // Unlike ApplyAsync, a read timeout leaves the child running.
            if (await Task.WhenAny(_result.Task, Task.Delay(15000)) != _result.Task)
                return new WheelbaseReading(false, "Moza 15 sn içinde cevap vermedi.");

            var parts = _result.Task.Result.Split('\t', 2);
            if (parts[0] != "OK")
                return new WheelbaseReading(false, "Moza'dan değer okunamadı.");

            int? ffb = null, angle = null;
            // A payload of "ffb=75;angle=900" yields 75 and 900. Unknown keys and values that
            // aren't integers are skipped.
            foreach (var kv in (parts.Length > 1 ? parts[1] : "").Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var q = kv.Split('=');
                if (q.Length == 2 && int.TryParse(q[1], out var v))
                {
                    if (q[0] == "ffb") ffb = v;
                    else if (q[0] == "angle") angle = v;
                }
            }
            var shown = new List<string>();
            if (ffb != null) shown.Add($"FFB %{ffb}");
            if (angle != null) shown.Add($"açı {angle}°");
            return new WheelbaseReading(true, "Moza: " + string.Join(", ", shown) + " (damper ve sürtünme Moza'dan okunamıyor)",
                ffb, angle, null, null);
        }
        finally { _pendingId = null; _lock.Release(); }
    }

    // --- ajan yaşam döngüsü -------------------------------------------------

    private async Task<bool> EnsureAgentAsync()
    {
        // A running child is reused; an exited one is disposed and replaced.
        if (_agent is { HasExited: false }) return true;
        _agent?.Dispose();

        // Created before the start, so READY or FAIL from the new child completes this instance.
        _ready = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        var psi = new ProcessStartInfo(Environment.ProcessPath!, "--moza-agent")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            CreateNoWindow = true,
            WorkingDirectory = AppContext.BaseDirectory,
        };

        var p = new Process { StartInfo = psi, EnableRaisingEvents = true };
        p.OutputDataReceived += (_, e) => { if (e.Data != null) OnAgentLine(e.Data); };
        // TrySetResult does nothing when the task is already complete, so a normal QUIT after
        // READY has no effect on _ready.
        p.Exited += (_, _) => {
            // The unchecked cast shows negative codes in hex, for example -1 becomes 0xFFFFFFFF.
            var hex = unchecked((uint)SafeExitCode(p));
            Log?.Invoke($"[moza] ajan kapandı (çıkış kodu 0x{hex:X8})");
            _ready?.TrySetResult(false);
            _result?.TrySetResult($"ERR\tMoza ajanı beklenmedik şekilde kapandı (0x{hex:X8})");
        };

        Log?.Invoke("[moza] ajan başlatılıyor (SDK hazır olana kadar ~5 sn)...");
        p.Start();
        // Asynchronous reading must begin after Start and feeds OnAgentLine line by line.
        p.BeginOutputReadLine();
        _agent = p;

        // SDK hazır olana kadar ~5 sn; 30 sn pay bırakıyoruz.
        if (await Task.WhenAny(_ready.Task, Task.Delay(30000)) == _ready.Task && _ready.Task.Result)
            return true;

        StopAgent();
        return false;
    }

    private void OnAgentLine(string line)
    {
        var parts = line.Split('\t', 2);
        switch (parts[0])
        {
            case "LOG": Log?.Invoke("[moza] " + (parts.Length > 1 ? parts[1] : "")); break;
            case "READY": _ready?.TrySetResult(true); break;
            case "FAIL":
                Log?.Invoke("[moza] " + (parts.Length > 1 ? parts[1] : "başlatılamadı"));
                _ready?.TrySetResult(false);
                break;
            case "RESULT":
                // "RESULT\t7\tOK\tdone" splits into the id "7" and the payload "OK\tdone"; a line
                // with a stale id is dropped.
                var r = line.Split('\t', 3);
                if (r.Length == 3 && r[1] == _pendingId) _result?.TrySetResult(r[2]);
                break;
        }
    }

    /// <summary>
    /// ExitCode throws when it isn't available; -1 stands in for it in the log message.
    /// </summary>
    private static int SafeExitCode(Process p) { try { return p.ExitCode; } catch { return -1; } }

    private void StopAgent()
    {
        var p = _agent;
        // The field is cleared first, so EnsureAgentAsync starts a new child even if the shutdown
        // below fails.
        _agent = null;
        if (p == null) return;
        try
        {
            if (!p.HasExited)
            {
                try { p.StandardInput.WriteLine("QUIT"); p.StandardInput.Flush(); } catch { }
                // The child gets 3 s to exit after QUIT; after that it is killed with any
                // processes it started.
                if (!p.WaitForExit(3000)) p.Kill(entireProcessTree: true);
            }
        }
        catch { }
        p.Dispose();
    }

    public void Dispose() => StopAgent();

    internal static string ValueOrDash(int? v) => v?.ToString() ?? "-";
}
