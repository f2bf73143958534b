namespace Airlock.Control;

/// <summary>
/// NDI runtime network settings, rendered into the runtime's config file at start. Unset
/// transports keep the runtime's default.
/// </summary>
public sealed class NdiSettings
{
    public string? SendGroups { get; set; }
    public string? RecvGroups { get; set; }
    /// <summary>Discovery server address(es).</summary>
    public string? Discovery { get; set; }
    /// <summary>Extra source IPs to probe.</summary>
    public string? ExtraIps { get; set; }
    public bool? RudpSend { get; set; }
    public bool? RudpRecv { get; set; }
    public bool? TcpSend { get; set; }
    public bool? TcpRecv { get; set; }
    public bool? UnicastSend { get; set; }
    public bool? UnicastRecv { get; set; }
    public bool? MulticastSend { get; set; }
    public bool? MulticastRecv { get; set; }
    public int? MulticastSendTtl { get; set; }
    public string? MulticastSendNetmask { get; set; }
    public string? MulticastSendNetprefix { get; set; }
    public List<string>? MulticastSubnets { get; set; }
    /// <summary>Raw JSON merged over the rendered config.</summary>
    public string? AdvancedJson { get; set; }
}
