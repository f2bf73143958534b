namespace Airlock.Encode;

/// <summary>
/// Deterministic synthetic frames standing in for decoded source video
/// in no-input scenarios.
/// I420: flat grey luma + moving vertical luma bar + per-frame top band +
/// per-kind flat chroma — enough change for the encoder, obviously
/// synthetic to a human, and reproducible across runs.
/// </summary>
public sealed class PatternSource(int width, int height)
{
    public int FrameBytes => _frame.Length;
    /// <summary>
    /// I420 is one full-size luma plane plus two quarter-size chroma planes. For 640x480 that is
    /// 307200 + 2 × 76800 = 460800 bytes.
    /// </summary>
    private readonly byte[] _frame = new byte[width * height * 3 / 2];

    public ReadOnlySpan<byte> Render(long frameIndex, byte sourceKind)
    {
        var luma = _frame.AsSpan(0, width * height);
        luma.Fill(40);
        var bar = Math.Max(8, width / 12);
        // The bar moves 5 pixels per frame and wraps. At width 640, frame 200 starts at 1000 % 640
        // = 360.
        var barX = (int)(frameIndex * 5 % width);
        for (int row = 0; row < height; row++)
        {
            var line = luma.Slice(row * width, width);
            for (int i = 0; i < bar; i++)
                line[(barX + i) % width] = 235;
        }
        // the top band's luma changes every frame, so consecutive frames
        // differ beyond the moving bar.
        var band = (byte)(16 + (frameIndex & 63) * 3);
        // Min keeps frames shorter than 16 rows from overrunning the luma plane.
        luma.Slice(0, Math.Min(16 * width, luma.Length)).Fill(band);

        // Kinds past the end of the table reuse its last tint.
        var (cb, cr) = KindChroma[Math.Min(sourceKind, (byte)(KindChroma.Length - 1))];
        var chroma = width * height / 4;
        _frame.AsSpan(width * height, chroma).Fill(cb);
        _frame.AsSpan(width * height + chroma, chroma).Fill(cr);
        // Every call overwrites and returns the same buffer, so a previous frame is gone after the
        // next Render.
        return _frame;
    }

    // per-source-kind chroma tint so frames of different kinds are
    // visibly distinct.
    private static readonly (byte Cb, byte Cr)[] KindChroma =
    {
        (128, 128), (86, 106), (192, 118), (100, 212),
    };
}
