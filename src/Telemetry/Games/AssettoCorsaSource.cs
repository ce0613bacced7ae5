/*
 * Reads the game's three shared-memory pages and turns them into TelemetryFrame values on demand.
 * Poll opens the pages lazily through SharedPage<T>, which copies a page into a reusable byte
 * buffer and marshals it into one of the nested structs. Each Poll compares the physics and
 * graphics packet counters with the last seen values; if neither moves for longer than StaleMs,
 * all pages are closed and a later Poll goes back to the open path. Frames come back only in live
 * or paused sessions, and Status holds a readable reason whenever Poll returns null.
 */
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;

namespace BririRo.PC.Telemetry.Games;

/// <summary>
/// Assetto Corsa.
///
/// Oyunun kendi paylaşımlı belleği, düz C yapıları, her sayfada
/// <c>packetId</c> var. Üç sayfa: acpmf_physics (hız, devir, vites,
/// yakıt, pit sınırlayıcı), acpmf_graphics (tur, pozisyon, oyun durumu),
/// acpmf_static (en yüksek devir, yakıt deposu).
///
/// Kilit yok: sayfalar salt okunur açılır; paket numarası
/// <see cref="StaleMs"/> boyunca değişmezse sayfalar kapatılır ve
/// yeniden açılmaya çalışılır.
/// </summary>
/// <remarks>
/// Oyun durumu (graphics.status): 0 kapalı, 1 tekrar, 2 canlı,
/// 3 duraklatıldı. Menüde güncel olmayan veri dönmemek için yalnız
/// 2/3'te okunur.
/// </remarks>
public sealed class AssettoCorsaSource : ITelemetrySource, IDisposable
{
    /// <summary>
    /// The Local\ prefix looks the mapping up in the current session's namespace; if a name does
    /// not match a mapping that exists, OpenExisting throws and TryOpen reports failure.
    /// </summary>
    const string PhysicsName = @"Local\acpmf_physics";
    const string GraphicsName = @"Local\acpmf_graphics";
    const string StaticName = @"Local\acpmf_static";
    /// <summary>
    /// Both are milliseconds, compared against Environment.TickCount64.
    /// </summary>
    const int RetryOpenMs = 2000;
    const int StaleMs = 3000;

    SharedPage<AcPhysics>? _physics;
    SharedPage<AcGraphics>? _graphics;
    SharedPage<AcStatic>? _static;
    /// <summary>
    /// Tick time before which no open is tried; it is set on every attempt, whether it succeeds or
    /// fails.
    /// </summary>
    long _nextOpenTry;
    /// <summary>
    /// int.MinValue means nothing has been seen yet, so the first read after opening counts as a
    /// change and starts the stale timer.
    /// </summary>
    int _lastPhysicsPacket = int.MinValue;
    int _lastGraphicsPacket = int.MinValue;
    long _lastChange;

    public string Name => "Assetto Corsa";
    public string Status { get; private set; } = "Oyun bekleniyor";

    const int StatusOff = 0;
    const int StatusReplay = 1;
    const int StatusLive = 2;
    const int StatusPause = 3;

    public TelemetryFrame? Poll()
    {
        var now = Environment.TickCount64;
        if (_physics is null)
        {
            // Limits open attempts to one per RetryOpenMs while the game is not running.
            if (now < _nextOpenTry) return null;
            _nextOpenTry = now + RetryOpenMs;
            if (!TryOpen())
            {
                Status = "Oyun çalışmıyor";
                return null;
            }
            // A fresh set of pages gets a full StaleMs before it can be judged stale.
            _lastChange = now;
            _lastPhysicsPacket = _lastGraphicsPacket = int.MinValue;
        }

        // Both pages are read before the stale check, and the data counts as alive if either
        // counter moved.
        var ph = _physics!.Read();
        var gr = _graphics!.Read();

        // Paket numaraları StaleMs boyunca değişmezse sayfaları kapat;
        // sonraki denemede yeniden açılır.
        if (ph.PacketId != _lastPhysicsPacket
            || gr.PacketId != _lastGraphicsPacket)
        {
            _lastPhysicsPacket = ph.PacketId;
            _lastGraphicsPacket = gr.PacketId;
            _lastChange = now;
        }
        else if (now - _lastChange > StaleMs)
        {
            Close();
            Status = "Oyundan veri gelmiyor";
            return null;
        }

        // Yalnız canlı ya da duraklatılmış oturumda veri dön.
        if (gr.Status != StatusLive && gr.Status != StatusPause)
        {
            Status = gr.Status == StatusReplay ? "Tekrar izleniyor"
                : "Pistte değil (menü)";
            return null;
        }
        Status = gr.Status == StatusPause ? "Duraklatıldı" : "Pistte";

        // The static page is read only when a frame is actually returned.
        var st = _static!.Read();
        // Speed is rounded and held at zero or above, so -0.4 becomes 0. The game counts gears as
        // 0=R, 1=N, 2=first, so subtracting one gives -1 for reverse and 0 for neutral, and a game
        // value of 4 gives 3. Zero static limits fall back to 8000 rpm and an empty fuel capacity.
        // LapNumber is never null (0 completed laps gives lap 1), so these frames always have
        // IsRace true and the lap fields always go into the line.
        return new TelemetryFrame
        {
            Speed = Math.Max(0, (int)MathF.Round(ph.SpeedKmh)),
            Rpm = Math.Max(0, ph.Rpms),
            RpmMax = st.MaxRpm > 0 ? st.MaxRpm : 8000,
            Gear = Math.Clamp(ph.Gear - 1, -1, 9), // oyun vitesi 0=R,1=N,2=1
            Fuel = ph.Fuel,
            FuelCapacity = st.MaxFuel > 0 ? st.MaxFuel : null,
            LapCurrentMs = ValidLap(gr.ICurrentTime),
            LapBestMs = ValidLap(gr.IBestTime),
            LapLastMs = ValidLap(gr.ILastTime),
            Position = gr.Position > 0 ? gr.Position : null,
            LapNumber = gr.CompletedLaps + 1,
            PitLimiter = ph.PitLimiterOn != 0,
        };
    }

    // Sıfır/negatif ya da 10 saatten uzun değer tur yok demektir.
    static int? ValidLap(int ms) => ms > 0 && ms < 36_000_000 ? ms : null;

    /// <summary>
    /// Opens the pages in order. If any constructor throws, Close disposes the pages that were
    /// already opened, so the three fields are either all set or all null. Poll depends on this
    /// when it uses ! on _graphics and _static.
    /// </summary>
    bool TryOpen()
    {
        try
        {
            _physics = new SharedPage<AcPhysics>(PhysicsName);
            _graphics = new SharedPage<AcGraphics>(GraphicsName);
            _static = new SharedPage<AcStatic>(StaticName);
            return true;
        }
        catch (Exception) // dosyalar henüz yok — oyun açık değil
        {
            Close();
            return false;
        }
    }

    /// <summary>
    /// Does nothing on fields that are already null, so calling it more than once is harmless.
    /// </summary>
    void Close()
    {
        _physics?.Dispose();
        _graphics?.Dispose();
        _static?.Dispose();
        _physics = null;
        _graphics = null;
        _static = null;
    }

    public void Dispose() => Close();

    /// <summary>
    /// Sequential layout with Pack = 4, together with field order, types and Unicode fixed strings
    /// (15 UTF-16 chars each), sets every offset. Unread fields must therefore stay in place. Only
    /// the start of the page is declared.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Unicode)]
    private struct AcGraphics
    {
        public int PacketId;
        public int Status; // AC_STATUS
        public int Session;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)]
        public string CurrentTime;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)]
        public string LastTime;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)]
        public string BestTime;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)]
        public string Split;

        public int CompletedLaps;
        public int Position;
        public int ICurrentTime;
        public int ILastTime;
        public int IBestTime;
        public float SessionTimeLeft;
        public float DistanceTraveled;
        public int IsInPit;
        // geri kalanı okunmuyor
    }

    /// <summary>
    /// Same layout rules: the arrays are inline fixed-size blocks, so removing any of them would
    /// shift PitLimiterOn.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Unicode)]
    private struct AcPhysics
    {
        public int PacketId;
        public float Gas;
        public float Brake;
        public float Fuel;
        public int Gear;
        public int Rpms;
        public float SteerAngle;
        public float SpeedKmh;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public float[] Velocity;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public float[] AccG;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public float[] WheelSlip;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public float[] WheelLoad;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public float[] WheelsPressure;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public float[] WheelAngularSpeed;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public float[] TyreWear;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public float[] TyreDirtyLevel;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public float[] TyreCoreTemperature;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public float[] CamberRad;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public float[] SuspensionTravel;

        public float Drs;
        public float Tc;
        public float Heading;
        public float Pitch;
        public float Roll;
        public float CgHeight;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
        public float[] CarDamage;

        public int NumberOfTyresOut;
        public int PitLimiterOn;
        // geri kalanı okunmuyor
    }

    /// <summary>
    /// MaxRpm and MaxFuel are the only fields read, but every string before them must keep its size
    /// for their offsets to stay correct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Unicode)]
    private struct AcStatic
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)]
        public string SmVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 15)]
        public string AcVersion;

        public int NumberOfSessions;
        public int NumCars;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)]
        public string CarModel;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)]
        public string Track;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)]
        public string PlayerName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)]
        public string PlayerSurname;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 33)]
        public string PlayerNick;

        public int SectorCount;

        public float MaxTorque;
        public float MaxPower;
        public int MaxRpm;
        public float MaxFuel;
        // geri kalanı okunmuyor
    }
}

/// <summary>
/// Oyunun açtığı paylaşımlı bellek sayfasını salt okunur açıp her
/// okumada <typeparamref name="T"/> yapısına çeviren okuyucu.
/// </summary>
internal sealed class SharedPage<T> : IDisposable where T : struct
{
    private readonly MemoryMappedFile _file;
    private readonly MemoryMappedViewAccessor _view;
    private readonly byte[] _buffer; // her okumada yeniden kullanılır

    public SharedPage(string name)
    {
        // The buffer holds exactly the managed struct's unmanaged size and is reused by every
        // Read.
        _buffer = new byte[Marshal.SizeOf<T>()];
        _file = MemoryMappedFile.OpenExisting(
            name, MemoryMappedFileRights.Read);
        try
        {
            // A size of 0 maps the view from offset 0 to the end of the mapping.
            _view = _file.CreateViewAccessor(0, 0,
                MemoryMappedFileAccess.Read);
            // Rejects a page shorter than the struct, so Read never reads past the view.
            if (_view.Capacity < _buffer.Length)
                throw new InvalidOperationException(
                    $"{name} beklenenden küçük ({_view.Capacity} " +
                    $"< {_buffer.Length})");
        }
        catch
        {
            // The constructor failed, so Dispose will never run; both handles are released here
            // before the exception is rethrown.
            _view?.Dispose();
            _file.Dispose();
            throw;
        }
    }

    public T Read()
    {
        // Bytes are copied out first, then the buffer is pinned so the garbage collector cannot
        // move it while the pointer is in use.
        _view.ReadArray(0, _buffer, 0, _buffer.Length);
        var handle = GCHandle.Alloc(_buffer, GCHandleType.Pinned);
        try
        {
            // The marshaler creates new strings and arrays for the ByValTStr and ByValArray
            // fields, so the returned struct shares nothing with the buffer.
            return Marshal.PtrToStructure<T>(handle.AddrOfPinnedObject());
        }
        finally
        {
            handle.Free();
        }
    }

    public void Dispose()
    {
        _view.Dispose();
        _file.Dispose();
    }
}
