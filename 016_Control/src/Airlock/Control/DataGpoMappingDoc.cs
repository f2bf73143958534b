namespace Airlock.Control;

/// <summary>
/// Maps one pin of the GPIO state an audio decoder receives over its RTP data channel
/// (data slot <see cref="Slot"/>, pin <see cref="SrcPin"/>) to a GPO pin of an LWRP device.
/// </summary>
public class DataGpoMappingDoc
{
    public string Id { get; set; } = "";
    /// <summary>Data slot (0-255) the GPIO state arrives on.</summary>
    public int Slot { get; set; }
    /// <summary>Pin (0-4) within the received GPIO state.</summary>
    public int SrcPin { get; set; }
    public string DeviceId { get; set; } = "";
    /// <summary>GPO port on the device.</summary>
    public int Port { get; set; } = 1;
    /// <summary>GPO pin (0-4) on the device.</summary>
    public int PinIndex { get; set; }
    /// <summary><c>level</c> follows the source pin; <c>pulse</c> pulses the GPO for <see cref="PulseMs"/> on each rise.</summary>
    public string Mode { get; set; } = "level";
    public int PulseMs { get; set; } = 100;
}
