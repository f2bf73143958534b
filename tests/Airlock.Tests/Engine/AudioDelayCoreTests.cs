using Airlock.Engine;

namespace Airlock.Tests.Engine;

public class AudioDelayCoreTests
{
    static List<AudioDelayNotification> Drain(AudioDelayCore core)
    {
        var list = new List<AudioDelayNotification>();
        while (core.TryDequeueNotification(out var n)) list.Add(n);
        return list;
    }

    /// <summary>Pumps 10 ms blocks from the simulated device until the state is reached.</summary>
    static void PumpUntil(SimAudioDevice dev, AudioDelayCore core, AudioDelayState state, int maxBlocks)
    {
        for (int i = 0; i < maxBlocks && core.State != state; i++) dev.Pump(core.Tick, 1);
        Assert.Equal(state, core.State);
    }

    [Fact]
    public void Build_reaches_target_depth_then_dump_cuts_and_exit_returns_to_live()
    {
        var core = new AudioDelayCore(new AudioDelayConfig
        {
            DelaySizeMs = 300, DumpSizeMs = 100, BuildRatePct = 50, ExitRatePct = 50,
        });
        var dev = new SimAudioDevice();

        // Idle is passthrough: nothing builds up.
        dev.Pump(core.Tick, 10);
        Assert.Equal(AudioDelayState.Idle, core.State);
        Assert.Equal(0, core.DepthFrames);

        // A dump with no delay is refused.
        core.Enqueue(new AudioDelayCommand(AudioCommandKind.Dump, "test"));
        dev.Pump(core.Tick, 1);
        Assert.Equal(AudioDelayEvent.InvalidCommand, Assert.Single(Drain(core)).Event);

        // Build: the replay slows by half, so 300 ms of depth takes about 600 ms of audio.
        core.Enqueue(new AudioDelayCommand(AudioCommandKind.Build, "test"));
        dev.Pump(core.Tick, 1);
        Assert.Equal(AudioDelayState.Building, core.State);
        PumpUntil(dev, core, AudioDelayState.InDelay, 200);
        Assert.InRange(core.DepthMs, 290, 330);
        Assert.Equal(new[] { AudioDelayEvent.Built, AudioDelayEvent.EnteredDelay },
            Drain(core).Select(n => n.Event));

        // In delay the depth holds.
        int held = core.DepthMs;
        dev.Pump(core.Tick, 50);
        Assert.InRange(core.DepthMs, held - 15, held + 15);

        // Dump cuts the newest 100 ms out of the line.
        core.Enqueue(new AudioDelayCommand(AudioCommandKind.Dump, "test"));
        dev.Pump(core.Tick, 1);
        var dumped = Assert.Single(Drain(core));
        Assert.Equal(AudioDelayEvent.Dumped, dumped.Event);
        Assert.Equal(100 * 48, dumped.DiscardedFrames);
        Assert.InRange(core.DepthMs, held - 115, held - 85);
        Assert.Equal(AudioDelayState.InDelay, core.State);

        // Exit (compress): the replay speeds up until the line is empty, then back to live.
        core.Enqueue(new AudioDelayCommand(AudioCommandKind.Exit, "test"));
        dev.Pump(core.Tick, 1);
        Assert.Equal(AudioDelayState.Exiting, core.State);
        PumpUntil(dev, core, AudioDelayState.Idle, 200);
        Assert.Equal(new[] { AudioDelayEvent.Exiting, AudioDelayEvent.WentLive },
            Drain(core).Select(n => n.Event));
        Assert.Equal(0, core.DepthFrames);
    }

    [Fact]
    public void Dump_all_clears_the_line_and_goes_live()
    {
        var core = new AudioDelayCore(new AudioDelayConfig { DelaySizeMs = 200, BuildRatePct = 50 });
        var dev = new SimAudioDevice();
        core.Enqueue(new AudioDelayCommand(AudioCommandKind.Build, "test"));
        PumpUntil(dev, core, AudioDelayState.InDelay, 200);
        Drain(core);

        core.Enqueue(new AudioDelayCommand(AudioCommandKind.DumpAll, "test"));
        dev.Pump(core.Tick, 1);
        Assert.Equal(AudioDelayState.Idle, core.State);
        Assert.Equal(new[] { AudioDelayEvent.DumpedAll, AudioDelayEvent.WentLive },
            Drain(core).Select(n => n.Event));
        Assert.Equal(1, core.Counters.Dumps);
    }
}
