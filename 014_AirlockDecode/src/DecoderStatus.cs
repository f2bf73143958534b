/*
 * Holds a mutable snapshot of decoder state as plain settable properties: stream format, video and
 * audio counters, SCTE-35 counters, and SRT link and transport stream statistics. Nothing here
 * validates or synchronizes values, so readers see whatever a writer last assigned.
 */
using System;
using System.Collections.Concurrent;
using System.Text.Json;
using Airlock.Engine;

namespace Airlock.Decode
{
    /// <summary>Status snapshot of the decoder.</summary>
    public sealed class DecoderStatus
    {
        /// <summary>
        /// Starts true, so a new snapshot reports running until a writer sets it false.
        /// </summary>
        public bool Running { get; set; } = true;
        public DateTime UpdatedUtc { get; set; }
        /// <summary>
        /// Text properties start empty rather than null; only LastError is nullable, so null there
        /// means no error was assigned.
        /// </summary>
        public string State { get; set; } = "";
        public int Width { get; set; }
        public int Height { get; set; }
        /// <summary>
        /// Frame rate is stored as a ratio, for example 30000 over 1001 for about 29.97 frames per
        /// second.
        /// </summary>
        public int FpsNum { get; set; }
        public int FpsDen { get; set; }
        public string VideoCodec { get; set; } = "";
        public int AudioSampleRate { get; set; }
        public int AudioChannels { get; set; }
        public long VideoFrames { get; set; }
        public long AudioBlocks { get; set; }
        public double VideoFps { get; set; }
        public long PipelineRestarts { get; set; }
        public string? LastError { get; set; }

        // SCTE-35 telemetry.
        public long ScteSections { get; set; }
        public long ScteCrcErrors { get; set; }
        public long ScteConverted { get; set; }
        public long ScteRepeatsDropped { get; set; }
        public long ScteSkipped { get; set; }
        public long ScteShortPreRolls { get; set; }
        public long ScteEmitted { get; set; }

        // SRT link and transport stream stats.
        public bool SrtLink { get; set; }
        public double SrtRttMs { get; set; }
        public double SrtReceiveRateMbps { get; set; }
        public double SrtBandwidthMbps { get; set; }
        public int SrtNegotiatedLatencyMs { get; set; }
        public long SrtPacketsReceived { get; set; }
        public long SrtPacketsLost { get; set; }
        public long SrtPacketsRetransmitted { get; set; }
        public long SrtPacketsDropped { get; set; }
        public long TsPacketsReceived { get; set; }
        public long TsContinuityErrors { get; set; }
        public double TsReceiveKbps { get; set; }
    }
}
