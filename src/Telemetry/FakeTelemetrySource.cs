using System.Diagnostics;

namespace BririRo.PC.Telemetry;

/// <summary>
/// Simülatör kapalıyken arayüzü denemek için sahte bir yarış: hız sinüsle 0‑260 arasında
/// geziniyor, vites/devir buna göre değişiyor, benzin her turda 2,5 azalıyor,
/// her 90 sn'lik turun ilk 5 sn'sinde pit limiteri devrede.
/// </summary>
public sealed class FakeTelemetrySource : ITelemetrySource
{
    public string Name => "Sahte yarış";

    private readonly Stopwatch _clock = Stopwatch.StartNew();

    private const int RpmMax = 8000;
    private const double LapSeconds = 90.0;
    private const double PitSeconds = 5.0;

    public TelemetryFrame Poll()
    {
        double t = _clock.Elapsed.TotalSeconds;

        int lap = (int)(t / LapSeconds) + 1;
        double inLap = t % LapSeconds;
        bool pit = inLap < PitSeconds;

        // Subtracting π/2 makes sin start at -1, so speed starts at 0. With a period of 6·2π,
        // about 37.7 seconds, speed runs from 0 to 260 and back.
        double phase = (t / 6.0) - Math.PI / 2;                 // düşükten yükseğe
        double speed = 130 + 130 * Math.Sin(phase);             // 0..260 km/h
        if (pit) speed = Math.Min(speed, 60);

        // Each gear spans 45 km/h. For example, 100 km/h gives gear 3 with band (100-90)/45 ≈
        // 0.22, or about 3722 rpm.
        int gear = Math.Clamp(1 + (int)(speed / 45), 1, 6);
        double band = Math.Clamp((speed - (gear - 1) * 45) / 45.0, 0, 1);
        int rpm = (int)(2500 + band * (RpmMax - 2500)); // redline'a gider

        return new TelemetryFrame
        {
            Speed = (int)speed,
            Rpm = rpm,
            RpmMax = RpmMax,
            Gear = gear,
            Fuel = (float)Math.Max(0, 40 - t / LapSeconds * 2.5),
            LapNumber = lap,
            LapCurrentMs = (int)(inLap * 1000),
            LapBestMs = lap > 1 ? 81234 : null,
            LapLastMs = lap > 1 ? 82345 : null,
            Position = 3,
            PitLimiter = pit,
        };
    }

    public void Dispose() { }
}
