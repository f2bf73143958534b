using System.Collections.Generic;

namespace Airlock.AudioEncode;

/// <summary>
/// Configures an HLS encoder thread: segment timing, container and the
/// list of destinations the segments are written to.
/// </summary>
public class HlsConfig
{
    /// <summary>When true, expose an HLS endpoint for this stream. Defaults to false.</summary>
    public bool Enabled { get; set; }

    /// <summary>Segment length in seconds. Defaults to 2.</summary>
    public int SegmentSeconds { get; set; } = 2;

    /// <summary>Number of segments retained in the sliding window. Defaults to 10.</summary>
    public int WindowSegments { get; set; } = 10;

    /// <summary>"ts" (MPEG-TS) or "fmp4" (default). Empty normalises to "fmp4".</summary>
    public string Container { get; set; } = "fmp4";

    /// <summary>When true, emit EXT-X-PROGRAM-DATE-TIME tags on the playlist. Defaults to false.</summary>
    public bool ProgramDateTime { get; set; }

    /// <summary>
    /// Per-output destinations. Each output carries its own
    /// <see cref="HlsOutputConfig.Kind"/> discriminator. Empty by default.
    /// </summary>
    public List<HlsOutputConfig> Outputs { get; set; } = new();

    /// <summary>
    /// Fills in values that deserialization can leave null or empty so callers can read every field
    /// without null checks. Safe to call more than once.
    /// </summary>
    public void Normalize()
    {
        // Only the container is defaulted here. Zero or negative SegmentSeconds and WindowSegments
        // are kept as they are.
        if (string.IsNullOrEmpty(Container)) Container = "fmp4";
        // A JSON "outputs": null overwrites the initializer, so the list is recreated before the
        // loop walks it.
        Outputs ??= new List<HlsOutputConfig>();
        // Each output defaults its own fields, including Port, which depends on its Kind.
        foreach (var o in Outputs) o.Normalize();
    }
}

/// <summary>
/// One HLS output destination. The shared <see cref="Kind"/> field
/// selects which of the other fields apply.
/// </summary>
public class HlsOutputConfig
{
    /// <summary>"file" (local directory), "s3", "sftp" or "ftp". Null normalises to "file".</summary>
    public string Kind { get; set; } = "file";

    /// <summary>Friendly label for the UI. Free-text.</summary>
    public string Name { get; set; } = "";

    /// <summary>When false, this output is parked. Default true so newly-added outputs are live.</summary>
    public bool Enabled { get; set; } = true;

    // -------- type="s3" --------

    /// <summary>S3 bucket name. Required when kind = "s3".</summary>
    public string Bucket { get; set; } = "";

    /// <summary>AWS region (e.g. "eu-west-2").</summary>
    public string Region { get; set; } = "";

    /// <summary>Object key prefix (e.g. "stream1/"). Empty writes to the bucket root.</summary>
    public string KeyPrefix { get; set; } = "";

    /// <summary>S3 access key id.</summary>
    public string AccessKey { get; set; } = "";

    /// <summary>S3 secret access key.</summary>
    public string SecretKey { get; set; } = "";

    // -------- type="sftp" / "ftp" --------

    /// <summary>SSH / FTP hostname or IP. Required when kind is sftp or ftp.</summary>
    public string Host { get; set; } = "";

    /// <summary>TCP port. 22 for sftp, 21 for ftp. Normalizes by kind when 0.</summary>
    public int Port { get; set; }

    /// <summary>SSH user / FTP user-id. Required when kind is sftp or ftp.</summary>
    public string Username { get; set; } = "";

    /// <summary>SSH password / FTP password.</summary>
    public string Password { get; set; } = "";

    /// <summary>Remote directory where uploads land.</summary>
    public string RemotePath { get; set; } = "";

    // -------- type="file" local mirror --------

    /// <summary>Absolute local directory.</summary>
    public string Directory { get; set; } = "";

    /// <summary>
    /// Gives every string field a non-null value whatever the Kind, so fields for other kinds
    /// become empty strings rather than null.
    /// </summary>
    public void Normalize()
    {
        // Only null is replaced. An empty string stays empty and falls through to Port 0 below.
        Kind      ??= "file";
        Name      ??= "";
        Bucket    ??= "";
        Region    ??= "";
        KeyPrefix ??= "";
        AccessKey ??= "";
        SecretKey ??= "";
        Host      ??= "";
        Username  ??= "";
        Password  ??= "";
        RemotePath ??= "";
        Directory ??= "";
        // An explicit non-zero port is kept even if it does not match the kind. For example, sftp
        // with 2222 stays 2222.
        if (Port == 0)
        {
            // Kinds other than sftp and ftp, such as "file" and "s3", keep Port 0.
            Port = Kind switch
            {
                "sftp" => 22,
                "ftp"  => 21,
                _      => 0,
            };
        }
    }
}
