/*
 * Checks how LwrpLine.Parse sorts protocol lines into typed records (GPIO, error, Begin/End
 * framing) and falls back to RawLine, and how PortState reads a five-character pin string into
 * levels and edges.
 */
using Airlock.Lwrp;

namespace Airlock.Tests;

public class LwrpTests
{
    [Fact]
    public void Parse_ClassifiesGpioErrorAndFramingLines()
    {
        var gpi = Assert.IsType<GpioLine>(LwrpLine.Parse("101 hLlHl N=3\r\n"));
        Assert.Equal(GpioKind.Gpi, gpi.Kind);
        Assert.Equal(3, gpi.Port);
        // The expected value fits bit masks with pin 0 as bit 0: high pins 0 and 3 give 9, and the
        // upper-case pins 1 and 3 give 10, matching the edge checks in the next test.
        Assert.Equal(new PortState(9, 10), gpi.State);

        var err = Assert.IsType<ErrorLine>(LwrpLine.Parse("201 bad command"));
        Assert.Equal(201, err.Code);
        Assert.Equal("bad command", err.Message);
        // Code 1000 is the one case here that counts as an auth error.
        Assert.True(Assert.IsType<ErrorLine>(LwrpLine.Parse("1000 login refused")).IsAuthError);

        Assert.IsType<BeginLine>(LwrpLine.Parse("Begin\r\n"));
        Assert.IsType<EndLine>(LwrpLine.Parse("End"));
        // A state run longer than five pins, a code out of range or no code stay raw.
        Assert.IsType<RawLine>(LwrpLine.Parse("101 hhhhhh N=1"));
        Assert.IsType<RawLine>(LwrpLine.Parse("300 hello"));
        Assert.IsType<RawLine>(LwrpLine.Parse("100"));
    }

    [Fact]
    public void PortState_ReadsLevelsAndEdges()
    {
        Assert.True(PortState.TryParse("hLlHl", out var s));
        Assert.True(s.IsRising(3));
        Assert.True(s.IsFalling(1));
        Assert.False(s.IsChanged(0));
        Assert.True(s.IsHigh(0));
        Assert.Equal(0, s.Settled.Changed);
        // Three pins are too few, and an unknown letter in any position fails the parse.
        Assert.False(PortState.TryParse("hLl", out _));
        Assert.False(PortState.TryParse("hLlHx", out _));
    }
}
