using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;
using Airlock.Engine;

namespace Airlock.Encode;

/// <summary>
/// The encode child, started by the controller's EncodeService as
/// <c>--ring &lt;path&gt; --channel &lt;id&gt; --parent-pid &lt;pid&gt; --config &lt;path&gt;</c>. Encodes the
/// ring's UYVY frames and PCM into the configured MPEG-TS output; while the ring delivers nothing
/// it sends the pattern source with silence. The ring's control records become SCTE-35 splices,
/// data PID buffers and audio-processing settings. The consumer heartbeat in the ring is the
/// supervisor's health signal. Runs until the parent goes away or the pipeline fails.
/// </summary>
internal static class Program
{
    public static int Main(string[] args)
    {
        string Arg(string name) { var i = Array.IndexOf(args, name); return i >= 0 && i + 1 < args.Length ? args[i + 1] : ""; }
        var config = EncodeConfig.Load(Arg("--config"));
        if (config.Validate() is { } invalid) { Console.Error.WriteLine("config: " + invalid); return 3; }
        int.TryParse(Arg("--parent-pid"), out var parentPid);
        using var ring = EncodeRing.Attach(Arg("--ring"));

        var video = new byte[ring.VideoCapacity];
        var audio = new byte[Math.Max(ring.AudioCapacity, 4)];
        var pattern = new PatternSource(config.Width, config.Height);
        byte patternKind = (byte)(config.SourceKind == "ndi" ? 2 : 1);
        // Silence for one pattern frame: rate × den / num samples per frame.
        var silence = new byte[config.AudioSampleRate * config.FpsDen / config.FpsNum * config.AudioChannels * 4];
        var frameNs = EncodeClock.ContentNs(1, config.FpsNum, config.FpsDen);
        // Ring audio is planar float, one plane every AudioPlaneSamples; the pipeline takes it
        // interleaved.
        var interleaved = new float[EncodeRing.AudioPlaneSamples * config.AudioChannels];
        var processor = new AudioProcessor(config.AudioChannels);
        processor.Configure(config.AudioProcessing);
        var control = new byte[EncodeRing.ControlSlotBytes];
        var section = new byte[40];

        var format = "I420";
        var run = EncodePipeline.Start(config, format);
        Console.WriteLine($"encoding {config.Width}x{config.Height}@{config.FpsNum}/{config.FpsDen} to {EncodePipeline.SinkFragment(config)}");
        long seq = 0, frames = 0, drops = 0, controlSeq = 0;
        // The last ring frame's output frame index and PTS: the anchor a trigger's splice time is
        // counted from.
        long anchorFrame = 0;
        ulong audioNs = 0, anchorNs = 0;
        var clock = Stopwatch.StartNew();
        var tick = Stopwatch.StartNew();
        var lastRingFrame = Stopwatch.StartNew();
        // Raw caps are fixed per pipeline, so a change of source restarts it on the other format.
        void Switch(string to)
        {
            run.Dispose();
            run = EncodePipeline.Start(config, format = to);
            frames = 0;
            audioNs = 0;
            clock.Restart();
        }
        try
        {
            while (true)
            {
                var busy = false;
                while (ring.TryReadControl(ref controlSeq, control, out var controlLength))
                {
                    var record = control.AsSpan(0, controlLength);
                    if (EncodeTriggerRecord.TryParse(record, out var trigger))
                    {
                        var pts = EncodeTriggerRecord.ComputeSplicePts90k(anchorNs, anchorFrame, trigger.TriggerOutputFrameIndex, frameNs, trigger.PreRoll35Ms);
                        var length = Scte35Encoder.WriteSpliceInsert(new Scte35SpliceInsert(trigger.SpliceEventId, trigger.OutOfNetwork, pts,
                            trigger.BreakDurationMs == 0 ? null : trigger.BreakDurationMs * 90UL, trigger.AutoReturn, trigger.UniqueProgramId,
                            trigger.AvailNum, trigger.AvailsExpected, trigger.Cancel), section);
                        if (run.InjectScte35(section.AsSpan(0, length)))
                            ring.WriteScte35Emitted(trigger.SpliceEventId, (long)pts);
                    }
                    else if (EncodeDataRecord.TryParse(record, out _, out _, out var payload))
                        run.PushData(payload, EncodeClock.ContentNs(frames, config.FpsNum, config.FpsDen));
                    else if (EncodeAudioParamsRecord.TryParse(record, out var settings))
                        processor.Configure(settings);
                }
                while (ring.TryReadFrame(ref seq, video, audio, out var stamp, out var dropped))
                {
                    busy = true;
                    drops += dropped;
                    // A ring frame ends the pattern.
                    if (format != "UYVY")
                        Switch("UYVY");
                    lastRingFrame.Restart();
                    anchorFrame = stamp.OutputFrameIndex;
                    anchorNs = EncodeClock.ContentNs(frames, config.FpsNum, config.FpsDen);
                    run.PushFrame(video.AsSpan(0, Math.Min(stamp.VideoBytes, video.Length)), anchorNs, frameNs);
                    frames++;
                    if (config.AudioEnabled && stamp.AudioSamples > 0)
                    {
                        var planes = MemoryMarshal.Cast<byte, float>(audio.AsSpan(0, Math.Min(stamp.AudioBytes, audio.Length)));
                        int channels = Math.Min(config.AudioChannels, planes.Length / EncodeRing.AudioPlaneSamples);
                        int samples = Math.Min(stamp.AudioSamples, EncodeRing.AudioPlaneSamples);
                        processor.Process(planes, EncodeRing.AudioPlaneSamples, channels, samples, config.AudioSampleRate);
                        var pcm = interleaved.AsSpan(0, samples * config.AudioChannels);
                        pcm.Clear();
                        for (int c = 0; c < channels; c++)
                            for (int i = 0; i < samples; i++)
                                pcm[i * config.AudioChannels + c] = planes[c * EncodeRing.AudioPlaneSamples + i];
                        audioNs = PushAudio(run, MemoryMarshal.AsBytes(pcm), samples, config.AudioSampleRate, audioNs);
                    }
                }
                // A ring quiet for a second hands back to the pattern, sent on the frame clock.
                if (format == "UYVY" && lastRingFrame.ElapsedMilliseconds > 1000)
                    Switch("I420");
                if (format == "I420" && clock.Elapsed.Ticks * 100 >= (long)EncodeClock.ContentNs(frames, config.FpsNum, config.FpsDen))
                {
                    busy = true;
                    run.PushFrame(pattern.Render(frames, patternKind), EncodeClock.ContentNs(frames, config.FpsNum, config.FpsDen), frameNs);
                    frames++;
                    if (config.AudioEnabled)
                        audioNs = PushAudio(run, silence, silence.Length / 4 / config.AudioChannels, config.AudioSampleRate, audioNs);
                }
                ring.WriteConsumerHeartbeat(seq == 0 ? 0 : seq - 1, drops);

                if (tick.ElapsedMilliseconds >= 1000)
                {
                    tick.Restart();
                    if (run.PollError() is { } error) { Console.Error.WriteLine("pipeline error: " + error); return 1; }
                    if (parentPid > 0)
                    {
                        try { using var _ = Process.GetProcessById(parentPid); }
                        catch (ArgumentException) { Console.WriteLine("parent gone — exiting"); return 0; }
                    }
                }
                if (!busy) Thread.Sleep(2);
            }
        }
        finally
        {
            run.Dispose();
        }
    }

    private static ulong PushAudio(EncodePipeline.Running run, ReadOnlySpan<byte> pcm, int samples, int rate, ulong ptsNs)
    {
        var durationNs = (ulong)samples * 1_000_000_000UL / (ulong)rate;
        run.PushAudio(pcm, ptsNs, durationNs);
        return ptsNs + durationNs;
    }
}
