using System;
using System.Buffers.Binary;

namespace Airlock.Streaming.Opus
{
    /// <summary>
    /// Serializes Ogg pages (RFC 3533) for a single, unmultiplexed Opus stream:
    /// each page with one packet, a monotonic page sequence, the Ogg CRC-32
    /// (polynomial 0x04c11db7, zero initial value, no reflection) and the
    /// BOS/EOS flags.
    /// </summary>
    public sealed class OggPageWriter
    {
        public const int HeaderBytes = 27;
        /// <summary>
        /// 255 segments of 255 bytes would need a 256th zero-length lacing entry, so the limit is
        /// 255*255-1 = 65024.
        /// </summary>
        public const int MaxPacketBytes = 65024; // largest packet whose lacing fits in 255 segment entries
        public const byte FlagContinuation = 0x01;
        public const byte FlagBos = 0x02;
        public const byte FlagEos = 0x04;

        private static readonly uint[] CrcTable = BuildCrcTable();

        public uint Serial { get; }

        public uint PageSequence { get; private set; }

        public OggPageWriter(uint serial)
        {
            Serial = serial;
        }

        /// <summary>Page bytes for one packet: 27 byte header plus lacing plus payload.</summary>
        public static int PageBytes(int packetLength)
        {
            // A packet always has a final lacing value below 255, so a multiple of 255 adds a 0
            // entry. For example, a 510-byte packet gives 27+2+1+510 = 540 bytes.
            return HeaderBytes + packetLength / 255 + 1 + packetLength;
        }

        /// <summary>
        /// Writes one Ogg page carrying the whole packet and returns the number of
        /// bytes written. <paramref name="output"/> must hold
        /// <see cref="PageBytes"/> and the packet may be at most
        /// <see cref="MaxPacketBytes"/>.
        /// </summary>
        public int WritePage(ReadOnlySpan<byte> packet, long granulePosition, bool bos, bool eos, Span<byte> output)
        {
            if (packet.Length > MaxPacketBytes)
            {
                throw new ArgumentOutOfRangeException(nameof(packet), packet.Length,
                    $"a single Ogg page carries at most {MaxPacketBytes} packet bytes");
            }

            int segments = packet.Length / 255 + 1;
            int pageBytes = HeaderBytes + segments + packet.Length;
            if (output.Length < pageBytes)
            {
                throw new ArgumentException($"output needs {pageBytes} bytes, got {output.Length}", nameof(output));
            }

            Span<byte> page = output.Slice(0, pageBytes);
            "OggS"u8.CopyTo(page);
            page[4] = 0; // stream structure revision
            // The continuation flag is never set, because every page holds one whole packet.
            page[5] = (byte)((bos ? FlagBos : 0) | (eos ? FlagEos : 0));
            BinaryPrimitives.WriteInt64LittleEndian(page.Slice(6), granulePosition);
            BinaryPrimitives.WriteUInt32LittleEndian(page.Slice(14), Serial);
            // The sequence advances even if a later step throws, which leaves a gap.
            BinaryPrimitives.WriteUInt32LittleEndian(page.Slice(18), PageSequence++);
            // The CRC is computed with this field set to zero and then written in its place.
            BinaryPrimitives.WriteUInt32LittleEndian(page.Slice(22), 0); // CRC placeholder
            page[26] = (byte)segments;

            int remaining = packet.Length;
            for (int i = 0; i < segments; i++)
            {
                page[HeaderBytes + i] = (byte)Math.Min(remaining, 255);
                // Once remaining drops below zero, later entries would be 0 or less, but segments
                // stops the loop after the terminating entry.
                remaining -= 255;
            }

            packet.CopyTo(page.Slice(HeaderBytes + segments));
            BinaryPrimitives.WriteUInt32LittleEndian(page.Slice(22), Crc(page));
            return pageBytes;
        }

        internal static uint Crc(ReadOnlySpan<byte> page)
        {
            uint crc = 0;
            foreach (byte value in page)
            {
                // MSB-first table CRC with no final XOR, as the Ogg format requires.
                crc = (crc << 8) ^ CrcTable[(byte)(crc >> 24) ^ value];
            }

            return crc;
        }

        private static uint[] BuildCrcTable()
        {
            uint[] table = new uint[256];
            for (uint divident = 0; divident < table.Length; divident++)
            {
                uint currentByte = divident << 24;
                for (int bit = 0; bit < 8; bit++)
                {
                    currentByte = (currentByte & 0x80000000) != 0
                        ? (currentByte << 1) ^ 0x04c11db7
                        : currentByte << 1;
                }

                table[divident] = currentByte;
            }

            return table;
        }
    }
}
