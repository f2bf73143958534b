using System;

namespace Airlock.Control;

/// <summary>Outbound application-data transport.</summary>
public interface IDataSender : IAsyncDisposable
{
    /// <summary>Lifecycle state.</summary>
    string State { get; }
    /// <summary>Starts (or restarts) the transport.</summary>
    void Start();
    /// <summary>Sends a prebuilt line; returns false (nothing sent) when not connected.</summary>
    bool Send(string text);
}
