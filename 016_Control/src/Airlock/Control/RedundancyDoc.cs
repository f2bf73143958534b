namespace Airlock.Control;

/// <summary>
/// This server's redundancy configuration (collection "redundancy", always id 1). A backup
/// connects to the primary at MasterHost:MasterPort (the primary's web port) and presents Key;
/// a primary accepts backups presenting its Key.
/// </summary>
public class RedundancyDoc
{
    public int Id { get; set; } = 1;
    /// <summary>"standalone", "primary" or "backup".</summary>
    public string Role { get; set; } = "standalone";
    public string? MasterHost { get; set; }
    public int MasterPort { get; set; } = 5080;
    public string? Key { get; set; }
}
