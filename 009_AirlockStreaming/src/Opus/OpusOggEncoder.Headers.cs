using System.Buffers.Binary;
using System.Text;

namespace Airlock.Streaming.Opus
{
    // The Ogg Opus identification and comment headers (RFC 7845 §5) a listener needs before the
    // audio pages.
    public partial class OpusOggEncoder
    {
        /// <summary>
        /// Samples the decoder drops at stream start (the encoder's look-ahead at 48 kHz).
        /// </summary>
        private const ushort PreSkip = 312;

        /// <summary>
        /// OpusHead on a beginning-of-stream page, then OpusTags on the next page, both with the
        /// current stream's serial and granule position 0. Null before Init.
        /// </summary>
        public byte[] StreamHeaders()
        {
            lock (_sync)
            {
                if (pages is null)
                {
                    return null;
                }

                var head = new byte[19];
                Encoding.ASCII.GetBytes("OpusHead").CopyTo(head, 0);
                head[8] = 1;                       // version
                head[9] = (byte)_channels;
                BinaryPrimitives.WriteUInt16LittleEndian(head.AsSpan(10), PreSkip);
                BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(12), SampleRate);
                // output gain 0, channel mapping family 0 (mono/stereo)

                var vendor = Encoding.UTF8.GetBytes("Concentus");
                var tags = new byte[8 + 4 + vendor.Length + 4];
                Encoding.ASCII.GetBytes("OpusTags").CopyTo(tags, 0);
                BinaryPrimitives.WriteUInt32LittleEndian(tags.AsSpan(8), (uint)vendor.Length);
                vendor.CopyTo(tags, 12);
                // no user comments

                var writer = new OggPageWriter(pages.Serial);
                var output = new byte[OggPageWriter.PageBytes(head.Length) + OggPageWriter.PageBytes(tags.Length)];
                int n = writer.WritePage(head, 0, true, false, output);
                n += writer.WritePage(tags, 0, false, false, output.AsSpan(n));
                return output[..n];
            }
        }
    }
}
