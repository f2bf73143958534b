namespace Airlock.Lwrp;

/// <summary>Where an <see cref="LwrpConnection"/> dials and the password it logs in with (null =
/// log in without one).</summary>
public sealed class LwrpConnectionOptions
{
    public string Host { get; init; } = "";

    /// <summary>The LWRP TCP port; 93 by default.</summary>
    public int Port { get; init; } = 93;

    public string? Password { get; init; }
}
