/*
 * Drives ChannelCore one frame at a time over a FramePool and a DelayFifo. The tests check build,
 * rollout and dump, and that every slot taken from the pool comes back to it. The nested Channel
 * stands in for the frame loop: each Frame call captures a slot stamped with the next input index,
 * asks the core which slot airs, offers the captured slot to the delay, and releases whatever
 * neither the core nor the FIFO still holds. The assertions compare the source kind and input
 * index that aired against the fill length, then check the pool's FreeCount.
 */
using Airlock.Engine;

namespace Airlock.Tests.Engine;

public class ChannelCoreTests
{
    sealed class Channel
    {
        public readonly FramePool Pool = new(64, 16, 16);
        public readonly DelayFifo Fifo = new(32);
        public readonly ChannelCore Core;
        public readonly List<ChannelEvent> Events = [];
        /// <summary>
        /// The index stamped on the next captured frame; it also counts the frames captured so far.
        /// </summary>
        public long Input;

        public Channel()
        {
            // The delegate lets the core read a slot's input index from its pool header.
            Core = new ChannelCore(Fifo, Pool, s => Pool.Header(s).InputFrameIndex);
            Core.Notification += n => Events.Add(n.Event);
        }

        /// <summary>One frame period: capture a frame, let the core decide, offer the frame to the
        /// delay, free what is no longer held. Returns what aired and its input index.</summary>
        public (SourceKind Kind, long Index) Frame()
        {
            Assert.True(Pool.TryAcquire(out int live));
            Pool.Header(live).InputFrameIndex = Input++;
            var d = Core.Tick(live);
            long aired = Pool.Header(d.SlotIndex).InputFrameIndex;
            // If the FIFO did not take the captured slot and that slot did not air, nothing holds
            // it, so it goes back to the pool now.
            if (!Core.OfferInputSlot(live) && d.SlotIndex != live) Pool.Release(live);
            // A delayed slot is freed once it has aired. A live slot that aired is freed only when
            // the FIFO is not recording, because otherwise the FIFO keeps it. Fill slots are never
            // freed here.
            if (d.Kind == SourceKind.Delay || (d.Kind == SourceKind.Live && !Fifo.Recording)) Pool.Release(d.SlotIndex);
            return (d.Kind, aired);
        }
    }

    [Fact]
    public void Build_delays_frames_by_the_fill_length_and_rollout_returns_to_live()
    {
        var ch = new Channel();
        // A 3-frame fill clip.
        var fill = new int[3];
        // Fill frames are stamped -1, and they stay out of the pool for the whole test.
        for (int i = 0; i < 3; i++) { ch.Pool.TryAcquire(out fill[i]); ch.Pool.Header(fill[i]).InputFrameIndex = -1; }
        Assert.Equal(FillAssignResult.Accepted, ch.Core.TrySetFill(new FillPlayer(fill)));

        Assert.Equal((SourceKind.Live, 0L), ch.Frame());
        // Rollout from live is refused.
        ch.Core.Enqueue(new ChannelCommand(CommandKind.Rollout));
        Assert.Equal((SourceKind.Live, 1L), ch.Frame());
        Assert.Equal(ChannelEvent.InvalidCommand, Assert.Single(ch.Events));
        ch.Events.Clear();

        ch.Core.Enqueue(new ChannelCommand(CommandKind.Build));
        for (int i = 0; i < 3; i++) Assert.Equal(SourceKind.Fill, ch.Frame().Kind);
        Assert.Equal(ChannelState.Building, ch.Core.State);
        // From here the output is the input three frames late.
        for (int i = 0; i < 5; i++)
        {
            var (kind, index) = ch.Frame();
            Assert.Equal(SourceKind.Delay, kind);
            // ch.Input - 1 is the frame just captured. With the 3-frame fill, capture 5 airs input
            // 2, and so on.
            Assert.Equal(ch.Input - 1 - 3, index);
        }
        Assert.Equal(ChannelState.Delayed, ch.Core.State);
        Assert.Equal(3, ch.Core.Depth);
        // The fill can't be changed while in delay.
        Assert.Equal(FillAssignResult.RejectedNotLive, ch.Core.TryConfigureFill(2, false));

        // Rollout: recording stops, the queued frames play out, then live again.
        ch.Core.Enqueue(new ChannelCommand(CommandKind.Rollout));
        // After rollout, the three queued frames play out, and the fourth frame airs live.
        var tail = Enumerable.Range(0, 4).Select(_ => ch.Frame()).ToList();
        Assert.Equal(new[] { SourceKind.Delay, SourceKind.Delay, SourceKind.Delay, SourceKind.Live }, tail.Select(t => t.Kind));
        Assert.Equal(ChannelState.Live, ch.Core.State);
        Assert.Equal(new[] { ChannelEvent.EnteredBuilding, ChannelEvent.BuildComplete,
            ChannelEvent.EnteredRollingOut, ChannelEvent.RolloutComplete }, ch.Events);
        // Every delayed slot came back to the pool (64 minus the three fill frames).
        Assert.Equal(61, ch.Pool.FreeCount);
    }

    [Fact]
    public void Dump_flushes_the_delay_and_reports_the_skipped_range()
    {
        var ch = new Channel();
        var fill = new int[2];
        for (int i = 0; i < 2; i++) { ch.Pool.TryAcquire(out fill[i]); ch.Pool.Header(fill[i]).InputFrameIndex = -1; }
        ch.Core.TrySetFill(new FillPlayer(fill));
        var skipped = new List<(long, long)>();
        ch.Core.Notification += n => { if (n.Event == ChannelEvent.Dumped) skipped.Add((n.SkipFirst, n.SkipLast)); };

        ch.Core.Enqueue(new ChannelCommand(CommandKind.Build));
        // Trace with the 2-frame fill: inputs 0 and 1 air fill while being recorded, inputs 2–5
        // air the delayed inputs 0–3, and inputs 4 and 5 remain in the FIFO.
        for (int i = 0; i < 6; i++) ch.Frame();
        Assert.Equal(ChannelState.Delayed, ch.Core.State);

        ch.Core.Enqueue(new ChannelCommand(CommandKind.Dump));
        var (kind, index) = ch.Frame();
        Assert.Equal((SourceKind.Live, 6L), (kind, index));
        Assert.Equal(0, ch.Core.Depth);
        // The dump drops inputs 4 and 5 and airs input 6 live. That leaves 64 minus the 2 fill
        // slots, which is 62, free.
        Assert.Equal((4L, 5L), Assert.Single(skipped));
        Assert.Equal(new[] { ChannelEvent.Dumped, ChannelEvent.ReturnedToLive }, ch.Events.Skip(2));
        Assert.Equal(62, ch.Pool.FreeCount);
    }
}
