namespace Airlock.Lwrp;

/// <summary>Input (GPI) vs output (GPO) GPIO event.</summary>
public enum GpioKind
{
    /// <summary>A GPI (input) event.</summary>
    Gpi,

    /// <summary>A GPO (output) event.</summary>
    Gpo
}

/// <summary>The state the <c>LwrpClient</c> connection is in.</summary>
public enum LwrpConnectionState
{
    /// <summary>Not connected.</summary>
    Disconnected,

    /// <summary>Connecting or running the handshake/login.</summary>
    Connecting,

    /// <summary>Authenticated and serving the protocol loop.</summary>
    Connected,

    /// <summary>Handshake or login failed.</summary>
    AuthFailed
}
