namespace Airlock.Control
{
    /// <summary>Live status of one running Data Receiver.</summary>
    public record DataReceiverStatus(string Id, string Name, string Kind, string Host, int Port,
                                     bool Enabled, string Framing, bool FileLogging, string OnConnectMessage,
                                     string KeepAliveMessage, int KeepAliveIntervalSec,
                                     string State, int BoundPort,
                                     System.Collections.Generic.IReadOnlyList<DataReceiverClient> Clients,
                                     long MessagesReceived, long BytesReceived,
                                     System.DateTime? LastReceivedAtUtc, string LastError,
                                     string BindAddress = "");

    /// <summary>One block of received text, as streamed to live monitors.</summary>
    public record DataReceivedEvent(string ReceiverId, string ReceiverName, string Source, string Text,
                                    int ByteCount);
}
