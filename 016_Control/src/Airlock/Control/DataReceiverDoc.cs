namespace Airlock.Control;

/// <summary>
/// A user-defined data receiver: a TCP server, TCP client or UDP server that takes text
/// messages in, or a decoder (rtpDecoder / videoDecoder) whose data events are taken in.
/// </summary>
public class DataReceiverDoc
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary><c>tcpServer</c> | <c>tcpClient</c> | <c>udpServer</c> | <c>rtpDecoder</c> | <c>videoDecoder</c>.</summary>
    public string Kind { get; set; } = "tcpServer";
    /// <summary>Remote host for a tcpClient.</summary>
    public string Host { get; set; } = "";
    public int Port { get; set; }
    /// <summary>Local address the server kinds bind to; empty = all adapters.</summary>
    public string BindAddress { get; set; } = "";
    public bool Enabled { get; set; } = true;
    /// <summary><c>raw</c> (each read is one message) or <c>lines</c> (newline-delimited).</summary>
    public string Framing { get; set; } = "raw";
    /// <summary>Received messages are also written to a log file in the data folder.</summary>
    public bool FileLogging { get; set; }
    /// <summary>Sent to each peer when its connection opens; null = none.</summary>
    public string? OnConnectMessage { get; set; }
    /// <summary>Sent to the connected peers every <see cref="KeepAliveIntervalSec"/>; null = none.</summary>
    public string? KeepAliveMessage { get; set; }
    public int KeepAliveIntervalSec { get; set; } = 30;
    /// <summary>The audio or video decoder a decoder-backed receiver takes its data from.</summary>
    public int DecoderId { get; set; }
}
