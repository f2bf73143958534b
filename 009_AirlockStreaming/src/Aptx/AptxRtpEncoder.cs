namespace Airlock.Streaming.Aptx;

/// <summary>The sending leg's aptX settings (carried with <see cref="Rtp.AptxPayloadFormat"/>).</summary>
public sealed class AptxRtpEncoder
{
    /// <summary>aptX runs at 44.1 or 48 kHz.</summary>
    public static readonly IReadOnlyList<int> AllowedSampleRates = [44100, 48000];
}
