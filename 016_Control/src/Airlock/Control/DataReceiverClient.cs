using System;

namespace Airlock.Control;

/// <summary>One peer connected to a data receiver (or a tcpServer data output): its remote endpoint and when it connected.</summary>
public record DataReceiverClient(string Endpoint, DateTime ConnectedAtUtc);
