using Airlock.Lwrp;
using LwrpDeviceStandIn;

namespace Airlock.Tests.Control;

public class LwrpConnectionTests
{
    [Fact]
    public async Task Session_ReadsCapabilitiesDumpsAndIndications_AndSendsPinWrites()
    {
        await using var device = new LwrpDevice(gpiPorts: 4, gpoPorts: 2);
        device.Start();
        await using var conn = new LwrpConnection(new LwrpConnectionOptions { Host = "127.0.0.1", Port = device.Port });
        var ready = new TaskCompletionSource();
        var block = new TaskCompletionSource<IReadOnlyList<LwrpLine>>();
        var edge = new TaskCompletionSource<GpioLine>();
        // The first block after the session is ready is expected to list all four GPI ports.
        conn.SessionReady += c => { c.TrySend("ADD GPI"); ready.TrySetResult(); };
        conn.BlockReceived += b => block.TrySetResult(b);
        // A zero Changed mask carries no edge, so such indications are skipped.
        conn.IndicationReceived += g => { if (g.State.Changed != 0) edge.TrySetResult(g); };
        Assert.False(conn.TrySend("VER"));   // not connected yet
        conn.Start();

        await ready.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(LwrpConnectionState.Connected, conn.State);
        Assert.Equal(4, conn.Capabilities!.Ngpi);
        Assert.Equal(2, conn.Capabilities.Ngpo);
        Assert.Equal("stand-in", conn.Capabilities.DeviceName);

        var dump = await block.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(4, dump.OfType<GpioLine>().Count(l => l.Kind == GpioKind.Gpi));

        device.SetGpi(2, 1, high: false);
        var ind = await edge.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(2, ind.Port);
        Assert.True(ind.State.IsFalling(1));

        Assert.True(conn.TrySend(LwrpCommands.SetGpoPin(1, 4, high: false)));
        // Pin 4 low gives "hhhhl": the fifth character, so pins count from zero here.
        await WaitUntil(() => device.Pins("gpo", 1) == "hhhhl");
    }

    [Fact]
    public async Task RefusedLogin_ShowsAuthFailed()
    {
        await using var device = new LwrpDevice(password: "secret");
        device.Start();
        await using var conn = new LwrpConnection(new LwrpConnectionOptions { Host = "127.0.0.1", Port = device.Port, Password = "wrong" });
        var refused = new TaskCompletionSource();
        conn.StateChanged += s => { if (s == LwrpConnectionState.AuthFailed) refused.TrySetResult(); };
        conn.Start();
        await refused.Task.WaitAsync(TimeSpan.FromSeconds(5));
    }

    private static async Task WaitUntil(Func<bool> condition)
    {
        // Polls up to 100 times at 50 ms, about five seconds, then asserts once more so a timeout
        // fails the test.
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }
}
