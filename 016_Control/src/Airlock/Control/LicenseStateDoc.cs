namespace Airlock.Control;

/// <summary>
/// The sealed licence state record (collection "licenseState", always id 1): the offline-failure
/// counter, the last known grant, the backup's local-control window and the clock ratchet.
/// <see cref="Seal"/> is the HMAC LicenseService computes over the other fields.
/// </summary>
public class LicenseStateDoc
{
    public int Id { get; set; } = 1;
    public DateTime? GraceStartUtc { get; set; }
    public DateTime? GraceEndUtc { get; set; }
    public int OfflineFailures { get; set; }
    public int LastKnownChannels { get; set; }
    public int LastKnownEncoders { get; set; }
    public int LastKnownAudioChannels { get; set; }
    public int LastKnownAudioEncoders { get; set; }
    public List<string> LastKnownFeatures { get; set; } = [];
    public DateTime? MasterLossUtc { get; set; }
    public DateTime? BackupGraceEndUtc { get; set; }
    public DateTime? MaxClockSeenUtc { get; set; }
    public string Seal { get; set; } = "";
}
