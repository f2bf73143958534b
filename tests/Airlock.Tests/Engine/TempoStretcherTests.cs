using Airlock.Engine;

namespace Airlock.Tests.Engine;

public class TempoStretcherTests
{
    /// <summary>Feeds 2 s of a 440 Hz stereo tone at the given tempo; returns frames consumed,
    /// the output, and its zero-crossing rate per frame.</summary>
    static (int Consumed, int Produced, double Crossings) Run(double tempoPercent)
    {
        const int rate = 48000, frames = 2 * rate, block = 480;
        var st = new TempoStretcher(rate, 2) { TempoChangePercent = tempoPercent };
        var input = new float[block * 2];
        var output = new List<float>();
        var sink = new float[8192 * 2];
        for (int pos = 0; pos < frames; pos += block)
        {
            for (int i = 0; i < block; i++)
                input[2 * i] = input[2 * i + 1] = 0.5f * MathF.Sin(2 * MathF.PI * 440 * (pos + i) / rate);
            st.Put(input, block);
            int got;
            while ((got = st.Receive(sink, 8192)) > 0) output.AddRange(sink.AsSpan(0, got * 2).ToArray());
        }
        int produced = output.Count / 2;
        int crossings = 0;
        for (int i = 1; i < produced; i++)
            if ((output[2 * i - 2] < 0) != (output[2 * i] < 0)) crossings++;
        return (frames - st.QueuedInputFrames, produced, (double)crossings / produced);
    }

    [Fact]
    public void Changes_length_by_the_ratio_and_keeps_the_pitch()
    {
        const double percent = 20;   // 25 ▸ 30 fps: 1.2x
        var (consumed, produced, crossings) = Run(percent);
        double ratio = 1 + percent / 100;
        Assert.InRange(produced, consumed / ratio * 0.98, consumed / ratio * 1.02);
        // 440 Hz crosses zero 880 times a second whatever the tempo.
        Assert.InRange(crossings, 880.0 / 48000 * 0.97, 880.0 / 48000 * 1.03);
    }
}
