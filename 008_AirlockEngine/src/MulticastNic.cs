using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Airlock.Engine;

/// <summary>Multi-NIC helpers for pinning the multicast interface.</summary>
/// <remarks>On a multi-NIC host the OS picks the multicast interface by its routing table, which
/// may not be the NIC the AoIP network is wired to. Pin <c>multicastInterface</c> to the AoIP NIC's
/// IPv4 to fix that. The helpers only warn about, never change, the default.</remarks>
public static class MulticastNic
{
    /// <summary>Local IPv4 candidates: operational, non-loopback IPv4 addresses by interface.</summary>
    /// <remarks>Host-local snapshot (enumerates adapters at call time) — no network I/O.</remarks>
    public static IReadOnlyList<(string Name, IPAddress Address)> CandidateIPv4()
    {
        var result = new List<(string, IPAddress)>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Interfaces that are not up are left out, so they never count as candidates or match
            // a pin.
            if (nic.OperationalStatus != OperationalStatus.Up)
                continue;
            if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                continue;
            foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
            {
                // Only IPv4 is collected, since the pin is compared against IPv4 addresses.
                if (unicast.Address.AddressFamily == AddressFamily.InterNetwork
                    && !IPAddress.IsLoopback(unicast.Address))
                {
                    result.Add((nic.Name, unicast.Address));
                }
            }
        }
        return result;
    }

    /// <summary>Warning text when the pinned interface is invalid or not local, or when a multi-NIC
    /// host has no pinned interface; <c>null</c> otherwise.</summary>
    public static string? PinWarning(string? multicastInterface, string label)
    {
        // The adapter snapshot is retaken on every call, so results follow the current adapter
        // state.
        var candidates = CandidateIPv4();
        if (!string.IsNullOrWhiteSpace(multicastInterface))
        {
            if (!IPAddress.TryParse(multicastInterface, out var pinned))
                return $"{label}: multicastInterface '{multicastInterface}' is not a valid IPv4 address.";
            // The pin must equal a candidate address. A pin on a down interface warns too, and
            // with no candidates at all, All is true, so it always warns.
            return candidates.All(c => !c.Address.Equals(pinned))
                ? $"{label}: multicastInterface {multicastInterface} is not a local NIC address on this host " +
                  $"(candidates: {Describe(candidates)}) — the join will likely receive nothing."
                : null;
        }
        // With zero or one candidate there is nothing for the OS to choose between, so no warning.
        return candidates.Count <= 1
            ? null
            : $"{label}: no multicastInterface pinned and this host has {candidates.Count} NICs " +
              $"({Describe(candidates)}); the OS picks one by its routing table, so AoIP traffic may land on the " +
              $"wrong NIC. Pin the AoIP NIC's IPv4 in multicastInterface.";
    }

    private static string Describe(IReadOnlyList<(string Name, IPAddress Address)> c) =>
        string.Join(", ", c.Select(x => $"{x.Address} ({x.Name})"));
}
