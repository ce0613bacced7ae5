namespace BririRo.PC.Tests;

public class StartTests
{
    [Fact]
    public async Task ProgramStartsSearchesAndEndsOnEnter()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var output = new List<string>();
        using var p = TestEnv.Start("--fake", output, dir);
        await TestEnv.WaitFor(output, "güncelleme anahtarı yok");
        await TestEnv.WaitFor(output, "CH340 portu bulunamadı");
        p.StandardInput.WriteLine();
        Assert.True(p.WaitForExit(10000));
        Assert.Equal(0, p.ExitCode);
    }
}
