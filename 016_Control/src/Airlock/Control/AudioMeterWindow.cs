namespace Airlock.Control;

// The single window that drives the per-channel peak meters:
//
//   peak_{i,w} = max over the last W of |x_n|
internal static class AudioMeterWindow
{
    /// The constant window W used in every peak_{i,w} peak hold (ms).
    public const long Ms = 1500;
}
