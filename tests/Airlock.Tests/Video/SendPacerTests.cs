using Airlock.Decode;

namespace Airlock.Tests.Video;

public class SendPacerTests
{
    [Fact]
    public void FirstFrameIsDueOneBudgetOut_LaterFramesFollowTheirPts_ALateFrameGoesAtOnce()
    {
        var pacer = new SendPacer(100);
        Assert.Equal(1100, pacer.DeadlineFor(ptsMs: 5000, nowMs: 1000));
        // anchor = 1100 - 5000: pts 5040 is due at 1140.
        Assert.Equal(1140, pacer.DeadlineFor(5040, 1040));
        // Past its deadline (1180 at now 1300): sent now, counted late, never dropped.
        Assert.Equal(1300, pacer.DeadlineFor(5080, 1300));
        Assert.Equal(1, pacer.Late);
        Assert.Equal(0, pacer.Reanchors);
    }

    [Fact]
    public void ASlackFarOffTheBudgetReanchors()
    {
        var pacer = new SendPacer(100);
        pacer.DeadlineFor(0, 1000);
        // A PTS jump of 10 s: slack 10100 is more than budget + 1000 away from the budget.
        Assert.Equal(1140, pacer.DeadlineFor(10_000, 1040));
        Assert.Equal(1, pacer.Reanchors);
        Assert.Equal(0, pacer.Late);
        Assert.Equal(1180, pacer.DeadlineFor(10_040, 1080));
    }

    [Fact]
    public void TheServoPushesTheAnchorOutByAtMostTwoMsAWindowWhenSlackRunsUnderTheMargin()
    {
        var pacer = new SendPacer(100); // margin 25 ms
        pacer.DeadlineFor(0, 0);       // anchor 100, window ends at 2000
        // Slack 10 at the window's end: under the margin, the anchor moves out by 2 ms.
        Assert.Equal(2010, pacer.DeadlineFor(1910, 2000));
        Assert.Equal(2102, pacer.DeadlineFor(2000, 2050));
    }
}
