namespace Airlock.Control;

/// <summary>
/// SNMP agent (<see cref="SnmpAgentService"/>). An empty BindAddress listens on every interface; an empty
/// WriteCommunity turns SET off.
/// </summary>
public sealed class SnmpSettings
{
    public bool Enabled { get; set; }
    public int Port { get; set; } = 161;
    public string BindAddress { get; set; } = "";
    public string ReadCommunity { get; set; } = "public";
    public string WriteCommunity { get; set; } = "";
}
