/*
 * Checks that the Livewire clock slave follows master timestamps across the 32-bit wrap. Two
 * packets 0x400 samples apart, one before and one after the wrap, arrive exactly that many
 * nanoseconds apart, so the slave should need no phase step and show a near-zero offset.
 */
using Airlock.Streaming.Livewire;

namespace Airlock.Tests.Streaming;

public class LivewireClockTests
{
    [Fact]
    public void Clock_slave_follows_the_master_timestamp_across_the_32_bit_wrap()
    {
        var slave = new LivewireClockSlave();
        var datagram = new byte[LivewireClockPacket.Size];
        long t0 = MonotonicClock.Nanos;
        // 0x400 samples apart on the 48 kHz crystal, arriving that far apart.
        foreach (uint ts in new[] { 0xFFFFFE00u, 0x00000200u })
        {
            new LivewireClockPacket { Timestamp = ts, Magic = 0x12, Priority = 5, HardwareId = 0x3456 }.Write(datagram);
            // The unchecked subtraction wraps, so 0x200 − 0xFFFFFE00 gives 0x400 = 1024 samples,
            // and 1024 × 1e9 / 48,000 gives an arrival 21,333,333 ns after t0.
            slave.Ingest(datagram, t0 + (long)(unchecked(ts - 0xFFFFFE00u) * 1e9 / 48000));
        }

        var stats = slave.GetStats();
        // No phase step and an offset within ±1 µs mean the wrap was read as 1024 samples forward
        // and not as a jump back.
        Assert.Equal(0, stats.PhaseSteps);
        Assert.InRange(stats.LastOffsetNanos, -1000, 1000);
    }
}
