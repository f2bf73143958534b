using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Serilog;

namespace Airlock.AudioIo;

/// <summary>
/// Listens for RFC 2974 SAP announces on the AES67 group
/// (239.255.255.255:9875) and feeds them into an <see cref="Aes67SourceTable"/>.
/// This is the sink-side of AES67 de-facto discovery — how every AES67
/// implementation normally finds its sources without an operator pasting SDP.
///
/// Binding: outside Windows a multicast group is bound by the group address
/// itself; on Windows, where binding a multicast address fails, the wildcard
/// is bound instead — hence the platform split.
/// </summary>
public sealed class SapListener : IDisposable
{
	private readonly Aes67SourceTable _table;
	private readonly ILogger _log;
	private readonly string _group;
	private readonly int _port;
	private UdpClient? _udp;
	private Thread? _thread;
	private volatile bool _running;

	/// <summary>Datagrams received on the SAP port (any content) — diagnostics.</summary>
	public long Datagrams { get; private set; }

	/// <summary>Datagrams that failed SAP decoding — diagnostics.</summary>
	public long Undecodable { get; private set; }

	/// <summary>Number of NICs the group was joined on (0 = default-route join only).</summary>
	public int JoinedInterfaces { get; private set; }

	public SapListener(Aes67SourceTable table, ILogger log,
		string group = SapPacket.Group, int port = SapPacket.Port)
	{
		_table = table;
		_log = log.ForContext("Source", nameof(SapListener));
		_group = group;
		_port = port;
	}

	public void Start()
	{
		if (_running) return;

		var addr = IPAddress.Parse(_group);
		byte firstOctet = addr.GetAddressBytes() is { Length: >= 1 } b ? b[0] : (byte)0;
		bool multicast = (firstOctet & 0xF0) == 0xE0;

		var udp = new UdpClient();
		// Address reuse lets other SAP receivers on the host bind the same port.
		udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
		var bindAddr = multicast && !OperatingSystem.IsWindows() ? addr : IPAddress.Any;
		udp.Client.Bind(new IPEndPoint(bindAddr, _port));
		// The joins come after the bind; joining needs the bound socket.
		if (multicast) JoinOnAllInterfaces(udp, addr);

		_udp = udp;
		_running = true;
		_thread = new Thread(ReceiveLoop) { IsBackground = true, Name = "sap-listener" };
		_thread.Start();
		_log.Information("SAP listener up on {Group}:{Port} ({Interfaces} interface joins)",
			_group, _port, JoinedInterfaces);
	}

	/// <summary>
	/// Join the group on every IPv4 address of every interface that is up,
	/// supports multicast and is not loopback, so announces arrive whichever
	/// NIC carries them.
	/// </summary>
	private void JoinOnAllInterfaces(UdpClient udp, IPAddress group)
	{
		foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
		{
			if (nic.OperationalStatus != OperationalStatus.Up) continue;
			if (!nic.SupportsMulticast) continue;
			if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
			foreach (var addr in nic.GetIPProperties().UnicastAddresses)
			{
				if (addr.Address.AddressFamily != AddressFamily.InterNetwork) continue;
				try
				{
					// There is one join per IPv4 address. Failed joins are skipped and not
					// counted.
					udp.JoinMulticastGroup(group, addr.Address);
					JoinedInterfaces++;
				}
				catch (SocketException) { }
			}
		}
		// Unlike the per-NIC joins, an exception here propagates out of Start.
		if (JoinedInterfaces == 0)
		{
			// No usable NIC enumerated (unusual container setups): fall back to the
			// default-route join, matching the announcer's behavior.
			udp.JoinMulticastGroup(group);
		}
	}

	private void ReceiveLoop()
	{
		// A local copy is taken because Dispose sets _udp to null while this loop may still be
		// running.
		var udp = _udp!;
		var remote = new IPEndPoint(IPAddress.Any, 0);
		while (_running)
		{
			byte[] buf;
			// Closing the socket in Dispose makes Receive throw. With _running already false, that
			// is treated as shutdown; any other socket error while running skips one datagram.
			try { buf = udp.Receive(ref remote); }
			catch when (!_running) { break; }   // closed by Dispose
			catch (SocketException) { continue; }
			Datagrams++;
			// Parse returns null instead of throwing, so bad datagrams only bump Undecodable.
			var msg = SapPacket.Parse(buf);
			if (msg is null) { Undecodable++; continue; }
			_table.Apply(msg);
		}
	}

	/// <summary>Leave the group and stop. The source table keeps its last entries.</summary>
	public void Dispose()
	{
		// _running is cleared before Close so the receive loop reads the resulting exception as a
		// stop rather than an error.
		_running = false;
		try { _udp?.Close(); } catch { }
		_thread?.Join(millisecondsTimeout: 1000);
		_udp = null;
		_thread = null;
	}
}
