namespace Airlock.Control;

/// <summary>
/// The video format a pipeline locked from its first source frame. A record, so two bindings of
/// the same geometry, rate and layout compare equal.
/// </summary>
public sealed record BoundVideoFormat(int Width, int Height, int FpsNum, int FpsDen, string PixelFormat,
    float Par, bool Progressive);
