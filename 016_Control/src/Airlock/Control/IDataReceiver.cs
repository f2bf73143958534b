using System;
using System.Collections.Generic;

namespace Airlock.Control;

/// <summary>Inbound application-data transport; received lines are raised through <see cref="DataReceived"/>.</summary>
public interface IDataReceiver : IAsyncDisposable
{
    /// <summary>Lifecycle state.</summary>
    string State { get; }
    /// <summary>Bound port; 0 when not listening.</summary>
    int BoundPort { get; }
    /// <summary>Connected clients.</summary>
    IReadOnlyList<DataReceiverClient> Clients { get; }
    /// <summary>Received-traffic counters.</summary>
    long MessagesReceived { get; }
    /// <summary>
    /// Counts received bytes alongside MessagesReceived.
    /// </summary>
    long BytesReceived { get; }
    /// <summary>UTC time of the last received message; null until the first one.</summary>
    DateTime? LastReceivedAtUtc { get; }
    /// <summary>The latest connection error; null when there is none.</summary>
    string? LastError { get; }
    /// <summary>
    /// Raised for each received line.
    /// </summary>
    event Action<DataReceivedEvent>? DataReceived;
    /// <summary>A client's remote endpoint connected (<c>true</c>) or disconnected (<c>false</c>).</summary>
    event Action<string, bool>? ClientChanged;

    /// <summary>
    /// BoundPort stays 0 until listening starts.
    /// </summary>
    void Start();

    /// <summary>Pushes a line to the peer; returns false when nothing was sent.</summary>
    bool TrySend(string text);
}
