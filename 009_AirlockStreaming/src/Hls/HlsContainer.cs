namespace Airlock.Streaming.Hls;

/// <summary>
/// The HLS segment container: ADTS audio (.aac) or fragmented MP4 (.m4s with an init segment).
/// </summary>
public enum HlsContainer
{
    Adts = 0,
    Fmp4 = 1,
    ADTS = Adts,
    FMP4_LATM = Fmp4,
}
