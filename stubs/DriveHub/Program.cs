// Stand-in for the DriveHub 3.5 dashboard card, to run the program off Windows without one. It makes a
// pty pair with socat and links the program's end as COM<n> (default COM7) in the current folder, where
// the WMI stand-in finds it; on its own end it answers the card protocol and prints what it receives
// (telemetry only about once a second). Each line typed on stdin (e.g. E,PRESET,gt3) goes to the
// program. End of input or Ctrl+C unplugs the card: the link goes and the card falls silent, so the
// program loses it and closes its port; only then does the pty go, because .NET's serial port on Linux
// can hang closing a port whose other end vanished under pending writes.
using System.Diagnostics;

var port = args.Length > 0 ? args[0] : "COM7";
// setsid keeps the terminal's Ctrl+C from socat.
using var socat = Process.Start(new ProcessStartInfo("setsid", $"socat pty,raw,echo=0,link={port} STDIO")
{
    RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false,
})!;
var gate = new object();
var presets = new List<string>();
var version = "0"; // of the last PCLR
var telemetry = 0;
var unplugged = false;

Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    Unplug();
    Environment.Exit(0);
};
while (!File.Exists(port) && !socat.HasExited) await Task.Delay(50);
Console.WriteLine($"DriveHub kartı {port} üzerinde. Olay satırı yazın (ör. E,PRESET,gt3); Ctrl+D kartı çıkarır.");

_ = Task.Run(() =>
{
    while (socat.StandardOutput.ReadLine() is { } line) Answer(line.Trim());
});
while (Console.ReadLine() is { } typed)
    if (typed.Length > 0) Send(typed);
Unplug();

void Send(string line)
{
    lock (gate)
    {
        socat.StandardInput.Write(line + "\n");
        socat.StandardInput.Flush();
    }
}

void Answer(string line)
{
    if (unplugged) return;
    if (line.StartsWith("D,spd=") && telemetry++ % 30 != 0) return;
    Console.WriteLine("< " + line);
    if (line == "WHO") Send("ID,SDX,DRIVEHUB,DASH,1.2.0,1,BR000001");
    else if (line == "PING") Send("PONG");
    else if (line.Split(',', 3) is ["C", var seq, var command]) Send($"A,{seq},{Command(command.Split(','))}");
}

string Command(string[] c)
{
    switch (c[0])
    {
        case "PVER": return "OK," + version;
        case "PCLR" when c.Length > 1:
            version = c[1];
            presets.Clear();
            return "OK";
        case "PADD" when c.Length > 1:
            presets.Add(c[1]);
            return "OK";
        case "PEND":
            Console.WriteLine($"  kartta {presets.Count} preset: {string.Join(" ", presets)}");
            return "OK";
        case "PACTIVE" or "LAYOUT" or "THEME" or "LED" or "LEDTEST" or "PAGE" or "TUNE" or "TOAST":
            return "OK";
        default:
            return "ERR,UNKNOWN";
    }
}

void Unplug()
{
    unplugged = true;
    File.Delete(port);
    Console.WriteLine("Kart çıkarıldı.");
    Thread.Sleep(8000); // past the program's 3 s wait for a sign of life and its commands still waiting
    try { socat.Kill(); } catch { }
}
