namespace Airlock.Decode;

using System;
using System.Threading;

/// <summary>
/// Counts 188-byte MPEG-TS packets, bytes and per-PID continuity-counter errors.
/// </summary>
public sealed class TsLinkCounter
{
    private const int PacketBytes = 188;
    private const byte SyncByte = 0x47;
    private const int NullPid = 0x1FFF;

    private long _packets;
    private long _ccErrors;
    private long _bytes;

    // Last continuity counter per PID, -1 until the first packet of that PID is seen.
    private readonly int[] _lastCc = new int[8192];

    public TsLinkCounter()
    {
        Array.Fill(_lastCc, -1);
    }

    public long Packets => Interlocked.Read(ref _packets);
    public long ContinuityErrors => Interlocked.Read(ref _ccErrors);
    public long Bytes => Interlocked.Read(ref _bytes);

    public void Ingest(ReadOnlySpan<byte> ts)
    {
        // Totals gather locally and are published once per call, so readers never see part of one
        // buffer's counts.
        long packets = 0, ccErrors = 0;
        int offset = 0;

        while (offset + PacketBytes <= ts.Length)
        {
            // Scanning stops once fewer than 188 bytes remain, so a partial packet at the end of a
            // buffer is neither counted nor carried into the next call.
            if (ts[offset] != SyncByte) { offset++; continue; }   // resync one byte at a time
            packets++;

            int pid = ((ts[offset + 1] & 0x1F) << 8) | ts[offset + 2];
            int afc = (ts[offset + 3] >> 4) & 0x3;
            int cc  = ts[offset + 3] & 0x0F;

            bool hasPayload = (afc & 0x1) != 0;
            if (pid != NullPid && hasPayload)
            {
                // A discontinuity signalled in the adaptation field excuses
                // the check for this packet; everything else is checked.
                bool excused = false;
                // Adaptation field present with a nonzero length, so its flags byte at offset 5
                // exists to be read.
                if (afc >= 0x2 && ts[offset + 4] > 0)
                    excused = (ts[offset + 5] & 0x80) != 0;   // discontinuity_indicator

                int last = _lastCc[pid];
                if (last >= 0 && !excused)
                {
                    int expected = (last + 1) & 0x0F;
                    // Example: last 15, expected is 0; a cc of 15 passes as a repeat, while
                    // anything but 0 or 15 counts one error.
                    if (cc != expected && cc != last)   // equal CC = legal duplicate packet
                        ccErrors++;
                }
                _lastCc[pid] = cc;
            }

            offset += PacketBytes;
        }

        if (packets > 0) Interlocked.Add(ref _packets, packets);
        if (ccErrors > 0) Interlocked.Add(ref _ccErrors, ccErrors);
        // Bytes counts the whole buffer, including any skipped during resync and any trailing
        // partial packet.
        Interlocked.Add(ref _bytes, ts.Length);
    }
}
