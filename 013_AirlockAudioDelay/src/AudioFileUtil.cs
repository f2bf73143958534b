/*
 * Decodes an audio file into one interleaved float array at the requested sample rate and channel
 * count.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace Airlock.AudioDelay;

public static class AudioFileUtil
{
    public static (float[] Samples, int Frames) LoadCanonical(string path, int targetSampleRate, int targetChannels)
    {
        using var reader = new AudioFileReader(path);
        ISampleProvider sp = reader;
        // Only mono-to-stereo and stereo-to-mono conversions exist; equal counts pass through and
        // any other mismatch throws.
        if (reader.WaveFormat.Channels == 1 && targetChannels == 2)
            sp = new MonoToStereoSampleProvider(sp);
        else if (reader.WaveFormat.Channels == 2 && targetChannels == 1)
            sp = new StereoToMonoSampleProvider(sp);
        else if (reader.WaveFormat.Channels != targetChannels)
            throw new NotSupportedException($"cannot map {reader.WaveFormat.Channels} channels to {targetChannels}");
        // Resampling runs after channel mapping, so it already sees targetChannels.
        if (sp.WaveFormat.SampleRate != targetSampleRate)
            sp = new WdlResamplingSampleProvider(sp, targetSampleRate);
        var all = new List<float>(targetSampleRate * targetChannels);
        // Holds one second of interleaved samples per read, e.g. 96000 floats at 48000 Hz stereo.
        var chunk = new float[targetSampleRate * targetChannels];
        int got;
        // A read returning 0 ends the stream.
        while ((got = sp.Read(chunk, 0, chunk.Length)) > 0)
            all.AddRange(chunk.AsSpan(0, got).ToArray());
        var arr = all.ToArray();
        return (arr, arr.Length / targetChannels);
    }
}
