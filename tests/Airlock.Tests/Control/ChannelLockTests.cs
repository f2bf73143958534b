/*
 * Checks ChannelLockService's mirroring from a leader channel to the channels locked to it.
 * Channels are seeded in the database, and the send delegates are replaced with recorders. Reload
 * is called before any lookup or mirror. An audio leader's commands reach a video follower
 * translated to Build or Dump, and reach an audio follower as they are. A video leader's events
 * reach an audio follower as core commands.
 */
using Airlock.Control;
using Airlock.Engine;
using Serilog;

namespace Airlock.Tests.Control;

/// <summary>Channel LOCK: a leader's switches reach its followers as each follower's own command.</summary>
public sealed class ChannelLockTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("airlock-lock-").FullName;
    private readonly Db _db;

    public ChannelLockTests() => _db = new Db(Path.Combine(_dir, "airlock.db"));

    public void Dispose()
    {
        _db.Dispose();
        // Any exception on delete is ignored.
        try { Directory.Delete(_dir, true); } catch { }
    }

    [Fact]
    public void LeaderAudioCommands_ReachVideoFollowersAsEngineCommands_AndAudioFollowersUnchanged()
    {
        _db.Channels.Upsert(new ChannelDoc { Id = 1, Name = "leader", Kind = ChannelKind.Audio });
        _db.Channels.Upsert(new ChannelDoc { Id = 2, Name = "video", Kind = ChannelKind.Video, LockToChannelId = 1 });
        _db.Channels.Upsert(new ChannelDoc { Id = 3, Name = "audio", Kind = ChannelKind.Audio, LockToChannelId = 1 });
        // Channel 4 is locked to itself.
        _db.Channels.Upsert(new ChannelDoc { Id = 4, Name = "self", Kind = ChannelKind.Video, LockToChannelId = 4 });
        var locks = new ChannelLockService(_db, new AuditService(_db), new LoggerConfiguration().CreateLogger());
        var video = new List<(int, CommandKind, string, string)>();
        var audio = new List<(int, AudioCommandKind)>();
        // Records each video follower command and reports it accepted, so no engine is needed.
        locks.EnqueueVideo = (n, k, s, p) => { video.Add((n, k, s, p)); return ChannelCommandGate.Outcome.Accepted; };
        locks.SendAudio = (n, k, s, p) => { audio.Add((n, k)); return true; };
        // Reads the seeded lock relations from the database; the lookups below depend on it.
        locks.Reload();

        // Channel 2 follows channel 1.
        Assert.Equal(1, locks.LeaderOf(2));
        Assert.Null(locks.LeaderOf(4));   // a self-lock is ignored
        Assert.True(locks.HasFollowers(1));

        foreach (var k in new[] { AudioCommandKind.Build, AudioCommandKind.Take, AudioCommandKind.Hold, AudioCommandKind.Dump, AudioCommandKind.Silence, AudioCommandKind.Exit })
            locks.MirrorAudioCommand(1, k);

        // Build, Take and Hold build the video follower's delay, Dump and Silence dump it; Exit has
        // no video equivalent and is skipped.
        Assert.Equal(new[]
        {
            (2, CommandKind.Build, "lock", "ch1"), (2, CommandKind.Build, "lock", "ch1"), (2, CommandKind.Build, "lock", "ch1"),
            (2, CommandKind.Dump, "lock", "ch1"), (2, CommandKind.Dump, "lock", "ch1"),
        }, video);
        // The audio follower receives all six commands unchanged and in order.
        Assert.Equal(new[]
        {
            (3, AudioCommandKind.Build), (3, AudioCommandKind.Take), (3, AudioCommandKind.Hold), (3, AudioCommandKind.Dump),
            (3, AudioCommandKind.Silence), (3, AudioCommandKind.Exit),
        }, audio);
    }

    [Fact]
    public void LeaderVideoBuildAndDump_ReachAudioFollowersAsCoreCommands()
    {
        _db.Channels.Upsert(new ChannelDoc { Id = 1, Name = "leader", Kind = ChannelKind.Video });
        // A single audio follower locked to the video leader.
        _db.Channels.Upsert(new ChannelDoc { Id = 2, Name = "audio", Kind = ChannelKind.Audio, LockToChannelId = 1 });
        var locks = new ChannelLockService(_db, new AuditService(_db), new LoggerConfiguration().CreateLogger());
        var audio = new List<(int, AudioCommandKind)>();
        locks.SendAudio = (n, k, s, p) => { audio.Add((n, k)); return true; };
        locks.Reload();

        // Building the leader mirrors as Build, and dumping it mirrors as Dump.
        locks.MirrorVideoEvent(1, ChannelEvent.EnteredBuilding);
        locks.MirrorVideoEvent(1, ChannelEvent.Dumped);

        Assert.Equal(new[] { (2, AudioCommandKind.Build), (2, AudioCommandKind.Dump) }, audio);
    }
}
