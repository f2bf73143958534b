using System;
using System.Runtime.Versioning;
using Airlock.Engine;

namespace Airlock.Encode;

/// <summary>Pure timestamp arithmetic shared by every encode clock.</summary>
public static class EncodeClock
{
    /// <summary>How many silence frames to pad after dropped frames, capped at
    /// <paramref name="cap"/>.</summary>
    /// <remarks>Nothing is padded before the first push or when nothing was
    /// dropped, so ordinary clocks pass buffers through unchanged.</remarks>
    public static int SilencePadFrames(long dropped, long pushed, int cap)
        => pushed > 0 && dropped > 0 ? (int)Math.Min(dropped, cap) : 0;
    /// <summary>Content time of frame <paramref name="frames"/> at a fps
    /// rendition, exact in integers.</summary>
    /// <remarks>Accumulating a per-frame duration truncates a remainder every
    /// frame, which adds up to a visible drift over many frames. Splitting into
    /// whole seconds' worth of frames and a remainder keeps the result exact.</remarks>
    public static ulong ContentNs(long frames, int fpsNum, int fpsDen)
        => frames <= 0 ? 0
            : (ulong)(frames / fpsNum) * (1_000_000_000UL * (ulong)fpsDen)
              + (ulong)((frames % fpsNum) * (long)(1_000_000_000UL * (ulong)fpsDen)) / (ulong)fpsNum;
}
