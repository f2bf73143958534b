using Airlock.Interop;
using BitMiracle.LibJpeg.Classic;

namespace Airlock.Control;

/// <summary>
/// Preview thumbnails: one NDI video frame (UYVY or a 4-byte RGB layout) scaled down by pixel
/// skipping to at most <see cref="MaxWidth"/> wide and JPEG-encoded.
/// </summary>
public static class PreviewEncoder
{
    public const int MaxWidth = 320;
    private const int Quality = 70;

    /// <summary>The JPEG bytes; null for an empty or unreadable frame.</summary>
    public static unsafe byte[]? Encode(in video_frame_v2_t v)
    {
        if (v.p_data == IntPtr.Zero || v.xres <= 0 || v.yres <= 0) return null;
        bool uyvy = v.FourCC == FourCC_video_type_e.FourCC_video_type_UYVY;
        int bpp = uyvy ? 2 : 4;
        int stride = v.line_stride_in_bytes > 0 ? v.line_stride_in_bytes : v.xres * bpp;
        int step = (v.xres + MaxWidth - 1) / MaxWidth;
        int w = v.xres / step, h = v.yres / step;
        if (w <= 0 || h <= 0) return null;
        bool bgr = v.FourCC is FourCC_video_type_e.FourCC_video_type_BGRA or FourCC_video_type_e.FourCC_video_type_BGRX;
        try
        {
            var c = new jpeg_compress_struct(new jpeg_error_mgr());
            using var ms = new MemoryStream();
            c.jpeg_stdio_dest(ms);
            c.Image_width = w;
            c.Image_height = h;
            c.Input_components = 3;
            // UYVY is already Y'CbCr, so it goes in without a colour conversion.
            c.In_color_space = uyvy ? J_COLOR_SPACE.JCS_YCbCr : J_COLOR_SPACE.JCS_RGB;
            c.jpeg_set_defaults();
            c.jpeg_set_quality(Quality, true);
            c.jpeg_start_compress(true);
            var row = new byte[1][];
            row[0] = new byte[w * 3];
            byte* src = (byte*)v.p_data;
            for (int y = 0; y < h; y++)
            {
                byte* line = src + (long)y * step * stride;
                for (int x = 0; x < w; x++)
                {
                    int sx = x * step;
                    if (uyvy)
                    {
                        // Pairs share chroma: U Y0 V Y1.
                        byte* pair = line + (sx & ~1) * 2;
                        row[0][x * 3] = pair[(sx & 1) == 0 ? 1 : 3];
                        row[0][x * 3 + 1] = pair[0];
                        row[0][x * 3 + 2] = pair[2];
                    }
                    else
                    {
                        byte* p = line + sx * 4;
                        row[0][x * 3] = bgr ? p[2] : p[0];
                        row[0][x * 3 + 1] = p[1];
                        row[0][x * 3 + 2] = bgr ? p[0] : p[2];
                    }
                }
                c.jpeg_write_scanlines(row, 1);
            }
            c.jpeg_finish_compress();
            return ms.ToArray();
        }
        catch (Exception)
        {
            return null;
        }
    }
}
