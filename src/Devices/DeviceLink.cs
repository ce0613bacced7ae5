/*
 * Opens a serial connection to a card, starts a background reader thread, confirms the card's
 * identity with a WHO/ID exchange, and then sends commands tagged with sequence numbers.
 * CommandAsync records a TaskCompletionSource in _pending under its sequence number before
 * sending. The reader thread's HandleLine completes it when the matching "A," reply arrives. ID
 * lines complete _idWait, and LOG and E lines raise events. Every non-empty line refreshes
 * _lastRxTicks, which IsAlive checks. Dispose stops the loop, closes the port and fails any
 * waiting commands.
 */
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Text;

namespace BririRo.PC.Devices;

/// <summary>Identity a card reports with the WHO command.</summary>
public sealed record DeviceInfo(string Port, string Family, string Type, string Firmware, int Protocol, string Serial);

/// <summary>Result of a command sent to the card.</summary>
public sealed record CommandResult(bool Ok, string Detail);

/// <summary>One open serial connection to a card, with its reader thread and the
/// request/response matching.</summary>
public sealed class DeviceLink : IDisposable
{
    /// <summary>
    /// TryConnectAsync compares this with the protocol the card reports, but a mismatch only logs a
    /// warning and the link is still returned.
    /// </summary>
    public const int ProtocolVersion = 1;
    private const int AliveTimeoutMs = 3000;

    private readonly SerialPort _port;
    private readonly object _writeLock = new();
    private readonly object _pendingLock = new();
    /// <summary>
    /// Guarded by _pendingLock. An entry leaves through a reply, a timeout, a send failure or
    /// Dispose.
    /// </summary>
    private readonly Dictionary<int, TaskCompletionSource<string>> _pending = new();
    private Thread? _reader;
    private volatile bool _running;
    /// <summary>
    /// Written by AskWhoAsync and read on the reader thread, so only one WHO wait can be active at
    /// once.
    /// </summary>
    private volatile TaskCompletionSource<string>? _idWait;
    /// <summary>
    /// Holds the Environment.TickCount64 of the last non-empty line and is accessed through
    /// Interlocked because the reader thread writes it.
    /// </summary>
    private long _lastRxTicks;
    private int _seq;

    public DeviceInfo Info { get; private set; } = null!;
    public event Action<string>? Log;
    public event Action<string[]>? DeviceEvent;

    /// <summary>True while data is arriving within the timeout window.</summary>
    public bool IsAlive => _running && _port.IsOpen
        && Environment.TickCount64 - Interlocked.Read(ref _lastRxTicks) < AliveTimeoutMs;

    /// <summary>
    /// ReadTimeout of 500 ms makes ReadLine throw TimeoutException twice a second, so ReadLoop can
    /// recheck _running. "\n" matches the line ending Send writes.
    /// </summary>
    private DeviceLink(string portName) =>
        _port = new SerialPort(portName, 115200)
        {
            NewLine = "\n",
            Encoding = new UTF8Encoding(false),
            ReadTimeout = 500,
            WriteTimeout = 500,
            DtrEnable = false,
            RtsEnable = false,
        };

    /// <summary>Opens the port and checks that a Dalrivo card answers.</summary>
    public static async Task<DeviceLink?> TryConnectAsync(string portName, Action<string> log, CancellationToken ct)
    {
        var link = new DeviceLink(portName);
        try
        {
            // An open failure is logged and returns null instead of throwing.
            try { link._port.Open(); }
            catch (Exception e)
            {
                log($"{portName}: açılamadı ({e.Message}). Başka bir program portu kullanıyor olabilir.");
                link.Dispose();
                return null;
            }

            // The reader must already be running before WHO is sent, or the ID reply would go
            // unseen.
            link.StartReader();
            // Cancellation here throws into the outer catch, which disposes the link and rethrows.
            await Task.Delay(300, ct);
            var id = await link.AskWhoAsync(TimeSpan.FromSeconds(1.5));
            if (id == null)
            {
                // The card may still be booting.
                await Task.Delay(2000, ct);
                id = await link.AskWhoAsync(TimeSpan.FromSeconds(2));
            }
            if (id == null)
            {
                log($"{portName}: Dalrivo cihazı cevap vermedi.");
                link.Dispose();
                return null;
            }

            // ID,SDX,<family>,<type>,<firmware>,<protocol>,<serial>
            var f = id.Split(',');
            // The identity needs at least seven fields with a numeric protocol; anything shorter is
            // treated as old firmware.
            if (f.Length < 7 || !int.TryParse(f[5], out var proto))
            {
                log($"{portName}: kart eski firmware çalıştırıyor ({id}). Yeni firmware'i yükleyin.");
                link.Dispose();
                return null;
            }
            // For example, "ID,SDX,F,T,2.0,1,X9" gives Family F, Type T, Firmware 2.0, Protocol 1
            // and Serial X9. Fields 0 and 1 are not checked.
            link.Info = new DeviceInfo(portName, f[2], f[3], f[4], proto, f[6]);
            if (proto != ProtocolVersion)
                log($"UYARI: kart protokol {proto} bildiriyor, uygulama {ProtocolVersion} bekliyor.");
            return link;
        }
        catch
        {
            link.Dispose();
            throw;
        }
    }

    public void Send(string line)
    {
        // The lock stops lines written from different threads from interleaving on the port.
        lock (_writeLock) _port.Write(line + "\n");
    }

    /// <summary>Sends a command with a sequence number and waits for the card's
    /// answer.</summary>
    public async Task<CommandResult> CommandAsync(string command, TimeSpan? timeout = null)
    {
        var seq = Interlocked.Increment(ref _seq);
        // Asynchronous continuations stop the reader thread's TrySetResult from running the
        // awaiting code inline on that thread.
        var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registering before sending means a fast reply cannot arrive before its entry exists.
        lock (_pendingLock) _pending[seq] = tcs;
        try { Send($"C,{seq},{command}"); }
        catch (Exception e)
        {
            lock (_pendingLock) _pending.Remove(seq);
            return new CommandResult(false, "SEND_FAILED: " + e.Message);
        }

        // The default wait is one second. After a timeout the entry is removed, so a late reply
        // finds nothing and is dropped.
        if (await Task.WhenAny(tcs.Task, Task.Delay(timeout ?? TimeSpan.FromSeconds(1))) != tcs.Task)
        {
            lock (_pendingLock) _pending.Remove(seq);
            return new CommandResult(false, "TIMEOUT");
        }

        var r = tcs.Task.Result;
        // "OK" gives (true, ""), "OK,12" gives (true, "12"), "ERR,BUSY" gives (false, "BUSY"), and
        // any other text is returned unchanged as a failure.
        if (r == "OK") return new CommandResult(true, "");
        if (r.StartsWith("OK,")) return new CommandResult(true, r[3..]);
        return new CommandResult(false, r.StartsWith("ERR,") ? r[4..] : r);
    }

    private async Task<string?> AskWhoAsync(TimeSpan timeout)
    {
        var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        _idWait = tcs;
        try
        {
            try { Send("WHO"); }
            catch { return null; }
            // Returns the full ID line, or null if nothing arrives within the timeout.
            return await Task.WhenAny(tcs.Task, Task.Delay(timeout)) == tcs.Task ? tcs.Task.Result : null;
        }
        finally { _idWait = null; }
    }

    private void StartReader()
    {
        _running = true;
        // A background thread does not keep the process alive on exit.
        _reader = new Thread(ReadLoop) { IsBackground = true, Name = "BririRo okuyucu " + _port.PortName };
        _reader.Start();
    }

    private void ReadLoop()
    {
        while (_running)
        {
            string line;
            try { line = _port.ReadLine(); }
            catch (TimeoutException) { continue; }
            catch (Exception) { _running = false; break; }
            line = line.Trim();
            // Blank lines do not count as activity.
            if (line.Length == 0) continue;
            Interlocked.Exchange(ref _lastRxTicks, Environment.TickCount64);
            HandleLine(line);
        }
    }

    private void HandleLine(string line)
    {
        // This runs on the reader thread, so Log and DeviceEvent subscribers are called there.
        if (line.StartsWith("ID,"))
            _idWait?.TrySetResult(line);
        else if (line == "PONG")
        {
            /* keep-alive, already counted as activity */
        }
        else if (line.StartsWith("LOG,"))
            Log?.Invoke("[kart] " + line[4..]);
        else if (line.StartsWith("A,"))
        {
            // A,<seq>,OK | A,<seq>,OK,<info> | A,<seq>,ERR,<code>
            var p = line.Split(',', 3);
            // Splitting into three parts keeps the reply intact: "A,5,OK,x,y" gives "OK,x,y". An
            // unknown or already-removed sequence number is ignored.
            if (p.Length == 3 && int.TryParse(p[1], out var seq))
            {
                TaskCompletionSource<string>? tcs;
                lock (_pendingLock) _pending.Remove(seq, out tcs);
                tcs?.TrySetResult(p[2]);
            }
        }
        else if (line.StartsWith("E,"))
        {
            var p = line.Split(',');
            if (p.Length >= 3 && p[1] == "PAGE")
                Log?.Invoke("[kart] sayfa dokunarak değiştirildi: " + (p[2] == "TRUCK" ? "kamyon" : "yarış"));
            // Every E line is forwarded as its split fields, including the leading "E".
            DeviceEvent?.Invoke(p);
        }
        else Log?.Invoke("[kart] tanınmayan satır: " + line);
    }

    public void Dispose()
    {
        _running = false;
        try { if (_port.IsOpen) _port.Close(); } catch { }
        _port.Dispose();
        lock (_pendingLock)
        {
            // CommandAsync turns this into a failed result with Detail "DISCONNECTED".
            foreach (var tcs in _pending.Values) tcs.TrySetResult("ERR,DISCONNECTED");
            _pending.Clear();
        }
    }
}
