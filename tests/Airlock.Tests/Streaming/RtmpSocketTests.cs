using System.Net;
using System.Net.Sockets;
using System.Text;
using Airlock.Streaming.Rtmp;

namespace Airlock.Tests.Streaming;

public class RtmpSocketTests
{
    /// <summary>A socket connected to a listener on 127.0.0.1, through the handshake: S0, S1 and S2
    /// (echoing C1), then C2 and the start of connect are read.</summary>
    private static (RTMPSocket, TcpClient) Handshaken(TcpListener listener)
    {
        listener.Start();
        var socket = new RTMPSocket { Host = "127.0.0.1", Port = ((IPEndPoint)listener.LocalEndpoint).Port, PublishPath = "live", StreamName = "s" };
        socket.Connect();
        var server = listener.AcceptTcpClient();
        var stream = server.GetStream();
        var c0c1 = new byte[1537];
        stream.ReadExactly(c0c1);
        stream.Write([3, .. new byte[1536], .. c0c1[1..]]);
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

        // _result(1, null, a 200 character string): 223 bytes of payload, sent as a format 0
        // chunk of 128 bytes and a format 3 chunk of the rest, written in two pieces.
        byte[] payload = [2, 0, 7, .. Encoding.ASCII.GetBytes("_result"), 0, 0x3F, 0xF0, 0, 0, 0, 0, 0, 0, 5,
            2, 0, 200, .. Enumerable.Repeat((byte)'x', 200)];
        byte[] bytes = [3, 0, 0, 0, 0, 0, (byte)payload.Length, 20, 0, 0, 0, 0, .. payload[..128], 0xC3, .. payload[128..]];
        stream.Write(bytes, 0, 60);
        Thread.Sleep(200);
        stream.Write(bytes, 60, bytes.Length - 60);

        Thread.Sleep(500);
        Assert.Equal(RTMPSocket.ClientState.STATE_RELEASING, socket.State);
    }

    [Fact]
    public void Server_closing_the_connection_is_taken_as_a_disconnect()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        var (socket, server) = Handshaken(listener);
        var state = socket.State;
        server.Close();

        Thread.Sleep(500);
        Assert.NotEqual(state, socket.State);
    }
}
