/*
 * Holds one HLS segment's metadata and audio buffer, plus the event arguments that carry a segment
 * to outputs when it is added or removed.
 */
using System;
using System.Collections.Generic;


namespace Airlock.Streaming.Hls;

public class HLSSegment
{
    public int SegmentIndex { get; set; }
    public double SegmentLength { get; set; }
    public List<string> AdditionalManifestStrings = new List<string>();
    public byte[] AudioPayload { get; set; } = Array.Empty<byte>();

    public ID3v2Tag? ID3Tag { get; set; }

    public int PayloadSize { get; set; }

    /// <summary>
    /// Wall-clock UTC time this segment holds. Optional.
    /// </summary>
    public DateTime? WallClockUtc { get; set; }

    /// <summary>
    /// Returns a copy of only the first PayloadSize bytes, so AudioPayload may be a larger reused
    /// buffer. ID3Tag is not included in these bytes.
    /// </summary>
    internal byte[] GetBytes()
    {
        var bytes = new byte[PayloadSize];
        Array.Copy(AudioPayload, 0, bytes, 0, PayloadSize);

        return bytes;
    }
}

public class SegmentChangedEventArgs : EventArgs
{
    public ChangeType ChangeType { get; set; }
    public HLSSegment Segment { get; set; }
}
