namespace Airlock.Engine;

/// <summary>
/// SMPTE carriage test. A 75 % colour bar field with a
/// bouncing Airlock mark, frame-accurate burned-in timecode, and a
/// 1 kHz tone.
///
/// Lives in the engine rather than the CLI so the same renderer drives the
/// CLI's carriage test and the preview command's standby idle.
///
/// Generated as BGRA (the wgpu upload format) and converted to UYVY by
/// <see cref="ConvertToUyvy"/>.
/// </summary>
public sealed class TestPatternRenderer
{
    public int Width { get; }
    public int Height { get; }

    /// <summary>BGRA, top-down, tightly packed. The renderer mutates this in
    /// place each frame — the buffer is not stable across calls, by design
    /// (saves an allocation/copy at 30 fps).</summary>
    public byte[] Frame { get; }

    /// <summary>UYVY, the BMDFormat8BitYUV layout { Cb, Y0, Cr, Y1 }.</summary>
    public byte[] FrameUyvy { get; }

    private readonly byte[] _bars;   // BGRA, static
    private readonly byte[] _logo;   // BGRA Airlock mark, logoSize × logoSize
    private readonly int _logoW, _logoH;

    private double _x, _y, _vx, _vy; // px, px/frame
    private ulong _rng;

    public TestPatternRenderer(int width = 960, int height = 540,
                               int logoSize = 120, uint seed = 0x4149_5237)
    {
        Width = width;
        Height = height;
        // Four bytes per pixel for BGRA and two for UYVY, so 960×540 gives 2,073,600 and 1,036,800
        // bytes.
        Frame = new byte[width * height * 4];
        FrameUyvy = new byte[width * height * 2];
        _bars = new byte[width * height * 4];
        _logoW = logoSize;
        _logoH = logoSize;
        _logo = AirlockMark.RenderBgra(logoSize);
        // The xorshift state must be nonzero, because a zero state stays zero forever.
        _rng = seed == 0 ? 1 : seed;

        RenderBars();

        // Off-axis start, heading diagonally at different rates.
        _x = (width - _logoW) / 3.0;
        _y = (height - _logoH) / 3.0;
        _vx = 1.8;
        _vy = 1.4;
    }

    public (double X, double Y) LogoPosition => (_x, _y);
    public (double X, double Y) LogoVelocity => (_vx, _vy);

    /// <summary>
    /// Advance one frame and redraw. Constant velocity; on each wall the
    /// bounce reverses that axis and re-rolls the component heading the
    /// other axis.
    /// </summary>
    public void RenderFrame()
    {
        _x += _vx;
        _y += _vy;

        // Clamping to the wall and setting the sign with Abs, rather than negating, keeps an
        // overshooting logo from flipping back and forth outside the field.
        if (_x <= 0)
        {
            _x = 0;
            _vx = Math.Abs(_vx);
            // Re-rolling the other axis keeps the path from settling into a fixed loop.
            Jitter(ref _vy);
        }
        else if (_x >= Width - _logoW)
        {
            _x = Width - _logoW;
            _vx = -Math.Abs(_vx);
            Jitter(ref _vy);
        }
        if (_y <= 0)
        {
            _y = 0;
            _vy = Math.Abs(_vy);
            Jitter(ref _vx);
        }
        else if (_y >= Height - _logoH)
        {
            _y = Height - _logoH;
            _vy = -Math.Abs(_vy);
            Jitter(ref _vx);
        }

        // Bars are recopied every frame because the logo and timecode overwrite Frame in place.
        Buffer.BlockCopy(_bars, 0, Frame, 0, _bars.Length);
        BlitLogo((int)_x, (int)_y);
    }

    public void RenderFrame(TimeSpan timecode, int fps = 25)
    {
        RenderFrame();
        DrawTimecode(FormatTimecode(timecode, fps));
    }

    public static string FormatTimecode(TimeSpan t, int fps = 25) =>
        $"{t.Hours:00}:{t.Minutes:00}:{t.Seconds:00}:" +
        $"{Math.Min(fps - 1, (int)(t.Milliseconds * fps / 1000.0)):00}";

    /// <summary>
    /// BT.601 studio-swing 8-bit UYVY, from the BGRA in
    /// <see cref="Frame"/>. Chroma averaged over each horizontal pair
    /// (one sample per two luma).
    /// </summary>
    public void ConvertToUyvy()
    {
        // Steps two pixels at a time, so Width × Height is assumed even.
        for (int p = 0; p < Width * Height; p += 2)
        {
            int i0 = p * 4, i1 = i0 + 4;
            float b0 = Frame[i0], g0 = Frame[i0 + 1], r0 = Frame[i0 + 2];
            float b1 = Frame[i1], g1 = Frame[i1 + 1], r1 = Frame[i1 + 2];

            // White (255, 255, 255) gives 16 + 219.859 × 255 / 256 ≈ 235, and black gives 16.
            float y0 = 16 + (65.738f * r0 + 129.057f * g0 + 25.064f * b0) / 256;
            float y1 = 16 + (65.738f * r1 + 129.057f * g1 + 25.064f * b1) / 256;

            float r = (r0 + r1) * 0.5f, g = (g0 + g1) * 0.5f, b = (b0 + b1) * 0.5f;
            float u = 128 + (-37.945f * r - 74.494f * g + 112.439f * b) / 256;
            float v = 128 + (112.439f * r - 94.154f * g - 18.285f * b) / 256;

            int o = p * 2;
            // The byte cast truncates. Luma is held to 16..235 and chroma to 16..240.
            FrameUyvy[o] = (byte)Math.Clamp(u, 16, 240);
            FrameUyvy[o + 1] = (byte)Math.Clamp(y0, 16, 235);
            FrameUyvy[o + 2] = (byte)Math.Clamp(v, 16, 240);
            FrameUyvy[o + 3] = (byte)Math.Clamp(y1, 16, 235);
        }
    }

    /// <summary>
    /// 1 kHz sine at 0.125 x peak (about -18 dBFS), continuous across
    /// calls via <paramref name="phase"/>.
    /// </summary>
    public static void FillTone(Span<float> planar, int sampleRate, ref long phase,
                                double hz = 1000, double amplitude = 0.125)
    {
        for (int i = 0; i < planar.Length; i++)
            planar[i] = (float)(amplitude * Math.Sin(2 * Math.PI * hz * (phase + i) / sampleRate));
        phase += planar.Length;
    }

    private void Jitter(ref double v)
    {
        _rng ^= _rng << 13;
        _rng ^= _rng >> 7;
        _rng ^= _rng << 17;
        // _rng % 200 is 0..199, so scale runs from 0.9 to 1.099.
        double scale = 0.9 + (_rng % 200) / 1000.0;     // ±10 %
        v = Math.Clamp(v * scale, -3.5, 3.5);
        // Speed is kept between 0.6 and 3.5 px/frame with its sign preserved; exactly zero becomes
        // +0.6.
        if (Math.Abs(v) < 0.6) v = v < 0 ? -0.6 : 0.6;
    }

    private void RenderBars()
    {
        // 75 % EBU colours then black.
        var bars = new (byte b, byte g, byte r)[]
        {
            (192, 192, 192), (0, 192, 192), (192, 192, 0), (0, 192, 0),
            (192, 0, 192), (0, 0, 192), (192, 0, 0), (16, 16, 16),
        };
        for (int y = 0; y < Height; y++)
            for (int x = 0; x < Width; x++)
            {
                // Bars are equal width: at width 960 each of the eight is 120 px.
                var (b, g, r) = bars[x * bars.Length / Width];
                int i = (y * Width + x) * 4;
                _bars[i] = b; _bars[i + 1] = g; _bars[i + 2] = r; _bars[i + 3] = 0xFF;
            }
    }

    private void BlitLogo(int lx, int ly)
    {
        for (int y = 0; y < _logoH; y++)
        {
            int sy = ly + y;
            // The uint cast also rejects negative rows. Columns are not checked, because
            // RenderFrame's clamp keeps lx within 0..Width − logoW.
            if ((uint)sy >= Height) continue;
            for (int x = 0; x < _logoW; x++)
            {
                int o = (y * _logoW + x) * 4;
                // Only fully transparent pixels are skipped; any other alpha is drawn opaque.
                if (_logo[o + 3] == 0) continue;
                int d = (sy * Width + lx + x) * 4;
                // The mark's bytes are R, G, B, A, and the frame's are B, G, R, A.
                Frame[d] = _logo[o + 2];
                Frame[d + 1] = _logo[o + 1];
                Frame[d + 2] = _logo[o];
                Frame[d + 3] = 0xFF;
            }
        }
    }

    private static readonly ulong[] Glyphs =
    {
        0b01110_10001_10011_10101_11001_10001_01110,
        0b00100_01100_00100_00100_00100_00100_01110,
        0b01110_10001_00001_00010_00100_01000_11111,
        0b11111_00010_00100_00010_00001_10001_01110,
        0b00010_00110_01010_10010_11111_00010_00010,
        0b11111_10000_11110_00001_00001_10001_01110,
        0b00110_01000_10000_11110_10001_10001_01110,
        0b11111_00001_00010_00100_01000_01000_01000,
        0b01110_10001_10001_01110_10001_10001_01110,
        0b01110_10001_10001_01111_00001_00010_01100,
        0b00000_00100_00100_00000_00100_00100_00000,
    };

    private void DrawTimecode(string text)
    {
        // Scale s is at least 2. At height 540, s is 6, a cell is 36 px (five glyph columns plus
        // one gap), and the plate is 54 px high.
        int s = Math.Max(2, Height / 90);
        int cell = 6 * s;
        int textW = text.Length * cell;
        int plateH = 9 * s;
        // Centred: "00:00:00:00" is 11 cells, or 396 px, so ox is 282 at width 960.
        int ox = (Width - textW) / 2;
        int top = Height - plateH - s;
        for (int y = top - s; y < Math.Min(Height, top + plateH); y++)
            for (int x = Math.Max(0, ox - 2 * s); x < Math.Min(Width, ox + textW + 2 * s); x++)
            {
                int i = (y * Width + x) * 4;
                Frame[i] = 16; Frame[i + 1] = 16; Frame[i + 2] = 16; Frame[i + 3] = 0xFF;
            }

        for (int g = 0; g < text.Length; g++)
        {
            // text must hold only digits and ':', since anything else indexes outside Glyphs.
            ulong glyph = text[g] == ':' ? Glyphs[10] : Glyphs[text[g] - '0'];
            int gx = ox + g * cell;
            // Row r, column c is bit (6 − r) × 5 + (4 − c). So row 0 sits in the top five of the
            // 35 bits, and column 0 is each row's highest bit.
            for (int row = 0; row < 7; row++)
                for (int col = 0; col < 5; col++)
                    if ((glyph >> (6 - row) * 5 + (4 - col)) % 2 != 0)
                        for (int yy = 0; yy < s; yy++)
                            for (int xx = 0; xx < s; xx++)
                            {
                                int px = gx + col * s + xx, py = top + s + row * s + yy;
                                if ((uint)px >= Width || (uint)py >= Height) continue;
                                int di = (py * Width + px) * 4;
                                Frame[di] = 0xEB; Frame[di + 1] = 0xEB; Frame[di + 2] = 0xEB;
                                Frame[di + 3] = 0xFF;
                            }
        }
    }
}
