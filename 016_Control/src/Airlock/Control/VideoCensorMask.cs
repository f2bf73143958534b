using Airlock.Interop;

namespace Airlock.Control;

/// <summary>
/// The picture a video censor (or the slate) puts over one raster: black, a pixelation of the frame
/// itself, or a still conformed to the raster (<see cref="SetImage"/>; none = black). The still is
/// swapped whole, so a conform finishing off-thread never tears a frame.
/// </summary>
public sealed class VideoCensorMask
{
    private readonly int _width, _height, _stride;
    private readonly bool _uyvy;
    private readonly byte[] _black;
    private volatile byte[]? _image;

    public VideoCensorMask(int width, int height, int stride, FourCC_video_type_e fourCC)
    {
        _width = width;
        _height = height;
        _stride = stride;
        _uyvy = fourCC == FourCC_video_type_e.FourCC_video_type_UYVY;
        _black = new byte[stride * height];
        // UYVY black is Cb/Cr 128 with luma 16; the RGB layouts are zero with opaque alpha.
        for (int r = 0; r < height; r++)
            for (int x = 0; x < width * (_uyvy ? 2 : 4); x++)
                _black[r * stride + x] = _uyvy ? (byte)(x % 2 == 0 ? 128 : 16) : (byte)(x % 4 == 3 ? 255 : 0);
    }

    /// <summary>A still in the raster's layout and stride; null (or a wrong size) = black.</summary>
    public void SetImage(byte[]? image) => _image = image is not null && image.Length >= _black.Length ? image : null;

    /// <summary>Cover <paramref name="frame"/> per <paramref name="mode"/>: "black", "image", "blur"; "none" leaves it.</summary>
    public void Apply(Span<byte> frame, string mode, int blurBlock)
    {
        switch (mode)
        {
            case "black": _black.AsSpan(0, Math.Min(_black.Length, frame.Length)).CopyTo(frame); break;
            case "image":
                var src = _image ?? _black;
                src.AsSpan(0, Math.Min(_black.Length, frame.Length)).CopyTo(frame);
                break;
            case "blur": Pixelate(frame, Math.Clamp(blurBlock, 4, 128)); break;
        }
    }

    /// <summary>Each block takes the average of its pixels (UYVY in pixel pairs).</summary>
    private void Pixelate(Span<byte> frame, int block)
    {
        int unitBytes = 4;                       // one UYVY pair or one RGB pixel
        int unitsPerRow = _uyvy ? _width / 2 : _width;
        int blockUnits = _uyvy ? Math.Max(1, block / 2) : block;
        Span<int> sum = stackalloc int[4];
        for (int by = 0; by < _height; by += block)
        {
            int rows = Math.Min(block, _height - by);
            for (int bx = 0; bx < unitsPerRow; bx += blockUnits)
            {
                int units = Math.Min(blockUnits, unitsPerRow - bx);
                sum.Clear();
                for (int y = by; y < by + rows; y++)
                    for (int u = bx; u < bx + units; u++)
                    {
                        int o = y * _stride + u * unitBytes;
                        if (o + unitBytes > frame.Length) continue;
                        for (int c = 0; c < 4; c++) sum[c] += frame[o + c];
                    }
                int n = rows * units;
                for (int y = by; y < by + rows; y++)
                    for (int u = bx; u < bx + units; u++)
                    {
                        int o = y * _stride + u * unitBytes;
                        if (o + unitBytes > frame.Length) continue;
                        for (int c = 0; c < 4; c++) frame[o + c] = (byte)(sum[c] / n);
                    }
            }
        }
    }
}
