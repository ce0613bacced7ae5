/*
 * Exercises the update service's check, download and cleanup steps, plus the version parser and
 * the card text sanitizer. The download tests write files straight into the service's download
 * folder. A matching file there is returned as is. A plain-http package is refused before any
 * fetch.
 */
using System.Security.Cryptography;
using BririRo.PC.Devices;
using BririRo.PC.Updates;

namespace BririRo.PC.Tests;

public class UpdateTests
{
    [Fact]
    public async Task CheckSaysThisBuildHasNoKey() =>
        Assert.Equal(UpdateCheckState.NoKey, (await UpdateService.CheckAsync(null)).State);

    [Fact]
    public async Task MatchingDownloadIsReused()
    {
        var bytes = "kurulum"u8.ToArray();
        var path = Path.Combine(UpdateService.DownloadDir, "reuse.exe");
        // The file is placed where a download of "reuse.exe" would land.
        File.WriteAllBytes(path, bytes);
        // Size and hash match the file on disk. The host is under the reserved .invalid domain, so
        // the test passes only if no fetch is made.
        var package = new UpdatePackage
        {
            Url = "https://updates.invalid/reuse.exe", Size = bytes.Length,
            Sha256 = Convert.ToHexString(SHA256.HashData(bytes)), // upper case, as a manifest may have it
        };
        double reported = 0;
        Assert.Equal(path, await UpdateService.DownloadAsync(package, new SyncProgress(v => reported = v)));
        // A reused file still reports full progress.
        Assert.Equal(1, reported);
    }

    [Fact]
    public async Task PackageOutsideHttpsIsRefused()
    {
        // The size and hash are well formed, so the refusal rests on the http scheme alone.
        var package = new UpdatePackage { Url = "http://updates.invalid/a.exe", Size = 1, Sha256 = new string('a', 64) };
        await Assert.ThrowsAsync<InvalidOperationException>(() => UpdateService.DownloadAsync(package, null));
    }

    [Fact]
    public void CleanupRemovesOnlyOldDownloads()
    {
        var old = Path.Combine(UpdateService.DownloadDir, "old.exe");
        var fresh = Path.Combine(UpdateService.DownloadDir, "fresh.exe");
        File.WriteAllText(old, "");
        File.WriteAllText(fresh, "");
        // The old file is backdated four days, while the fresh one keeps the current write time.
        File.SetLastWriteTime(old, DateTime.Now.AddDays(-4));
        UpdateService.CleanupOldDownloads();
        Assert.False(File.Exists(old));
        Assert.True(File.Exists(fresh));
    }

    [Theory]
    [InlineData("v1.4", "1.4.0")]
    [InlineData(" 2.0.7 ", "2.0.7")]
    [InlineData("yeni", null)]
    [InlineData(null, null)]
    public void VersionParse(string? text, string? version) =>
        Assert.Equal(version, VersionUtil.Parse(text)?.ToString());

    [Fact]
    public void CardTextLosesCommasAndLineBreaksAndIsCut() =>
        Assert.Equal("GT3  Monza ", CardText.Sanitize("GT3, Monza\r\nyarış", 11));

    /// <summary>
    /// Calls the callback inline. Progress&lt;T&gt; would post it through a synchronization context
    /// or the thread pool, and the assertion could run first.
    /// </summary>
    private sealed class SyncProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
