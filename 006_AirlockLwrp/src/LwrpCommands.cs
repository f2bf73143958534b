namespace Airlock.Lwrp;

/// <summary>The command lines sent to a device (without the trailing CR LF).</summary>
public static class LwrpCommands
{
    /// <summary><c>GPI &lt;port&gt; &lt;pins&gt;</c>: sets one pin of a GPI port and leaves the other four
    /// ('x'). For example, port 3 pin 2 high gives "GPI 3 xxhxx".</summary>
    public static string SetGpiPin(int port, int pin, bool high) => $"GPI {port} {PinPattern(pin, high)}";

    /// <summary><c>GPO &lt;port&gt; &lt;pins&gt;</c>: the same for a GPO port.</summary>
    public static string SetGpoPin(int port, int pin, bool high) => $"GPO {port} {PinPattern(pin, high)}";

    /// <summary><c>CFG GPO &lt;port&gt; SRCA:"&lt;srca&gt;"</c>: points a GPO port at the GPI it follows;
    /// <paramref name="funcFollow"/> appends the <c>FUNC:FOLLOW</c> modifier.</summary>
    public static string CfgGpoSrca(int gpoPort, string srca, bool funcFollow) =>
        $"CFG GPO {gpoPort} SRCA:\"{srca}\"" + (funcFollow ? " FUNC:FOLLOW" : "");

    private static string PinPattern(int pin, bool high)
    {
        Span<char> s = stackalloc char[PortState.PinCount];
        for (int i = 0; i < PortState.PinCount; i++)
            s[i] = i == pin ? (high ? 'h' : 'l') : 'x';
        return new string(s);
    }
}
