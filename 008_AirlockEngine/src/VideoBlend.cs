using System.Numerics;

namespace Airlock.Engine;

/// <summary>
/// Whole-frame cross-fade over 8-bit samples, so a level change is a dissolve rather than a cut.
/// </summary>
public static class VideoBlend
{
    /// <summary>dst = from*(256-alpha)/256 + to*alpha/256, alpha in 0..256. Vectorised; scalar tail.</summary>
    public static void Lerp(ReadOnlySpan<byte> from, ReadOnlySpan<byte> to, Span<byte> dst, int alpha256)
    {
        if (from.Length != to.Length || to.Length != dst.Length)
            throw new ArgumentException("Frame spans must share length.");

        // Clamping makes out-of-range alphas behave as the nearest endpoint.
        alpha256 = Math.Clamp(alpha256, 0, 256);
        // The endpoints copy a frame directly and skip the arithmetic.
        if (alpha256 == 0) { from.CopyTo(dst); return; }
        if (alpha256 == 256) { to.CopyTo(dst); return; }

        ushort a = (ushort)alpha256;
        ushort inv = (ushort)(256 - alpha256);
        int i = 0;

        if (Vector.IsHardwareAccelerated && dst.Length >= Vector<byte>.Count)
        {
            var va = new Vector<ushort>(a);
            var vi = new Vector<ushort>(inv);
            // Adding 128 before the shift rounds to nearest. For from 200, to 100, alpha 64:
            // (200*192 + 100*64 + 128) >> 8 = 175.
            var rounding = new Vector<ushort>(128);

            for (; i + Vector<byte>.Count <= dst.Length; i += Vector<byte>.Count)
            {
                // Widen splits the bytes into low and high halves, and Narrow restores them in the
                // same order.
                Vector.Widen(new Vector<byte>(from.Slice(i)), out Vector<ushort> fLo, out Vector<ushort> fHi);
                Vector.Widen(new Vector<byte>(to.Slice(i)), out Vector<ushort> tLo, out Vector<ushort> tHi);
                // Worst case 255*256 + 128 fits a ushort lane; narrowing back is therefore lossless.
                Vector<ushort> lo = Vector.ShiftRightLogical(fLo * vi + tLo * va + rounding, 8);
                Vector<ushort> hi = Vector.ShiftRightLogical(fHi * vi + tHi * va + rounding, 8);
                Vector.Narrow(lo, hi).CopyTo(dst.Slice(i));
            }
        }

        // This handles the remainder, or the whole frame when vectors are not accelerated.
        for (; i < dst.Length; i++)
            dst[i] = (byte)((from[i] * inv + to[i] * a + 128) >> 8);
    }
}
