using System.Net;
using System.Net.Sockets;
using System.Text;
using Airlock.Streaming.Aac;
using Airlock.Streaming.Rtmp;
using NAudio.Wave;

namespace Airlock.Tests.Streaming;

public class RtmpSocketTests
{
    /// <summary>A socket connected to a listener on 127.0.0.1, through the handshake: S0, S1 and S2
    /// (echoing C1), then C2 and the start of connect are read.</summary>
    private static (RTMPSocket, TcpClient) Handshaken(TcpListener listener, Action<RTMPSocket>? connect = null)
    {
        listener.Start();
        // The listener is bound to port 0, so the socket takes whatever port the system assigned.
        var socket = new RTMPSocket { Host = "127.0.0.1", Port = ((IPEndPoint)listener.LocalEndpoint).Port, PublishPath = "live", StreamName = "s" };
        (connect ?? (s => s.Connect()))(socket);
        var server = listener.AcceptTcpClient();
        var stream = server.GetStream();
        var c0c1 = new byte[1537];
        stream.ReadExactly(c0c1);
        // S0 is version 3, S1 is 1536 zero bytes, and S2 echoes C1, which is c0c1 from index 1 on.
        stream.Write([3, .. new byte[1536], .. c0c1[1..]]);
        // The 1537 bytes read here are C2 plus the first byte of the connect command; the rest of
        // connect stays unread in the socket.
        stream.ReadExactly(new byte[1537]);
        return (socket, server);
    }

    [Fact]
    public void Connect_result_in_128_byte_chunks_split_across_reads_moves_the_socket_on()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        var (socket, client) = Handshaken(listener);
        using var server = client;
        var stream = server.GetStream();

        // _result(1, null, a 200 character string): 223 bytes of payload after the 12-byte header,
        // sent as a format 0 chunk of 128 bytes and a format 3 chunk of the rest, written in two
        // pieces.
        var message = Command("_result", 1, [5, 2, 0, 200, .. Enumerable.Repeat((byte)'x', 200)]);
        // A 0xC3 byte (chunk format 3, chunk stream 3) goes in after the first 140 bytes (12
        // header and 128 payload), leaving 95 payload bytes: 10 for the name, 9 for the
        // transaction and 204 for the values, 223 in all.
        byte[] bytes = [.. message[..(12 + 128)], 0xC3, .. message[(12 + 128)..]];
        // The first piece, 60 bytes, ends inside the first chunk's payload, so the reader must
        // join a message across reads.
        stream.Write(bytes, 0, 60);
        Thread.Sleep(200);
        stream.Write(bytes, 60, bytes.Length - 60);

        Thread.Sleep(500);
        // The connect result, once it is reassembled, moves the socket on to STATE_RELEASING.
        Assert.Equal(RTMPSocket.ClientState.STATE_RELEASING, socket.State);
    }

    /// <summary>A command message in one format 0 chunk: name, transaction id, then AMF0 values.</summary>
    private static byte[] Command(string name, int transaction, params byte[] values)
    {
        // The name is an AMF0 string (marker 2 and a two-byte length whose high byte is 0, so
        // names must be shorter than 256 bytes). The transaction is an AMF0 number (marker 0), a
        // double reversed into big-endian order on a little-endian host. Values follow raw, and 5
        // is the AMF0 null.
        byte[] payload = [2, 0, (byte)name.Length, .. Encoding.ASCII.GetBytes(name), 0,
            .. BitConverter.GetBytes((double)transaction).Reverse(), .. values];
        // A format 0 header on chunk stream 3 with a zero timestamp. Only the low byte of the
        // three-byte length is set, so the payload must be under 256 bytes. Type 20 is an AMF0
        // command, and the stream id is 0.
        return [3, 0, 0, 0, 0, 0, (byte)payload.Length, 20, 0, 0, 0, 0, .. payload];
    }

    [Fact]
    public void CreateStream_answered_while_FCPublish_has_no_result_still_publishes()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        var (socket, client) = Handshaken(listener);
        using var server = client;
        var stream = server.GetStream();
        // Answers transaction 1, connect, with two nulls.
        stream.Write(Command("_result", 1, 5, 5));
        Thread.Sleep(300);
        // Transactions 2 and 4 are answered together, and transaction 3 gets no reply. The result
        // for 4 is a null and the number 1.0, the stream id.
        stream.Write([.. Command("_result", 2, 5, 5), .. Command("_result", 4, [5, 0, .. BitConverter.GetBytes(1.0).Reverse()])]);

        Thread.Sleep(500);
        Assert.Equal(RTMPSocket.ClientState.STATE_READY, socket.State);
    }

    [Fact]
    public void Connect_refused_without_an_auth_step_is_an_error_not_an_instant_retry()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        var (socket, client) = Handshaken(listener);
        using var server = client;
        var description = Encoding.ASCII.GetBytes("Connection failed: wrong password");
        // The error carries a null, then an AMF0 object (marker 3) with the key "description" (11
        // bytes) and a string value, closed by 0, 0, 9, the object end marker.
        server.GetStream().Write(Command("_error", 1, [5, 3, 0, 11, .. Encoding.ASCII.GetBytes("description"),
            2, 0, (byte)description.Length, .. description, 0, 0, 9]));

        Thread.Sleep(500);
        Assert.Contains(socket.RecentErrors, e => e.Contains("connect refused"));
        // Nothing is left pending on the listener, so the socket did not dial again within the 500
        // ms.
        Assert.False(listener.Pending());
    }

    [Fact]
    public void HE_AAC_config_header_carries_the_whole_AudioSpecificConfig()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        var format = new WaveFormat(48000, 16, 2);
        var pcm = new BufferedWaveProvider(format) { BufferLength = 1 << 20 };
        var packager = new RTMPPackager("he") { Profile = AACModes.AACHE, Bitrate = 64000 };
        packager.Init(pcm);
        // The packager's output and Play run inside the connect action, so the packager starts the
        // socket's connect.
        var (socket, client) = Handshaken(listener, s => { packager.AddOutput(s); packager.Play(); });
        using var server = client;
        var stream = server.GetStream();
        stream.Write(Command("_result", 1, 5, 5));
        Thread.Sleep(300);
        // The onStatus info object: level "status" and code "NetStream.Publish.Start", whose 23
        // bytes match the length byte.
        byte[] status = [3, 0, 5, .. Encoding.ASCII.GetBytes("level"), 2, 0, 6, .. Encoding.ASCII.GetBytes("status"),
            0, 4, .. Encoding.ASCII.GetBytes("code"), 2, 0, 23, .. Encoding.ASCII.GetBytes("NetStream.Publish.Start"), 0, 0, 9];
        // The createStream result (transaction 4, stream id 1) is followed by onStatus,
        // transaction 0, with a null command object and the status object.
        stream.Write([.. Command("_result", 4, [5, 0, .. BitConverter.GetBytes(1.0).Reverse()]), .. Command("onStatus", 0, [5, .. status])]);
        Thread.Sleep(300);
        Assert.Equal(RTMPSocket.ClientState.STATE_PUBLISHING, socket.State);

        // 65536 bytes of silence, which is 16384 stereo 16-bit frames, go to the encoder.
        pcm.AddSamples(new byte[65536], 0, 65536);
        packager.EncodeBytes(65536);
        Thread.Sleep(300);
        // Everything the socket sent that is waiting on the server side is read in one go.
        var sent = new byte[server.Available];
        stream.ReadExactly(sent);
        // A reference encoder with the same profile and bitrate and a raw transport supplies the
        // AudioSpecificConfig to look for.
        var reference = new AacEncoder(AACModes.AACHE, 64000) { TransportMux = TransportMux.RAW };
        reference.Init(new BufferedWaveProvider(format));
        // 0xAF is the FLV audio tag byte for AAC, and 0 marks a sequence header; with 6 bytes in
        // all, the AudioSpecificConfig is 4 bytes long.
        byte[] header = [0xAF, 0, .. reference.AudioSpecificConfig];
        Assert.Equal(6, header.Length);
        Assert.True(sent.AsSpan().IndexOf(header) >= 0);
    }

    [Fact]
    public void Server_closing_the_connection_is_taken_as_a_disconnect()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        var (socket, server) = Handshaken(listener);
        var state = socket.State;
        server.Close();

        Thread.Sleep(500);
        // The state after the handshake is recorded first; closing the server end must change it
        // within 500 ms.
        Assert.NotEqual(state, socket.State);
    }
}
