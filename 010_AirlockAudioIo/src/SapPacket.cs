using System.Buffers.Binary;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Airlock.AudioIo;

/// <summary>RFC 2974 SAP payload after header.</summary>
public sealed record SapMessage(
	bool Deletion,
	ushort MessageIdHash,
	IPAddress OriginatingSource,
	string Sdp);

/// <summary>
/// Codec for RFC 2974 (Session Announcement Protocol) packets, restricted to
/// what AES67 uses: IPv4 origins, uncompressed SDP payloads, announced to the
/// fixed administrative-scope group the spec designates for AES67.
/// </summary>
public static class SapPacket
{
	/// <summary>The SAP announce group every AES67 device joins.</summary>
	public const string Group = "239.255.255.255";

	/// <summary>The SAP wire port (RFC 2974).</summary>
	public const int Port = 9875;

	/// <summary>RFC 2974 payload type for an uncompressed SDP announcement.</summary>
	private const string PayloadType = "application/sdp";

	/// <summary>
	/// Parse one datagram, or null if it isn't a decodable SAP announce (wrong
	/// version, compressed, encrypted, truncated, or not an SDP payload).
	/// Never throws on hostile input.
	/// </summary>
	public static SapMessage? Parse(ReadOnlySpan<byte> datagram)
	{
		// 8 bytes is the fixed header with an IPv4 origin; anything shorter cannot be decoded.
		if (datagram.Length < 8) return null;

		byte flags = datagram[0];
		// The top three bits hold the version. Build writes 0x20, which is version 1.
		if ((flags >> 5) != 1) return null;          // version must be 1
		bool ipv6 = (flags & 0x10) != 0;
		bool deletion = (flags & 0x04) != 0;
		bool encrypted = (flags & 0x02) != 0;
		bool compressed = (flags & 0x01) != 0;
		if (ipv6 || encrypted || compressed) return null;

		// With authLen 2, the auth data takes 8 bytes and the payload starts at offset 16.
		int authLen = datagram[1];                   // 32-bit words
		ushort hash = BinaryPrimitives.ReadUInt16BigEndian(datagram[2..4]);
		var origin = new IPAddress(datagram[4..8]);

		int offset = 8 + authLen * 4;
		// Using >= rejects a packet whose header and auth data fill it exactly, leaving no
		// payload.
		if (offset >= datagram.Length) return null;   // need at least a payload byte

		var payload = datagram[offset..];
		// An optional NUL-terminated payload type may precede the SDP; it is
		// skipped, and the SDP itself must start with "v=".
		int nul = payload.IndexOf((byte)0);
		// For "application/sdp\0v=0…", the NUL sits at index 15, so the SDP starts at 16. A
		// payload that already begins with "v=" is left alone.
		if (nul is >= 0 and < 64 && !payload.StartsWith("v="u8))
			payload = payload[(nul + 1)..];
		string sdp = Encoding.UTF8.GetString(payload);
		if (!sdp.StartsWith("v=", StringComparison.Ordinal)) return null;

		return new SapMessage(deletion, hash, origin, sdp);
	}

	/// <summary>
	/// Build an announcement (or, with deletion, a deletion) for an SDP body.
	/// The message id hash defaults to one derived from the SDP body; callers may
	/// pin it (a deletion echoes the announce's hash).
	/// </summary>
	public static byte[] Build(IPAddress originatingSource, string sdp,
		bool deletion = false, ushort? messageIdHash = null)
	{
		var origin = originatingSource.GetAddressBytes();
		if (origin.Length != 4) throw new ArgumentException("SAP origin must be IPv4", nameof(originatingSource));

		ushort hash = messageIdHash ?? MessageIdHash(sdp);
		// The payload type is always written; Parse skips it on the way back.
		var payload = Encoding.UTF8.GetBytes(PayloadType + "\0" + sdp);
		var packet = new byte[8 + payload.Length];

		// Version 1, plus the deletion bit when needed. The IPv6, encryption and compression bits
		// stay clear, so Parse accepts what Build writes.
		packet[0] = (byte)(0x20 | (deletion ? 0x04 : 0));
		packet[1] = 0;                               // no auth header
		BinaryPrimitives.WriteUInt16BigEndian(packet.AsSpan(2), hash);
		origin.CopyTo(packet, 4);
		payload.CopyTo(packet, 8);
		return packet;
	}

	/// <summary>Deterministic message-id hash for an SDP body: the last two bytes of its SHA-256.</summary>
	public static ushort MessageIdHash(string sdp) =>
		BinaryPrimitives.ReadUInt16BigEndian(SHA256.HashData(Encoding.UTF8.GetBytes(sdp))[^2..]);
}
