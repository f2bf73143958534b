/*
 * Converts AudioProcessingSettings to and from a fixed 164-byte little-endian record. Write puts
 * three enable bits in a flags word, then the master gain and band count, then all eight 16-byte
 * band slots, zeroing any unused slot, and finally five compressor floats at offset 144. TryParse
 * checks the length, magic and version before rebuilding only the counted bands, capped at eight,
 * into new settings objects. Every numeric value is stored as a 32-bit float, and any band type
 * other than the two shelf names comes back as "peaking".
 */
using System.Buffers.Binary;

namespace Airlock.Engine;

/// <summary>
/// Bit-exact audio-processing (EQ/compressor) parameter record codec.
/// </summary>
/// <remarks>
/// Layout: <c>u32 magic</c> (ASCII <c>"APRM"</c> as LE u32), version <c>1</c>
/// (bytes 4..5); flags u16 @6 (bit0 enabled, bit1 EQ enabled, bit2 compressor enabled); masterGainDb f32
/// @8; bandCount u8 @12; pad3 @13..16; then 8 EQ bands × 16 bytes @16 and the compressor block @144
/// (5 floats). Total payload <see cref="Bytes"/> = 164.
/// </remarks>
public static class EncodeAudioParamsRecord
{
    public const uint Magic = 1297240129; // 'A','P','R','M' (ASCII, LE u32)

    /// <summary>Maximum EQ bands encoded.</summary>
    public const int MaxBands = 8;

    /// <summary>Fixed payload size: 16 header + 8·16 bands + 20 compressor.</summary>
    public const int Bytes = 164;

    private const ushort FlagEnabled = 1 << 0;
    private const ushort FlagEq = 1 << 1;
    private const ushort FlagComp = 1 << 2;

    /// <summary>Encode into <paramref name="dest"/> (≥ <see cref="Bytes"/> bytes); returns bytes written.</summary>
    public static int Write(AudioProcessingSettings s, Span<byte> dest)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(dest, Magic);
        BinaryPrimitives.WriteUInt16LittleEndian(dest[4..], 1); // Version
        ushort flags = 0;
        if (s.Enabled) flags |= FlagEnabled;
        if (s.EqEnabled) flags |= FlagEq;
        if (s.Compressor.Enabled) flags |= FlagComp;
        BinaryPrimitives.WriteUInt16LittleEndian(dest[6..], flags);
        BinaryPrimitives.WriteSingleLittleEndian(dest[8..], (float)s.GainDb);
        // Bands past the eighth are dropped without error; for example, 10 bands give a count byte
        // of 8.
        int used = Math.Min(s.Bands.Count, MaxBands);
        dest[12] = (byte)used;
        dest.Slice(13, 3).Clear(); // pad3
        // The loop always visits all eight slots so the record stays exactly Bytes long and unused
        // slots hold zeros rather than whatever was already in dest.
        for (int i = 0; i < MaxBands; i++)
        {
            // Each band takes 16 bytes after the 16-byte header; band 2, for example, starts at 16
            // + 2·16 = 48.
            int o = 16 + i * 16;
            if (i < used)
            {
                EqBandSettings b = s.Bands[i];
                dest[o] = b.Enabled ? (byte)1 : (byte)0;
                int t = o + 1;
                // Type codes are 0 low shelf, 1 peaking and 2 high shelf; any other string, null
                // included, is written as 1.
                dest[t] = b.Type switch { "lowShelf" => (byte)0, "highShelf" => (byte)2, _ => (byte)1 };
                t = o + 2;
                // This clears bytes o+2 and o+3, the two pad bytes before the frequency float at
                // o+4.
                dest.Slice(t, (o + 4) - t).Clear(); // pad1 + pad2
                BinaryPrimitives.WriteSingleLittleEndian(dest[(o + 4)..], (float)b.FrequencyHz);
                BinaryPrimitives.WriteSingleLittleEndian(dest[(o + 8)..], (float)b.GainDb);
                BinaryPrimitives.WriteSingleLittleEndian(dest[(o + 12)..], (float)b.Q);
            }
            else
            {
                dest.Slice(o, (o + 16) - o).Clear();
            }
        }
        // The compressor block starts at 144 = 16 + 8·16, and its five floats end at 164, which
        // equals Bytes.
        int c = 16 + MaxBands * 16; // 144
        BinaryPrimitives.WriteSingleLittleEndian(dest[(c + 0)..], (float)s.Compressor.ThresholdDb);
        BinaryPrimitives.WriteSingleLittleEndian(dest[(c + 4)..], (float)s.Compressor.Ratio);
        BinaryPrimitives.WriteSingleLittleEndian(dest[(c + 8)..], (float)s.Compressor.AttackMs);
        BinaryPrimitives.WriteSingleLittleEndian(dest[(c + 12)..], (float)s.Compressor.ReleaseMs);
        BinaryPrimitives.WriteSingleLittleEndian(dest[(c + 16)..], (float)s.Compressor.MakeupGainDb);
        return Bytes;
    }

    /// <summary>
    /// Best-effort parse. Returns false on wrong magic/version or buffer too short.
    /// </summary>
    public static bool TryParse(ReadOnlySpan<byte> src, out AudioProcessingSettings? settings)
    {
        settings = null;
        // Checking the full fixed size first means every later read at a fixed offset stays inside
        // src.
        if (src.Length < Bytes) return false;
        if (BinaryPrimitives.ReadUInt32LittleEndian(src) != Magic) return false;
        if (BinaryPrimitives.ReadUInt16LittleEndian(src[4..]) != 1) return false; // version
        ushort flags = BinaryPrimitives.ReadUInt16LittleEndian(src[6..]);
        // Clamping the count byte means a corrupt value such as 200 still reads only eight bands
        // and never goes past the band area.
        int used = Math.Min((int)src[12], MaxBands);

        var bands = new List<EqBandSettings>(used);
        for (int i = 0; i < used; i++)
        {
            int o = 16 + i * 16;
            // Each band is read from the same offsets that Write uses, and type codes other than 0
            // and 2 become "peaking".
            var b = new EqBandSettings
            {
                Enabled = src[o] != 0,
                Type = src[o + 1] switch { 0 => "lowShelf", 2 => "highShelf", _ => "peaking" },
                FrequencyHz = BinaryPrimitives.ReadSingleLittleEndian(src[(o + 4)..]),
                GainDb = BinaryPrimitives.ReadSingleLittleEndian(src[(o + 8)..]),
                Q = BinaryPrimitives.ReadSingleLittleEndian(src[(o + 12)..]),
            };
            bands.Add(b);
        }

        int c = 16 + MaxBands * 16;
        // Only the three known flag bits are tested, so any other bits set in the flags word are
        // ignored.
        settings = new AudioProcessingSettings
        {
            Enabled = (flags & FlagEnabled) != 0,
            EqEnabled = (flags & FlagEq) != 0,
            GainDb = BinaryPrimitives.ReadSingleLittleEndian(src[8..]),
            Bands = bands,
            Compressor = new CompressorSettings
            {
                Enabled = (flags & FlagComp) != 0,
                ThresholdDb = BinaryPrimitives.ReadSingleLittleEndian(src[(c + 0)..]),
                Ratio = BinaryPrimitives.ReadSingleLittleEndian(src[(c + 4)..]),
                AttackMs = BinaryPrimitives.ReadSingleLittleEndian(src[(c + 8)..]),
                ReleaseMs = BinaryPrimitives.ReadSingleLittleEndian(src[(c + 12)..]),
                MakeupGainDb = BinaryPrimitives.ReadSingleLittleEndian(src[(c + 16)..]),
            },
        };
        return true;
    }
}
