/*
 * Holds audio delay settings as an immutable sealed record with default values, so callers set
 * only what differs through an object initializer or a with expression, and two configs with equal
 * values compare equal.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Airlock.Engine
{
    /// <summary>
    /// Sealed, so no derived record can add fields that would change equality or copying.
    /// </summary>
    public sealed record AudioDelayConfig
    {
        public int SampleRate { get; init; } = 48000;
        public int Channels { get; init; } = 2;
        public int DelaySizeMs { get; init; } = 8000;
        public double BuildRatePct { get; init; } = 7.0;
        public double ExitRatePct { get; init; } = 7.0;
        /// <summary>
        /// Defaults to zero, unlike the other size properties, which all have non-zero defaults.
        /// </summary>
        public int DumpSizeMs { get; init; } = 0;
        public AudioExitMode ExitMode { get; init; } = AudioExitMode.Censor;
        public AudioDumpStrategy DumpStrategy { get; init; } = AudioDumpStrategy.Passthrough;
        public AudioBuildAfterDump BuildAfterDump { get; init; } = AudioBuildAfterDump.Immediate;
        public int PostCensorOffsetMs { get; init; } = 0;
        public bool RolloutReturnEnabled { get; init; } = false;
        public int RolloutOverlapMs { get; init; } = 250;
        public bool Watermarked { get; init; } = false;
        public AudioBuildMode BuildMode { get; init; } = AudioBuildMode.Full;
        public AudioFillStrategy FillStrategy { get; init; } = AudioFillStrategy.None;
        
        public AudioCensorStrategy CensorStrategy { get; init; } = AudioCensorStrategy.Tone;
        public double CensorToneHz { get; init; } = 1000.0;
        public double CensorToneAmp { get; init; } = 0.5;
        public int CensorSizeMs { get; init; } = 500;
        public int CensorPreMs { get; init; } = 300;
        public int CensorPostMs { get; init; } = 300;
        public int HeldTimeoutMs { get; init; } = 30000;
        public int MaxBlockFrames { get; init; } = 4096;

        /// <summary>
        /// Defaults to zero; nothing in this record derives it from SampleRate or the other values,
        /// so a caller must set it explicitly.
        /// </summary>
        public int RoundTripLatencyFrames { get; init; } = 0;
    }
}
