namespace Airlock.Engine;

/// <summary>Per-frame metadata written alongside each frame's video and PCM into an <see cref="EncodeRing"/>.</summary>
public readonly record struct EncodeFrameStamp(
    long OutputFrameIndex,
    long InputFrameIndex,
    long Timecode,
    int VideoBytes,
    int AudioBytes,
    int AudioSamples,
    int Width,
    int Height,
    int FpsNum,
    int FpsDen,
    byte SourceKind = 0,
    bool Discontinuity = false);
