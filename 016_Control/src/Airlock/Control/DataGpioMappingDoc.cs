namespace Airlock.Control;

/// <summary>
/// Carries the GPIO state of an LWRP device into an audio encoder's data channel, on data slot
/// <see cref="Slot"/> (0-255, one slot per mapping).
/// </summary>
public class DataGpioMappingDoc
{
    public string Id { get; set; } = "";
    public int Slot { get; set; }
    public string DeviceId { get; set; } = "";
}
