/*
 * Checks a server for a newer release and downloads its installer. CheckAsync first loads an
 * embedded ECDSA public key, then fetches a signed envelope and verifies the signature over the
 * decoded payload bytes before it deserializes them as a manifest. DownloadAsync takes the chosen
 * UpdatePackage, streams it to a temporary file and moves it into place only if its size and
 * SHA-256 match the package. Both calls share one static HttpClient and the same JSON options, and
 * both use IsValidPackage to gate a package. VersionUtil reduces every version to three parts so
 * that remote and local versions compare consistently.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BririRo.PC.Updates;

public sealed class UpdatePackage
{
    public string Version { get; set; } = "";
    public string Url { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
    public string Notes { get; set; } = "";
    public string? MinSimWorld { get; set; }
}

/// <summary>
/// Sunucudaki manifest. Sunucu imzalı bir zarf (<c>{"payload":…,"signature":…}</c>) gönderir;
/// içindeki payload bu yapıdır. Alanlar büyük/küçük harf duyarsız okunur.
/// </summary>
public sealed class UpdateManifest
{
    public int Schema { get; set; } = 1;
    public DateTimeOffset Published { get; set; }
    public UpdatePackage? SimWorld { get; set; }
    public Dictionary<string, UpdatePackage> Devices { get; set; } = new();
    /// <summary>
    /// Shared by the envelope and the payload. Case-insensitive reading lets "Payload" and
    /// "payload" both bind, and null members are left out when writing.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
}

public sealed class SignedManifest
{
    /// <summary>Manifest JSON'u tam olarak bu baytlarla imzalanır (base64).</summary>
    public string Payload { get; set; } = "";
    public string Signature { get; set; } = "";
}

public static class VersionUtil
{
    public static Version? Parse(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        return Version.TryParse(s.Trim().TrimStart('v', 'V'), out var v)
            ? new Version(v.Major, v.Minor, Math.Max(v.Build, 0)) : null;
    }
    public static Version Current
    {
        get { var v = typeof(VersionUtil).Assembly.GetName().Version ?? new Version(0, 0, 0);
              return new Version(v.Major, v.Minor, Math.Max(v.Build, 0)); }
    }
    /// <summary>
    /// Prints three parts, which Parse and Current always supply.
    /// </summary>
    public static string Text(Version v) => v.ToString(3);
}

public sealed record UpdateCheckResult(UpdateCheckState State, string Message, UpdateManifest? Manifest = null);

public static class UpdateService
{
    public const string BaseUrl = "https://www.dalrivo.com/soft/update/";
    /// <summary>
    /// One client for every request, so the ten-minute timeout and the user-agent header apply to
    /// manifest checks and to downloads alike.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        var c = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("SimWorld/" + VersionUtil.Text(VersionUtil.Current));
        return c;
    }

    /// <summary>
    /// Only the exact string "beta" selects the beta list; null or any other value gives the stable
    /// one.
    /// </summary>
    public static string ManifestFile(string? channel) => channel == "beta" ? "manifest-beta.json" : "manifest.json";

    public static string DownloadDir
    {
        get
        {
            var d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                 "SimWorld", "updates");
            // Created on each read, so callers can write into the folder straight away.
            Directory.CreateDirectory(d);
            return d;
        }
    }

    /// <summary>Gömülü kaynaktaki açık anahtar; yoksa null.</summary>
    private static ECDsa? LoadPublicKey()
    {
        // Any failure, including a malformed PEM, gives null, which CheckAsync reports as NoKey.
        // The caller owns the returned key and must dispose it.
        try
        {
            var s = System.Windows.Application.GetResourceStream(
                new Uri("pack://application:,,,/Assets/update_public.pem"));
            if (s == null) return null;
            using var r = new StreamReader(s.Stream, Encoding.ASCII);
            var ec = ECDsa.Create();
            ec.ImportFromPem(r.ReadToEnd());
            return ec;
        }
        catch { return null; }
    }

    /// <summary>
    /// Loads the key only to test that it exists, then disposes it.
    /// </summary>
    public static bool HasPublicKey { get { using var k = LoadPublicKey(); return k != null; } }

    public static async Task<UpdateCheckResult> CheckAsync(string? channel, CancellationToken ct = default)
    {
        using var key = LoadPublicKey();
        // Without a key nothing is fetched, because an unsigned manifest can't be trusted.
        if (key == null) return new(UpdateCheckState.NoKey, "Bu derlemede güncelleme anahtarı yok; otomatik güncelleme kapalı.");

        try
        {
            // The tick count makes every URL unique, so a cache can't return an older list.
            var url = BaseUrl + ManifestFile(channel) + "?t=" + DateTime.UtcNow.Ticks; // önbellek aşımı
            using var resp = await Http.GetAsync(url, ct);
            // A 404 means that no list has been published yet and is reported separately. Other
            // error codes throw HttpRequestException from the next line.
            if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
                return new(UpdateCheckState.NoManifest, "Sunucuda henüz güncelleme listesi yok.");
            resp.EnsureSuccessStatusCode();
            var json = await resp.Content.ReadAsStringAsync(ct);

            var sm = JsonSerializer.Deserialize<SignedManifest>(json, UpdateManifest.Json);
            if (sm == null || sm.Payload.Length == 0 || sm.Signature.Length == 0)
                return new(UpdateCheckState.Failed, "Güncelleme listesi okunamadı.");

            // Malformed base64 throws FormatException, which the last catch turns into Failed.
            byte[] payload = Convert.FromBase64String(sm.Payload), sig = Convert.FromBase64String(sm.Signature);
            // The signature covers the exact payload bytes, so those same bytes are deserialized
            // below rather than re-encoded JSON.
            if (!key.VerifyData(payload, sig, HashAlgorithmName.SHA256))
                return new(UpdateCheckState.Failed, "Güncelleme listesinin imzası geçersiz, yok sayıldı.");

            var man = JsonSerializer.Deserialize<UpdateManifest>(payload, UpdateManifest.Json);
            if (man == null)
                return new(UpdateCheckState.Failed, "Güncelleme listesi okunamadı.");
            var rem = VersionUtil.Parse(man.SimWorld?.Version);
            // Available only when the remote version is strictly newer and the package passes
            // IsValidPackage. An unparsable version or an invalid package falls through to
            // UpToDate.
            if (rem != null && rem > VersionUtil.Current && IsValidPackage(man.SimWorld!))
                return new(UpdateCheckState.Available, "SimWorld " + VersionUtil.Text(rem) + " hazır.", man);
            return new(UpdateCheckState.UpToDate, "SimWorld güncel.", man);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // An OperationCanceledException without caller cancellation comes from the HttpClient
            // timeout. A real cancellation skips all three handlers and reaches the caller.
            return new(UpdateCheckState.Failed, "Sunucu yanıt vermedi.");
        }
        catch (HttpRequestException ex)
        {
            return new(UpdateCheckState.Failed, "Sunucuya ulaşılamadı: " + ex.Message);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return new(UpdateCheckState.Failed, "Güncelleme denetlenemedi: " + ex.Message);
        }
    }

    /// <summary>
    /// Needs an absolute https URL, a hash of 64 characters (a SHA-256 digest in hex) and a
    /// positive size. Only the length of the hash is checked here.
    /// </summary>
    private static bool IsValidPackage(UpdatePackage p) =>
        Uri.TryCreate(p.Url, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps
        && p.Sha256.Length == 64 && p.Size > 0;

    /// <summary>Parmak izi önceki indirmeyle tutuyorsa yeniden indirmez.</summary>
    public static async Task<string> DownloadAsync(UpdatePackage p, IProgress<double>? progress,
                                                   CancellationToken ct = default)
    {
        if (!IsValidPackage(p)) throw new InvalidOperationException("Paket bilgisi eksik ya da adres HTTPS değil.");
        var uri = new Uri(p.Url);
        // The file name comes from the URL path, for example ".../files/Setup_1.4.0.exe" gives
        // "Setup_1.4.0.exe".
        var name = Path.GetFileName(uri.AbsolutePath);
        // URL'den alınan dosya adı boşsa ya da geçersiz karakter içeriyorsa güvenli bir ad seçilir.
        if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) name = "SimWorld_Setup.exe";
        var target = Path.Combine(DownloadDir, name);
        var temp = target + ".indiriliyor";

        // Both sides of the comparison are lowercase hex, so a hash in uppercase in the manifest
        // still matches.
        if (File.Exists(target) && new FileInfo(target).Length == p.Size
            && await Sha256Async(target, ct) == p.Sha256.ToLowerInvariant())
        {
            progress?.Report(1);
            return target;
        }

        // The response and both streams close at the end of this block, so the temporary file is
        // flushed and unlocked before it is measured, hashed and moved.
        using (var resp = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            resp.EnsureSuccessStatusCode();
            await using var src = await resp.Content.ReadAsStreamAsync(ct);
            await using var dst = File.Create(temp);
            var buf = new byte[81920];
            long done = 0;
            int n;
            while ((n = await src.ReadAsync(buf, ct)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n), ct);
                done += n;
                // Up to 1024 extra bytes are tolerated while streaming; anything above that stops
                // the download. The exact size is enforced after the loop.
                if (done > p.Size + 1024) throw new InvalidOperationException("Dosya beklenenden büyük, indirme durduruldu.");
                // The fraction can slightly exceed 1 within that tolerance; with Size 1,000,000, a
                // first chunk of 81,920 bytes reports 0.08192.
                progress?.Report((double)done / p.Size);
            }
        }

        var info = new FileInfo(temp);
        var hash = await Sha256Async(temp, ct);
        if (info.Length != p.Size || hash != p.Sha256.ToLowerInvariant())
        {
            try { File.Delete(temp); } catch { }
            throw new InvalidOperationException("İndirilen dosya doğrulanamadı (boyut ya da parmak izi tutmuyor). Kurulmadı.");
        }
        // The final name appears only after verification, so the reuse check above never sees a
        // partly written file.
        File.Move(temp, target, overwrite: true);
        return target;
    }

    public static async Task<string> Sha256Async(string path, CancellationToken ct = default)
    {
        await using var f = File.OpenRead(path);
        var h = await SHA256.HashDataAsync(f, ct);
        // Lowercase hex, the form that both comparisons in DownloadAsync expect.
        return Convert.ToHexString(h).ToLowerInvariant();
    }

    public static void StartInstaller(string path)
        => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path, "/SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS") { UseShellExecute = true });

    /// <summary>3 günden eski indirmeler silinir.</summary>
    public static void CleanupOldDownloads()
    {
        try
        {
            // Compares local last-write times; the first error ends the whole sweep without a
            // report.
            foreach (var f in Directory.GetFiles(DownloadDir))
                if (DateTime.Now - File.GetLastWriteTime(f) > TimeSpan.FromDays(3)) File.Delete(f);
        }
        catch { /* bu bakımın görünür olması önemli değil */ }
    }
}
