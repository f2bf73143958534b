namespace Airlock.Engine;

/// <summary>Short gain ramps for the delay line's cuts and crossfades.</summary>
public static class AudioFade
{
    /// <summary>Linear ramp up over the first <paramref name="rampSamples"/> samples.</summary>
    public static void FadeIn(Span<float> samples, int rampSamples)
    {
        int n = Math.Min(rampSamples, samples.Length);
        for (int i = 0; i < n; i++) samples[i] *= (float)i / n;
    }

    /// <summary>Linear ramp down over the last <paramref name="rampSamples"/> samples.</summary>
    public static void FadeOut(Span<float> samples, int rampSamples)
    {
        int n = Math.Min(rampSamples, samples.Length);
        int start = samples.Length - n;
        for (int i = 0; i < n; i++) samples[start + i] *= (float)(n - 1 - i) / n;
    }

    /// <summary>Equal-power crossfade gains at position <paramref name="t"/> (0..1): outgoing, incoming.</summary>
    public static (float Out, float In) EqualPowerGains(float t)
    {
        float a = t * MathF.PI / 2;
        return (MathF.Cos(a), MathF.Sin(a));
    }
}
