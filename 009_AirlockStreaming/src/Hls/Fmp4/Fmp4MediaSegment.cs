namespace Airlock.Streaming.Hls.Fmp4;

/// <summary>
/// Builds a CMAF media segment (styp + moof + mdat) carrying a run of
/// equal-duration AAC access units as one trun.
/// </summary>
public static class Fmp4MediaSegment
{
    /// <summary>
    /// Build one media segment. <paramref name="sampleSizes"/> are the AU byte
    /// sizes back-to-back inside <paramref name="payload"/>; all samples share
    /// <paramref name="sampleDuration"/>.
    /// </summary>
    public static byte[] Build(uint sequenceNumber, long baseMediaDecodeTime,
                               IReadOnlyList<int> sampleSizes,
                               int sampleDuration,
                               ReadOnlySpan<byte> payload, int trackId = 1)
    {
        // The base decode time is cast to ulong for tfdt, so a negative value would become a huge
        // timestamp.
        if (baseMediaDecodeTime < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(baseMediaDecodeTime));
        }

        long total = 0;
        for (int i = 0; i < sampleSizes.Count; i++) total += sampleSizes[i];
        // data_offset and the trun sizes describe the payload exactly; any mismatch would make
        // players read across sample boundaries.
        if (total != payload.Length)
        {
            throw new ArgumentException(
                $"sample sizes total {total} but payload is {payload.Length} bytes",
                nameof(sampleSizes));
        }

        var w = new BoxWriter();

        w.Begin("styp");
        // msdh is the major brand and is repeated in the compatible list. The 0 is minor_version.
        w.Fourcc("msdh");
        w.U32(0);
        w.Fourcc("msdh");
        w.Fourcc("msix");
        w.Fourcc("cmfs"); // compatible with the CMAF media-segment brand
        w.End();

        // This position is captured before moof begins because both default-base-is-moof and
        // data_offset are measured from the first byte of moof.
        long moofStart = w.Position;
        w.Begin("moof");
        w.Begin("mfhd");
        w.FullBox(0, 0);
        w.U32(sequenceNumber);
        w.End();
        w.Begin("traf");
        // tfhd: default-base-is-moof (0x020000) | default-sample-duration
        // (0x000008) = 0x020008. Per-sample sizes live in the trun.
        w.Begin("tfhd");
        w.FullBox(0, 0x020008);
        w.U32((uint)trackId);
        w.U32((uint)sampleDuration);
        w.End();
        // tfdt version 1: 64-bit base media decode time so long-running
        // live timelines don't wrap.
        w.Begin("tfdt");
        w.FullBox(1, 0);
        w.U64((ulong)baseMediaDecodeTime);
        w.End();
        // trun: data-offset (0x000001) | sample-size (0x000200) = 0x000201.
        // data_offset is patched once the moof's final size is known.
        w.Begin("trun");
        w.FullBox(0, 0x000201);
        w.U32((uint)sampleSizes.Count);
        long dataOffsetPos = w.Position;
        w.U32(0);
        for (int i = 0; i < sampleSizes.Count; i++)
        {
            // One 32-bit size per sample in payload order; there is no duration field per sample
            // because tfhd supplies the shared default.
            w.U32((uint)sampleSizes[i]);
        }
        w.End();
        w.End(); // traf
        w.End(); // moof

        long moofEnd = w.Position;

        // data_offset points at the first sample byte inside mdat:
        // from the start of moof to the first sample = moofSize + 8 (mdat size
        // + fourcc), i.e. (moofEnd - moofStart) + 8.
        uint dataOffset = (uint)((moofEnd - moofStart) + 8);
        // Patching happens after moof is closed, and the moof size doesn't depend on this value,
        // so the offset stays correct.
        w.PatchU32(dataOffsetPos, dataOffset);

        w.Begin("mdat");
        w.Bytes(payload);
        w.End();

        return w.ToArray();
    }
}
