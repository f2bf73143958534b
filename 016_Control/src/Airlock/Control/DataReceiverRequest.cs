namespace Airlock.Control;

/// <summary>
/// Body of a data receiver add/update; omitted arguments take these defaults.
/// </summary>
public record DataReceiverRequest(
    string Name,
    string Kind,
    string Host = "",
    int Port = 0,
    bool Enabled = true,
    string Framing = "raw",
    bool FileLogging = false,
    string? OnConnectMessage = null,
    string? KeepAliveMessage = null,
    int KeepAliveIntervalSec = 30,
    int DecoderId = 0,
    string? BindAddress = null);
