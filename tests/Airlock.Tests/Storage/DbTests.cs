/*
 * Exercises Db against a real LiteDB file in a per-test temp directory: settings persist across
 * reopen, setters touch only existing rows, scoped deletes, factory reset and its confirmation,
 * migrations of legacy raw documents, and backups.
 */
using Airlock.Control;
using LiteDB;
using Serilog;

namespace Airlock.Tests.Storage;

public sealed class DbTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own directory and database
    /// file, and Dispose removes it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("airlock-db-").FullName;
    private string DbPath => Path.Combine(_dir, "airlock.db");

    public void Dispose()
    {
        // A directory that can't be removed is ignored so cleanup never turns a passing test into
        // a failure.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    [Fact]
    public void SettingsAreOneDocumentKeptAcrossReopen()
    {
        // The bootstrap admin (made once, on a fresh database) is tested through the program in Auth/AuthTests.
        using (var db = new Db(DbPath))
        {
            db.SetLockoutMessage("standby");
            db.MarkSetupComplete();
        }
        // Reopening from the same path shows both values were written to the file, not just held
        // in memory.
        using (var db = new Db(DbPath))
        {
            var s = db.GetSettings();
            Assert.Equal("standby", s.LockoutMessage);
            Assert.True(s.SetupCompleted);
            // One document shows the two setters updated the same settings row instead of adding
            // one each.
            Assert.Equal(1, db.Settings.Count());
        }
    }

    [Fact]
    public void ChannelSettersChangeOnlyTheStoredChannel()
    {
        using var db = new Db(DbPath);
        db.Channels.Insert(new ChannelDoc { Id = 3, Name = "three", Kind = ChannelKind.Audio });
        db.SetChannelName(3, "renamed", 1);
        db.SetChannelEnabled(3, true, 1);
        // Channel 9 does not exist; the setter must not create it, as the last assertion checks.
        db.SetChannelName(9, "ghost", 1);
        var doc = db.Channels.FindById(3);
        Assert.Equal("renamed", doc.Name);
        Assert.True(doc.Enabled);
        Assert.Equal(ChannelKind.Audio, doc.Kind);
        Assert.Null(db.Channels.FindById(9));
    }

    [Fact]
    public void SchedulesAndGroupsGetIdsAndDeleteOnlyTheirOwn()
    {
        using var db = new Db(DbPath);
        var row = db.SaveVideoFillScheduleDraft(2, new VideoFillScheduleDoc { FillId = "f1", StartMinute = 60, EndMinute = 120 });
        Assert.Equal(2, row.ChannelId);
        Assert.Equal(8, row.Id.Length);
        // Deletes are scoped to the channel: channel 5 cannot remove a row saved under channel 2.
        Assert.False(db.DeleteVideoFillScheduleDraft(5, row.Id).IsSuccess);
        Assert.True(db.DeleteVideoFillScheduleDraft(2, row.Id).IsSuccess);
        Assert.Equal(0, db.VideoFillSchedules.Count());

        var group = db.SaveAlertGroup(new AlertGroupDoc { Name = "ops" });
        Assert.Equal(group.Id, Assert.Single(db.GetAlertGroups()).Id);
        Assert.True(db.DeleteAlertGroup(group.Id).IsSuccess);
        // A second delete of the same id fails, since the group is already gone.
        Assert.False(db.DeleteAlertGroup(group.Id).IsSuccess);
    }

    [Fact]
    public void FactoryResetClearsTheNamedCategoriesAndKeepsAnAdmin()
    {
        using var db = new Db(DbPath);
        db.Channels.Insert(new ChannelDoc { Id = 1, Name = "one" });
        db.Fills.Insert(new FillDoc { Id = "abc", Name = "fill" });
        db.Redundancy.Upsert(new RedundancyDoc { Role = "backup" });

        // The category-list overload clears only the named category and leaves channels in place.
        db.FactoryReset(new[] { "fills" });
        Assert.Equal(0, db.Fills.Count());
        Assert.Equal(1, db.Channels.Count());

        // The string overload acts only on the exact word RESET; anything else is refused and
        // clears nothing.
        Assert.False(db.FactoryReset("yes").Success);
        Assert.True(db.FactoryReset("RESET").Success);
        Assert.Equal(0, db.Channels.Count());
        // Redundancy settings survive a full reset, and a single admin user is left to log in
        // with.
        Assert.Equal("backup", db.Redundancy.FindById(1).Role);
        Assert.Equal("admin", Assert.Single(db.Users.FindAll()).Username);
    }

    [Fact]
    public void BackupIsAReadableCopyAndMigrationsFillLegacyRows()
    {
        var log = new LoggerConfiguration().CreateLogger();
        using (var db = new Db(DbPath))
        {
            // Raw BsonDocuments bypass the typed collections to write a channel with no Kind and a
            // row in the old collection name.
            db.Database.GetCollection("channels").Insert(new BsonDocument { ["_id"] = 4, ["Name"] = "legacy" });
            db.Database.GetCollection("audio_io_devices").Insert(new BsonDocument { ["_id"] = "io1", ["Name"] = "card" });
            db.MigrateAudioChannelKind(log);
            db.MigrateAudioIoObjects(log);
            // A legacy channel with no Kind comes out of the migration as Video.
            Assert.Equal(ChannelKind.Video, db.Channels.FindById(4).Kind);
            Assert.Equal("card", db.AudioIo.FindById("io1").Name);
            // The migration moves rows into AudioIo and drops the old collection.
            Assert.False(db.Database.CollectionExists("audio_io_devices"));

            string copy = Path.Combine(_dir, "copy.db");
            db.WriteBackupTo(copy);
            // Opening the copy with a plain LiteDatabase shows it is a standalone, readable file.
            using var backup = new LiteDatabase(copy);
            Assert.Equal("legacy", backup.GetCollection("channels").FindById(4)["Name"].AsString);
        }
    }
}
