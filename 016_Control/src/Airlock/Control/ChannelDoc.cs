using Airlock.Engine;
using LiteDB;

namespace Airlock.Control;

/// <summary>
/// One delay channel (collection "channels"). The id is the channel number, so documents are
/// stored under the number the routes use.
/// </summary>
public class ChannelDoc
{
    [BsonId(false)]
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public ChannelKind Kind { get; set; } = ChannelKind.Video;
    public bool Enabled { get; set; }
    /// <summary>Only a request for a delay seat; seating is decided by the licence.</summary>
    public bool DelayLicenseAssigned { get; set; }
    public bool EncodeLicenseAssigned { get; set; }
    public bool EncodeEnabled { get; set; }

    /// <summary>Audio channels only: the audio delay core's settings (device, delay, dump, fill).</summary>
    public AudioDelaySettings? Audio { get; set; }

    /// <summary>NDI source the channel delays.</summary>
    public string? NdiSourceName { get; set; }
    /// <summary>Audio channels per source as last detected (0 = not yet seen).</summary>
    public int DetectedAudioChannels { get; set; }

    /// <summary>"fixed" or "toTime".</summary>
    public string DelayMode { get; set; } = "fixed";
    public double TargetDelaySeconds { get; set; }
    public bool LoopFill { get; set; }
    public int MaxDepthSeconds { get; set; } = 30;
    public bool DepthMaintenance { get; set; }
    public int DepthMaintSpacingSeconds { get; set; } = 60;
    public int DepthErosionAlarmPercent { get; set; } = 50;

    /// <summary>Managed fill played while the delay builds; null = the default fill.</summary>
    public string? FillId { get; set; }
    public bool FreezeFill { get; set; }
    /// <summary>Live NDI source used as the fill, instead of a file.</summary>
    public string? FillNdiSourceName { get; set; }

    /// <summary>Leader channel this one is locked to; null = free.</summary>
    public int? LockToChannelId { get; set; }

    public List<string> AlertGroupIds { get; set; } = new();
    public List<string> AlarmAlertGroupIds { get; set; } = new();

    public AudioProcessingSettings AudioProcessing { get; set; } = new();
    public SilenceDetectSettings SilenceDetect { get; set; } = new();
    public SctePolicySettings Scte { get; set; } = new();
    public FrameCensorSettings Censor { get; set; } = new();
    public SlateSettings Slate { get; set; } = new();
    public TransitionFadeSettings TransitionFades { get; set; } = new();
    public AutoInsertSettings AutoInsert { get; set; } = new();

    public List<AuxAudioTrack> AuxAudioTracks { get; set; } = new();
    public List<NdiAudioTrackPolicy> AudioTrackPolicies { get; set; } = new();
}
