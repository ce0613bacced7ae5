/*
 * Checks that writes reach the wheelbase by lowering one or two settings, verifying them in a
 * fresh SDK session, then restoring and re-verifying the originals. It first reads every original
 * and aborts without writing if any value is not an int within its range. Each setting is then
 * lowered by its step, clamped at the minimum, and verified. The originals are restored in a
 * finally block, the restore is verified, and any mismatches are rewritten once. The first
 * verification decides whether fresh reads can be trusted (methodValid). That in turn decides
 * whether the final verdict is success, a list of unrestored values, or inconclusive.
 */
namespace BririRo.PC.Wheelbases;

/// <summary>
/// Damper/friction veya FFB gücünü biraz düşürür, SDK'yi yeniden açıp taze
/// okumayla doğrular, ardından eski değerleri geri yazar ve geri dönüşü de
/// taze okumayla doğrular; uyuşmayanlar bir kez daha geri yazılır.
/// </summary>
public static class MozaWriteTest
{
    public const string ResistArgument = "--moza-resist-test";
    public const string FfbArgument = "--moza-ffb-test";
    private const int GapBetweenWritesMs = 300;
    private const int SettleBeforeCloseMs = 2000;

    /// <summary>
    /// Damper and friction are lowered by 10 and FFB by 20. For example, a damper of 35 becomes 25,
    /// and an FFB of 15 becomes Math.Max(0, -5) = 0.
    /// </summary>
    private static readonly Setting Damper = new("damper", "getMotorNaturalDamper", "setMotorNaturalDamper", 0, 100, 10);
    private static readonly Setting Friction = new("friction", "getMotorNaturalFriction", "setMotorNaturalFriction", 0, 100, 10);
    private static readonly Setting Ffb = new("FFB gücü", "getMotorFfbStrength", "setMotorFfbStrength", 0, 100, 20);

    /// <summary>
    /// A record has value equality, and instances serve as dictionary keys for the original and
    /// target values.
    /// </summary>
    private sealed record Setting(string Label, string Getter, string Setter, int Min, int Max, int Step);

    /// <summary>
    /// Any argument other than FfbArgument selects the damper and friction pair.
    /// </summary>
    public static Task RunAsync(MozaSdk sdk, Action<string> emit, string argument) =>
        RunAsync(sdk, emit, argument == FfbArgument ? new[] { Ffb } : new[] { Damper, Friction });

    private static async Task RunAsync(MozaSdk sdk, Action<string> emit, Setting[] settings)
    {
        string names = string.Join(", ", settings.Select(s => s.Label));
        emit($"YAZMA TESTİ: {names} yalnızca DÜŞÜRÜLECEK, 8 sn sonra eski değere dönülecek. Direksiyon serbest, oyun kapalı olmalı.");
        if (!await MozaTestRunner.StartAsync(sdk, emit)) return;

        var originals = new Dictionary<Setting, int>();
        foreach (var setting in settings)
        {
            var (value, code) = sdk.Invoke(setting.Getter);
            emit($"   {setting.Getter} = {MozaSdk.Format(value)} [{code}]");
            // All settings are read before any write, so an invalid second setting still aborts
            // with nothing written.
            if (value is not int v || v < setting.Min || v > setting.Max)
            {
                emit(setting.Label + " okunamadı veya aralık dışında: test iptal, hiçbir şey yazılmadı.");
                return;
            }
            originals[setting] = v;
        }

        var written = new List<Setting>();
        var targets = new Dictionary<Setting, int>();
        bool methodValid = false;
        try
        {
            foreach (var setting in settings)
            {
                // An original of 5 gives Math.Max(0, -5) = 0. An original of 0 gives a target of
                // 0, which equals the original, so that setting is skipped and is never restored
                // or verified.
                int target = Math.Max(setting.Min, originals[setting] - setting.Step);
                if (target == originals[setting])
                {
                    emit($"   {setting.Label} zaten {setting.Min}, değiştirilmiyor.");
                    continue;
                }
                // The setting is added before its write, so the finally block restores it even if
                // WriteAsync throws.
                written.Add(setting);
                targets[setting] = target;
                await WriteAsync(sdk, emit, setting, target, $"({setting.Label} {originals[setting]} -> {target})");
            }

            if (written.Count > 0)
            {
                emit("   Pit House'ta yeni değerler görünmeli. Doğrulama yöntemi sınanıyor...");
                var wrong = await VerifyAsync(sdk, emit, written, targets);
                // Stays false when nothing was written or when an exception interrupts the try
                // block before this line.
                methodValid = wrong.Count == 0;
                emit(methodValid
                    ? "   Taze okuma yeni değerleri gördü: doğrulama yöntemi güvenilir."
                    : "   Taze okuma yeni değerleri GÖRMEDİ: SDK okuması doğrulama için güvenilmez, Pit House'a bak.");
            }
        }
        finally
        {
            foreach (var setting in written)
            {
                // Each restore has its own try, so one failing setting does not skip the others.
                // An exception from the try block still propagates after the restores.
                try { await WriteAsync(sdk, emit, setting, originals[setting], "(geri alma)"); }
                catch (Exception ex) { emit("   GERİ ALMA HATASI (" + setting.Label + "): " + ex.Message); }
            }
        }

        // With nothing written there is nothing to verify, so the session is just released.
        if (written.Count == 0)
        {
            sdk.Dispose();
            return;
        }

        // Geri alma taze okumayla doğrulanır; uyuşmayanlar bir kez daha yazılır.
        var verifiedBack = await VerifyAsync(sdk, emit, written, originals);
        // Only the mismatched settings are rewritten and checked again. Whatever still fails after
        // this second attempt is reported by name.
        if (verifiedBack.Count > 0)
        {
            emit("   Uyuşmayan değerler var, geri alma bir kez daha gönderiliyor.");
            foreach (var setting in verifiedBack)
                await WriteAsync(sdk, emit, setting, originals[setting], "(geri alma, 2. deneme)");
            verifiedBack = await VerifyAsync(sdk, emit, verifiedBack, originals);
        }

        // If fresh reads never saw the lowered values, a correct read-back of the originals proves
        // nothing. The verdict is therefore inconclusive even when verifiedBack is empty.
        if (!methodValid)
            emit("SONUÇ BELİRSİZ: SDK okuması güvenilir değil. Pit House'ta kontrol et: "
                 + string.Join(", ", written.Select(s => $"{s.Label} = {originals[s]}")));
        else if (verifiedBack.Count == 0)
            emit("TEST BAŞARILI: tüm değerler eski hallerine döndü (taze okumayla doğrulandı).");
        else
            emit("DİKKAT: şu değerler geri dönmedi, Pit House'tan elle düzelt: "
                 + string.Join(", ", verifiedBack.Select(s => $"{s.Label} = {originals[s]}")));

        sdk.Dispose();
    }

    /// <summary>
    /// Ayarı yazar, sonuç kodunu bildirir ve bir sonraki yazmadan önce kısa bekler.
    /// </summary>
    private static async Task WriteAsync(MozaSdk sdk, Action<string> emit, Setting setting, int value, string note)
    {
        emit($"-> {setting.Setter}({value})  {note}");
        var (_, code) = sdk.Invoke(setting.Setter, value);
        emit("   sonuç: " + code);
        // Waits GapBetweenWritesMs (300 ms) after each setter call before the next write.
        await Task.Delay(GapBetweenWritesMs);
    }

    /// <summary>
    /// Komutların gitmesi için bekler, SDK'yi kapatıp 1 sn sonra yeniden açar
    /// ve taze okumayla beklenen değerleri karşılaştırır. Uyuşmayan ayarları
    /// döner; SDK yeniden açılamazsa hepsini döner.
    /// </summary>
    private static async Task<List<Setting>> VerifyAsync(
        MozaSdk sdk, Action<string> emit, List<Setting> settings, Dictionary<Setting, int> expected)
    {
        emit($"-> Komutların gitmesi için {SettleBeforeCloseMs / 1000} sn bekleniyor, sonra SDK yeniden açılıp taze okunacak");
        await Task.Delay(SettleBeforeCloseMs);
        // Ends the session and starts it again on the same instance. Dispose clears the installed
        // flag so that StartAsync installs again, while Load returns early because the API type is
        // kept. The values are then read from a new session.
        sdk.Dispose();
        await Task.Delay(1000);
        if (!await MozaTestRunner.StartAsync(sdk, emit))
        {
            emit("   Doğrulama için SDK yeniden açılamadı. Pit House'tan kontrol et.");
            // When the session cannot be reopened, every setting passed in is returned as a
            // mismatch, in a new list.
            return settings.ToList();
        }

        var wrong = new List<Setting>();
        foreach (var setting in settings)
        {
            var (value, code) = sdk.Invoke(setting.Getter);
            // A read that is not an int counts as a mismatch.
            bool ok = value is int v && v == expected[setting];
            emit($"   {setting.Label}: okunan {MozaSdk.Format(value)}, beklenen {expected[setting]}  {(ok ? "✓" : "✗")}  [{code}]");
            if (!ok) wrong.Add(setting);
        }
        return wrong;
    }
}
