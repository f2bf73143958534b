namespace Airlock.Engine;

/// <summary>
/// Integer↔float sample conversions.
/// </summary>
public static class AudioFormat
{
    /// <summary>
    /// This is 2^31, so int.MinValue maps to exactly -1.
    /// </summary>
    private const float IntScale = 2147483648f;

    /// <summary>S32 → float (dst gets one value per src sample).</summary>
    public static void S32ToFloat(ReadOnlySpan<int> src, Span<float> dst)
    {
        int n = Math.Min(src.Length, dst.Length);
        for (int i = 0; i < n; i++)
            dst[i] = src[i] / IntScale;
    }

    /// <summary>float → S32, saturating at full scale (never overflowing silently).</summary>
    public static void FloatToS32(ReadOnlySpan<float> src, Span<int> dst)
    {
        int n = Math.Min(src.Length, dst.Length);
        for (int i = 0; i < n; i++)
        {
            float f = src[i];
            // 1.0 × 2^31 is outside int range, hence the clamp at 1 and above. -1 itself scales to
            // exactly int.MinValue.
            if (f >= 1f) dst[i] = int.MaxValue;
            else if (f < -1f) dst[i] = int.MinValue;
            else dst[i] = (int)(f * IntScale);
        }
    }
}
