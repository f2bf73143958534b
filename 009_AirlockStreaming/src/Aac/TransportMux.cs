namespace Airlock.Streaming.Aac;

/// <summary>
/// The encoder's output framing (libfdk-aac TRANSPORT_TYPE): raw access units or ADTS frames.
/// </summary>
public enum TransportMux
{
    TT_MP4_RAW = 0,
    TT_MP4_ADTS = 2,
    Raw = TT_MP4_RAW,
    RAW = TT_MP4_RAW,
    Adts = TT_MP4_ADTS,
}
