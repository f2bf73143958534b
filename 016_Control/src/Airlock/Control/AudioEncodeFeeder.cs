using Airlock.Engine;

namespace Airlock.Control;

/// <summary>
/// Feeds an audio encoder from its source channel: drains the 'out' lane (the delayed program
/// audio) of the channel's audio tap ring, written by the audio delay core, into the encoder's
/// <see cref="EncodeRing"/> as interleaved float32 records, and hands each block to the encoder's
/// monitor. The tap's rate and channel count are the source format (<see cref="SampleRate"/>,
/// <see cref="Channels"/>; 0 until the tap is attached). The tap is attached once the delay
/// service has created it, and re-attached when a delay restart recreates it. The ring belongs
/// to the caller.
/// </summary>
public sealed class AudioEncodeFeeder(string tapPath, EncodeRing ring, ILogger log, Action<float[], int, int, int>? push = null)
    : AudioRingFeeder(ring, log, push, "aenc-feed")
{
    private readonly string _tapPath = tapPath;

    /// <summary>Source rate of the attached tap; 0 before it is attached.</summary>
    public int SampleRate { get; private set; }

    /// <summary>Source channel count of the attached tap; 0 before it is attached.</summary>
    public int Channels { get; private set; }

    protected override void Loop()
    {
        AudioTapRing? tap = null;
        float[] buf = [];
        long idle = 0;
        bool warned = false;
        try
        {
            while (_running)
            {
                if (tap == null)
                {
                    try
                    {
                        if (File.Exists(_tapPath))
                        {
                            tap = AudioTapRing.Attach(_tapPath);
                            (SampleRate, Channels) = (tap.SampleRate, tap.Channels);
                            // One record holds at most 4096 frames; a pass reads no more than that.
                            buf = new float[EncodeRing.AudioPlaneSamples * tap.Channels];
                            _log.Information("Audio encode feeder {Id}: tap {Path} attached ({Rate} Hz/{Ch} ch)",
                                _ring.ChannelId, _tapPath, tap.SampleRate, tap.Channels);
                        }
                    }
                    catch (Exception ex)
                    {
                        if (!warned) { warned = true; _log.Warning("Audio encode feeder {Id}: tap {Path} not attachable yet: {Error}", _ring.ChannelId, _tapPath, ex.Message); }
                    }
                    if (tap == null) { Thread.Sleep(500); continue; }
                }

                int frames = tap.Read("out", buf, EncodeRing.AudioPlaneSamples);
                if (frames > 0)
                {
                    idle = 0;
                    Deliver(buf, frames, tap.Channels, tap.SampleRate);
                    continue;
                }
                Thread.Sleep(5);
                // About every 500 ms idle: a delay restart recreates the tap with a new creation id.
                if (++idle % 100 == 0)
                {
                    try
                    {
                        if (!File.Exists(_tapPath) || AudioTapRing.PeekCreationId(_tapPath) != tap.CreationId)
                        {
                            tap.Dispose();
                            tap = null;
                        }
                    }
                    catch { /* transient; next poll retries */ }
                }
            }
        }
        catch (Exception ex)
        {
            _log.Error(ex, "Audio encode feeder {Id} crashed", _ring.ChannelId);
        }
        finally
        {
            tap?.Dispose();
        }
    }
}
