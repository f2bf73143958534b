using Airlock.Interop;

namespace Airlock.Engine;

/// <summary>
/// Video watermark for unlicensed output: "AIRLOCK UNLICENSED" in the 5x7 font, about half the
/// frame wide, across the middle of every frame of one raster. The covered pixels are worked out
/// once per raster; <see cref="Blend"/> lifts them halfway to white, in place.
/// </summary>
public sealed class VideoWatermark
{
    const string Text = "AIRLOCK UNLICENSED";

    private readonly bool _uyvy;
    private readonly int _bpp;
    private readonly int[] _offsets; // byte offset of each covered pixel, ascending

    /// <param name="stride">bytes per row of the frames that will be blended</param>
    /// <param name="fourCC">UYVY (2 bytes a pixel, luma second) or one of the 4-byte RGB layouts</param>
    public VideoWatermark(int width, int height, int stride, FourCC_video_type_e fourCC)
    {
        _uyvy = fourCC == FourCC_video_type_e.FourCC_video_type_UYVY;
        _bpp = _uyvy ? 2 : 4;
        int scale = Math.Max(1, width / (Glyphs5x7.TextWidth(Text, 1) * 2));
        int textW = Glyphs5x7.TextWidth(Text, scale), textH = Glyphs5x7.H * scale;
        var sprite = new byte[textW * textH * 4];
        Glyphs5x7.Draw(sprite, textW, textH, 0, 0, Text, scale, 255, 255, 255);
        int x0 = Math.Max(0, (width - textW) / 2), y0 = Math.Max(0, (height - textH) / 2);
        var offsets = new List<int>();
        for (int y = 0; y < textH && y0 + y < height; y++)
            for (int x = 0; x < textW && x0 + x < width; x++)
                if (sprite[(y * textW + x) * 4] != 0)
                    offsets.Add((y0 + y) * stride + (x0 + x) * _bpp);
        _offsets = offsets.ToArray();
    }

    public void Blend(Span<byte> frame)
    {
        foreach (var o in _offsets)
        {
            if (o + _bpp > frame.Length) break;
            if (_uyvy)
            {
                // U Y0 V Y1: a pixel's luma is always the byte after its offset.
                frame[o + 1] = (byte)((frame[o + 1] + 235) / 2);
            }
            else
            {
                // The three colour bytes; alpha (or the padding byte) is left alone.
                for (int c = 0; c < 3; c++)
                    frame[o + c] = (byte)((frame[o + c] + 255) / 2);
            }
        }
    }
}
