using Airlock.Engine;

namespace Airlock.Tests.Engine;

public class LoudnessProcessorTests
{
    [Fact]
    public void Limiter_holds_a_full_scale_peak_near_the_ceiling()
    {
        var loudness = new LoudnessProcessor(48000, 1, targetLufs: -23, ceilingDb: -6);
        var block = new float[480];                                              // one 10 ms block
        block[10] = 1.0f;

        loudness.Process(block);

        // The peak leaves LatencyFrames later, still within the block, pulled down to about the
        // -6 dBFS ceiling (0.501).
        Assert.InRange(block.Max(MathF.Abs), 0.45f, 0.52f);
    }
}
