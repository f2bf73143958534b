using System.Buffers.Binary;
using System.IO.Compression;
using Airlock.Engine;

namespace Airlock.Tests.Engine;

public class AirlockMarkTests
{
    [Fact]
    public void Png_image_data_inflates_back_to_the_rendered_rows()
    {
        // As the encoder's logo overlay writes it, at a size whose rows don't fill a 32 KiB block evenly.
        const int size = 100;
        var bgra = AirlockMark.RenderBgra(size);
        var path = Path.Combine(Path.GetTempPath(), "airlock-mark-" + Guid.NewGuid().ToString("N") + ".png");
        AirlockMark.WritePng(path, bgra, size, size);
        var png = File.ReadAllBytes(path);
        File.Delete(path);

        int o = 8;                                                               // past the signature
        while (!png.AsSpan(o + 4, 4).SequenceEqual("IDAT"u8)) o += 12 + BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(o));
        using var z = new ZLibStream(new MemoryStream(png, o + 8, BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(o))), CompressionMode.Decompress);
        var raw = new MemoryStream();
        z.CopyTo(raw);

        // Each scanline is a filter-0 byte followed by the row as rendered.
        var expected = new List<byte>();
        for (int r = 0; r < size; r++) expected.AddRange([0, .. bgra.AsSpan(r * size * 4, size * 4)]);
        Assert.Equal(expected.ToArray(), raw.ToArray());
    }
}
