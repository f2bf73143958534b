/*
 * Wraps a 32-bit float wave source as 16-bit PCM with the same sample rate and channel count: each
 * Read pulls twice the requested byte count from the source and writes two little-endian bytes for
 * each four-byte float.
 */
using NAudio.Wave;
using System;

namespace Airlock.Streaming.Rtmp
{
    /// <summary>
    /// Converts 32-bit IEEE float wave data to 16-bit PCM.
    /// </summary>
    internal class Wave32ToWaveProvider16 : IWaveProvider
    {
        private readonly IWaveProvider sourceProvider;
        private readonly WaveFormat waveFormat;

        public Wave32ToWaveProvider16(IWaveProvider sourceProvider)
        {
            this.sourceProvider = sourceProvider;
            waveFormat = new WaveFormat(sourceProvider.WaveFormat.SampleRate, 16, sourceProvider.WaveFormat.Channels);
        }

        public WaveFormat WaveFormat => waveFormat;

        public int Read(byte[] buffer, int offset, int count)
        {
            // Each 2-byte output sample needs one 4-byte float, e.g. count 4096 requests 8192
            // source bytes.
            int sourceBytesRequired = count * 2;
            byte[] sourceBuffer = new byte[sourceBytesRequired];
            int sourceBytesRead = sourceProvider.Read(sourceBuffer, 0, sourceBytesRequired);
            int samplesRead = sourceBytesRead / 4;
            int sourceIndex = 0;
            int destIndex = 0;
            // A sample of 1.0 becomes 32767 and -1.0 becomes -32767; the cast truncates toward
            // zero, so 0.5 gives 16383.
            while (sourceIndex < sourceBytesRead)
            {
                // Values outside -1..1 are clamped, so the short cast cannot wrap them around.
                short sample = (short)(Math.Max(-1f, Math.Min(1f, BitConverter.ToSingle(sourceBuffer, sourceIndex))) * 32767f);
                // Low byte first, then high byte, giving little-endian 16-bit PCM.
                buffer[offset + destIndex] = (byte)(sample & 0xFF);
                buffer[offset + destIndex + 1] = (byte)((sample >> 8) & 0xFF);
                sourceIndex += 4;
                destIndex += 2;
            }
            // Output length follows what the source returned: 8192 bytes read gives 2048 samples
            // and a return value of 4096.
            return samplesRead * 2;
        }
    }
}
