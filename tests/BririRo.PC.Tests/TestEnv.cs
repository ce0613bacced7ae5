using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace BririRo.PC.Tests;

/// <summary>Points the user folders at a temp folder before any store is made, and starts the built program.</summary>
public static class TestEnv
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "bririro-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Init()
    {
        // On Linux GetFolderPath gives "" for a folder that doesn't exist, so they are made first.
        Directory.CreateDirectory(Path.Combine(Home, ".config"));
        Directory.CreateDirectory(Path.Combine(Home, ".local", "share"));
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, ".local", "share"));
        // The WMI stand-in lists the card links of the current folder.
        Directory.SetCurrentDirectory(Directory.CreateDirectory(Path.Combine(Home, "ports")).FullName);
    }

    /// <summary>Starts the program's apphost with its output read line by line into <paramref name="output"/>.</summary>
    public static Process Start(string args, List<string> output, string? workDir = null, string? exe = null)
    {
        var p = new Process
        {
            StartInfo = new ProcessStartInfo(exe ?? Path.Combine(AppContext.BaseDirectory, "BririRo.PC"), args)
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false,
                WorkingDirectory = workDir ?? AppContext.BaseDirectory,
            },
        };
        p.OutputDataReceived += (_, e) => { if (e.Data != null) lock (output) output.Add(e.Data); };
        p.Start();
        p.BeginOutputReadLine();
        return p;
    }

    /// <summary>Waits until <paramref name="count"/> lines containing <paramref name="text"/> have arrived.</summary>
    public static async Task WaitFor(List<string> output, string text, int count = 1, int seconds = 30)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; await Task.Delay(50))
            lock (output)
                if (output.Count(l => l.Contains(text)) >= count) return;
        lock (output) throw new TimeoutException($"'{text}' gelmedi:\n" + string.Join("\n", output));
    }
}

/// <summary>Tests that share the user folders' files run one after another.</summary>
[CollectionDefinition("user folders")]
public class UserFolders;
