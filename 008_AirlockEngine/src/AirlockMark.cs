using System.Buffers.Binary;

namespace Airlock.Engine;

/// <summary>
/// Rasterises the Airlock mark (a badge with a star) into a tightly-packed buffer in memory, and
/// writes such buffers out as TGA or PNG. Returned buffer is top-down, 4 bytes per pixel.
/// </summary>
public static class AirlockMark
{
    /// <summary>
    /// Each polygon is in data units with the origin near the badge centre and y pointing down;
    /// RenderBgra maps them into a 0..100 design square before scaling to pixels.
    /// </summary>
    private static readonly (double X, double Y)[][] Polys = new[]
    {
        new[] {(-30.0, -30.0), (-30.0, -58.0), (30.0, -58.0), (30.0, -30.0), (18.0, -30.0), (18.0, -46.0),
               (-18.0, -46.0), (-18.0, -30.0)},
        new[] {(0.0, -32.0), (52.0, -14.0), (40.0, 50.0), (0.0, 66.0), (-40.0, 50.0), (-52.0, -14.0)},
        new[] {(0.0, -32.0), (52.0, -14.0), (0.0, 10.0)},
        new[] {(0.0, -32.0), (-52.0, -14.0), (0.0, 10.0)},
        new[] {(-11.0, 4.0), (15.0, 20.0), (-11.0, 36.0)},
    };

    // One colour per polygon, in drawing order; the last one is transparent.
    private static readonly (byte R, byte G, byte B, byte A)[] Colors =
    {
        (217, 40, 109, 255), (246, 92, 139, 255), (254, 180, 216, 255), (237, 58, 124, 255), (0, 0, 0, 0),
    };

    /// <summary>
    /// Fills later polygons over earlier ones with no blending, so a polygon's colour fully
    /// replaces whatever lies under it, including a transparent one. Pixels no polygon covers stay
    /// all-zero.
    /// </summary>
    public static byte[] RenderBgra(int size)
    {
        // Pixels per design unit: for size 200, o is 2, so design x 50 lands on pixel column 100.
        var o = size / 100.0; // design space is 0..100, y down
        var bgra = new byte[size * size * 4];

        const double Scale = 0.6129;    // data units → design units
        const double OriginX = 50.0;    // design-space x of the data origin
        const double OriginY = 47.548;  // design-space y of the data origin

        // A row crosses at most one edge per vertex, so the crossing buffer must hold at least as
        // many entries as the largest polygon has vertices.
        Span<double> xs = stackalloc double[16]; // comfortably above the largest polygon (8 verts)
        for (int i = 0; i < Polys.Length; i++)
        {
            var poly = Polys[i];
            var c = Colors[i];
            var cr = c.R;
            var cg = c.G;
            var cb = c.B;
            var ca = c.A;
            for (int row = 0; row < size; row++)
            {
                // Inverse of the column mapping below: row 100 at size 200 gives design y 50,
                // which is (50 - 47.548) / 0.6129 ≈ 4.0 data units.
                var py = (row / o - OriginY) / Scale; // data-unit y (y down)
                int count = 0;
                for (int v = 0; v < poly.Length; v++)
                {
                    var (ax, ay) = poly[v];
                    var (bx, by) = poly[(v + 1) % poly.Length];
                    // Half-open range on y: a vertex shared by two edges counts for only one of
                    // them, and horizontal edges add no crossing, so each row yields an even
                    // crossing count.
                    if (ay == by || py < Math.Min(ay, by) || py >= Math.Max(ay, by)) continue; // simple containment
                    xs[count++] = ax + (py - ay) / (by - ay) * (bx - ax);
                }
                // Sorted crossings pair up as enter/exit spans under the even-odd rule.
                xs.Slice(0, count).Sort();
                for (int k = 0; k + 1 < count; k += 2)
                {
                    var sx = (xs[k] * Scale + OriginX) * o;
                    var ex = (xs[k + 1] * Scale + OriginX) * o;
                    // Truncation means a span ending at 10.9 stops before column 10, and spans
                    // with negative starts are clipped by the bounds check below.
                    for (int c0 = (int)sx; c0 < (int)ex; c0++) // containment test is the polygon edges above;
                    {                                          // this just rasterises between them
                        if (c0 < 0 || c0 >= size) continue;
                        var idx = (row * size + c0) * 4;
                        // Bytes are stored in R, G, B, A order even though the buffer and the
                        // writers call it BGRA.
                        bgra[idx] = cr; bgra[idx + 1] = cg; bgra[idx + 2] = cb; bgra[idx + 3] = ca;
                    }
                }
            }
        }
        return bgra;
    }

    /// <summary>
    /// TGA output: uncompressed 32-bit true-colour, top-down (attribute byte 0x28 = 8 alpha bits +
    /// top origin), pixel bytes taken from the buffer with red and blue exchanged into B, G, R, A order.
    /// </summary>
    public static void WriteTga(string path, byte[] bgra, int width, int height)
    {
        using var f = File.Create(path);
        Span<byte> h = stackalloc byte[18];
        h[2] = 2; // image type = uncompressed true-colour
        // TGA header fields are little-endian 16-bit, so sizes above 65535 do not fit.
        h[12] = (byte)(width & 0xFF); h[13] = (byte)(width >> 8);
        h[14] = (byte)(height & 0xFF); h[15] = (byte)(height >> 8);
        h[16] = 32; // bits per pixel
        h[17] = 0x28; // 8 alpha bits, top-left origin
        f.Write(h);
        // Writes the buffer with red and blue exchanged; the byte count assumes bgra holds at
        // least width*height*4 bytes.
        var px = bgra.AsSpan(0, width * height * 4).ToArray();
        for (int i = 0; i < px.Length; i += 4) (px[i], px[i + 2]) = (px[i + 2], px[i]);
        f.Write(px);
    }

    /// <summary>
    /// PNG output: bit-depth-8 RGBA, four tEXt metadata chunks, filter 0 on every scanline, a zlib
    /// IDAT made of stored (uncompressed) DEFLATE blocks with an Adler-32 trailer, CRC-32 per chunk.
    /// </summary>
    public static void WritePng(string path, byte[] bgra, int width, int height)
    {
        using var f = File.Create(path);
        f.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A]);
        // IHDR — 8-bit RGBA (colour type 6).
        Span<byte> ihdr = stackalloc byte[13];
        BinaryPrimitives.WriteUInt32BigEndian(ihdr, (uint)width);
        BinaryPrimitives.WriteUInt32BigEndian(ihdr[4..], (uint)height);
        ihdr[8] = 8; ihdr[9] = 6; ihdr[10] = 0; ihdr[11] = 0; ihdr[12] = 0;
        PngChunk(f, "IHDR"u8, ihdr);
        // Four tEXt metadata entries (Software, Title, Author, Description).
        PngChunk(f, "tEXt"u8, "Software\0Figma"u8);
        PngChunk(f, "tEXt"u8, "Title"u8);
        PngChunk(f, "tEXt"u8, "Author"u8);
        PngChunk(f, "tEXt"u8, "Description"u8);
        // IDAT: zlib header (0x78 0x9C) over stored DEFLATE blocks, then the Adler-32 in the last four
        // bytes; a single IDAT. Each scanline is prefixed with the filter-type-0 byte.
        int rowBytes = width * 4;
        // One filter byte is added before each scanline, so every row takes rowBytes + 1 bytes.
        int rawLen = (rowBytes + 1) * height;
        const int BlockMax = 32768;
        // A stored DEFLATE block can hold at most 65535 bytes; 32768 keeps each LEN well below
        // that.
        int blockBytes = BlockMax / (rowBytes + 1) * (rowBytes + 1);
        int blocks = (rawLen + Math.Max(blockBytes, 1) - 1) / Math.Max(blockBytes, 1);
        // Room for the 2-byte zlib header, a 5-byte header per stored block, the raw data and the
        // 4-byte Adler-32.
        var payload = new byte[2 + blocks * (1 + 4) + rawLen + 4];
        int p = 0;
        payload[p++] = 0x78; payload[p++] = 0x9C;
        long remaining = rawLen;
        uint s1 = 1, s2 = 0;
        for (int r = 0; r < height; r++)
        {
            int outBase = p;
            // Blocks start only on whole-row boundaries, so a block holds a whole number of rows.
            // If one row plus its filter byte exceeds 32768 bytes, the divisor is zero and this
            // throws.
            if (r % (BlockMax / (rowBytes + 1)) == 0) // block boundary: `last` bit | type 0 | LEN (LE) | NLEN
            {
                int bl = (int)Math.Min(remaining, blockBytes);
                // The BFINAL bit is set only on the block that uses up the remaining bytes.
                payload[p++] = remaining <= bl ? (byte)1 : (byte)0;
                payload[p++] = (byte)(bl & 0xFF); payload[p++] = (byte)((bl >> 8) & 0xFF);
                payload[p++] = (byte)(~bl & 0xFF); payload[p++] = (byte)((~bl >> 8) & 0xFF);
                remaining -= bl;
            }
            payload[p++] = 0; // filter byte for this scanline
            bgra.AsSpan(r * rowBytes, rowBytes).CopyTo(payload.AsSpan(p)); p += rowBytes;
            // The checksum covers only the filter byte and pixel data of this scanline, not the
            // block header bytes.
            for (int i = p - rowBytes - 1; i < p; i++) // Adler-32, MOD 65521 per RFC 1950
            {
                s1 = (s1 + payload[i]) % 65521;
                s2 = (s2 + s1) % 65521;
            }
        }
        // Adler-32 packs s2 in the high 16 bits and s1 in the low 16 bits, big-endian in the
        // trailer.
        var adler = (s2 << 16) | s1;
        payload[^4] = (byte)(adler >> 24); payload[^3] = (byte)(adler >> 16); payload[^2] = (byte)(adler >> 8); payload[^1] = (byte)adler;
        PngChunk(f, "IDAT"u8, payload);
        PngChunk(f, "IEND"u8, []);
    }

    /// <summary>
    /// Writes one chunk: length, type, data, then the CRC.
    /// </summary>
    private static void PngChunk(Stream f, ReadOnlySpan<byte> type, ReadOnlySpan<byte> data)
    {
        // length = data only (not type); the CRC covers type and data with the reflected
        // 0xEDB88320 polynomial, computed bit by bit.
        Span<byte> len = stackalloc byte[4]; BinaryPrimitives.WriteUInt32BigEndian(len, (uint)data.Length);
        f.Write(len); f.Write(type); f.Write(data);
        // CRC-32 starts from all ones and is inverted at the end, as PNG requires.
        uint crc = 0xFFFFFFFFu;
        foreach (var b in type) crc = Crc32Step(crc, b);
        foreach (var b in data) crc = Crc32Step(crc, b);
        BinaryPrimitives.WriteUInt32BigEndian(len, crc ^ 0xFFFFFFFFu);
        f.Write(len);
    }

    private static uint Crc32Step(uint crc, byte v)
    {
        crc ^= v;
        // The mask is all ones when the low bit is set and zero otherwise, so the polynomial is
        // XORed in without a branch.
        for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & (uint)-(int)(crc & 1));
        return crc;
    }
}
