using Airlock.Engine;
using LiteDB;
using Serilog;

namespace Airlock.Control;

/// <summary>
/// Channel LOCK: a leader channel's switches are mirrored onto locked follower channels. The relation
/// is DB-backed: <see cref="ChannelDoc.LockToChannelId"/> on the follower names its leader inline (no
/// separate collection). A leader may have several followers.
///
/// This service dispatches the corresponding command to followers through the hooks supplied by the
/// host (<see cref="EnqueueVideo"/>, <see cref="SendAudio"/>, <see cref="EnqueueVideoCensor"/>,
/// <see cref="SetVideoSlate"/>), so a follower's own command path stays in charge of its feed.
/// </summary>
public sealed class ChannelLockService
{
    private readonly Db _db;
    private readonly AuditService _audit;
    private readonly ILogger _log;
    public ChannelLockService(Db db, AuditService audit, ILogger log)
    { _db = db; _audit = audit; _log = log; _leaderOf = new Dictionary<int, int>();
      _followersOf = new Dictionary<int, (int Id, ChannelKind Kind)[]>(); }

    /// <summary>
    /// Passed as the source of every mirrored command and every audit entry written by this
    /// service.
    /// </summary>
    public const string Source = "lock";

    /// READ PATH (copy-on-write snapshot). The maps are built off to the side and written with a
    /// single reference assignment so readers take a consistent snapshot with zero locking; they are
    /// rebuilt only by <see cref="Reload"/>.
    private volatile Dictionary<int, int> _leaderOf;
    private volatile Dictionary<int, (int Id, ChannelKind Kind)[]> _followersOf;

    /// Recomputes the whole lock map from the DB. Builds fresh dictionaries and publishes them
    /// as one new snapshot (readers already holding the old one stay consistent). A channel locked
    /// to itself is ignored.
    public void Reload()
    {
        // Fresh maps are built on each pass, because the published ones may be in use by readers
        // and must not be mutated.
        var leader = new Dictionary<int, int>();
        var followers = new Dictionary<int, List<(int, ChannelKind)>>();
        foreach (var d in _db.Channels.FindAll())
        {
            // Skips unlocked channels and self-locks. A self-lock would make a channel its own
            // follower and mirror its commands back onto itself.
            if (d.LockToChannelId is not { } lid || lid == d.Id) continue;
            // A follower has exactly one leader, since the document holds a single leader id.
            leader[d.Id] = lid;
            if (!followers.TryGetValue(lid, out var list)) list = followers[lid] = new();
            list.Add((d.Id, d.Kind));
        }
        // The two maps are published one after the other, so a reader between these assignments
        // can pair the new leader map with the old follower map.
        _leaderOf = leader;
        // Lists become arrays so each published follower set stays fixed while loops walk it.
        _followersOf = followers.ToDictionary(kv => kv.Key, kv => kv.Value.ToArray());
    }

    // Lock-free snapshot reads, no DB access.
    public int? LeaderOf(int channelId) => _leaderOf.TryGetValue(channelId, out var l) ? l : null;
    /// <summary>
    /// True only for a leader with at least one follower that is not locked to itself.
    /// </summary>
    public bool HasFollowers(int channelId) => _followersOf.ContainsKey(channelId);

    /// Enqueues a video command on a follower; returns the gate outcome.
    public Func<int, CommandKind, string, string, ChannelCommandGate.Outcome>? EnqueueVideo { get; set; }
    public Func<int, AudioCommandKind, string, string, bool>? SendAudio { get; set; }

    /// <summary>
    /// Mirrors one leader video event to the followers: a build (take), dump (break) or freeze
    /// event becomes the matching video command on a video follower and the matching audio command
    /// on an audio follower. Other events are not mirrored.
    /// </summary>
    public void MirrorVideoEvent(int leaderId, ChannelEvent ev)
    {
        // The snapshot is read once into fs, so a Reload during the loop does not change which
        // followers are served.
        if (!_followersOf.TryGetValue(leaderId, out var fs)) return;
        var mapped = ev switch
        {
            ChannelEvent.EnteredBuilding => (video: CommandKind.Build, audio: AudioCommandKind.Build),
            ChannelEvent.Dumped => (video: CommandKind.Dump, audio: AudioCommandKind.Dump),
            ChannelEvent.FreezeStarted => (video: CommandKind.Build, audio: AudioCommandKind.Freeze),
            _ => ((CommandKind video, AudioCommandKind audio)?)null,
        };
        // Events other than take, break and freeze end here with no dispatch.
        if (mapped is null) return;
        foreach (var (followerId, kind) in fs)
            Dispatch(leaderId, followerId, kind, mapped.Value.video, mapped.Value.audio);
    }

    /// <summary>
    /// Mirrors a leader's censor command to its followers. A video follower gets the same censor
    /// command (audited as CENSOR_&lt;command&gt;); an audio follower gets the equivalent audio
    /// command(s) instead.
    /// </summary>
    public void MirrorVideoCensor(int leaderId, FrameCensorCommand cmd)
    {
        if (!_followersOf.TryGetValue(leaderId, out var fs)) return;
        foreach (var (followerId, kind) in fs)
        {
            if (kind == ChannelKind.Video)
            {
                // The audit entry is written even when EnqueueVideoCensor is unset, because a null
                // hook is skipped silently.
                _audit.Write(followerId, "CENSOR_" + cmd.ToString().ToUpperInvariant(),
                          Source, Principal(leaderId), "{}", 0, 0);
                EnqueueVideoCensor?.Invoke(followerId, cmd);
            }
            else if (cmd is FrameCensorCommand.ClipCensorFade or FrameCensorCommand.LiveFadeToBlack)
            {
                // Fade commands become two audio steps: first arm the source, then fade.
                // ClipCensorFade sends SetClipCensor then FadeToClip; LiveFadeToBlack sends
                // FadeToLive then FadeToBlack.
                bool clip = cmd == FrameCensorCommand.ClipCensorFade;
                SendAudio?.Invoke(followerId, clip ? AudioCommandKind.SetClipCensor : AudioCommandKind.FadeToLive,
                                  Source, Principal(leaderId));
                SendAudio?.Invoke(followerId, clip ? AudioCommandKind.FadeToClip : AudioCommandKind.FadeToBlack,
                                  Source, Principal(leaderId));
            }
            else
            {
                // Any censor command not listed here, Stop included, reaches audio followers as
                // Stop.
                var audio = cmd switch
                {
                    FrameCensorCommand.SetLiveCensor => AudioCommandKind.SetLiveCensor,
                    FrameCensorCommand.SetClipCensor => AudioCommandKind.SetClipCensor,
                    FrameCensorCommand.FadeToLive => AudioCommandKind.FadeToLive,
                    FrameCensorCommand.FadeToClip => AudioCommandKind.FadeToClip,
                    FrameCensorCommand.FadeToBlack => AudioCommandKind.FadeToBlack,
                    _ => AudioCommandKind.Stop,
                };
                SendAudio?.Invoke(followerId, audio, Source, Principal(leaderId));
            }
        }
    }

    /// <summary>
    /// Mirrors a leader's slate switch to its VIDEO followers, audited as SLATE_ON/SLATE_OFF.
    /// Audio followers never receive it.
    /// </summary>
    public void MirrorVideoSlate(int leaderId, bool on)
    {
        if (!_followersOf.TryGetValue(leaderId, out var fs)) return;
        foreach (var (followerId, kind) in fs)
        {
            // Audio followers are skipped here with no audit entry.
            if (kind != ChannelKind.Video) continue;
            _audit.Write(followerId, on ? "SLATE_ON" : "SLATE_OFF",
                      Source, Principal(leaderId), "{}", 0, 0);
            SetVideoSlate?.Invoke(followerId, on);
        }
    }

    public Action<int, FrameCensorCommand>? EnqueueVideoCensor { get; set; }
    public Action<int, bool>? SetVideoSlate { get; set; }

    /// <summary>Mirrors a leader's audio switch to its followers: audio followers get the same
    /// audio command; video followers get the video equivalent (build, take, freeze, break or censor
    /// command), and a command without one is skipped.</summary>
    public void MirrorAudioCommand(int leaderId, AudioCommandKind kind)
    {
        if (!_followersOf.TryGetValue(leaderId, out var fs)) return;
        foreach (var (followerId, kind2) in fs)
        {
            // Audio followers receive the leader's audio command unchanged.
            if (kind2 == ChannelKind.Audio) SendAudio?.Invoke(followerId, kind, Source, Principal(leaderId));
            else switch (kind)
            { // video follower: ride the audio switch's video equivalent
                case AudioCommandKind.Build:
                case AudioCommandKind.Take:
                    EnqueueVideo?.Invoke(followerId, CommandKind.Build, Source, Principal(leaderId));
                    break;
                case AudioCommandKind.Hold:
                // Hold and Freeze both become a video Build (a frozen or filled build).
                case AudioCommandKind.Freeze:
                    EnqueueVideo?.Invoke(followerId, CommandKind.Build, Source, Principal(leaderId));
                    break;
                case AudioCommandKind.Silence:
                // Silence, Dump and Break all become a video Dump.
                case AudioCommandKind.Dump:
                case AudioCommandKind.Break:
                    EnqueueVideo?.Invoke(followerId, CommandKind.Dump, Source, Principal(leaderId));
                    break;
                case AudioCommandKind.SetLiveCensor:
                case AudioCommandKind.SetClipCensor:
                case AudioCommandKind.FadeToLive:
                case AudioCommandKind.FadeToClip:
                case AudioCommandKind.FadeToBlack:
                case AudioCommandKind.Stop:
                {
                    // Only the six kinds listed above reach this point, and Stop maps to the
                    // censor Stop.
                    var cmd = kind == AudioCommandKind.SetLiveCensor ? FrameCensorCommand.SetLiveCensor
                        : kind == AudioCommandKind.SetClipCensor ? FrameCensorCommand.SetClipCensor
                        : kind == AudioCommandKind.FadeToLive ? FrameCensorCommand.FadeToLive
                        : kind == AudioCommandKind.FadeToClip ? FrameCensorCommand.FadeToClip
                        : kind == AudioCommandKind.FadeToBlack ? FrameCensorCommand.FadeToBlack
                        : FrameCensorCommand.Stop;
                    // Audited under the same CENSOR_ name as in MirrorVideoCensor's video branch.
                    _audit.Write(followerId, "CENSOR_" + cmd.ToString().ToUpperInvariant(), Source, Principal(leaderId), "{}", 0, 0);
                    EnqueueVideoCensor?.Invoke(followerId, cmd);
                    break;
                }
                // Unmapped kinds are only logged at debug level and leave no audit entry.
                default:
                    _log.Debug("lock: audio {Kind} from leader ch{Leader} has no video equivalent — skipped for follower ch{Follower}",
                              kind, leaderId, followerId);
                    break;
            }
        }
    }

    /// <summary>
    /// Only a Video follower gets the video command; every other kind gets the audio one.
    /// </summary>
    private void Dispatch(int leaderId, int followerId, ChannelKind followerKind,
                          CommandKind video, AudioCommandKind audio)
    {
        if (followerKind == ChannelKind.Video)
            EnqueueVideo?.Invoke(followerId, video, Source, Principal(leaderId));
        else
            SendAudio?.Invoke(followerId, audio, Source, Principal(leaderId));
    }

    /// <summary>
    /// For example, leader 7 becomes "ch7".
    /// </summary>
    private static string Principal(int leaderId) => $"ch{leaderId}";
}
