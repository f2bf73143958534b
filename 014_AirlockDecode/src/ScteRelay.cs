namespace Airlock.Decode;

using System;
using System.Collections.Concurrent;
using System.Threading;
using Airlock.Engine;

/// <summary>
/// Decodes SCTE-35 sections out of the decoded TS and turns them into
/// SCTE-104 splice requests for a downstream encoder's VANC path.
/// </summary>
public sealed class ScteRelay
{
    /// <summary>One SCTE-104 request owed to the SDI path, stamped with the
    /// pre-roll and arrival tick read at arrival, so the pre-roll can be
    /// recomputed at emission time.</summary>
    private readonly record struct Pending(
        SpliceRequest Request, uint ArrivalPreRollMs, long ArrivalTickMs);

    private readonly TsReader _reader = new();
    private readonly ConcurrentQueue<Pending> _pending = new();
    private readonly byte[] _encodeScratch = new byte[128];
    private (long, ulong)? _lastOccurrence;
    private byte _messageNumber;

    private long _sections;
    private long _crcErrors;
    private long _converted;
    private long _repeats;
    private long _skipped;
    private long _shortPreRolls;
    private long _emitted;

    public long Sections => Interlocked.Read(ref _sections);
    public long CrcErrors => Interlocked.Read(ref _crcErrors);
    public long Converted => Interlocked.Read(ref _converted);
    public long RepeatsDropped => Interlocked.Read(ref _repeats);
    public long Skipped => Interlocked.Read(ref _skipped);
    public long ShortPreRolls => Interlocked.Read(ref _shortPreRolls);
    public long Emitted => Interlocked.Read(ref _emitted);

    /// <summary>
    /// Feed TS bytes; any complete SCTE-35 sections in them are counted,
    /// deduplicated and converted to queued SCTE-104 splice requests.
    /// </summary>
    public void Ingest(ReadOnlySpan<byte> data)
    {
        TsReader.Feed(_reader, data, OnSection);
    }

    private void OnSection(TsSection section)
    {
        var sectionBytes = section.Bytes.AsSpan();
        // Anything that is not a splice_info_section (table id 0xFC) is ignored before counting.
        if (sectionBytes.Length == 0 || sectionBytes[0] != Scte35Encoder.TableId)
            return;
        Interlocked.Increment(ref _sections);

        var s = Scte35Decoder.Decode(sectionBytes);
        if (!s.CrcOk)
        {
            Interlocked.Increment(ref _crcErrors);
            return;
        }
        // Counted as a section but not as a CRC error, since its CRC passed.
        if (!Scte35To104.IsConvertible(ref s))
        {
            // Sections with nothing to convert are counted, not dropped silently.
            Interlocked.Increment(ref _skipped);
            return;
        }

        var occ = Scte35To104.OccurrenceOf(ref s);
        // Only the single most recent relayed occurrence is remembered, so a repeat arriving after
        // a different cue gets through.
        if (_lastOccurrence is { } last && Scte35To104.IsRepeat(occ, last))
        {
            // Same occurrence as the one last relayed — already sent.
            Interlocked.Increment(ref _repeats);
            return;
        }
        _lastOccurrence = occ;

        // PCR taken at arrival, falling back to the reader's last PCR.
        uint preRollMs = Scte35To104.PreRollMsFor(ref s, section.PcrAtArrival90k ?? _reader.LastPcr90k ?? 0);
        // Pre-roll and arrival tick are stored so the wait in the queue can be subtracted when the
        // request is taken.
        _pending.Enqueue(new Pending(Scte35To104.RequestFor(ref s, preRollMs), preRollMs, Environment.TickCount64));
        Interlocked.Increment(ref _converted);
    }

    /// <summary>
    /// Takes the next queued splice request, shortens its pre-roll by the time
    /// it waited, encodes it as SCTE-104 and returns it as VANC XML; null when
    /// nothing is pending.
    /// </summary>
    public string? TryTakeVancXml()
    {
        if (!_pending.TryDequeue(out var pending))
            return null;

        // Subtract the local queueing wait so splice_time lands on the intended mark.
        long localWaitMs = Environment.TickCount64 - pending.ArrivalTickMs;
        // Computed in long so a wait longer than the stamped pre-roll goes negative and is clamped
        // to zero below instead of wrapping as uint.
        long preRollMs = pending.ArrivalPreRollMs - localWaitMs;
        if (preRollMs < 0) preRollMs = 0;

        if (Scte35To104.PreRollBelowFloor((uint)preRollMs))
            Interlocked.Increment(ref _shortPreRolls);

        // The request is a copy taken from the queue entry; pre-roll above 65535 ms is capped to
        // fit the ushort field.
        var request = pending.Request with { PreRollMs = (ushort)Math.Min(ushort.MaxValue, preRollMs) };
        // The message number is a byte and wraps from 255 back to 0 after each 256 requests
        // emitted.
        int length = Scte104Encoder.EncodeSpliceRequest(ref request, _encodeScratch, _messageNumber++);
        Interlocked.Increment(ref _emitted);
        return Vanc.BuildVancDataXml(_encodeScratch.AsSpan(0, length), Vanc.DidScte104, Vanc.SdidScte104, Vanc.DefaultLine);
    }
}
