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

    [Fact]
    public void Gain_moves_one_dB_a_second_with_blocks_shorter_than_a_reading()
    {
        var loudness = new LoudnessProcessor(48000, 1, targetLufs: -23);
        var block = new float[480];
        for (var n = 0; n < 200; n++)                                            // 2 s of a loud tone
        {
            for (var i = 0; i < block.Length; i++) block[i] = 0.5f * MathF.Sin(2 * MathF.PI * 1000 * (n * 480 + i) / 48000f);
            loudness.Process(block);
        }

        Assert.InRange(loudness.CurrentGainDb, -2.05, -1.7);
    }
}
