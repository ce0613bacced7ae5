using System.Globalization;
using System.Text;

namespace BririRo.PC.Telemetry;

/// <summary>
/// Oyundan okunan tek bir anlık durum. Araç değerleri (hız, devir,
/// yakıt, vites) her zaman doludur; tur zamanı, konum, tur numarası
/// yalnız oyun bunları gerçekten veriyorsa doludur (<see cref="IsRace"/>).
/// </summary>
/// <remarks>
/// Cihaza tek satır olarak gider. Tur alanları yalnız <see cref="IsRace"/>
/// doğruysa eklenir; boş tur zamanı <c>-1</c>, boş konum ve tur
/// numarası <c>0</c> olarak yazılır. Ek alanlar yalnız kaynak
/// verdiğinde eklenir.
/// </remarks>
public sealed record TelemetryFrame
{
    public int Speed { get; init; }
    public int Rpm { get; init; }
    /// <summary>
    /// 8000 is the fallback when the source gives no usable maximum.
    /// </summary>
    public int RpmMax { get; init; } = 8000;
    public int Gear { get; init; }
    public float? Fuel { get; init; }

    /// <summary>Şu anki tur zamanı (ms). null = tur sayacı yok.</summary>
    public int? LapCurrentMs { get; init; }

    /// <summary>En iyi tur zamanı (ms). null = henüz tamamlanmadı.</summary>
    public int? LapBestMs { get; init; }

    /// <summary>Son biten tur zamanı (ms). null = henüz tamamlanmadı.</summary>
    public int? LapLastMs { get; init; }

    /// <summary>Sıra. null = sıralı oturumun dışında.</summary>
    public int? Position { get; init; }

    /// <summary>1 tabanlı geçerli tur. Tamamlanan tur + 1.</summary>
    public int? LapNumber { get; init; }

    /// <summary>Pit-lane hız sınırlayıcısı açık mı.</summary>
    public bool PitLimiter { get; init; }

    public static string FormatLap(int? ms)
    {
        // A null or negative value gives the placeholder "-:--.---". For example, 83456 ms gives
        // 1:23.456, with seconds padded to two digits and milliseconds to three. Minutes are not
        // capped, so 3,600,000 ms gives 60:00.000.
        if (ms is not int v || v < 0)
            return "-:--.---";
        var m = v / 60000;
        var s = (v / 1000) % 60;
        var r = v % 1000;
        return $"{m}:{s:00}.{r:000}";
    }

    /// <summary>
    /// Vites göstergesi etiketi: -1 "R", daha küçük negatifler "R2",
    /// "R3"…, 0 "N", 1+ rakam.
    /// </summary>
    public static string FormatGear(int gear) => gear switch
    {
        -1 => "R",
        < 0 => "R" + (-gear).ToString(),
        0 => "N",
        _ => gear.ToString(),
    };

    /// <summary>
    /// Cihaza gidecek satır. Tur alanları yalnız <see cref="IsRace"/>
    /// doğruysa eklenir; ek alanlar yalnız doluysa. Sayılar invariant
    /// (ondalık nokta).
    /// </summary>
    public string ToLine()
    {
        // Invariant culture keeps the decimal point as "." on every system locale, so the device
        // can parse the same line anywhere.
        var c = CultureInfo.InvariantCulture;
        var b = new StringBuilder(160);
        // The first five fields always appear, in this order. A missing fuel value is sent as -1.
        b.Append("D,spd=").Append(Speed.ToString(c))
         .Append(",rpm=").Append(Rpm.ToString(c))
         .Append(",rpmmax=").Append(RpmMax.ToString(c))
         .Append(",gear=").Append(Gear.ToString(c))
         .Append(",fuel=").Append(Fuel is float f ? f.ToString("0.00", c) : "-1");
        // Tur alanları yalnız oyun tur/sıra verisi veriyorsa çıkar;
        // boş tur zamanı -1, boş konum ve tur numarası 0.
        if (IsRace)
        {
            // Missing lap times are sent as -1 and a missing position or lap number as 0. The
            // device can therefore tell "no value" apart from a real zero.
            b.Append(",lapcur=").Append((LapCurrentMs ?? -1).ToString(c))
             .Append(",lapbest=").Append((LapBestMs ?? -1).ToString(c))
             .Append(",laplast=").Append((LapLastMs ?? -1).ToString(c))
             .Append(",pos=").Append((Position ?? 0).ToString(c))
             .Append(",lapnum=").Append((LapNumber ?? 0).ToString(c))
             .Append(",pit=").Append(PitLimiter ? '1' : '0');
        }
        // Ek alanlar — yoksa çıkmaz.
        if (FuelCapacity is float fc)
            b.Append(",fuelcap=").Append(fc.ToString("0", c));
        // The optional fields below are written with no decimals, so 412.7 km goes out as "413".
        if (FuelRangeKm is float fr)
            b.Append(",range=").Append(fr.ToString("0", c));
        if (SpeedLimitKmh is int sl)
            b.Append(",spdlim=").Append(sl.ToString(c));
        if (CruiseKmh is int cc)
            b.Append(",cc=").Append(cc.ToString(c));
        // A null blinker or brake value means the source does not report it, so the field is left
        // out. False is still sent, as "0".
        if (BlinkerLeft is bool bl)
            b.Append(",bl=").Append(bl ? '1' : '0');
        if (BlinkerRight is bool br)
            b.Append(",br=").Append(br ? '1' : '0');
        if (ParkingBrake is bool pb)
            b.Append(",pbrake=").Append(pb ? '1' : '0');
        if (NavDistanceM is float nd)
            b.Append(",navd=").Append(nd.ToString("0", c));
        if (NavTimeS is float nt)
            b.Append(",navt=").Append(nt.ToString("0", c));
        return b.ToString();
    }

    /// <summary>Depo kapasitesi (litre).</summary>
    public float? FuelCapacity { get; init; }

    /// <summary>Kalan menzil (km).</summary>
    public float? FuelRangeKm { get; init; }

    /// <summary>Anlık yol sınırı (km/h).</summary>
    public int? SpeedLimitKmh { get; init; }

    /// <summary>Hız sabitleyici ayarlı hız (km/h).</summary>
    public int? CruiseKmh { get; init; }

    public bool? BlinkerLeft { get; init; }
    public bool? BlinkerRight { get; init; }
    public bool? ParkingBrake { get; init; }

    /// <summary>Rota — kalan mesafe (m) ve varış süresi (saniye).</summary>
    public float? NavDistanceM { get; init; }
    public float? NavTimeS { get; init; }

    /// <summary>
    /// Oyun tur/sıra bilgisi veriyor mu (en az bir tur alanı dolu mu).
    /// False ise tur alanları satıra eklenmez.
    /// </summary>
    public bool IsRace =>
        LapCurrentMs != null || LapBestMs != null || LapLastMs != null ||
        Position != null || LapNumber != null;
}
