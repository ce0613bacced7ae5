namespace BririRo.PC.Telemetry;

public interface ITelemetrySource : IDisposable
{
    string Name { get; }
    TelemetryFrame Poll();

    /// <summary>Kaynağın kendi durumu — arayüz bunu olduğu gibi gösterir.</summary>
    string Status => "";

    /// <summary>Cihazın hangi sayfayı göstermesi gerektiği.</summary>
    string Page => "RACE";
}
