namespace BririRo.PC.Tests;

/// <summary>The Moza modes of the built program, each a process of its own against the SDK stand-in.</summary>
public class MozaTests
{
    private static async Task<List<string>> RunMode(string mode, string? exe = null)
    {
        var output = new List<string>();
        using var p = TestEnv.Start(mode, output, exe: exe);
        // If the token fires first, WaitForExitAsync throws and the test fails.
        await p.WaitForExitAsync(new CancellationTokenSource(60000).Token);
        p.WaitForExit(); // the last output lines
        Assert.Equal(0, p.ExitCode);
        return output;
    }

    [Fact]
    public async Task ProbeReadsEveryGetterAndRemovesTheSdk()
    {
        var output = await RunMode("--moza-probe");
        Assert.Equal(14, output.Count(l => System.Text.RegularExpressions.Regex.IsMatch(l, @"^   get\w+ = \S.*\[OK\]$")));
        Assert.Contains("-> removeMozaSDK çağrılıyor", output);
        Assert.Equal("Okuma bitti. Base'e hiçbir şey yazılmadı.", output[^1]);
    }

    [Theory]
    [InlineData("--moza-angle-test", "GERİ ALINDI: Base yine 900/900. Test bitti.")]
    [InlineData("--moza-resist-test", "TEST BAŞARILI: tüm değerler eski hallerine döndü (taze okumayla doğrulandı).")]
    [InlineData("--moza-ffb-test", "TEST BAŞARILI: tüm değerler eski hallerine döndü (taze okumayla doğrulandı).")]
    public async Task WriteTestsWriteVerifyAndRestore(string mode, string verdict)
    {
        var output = await RunMode(mode);
        Assert.Contains(verdict, output);
        Assert.DoesNotContain(output, l => l.Contains('✗') || l.Contains("UYUŞMADI"));
    }

    [Fact]
    public async Task WithoutTheSdkDllTheModeSaysItIsMissing()
    {
        // The program alone in a folder of its own: no deps file, so the host takes what is beside it.
        var dir = Directory.CreateTempSubdirectory().FullName;
        foreach (var name in new[] { "BririRo.PC", "BririRo.PC.dll", "BririRo.PC.runtimeconfig.json" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(dir, name));
        // Without the SDK DLL beside it, the probe must still end with exit code 0 after saying
        // so.
        var output = await RunMode("--moza-probe", Path.Combine(dir, "BririRo.PC"));
        Assert.Contains(output, l => l.StartsWith("Moza SDK yüklenemedi: MOZA_API_CSharp.dll bulunamadı"));
    }

    [Fact]
    public async Task AgentReadsAppliesWithReadBackAndIgnoresBadLines()
    {
        var output = new List<string>();
        using var agent = TestEnv.Start("--moza-agent", output);
        await TestEnv.WaitFor(output, "READY");
        // APPLY 2 sets ffb 55, angle 1080 and damper 30 and leaves friction as -; APPLY 3 with too
        // few fields and the unknown HELLO get no RESULT, and READ 5 shows the written values.
        agent.StandardInput.Write("READ\t1\nAPPLY\t2\t55\t1080\t30\t-\nAPPLY\t3\t1\nHELLO\t4\nREAD\t5\nQUIT\n");
        await agent.WaitForExitAsync(new CancellationTokenSource(60000).Token);
        agent.WaitForExit();

        var results = output.Where(l => l.StartsWith("RESULT")).ToList();
        Assert.Equal(new[]
        {
            "RESULT\t1\tOK\tffb=80;angle=900",
            "RESULT\t2\tOK\tDoğrulandı: açı 1080, FFB 55. Yazıldı (Pit House'tan bakılabilir): damper 30.",
            "RESULT\t5\tOK\tffb=55;angle=1080",
        }, results);
        // Every stdout line must be protocol, because the agent's stdout carries nothing else.
        Assert.All(output, l => Assert.Matches("^(LOG\t|READY$|RESULT\t)", l));
    }
}
