/*
 * Checks how telemetry frames turn into card lines and display text. The fake source and a game
 * source without its shared memory are polled once each. Frames are serialized under a
 * decimal-comma culture to prove the number format does not depend on it. The lap and gear
 * formatters are covered case by case.
 */
using System.Globalization;
using BririRo.PC.Telemetry;
using BririRo.PC.Telemetry.Games;

namespace BririRo.PC.Tests;

public class TelemetryTests
{
    [Fact]
    public void FakeRaceGivesACardLine()
    {
        // The fake frame leaves best and last lap at -1 and fixes rpmmax, gear, fuel, position,
        // lap number and pit, so only speed, rpm and current lap vary.
        using var source = new FakeTelemetrySource();
        Assert.Matches(@"^D,spd=\d+,rpm=\d+,rpmmax=8000,gear=1,fuel=40\.00,lapcur=\d+,lapbest=-1,laplast=-1,pos=3,lapnum=1,pit=1$",
            source.Poll().ToLine());
    }

    [Fact]
    public void GameWithoutItsSharedMemoryIsNotRunning()
    {
        // No game is running in the test, so Poll finds no shared memory and returns no frame.
        using var source = new AssettoCorsaSource();
        Assert.Null(source.Poll());
        Assert.Equal("Oyun çalışmıyor", source.Status);
    }

    [Fact]
    public void LineLeavesOutLapFieldsOutsideARaceAndKeepsTheDecimalPoint()
    {
        var culture = CultureInfo.CurrentCulture;
        // A culture that writes decimals with a comma would show any culture-dependent formatting
        // as "12,50".
        CultureInfo.CurrentCulture = new CultureInfo("tr-TR"); // decimal comma
        try
        {
            var frame = new TelemetryFrame { Speed = 88, Rpm = 1200, Gear = -1, Fuel = 12.5f, FuelRangeKm = 412.7f, BlinkerLeft = false };
            // No lap fields are set, so none are written. Fuel keeps two decimals, and range 412.7
            // rounds to 413.
            Assert.Equal("D,spd=88,rpm=1200,rpmmax=8000,gear=-1,fuel=12.50,range=413,bl=0", frame.ToLine());
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    /// <summary>
    /// 83456 ms is 1 min 23.456 s. Minutes do not roll over into hours, and -1 or null give the
    /// placeholder.
    /// </summary>
    [Theory]
    [InlineData(83456, "1:23.456")]
    [InlineData(3_600_000, "60:00.000")]
    [InlineData(-1, "-:--.---")]
    [InlineData(null, "-:--.---")]
    public void FormatLap(int? ms, string text) => Assert.Equal(text, TelemetryFrame.FormatLap(ms));

    /// <summary>
    /// Reverse gears after the first carry their number ("R2"), and 0 is neutral.
    /// </summary>
    [Theory]
    [InlineData(-1, "R")]
    [InlineData(-2, "R2")]
    [InlineData(0, "N")]
    [InlineData(5, "5")]
    public void FormatGear(int gear, string text) => Assert.Equal(text, TelemetryFrame.FormatGear(gear));
}
