using System.Net;
using System.Net.Sockets;

namespace Airlock.AudioIo;

/// <summary>
/// Announce one SDP description over RFC 2974 SAP to the AES67 group
/// (239.255.255.255:9875) at the standard 30-second interval until disposed,
/// where it sends a deletion packet. This is what makes an Airlock-served
/// stream discoverable by Dante's AES67 SAP Discovery and by
/// ffmpeg/Wireshark/Neutron — the zero-config claim under test.
/// </summary>
public sealed class SapAnnouncer : IDisposable
{
	public const int DefaultIntervalSeconds = 30;

	private readonly string _sdp;
	private readonly ushort _hash;
	private readonly byte[] _announce;
	private readonly byte[] _delete;
	private readonly int _intervalMs;
	private readonly UdpClient _udp;
	private readonly IPEndPoint _dest;
	private Thread? _thread;
	private volatile bool _running;
	private volatile bool _suppressed;
	private volatile string? _lastError;

	/// <summary>Announce datagrams successfully sent (diagnostics).</summary>
	public long Announcements { get; private set; }

	/// <summary>Last send failure, or null.</summary>
	public string? LastError => _lastError;

	/// <summary>
	/// When true, the timer keeps running but sends nothing. Announcing a stream no
	/// device is tuned to is how Dante auto-subscribing phantom transmitters flooded a
	/// network recently; patch switches use this so "no patch" is genuine silence.
	/// Turning it back off sends one announce immediately.
	/// </summary>
	public bool Suppressed
	{
		get => _suppressed;
		set
		{
			// Only a true-to-false change sends, and it sends from the caller's thread rather than
			// the timer's.
			bool wasSuppressed = _suppressed && !value;
			_suppressed = value;
			if (wasSuppressed) SendAnnounce();
		}
	}

	public SapAnnouncer(string sdp, IPAddress originatingSource, string? multicastInterfaceAddress = null,
		int intervalSeconds = DefaultIntervalSeconds,
		string destAddress = SapPacket.Group, int destPort = SapPacket.Port)
	{
		_sdp = sdp;
		// Announce and deletion share one hash so listeners can match the deletion to the stream.
		// The same SDP always yields the same hash.
		_hash = SapPacket.MessageIdHash(sdp);
		_announce = SapPacket.Build(originatingSource, sdp, messageIdHash: _hash);
		_delete = SapPacket.Build(originatingSource, sdp, deletion: true, messageIdHash: _hash);
		// Zero or negative intervals are floored to 1 s.
		_intervalMs = Math.Max(1, intervalSeconds) * 1000;
		_dest = new IPEndPoint(IPAddress.Parse(destAddress), destPort);

		_udp = new UdpClient();   // ephemeral send port; SAP uses the source
		var destBytes = _dest.Address.GetAddressBytes();
		if ((destBytes[0] & 0xF0) == 0xE0)  // multicast: pin the interface and hop count
		{
			_udp.Client.SetSocketOption(SocketOptionLevel.IP,
				SocketOptionName.MulticastTimeToLive, 32);
			// On a multi-homed box the OS default route decides which NIC carries
			// the announce — which on a dual-ring host is the *dead* ring, so a
			// device on the live ring sees no SAP at all. Pin the group to the
			// configured interface.
			if (!string.IsNullOrEmpty(multicastInterfaceAddress))
			{
				var ifaceIp = ResolveInterfaceAddress(multicastInterfaceAddress);
				if (ifaceIp is not null)
					_udp.Client.SetSocketOption(SocketOptionLevel.IP,
						SocketOptionName.MulticastInterface, ifaceIp.GetAddressBytes());
				else
					_lastError = $"multicast interface '{multicastInterfaceAddress}' not found — announcing on the default route";
			}
		}
	}

	/// <summary>A 4-byte interface address, by IP ("10.11.12.10") or OS interface
	/// name ("ring0" / "Ethernet 2"); null if unresolvable.</summary>
	private static IPAddress? ResolveInterfaceAddress(string nameOrIp)
	{
		// A literal address is returned without checking that a local NIC owns it.
		if (IPAddress.TryParse(nameOrIp, out var ip)) return ip;
		foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
		{
			if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
			// The name match ignores case. The first IPv4 address of the first matching interface
			// that is up wins.
			if (!string.Equals(nic.Name, nameOrIp, StringComparison.OrdinalIgnoreCase)) continue;
			foreach (var addr in nic.GetIPProperties().UnicastAddresses)
				if (addr.Address.AddressFamily == AddressFamily.InterNetwork) return addr.Address;
		}
		return null;
	}

	public void Start()
	{
		// Calling Start again while running does nothing.
		if (_running) return;
		_running = true;
		_thread = new Thread(() =>
		{
			// The first announce goes out at once rather than after one interval.
			SendAnnounce();
			while (_running)
			{
				// Sleep in slices so Dispose stays responsive.
				for (int waited = 0; _running && waited < _intervalMs; waited += 250)
					Thread.Sleep(250);
				if (_running) SendAnnounce();
			}
		})
		{ IsBackground = true, Name = "sap-announce" };
		_thread.Start();
	}

	private void SendAnnounce()
	{
		if (_suppressed) return;
		try
		{
			_udp.Send(_announce, _announce.Length, _dest);
			Announcements++;
			_lastError = null;
		}
		catch (Exception ex) { _lastError = ex.Message; }
	}

	/// <summary>Stops announcing and sends the deletion packet (best-effort).</summary>
	public void Dispose()
	{
		// An announcer that was never started sends no deletion; it only closes the socket.
		if (!_running)
		{
			_udp.Dispose();
			return;
		}
		_running = false;
		// Waiting for the loop keeps an in-flight announce from going out after the deletion. The
		// wait is bounded at 1 s.
		_thread?.Join(millisecondsTimeout: 1000);
		// A suppressed announcer never announced, so there's nothing to retract — sending a
		// deletion here would tell listeners to forget a stream they were never told about.
		if (!_suppressed)
		{
			try { _udp.Send(_delete, _delete.Length, _dest); }   // best-effort retraction
			catch { }
		}
		_udp.Dispose();
	}
}
