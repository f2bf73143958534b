/*
 * Tests StartGate, which holds whichever of video or audio arrives first until the other side
 * arrives, then releases every later arrival. Open releases a single waiting side without its
 * partner, and its reason becomes State.
 */
using Airlock.Encode;

namespace Airlock.Tests.Video;

public class StartGateTests
{
    [Fact]
    public void FirstSideHoldsUntilTheOtherArrives_ThenEveryArrivalIsReleased()
    {
        var gate = new StartGate();
        Assert.Equal(StartGate.Action.Hold, gate.Arrive(StartGate.Side.Video));
        // A repeat of the side already waiting keeps holding.
        Assert.Equal(StartGate.Action.Hold, gate.Arrive(StartGate.Side.Video));
        Assert.False(gate.IsOpen);
        Assert.Equal("video pending, audio -", gate.State);

        Assert.Equal(StartGate.Action.Release, gate.Arrive(StartGate.Side.Audio));
        Assert.True(gate.IsOpen);
        Assert.Equal("released together", gate.State);
        // Once open, the gate stays open: later arrivals from either side are released.
        Assert.Equal(StartGate.Action.Release, gate.Arrive(StartGate.Side.Video));
    }

    [Fact]
    public void OpenReleasesASingleSide_AndRecordsWhy()
    {
        var gate = new StartGate();
        Assert.Equal(StartGate.Action.Hold, gate.Arrive(StartGate.Side.Audio));
        gate.Open("video disabled");
        Assert.Equal("video disabled", gate.State);
        // After Open, the audio side that was held is released on its next arrival.
        Assert.Equal(StartGate.Action.Release, gate.Arrive(StartGate.Side.Audio));
    }
}
