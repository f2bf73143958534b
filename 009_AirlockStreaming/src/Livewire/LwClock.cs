namespace Airlock.Streaming.Livewire;

/// <summary>Multicast group that advertises a Livewire network's master clock.</summary>
/// <remarks>
/// Networks with a standard switch carry the clock on 239.192.255.2:7000; networks with a fast switch on
/// 239.192.255.1:5004. Defaults assume a standard-switch network; a listener should take both group and
/// port from discovery rather than from here.
/// </remarks>
public static class LwClock
{
    /// <summary>Clock port on standard-switch networks — 7000.</summary>
    public const int StandardPort = 7000;

    /// <summary>Clock port on fast-switch networks — 5004.</summary>
    public const int FastPort = 5004;

    public static readonly System.Net.IPAddress StandardGroup = System.Net.IPAddress.Parse("239.192.255.2");
    public static readonly System.Net.IPAddress FastGroup = System.Net.IPAddress.Parse("239.192.255.1");

    /// <summary>Group/port for a network of the given switch class — the one place this mapping lives.</summary>
    public static System.Net.IPAddress GroupFor(bool fast) => fast ? FastGroup : StandardGroup;
    /// <summary>
    /// Pass the same flag to GroupFor and PortFor. Mixing them pairs one network class's group with
    /// the other's port.
    /// </summary>
    public static int PortFor(bool fast) => fast ? FastPort : StandardPort;
}
