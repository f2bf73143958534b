namespace Airlock.Control;

/// <summary>PTP clock settings the AES67 sender/receiver children follow; disabled = free-run.</summary>
public sealed class Aes67PtpSettings
{
    public bool Enabled { get; set; }
    public int Domain { get; set; }
    /// <summary>Interface the PTP messages are taken from; empty = any.</summary>
    public string? Interface { get; set; }
}
