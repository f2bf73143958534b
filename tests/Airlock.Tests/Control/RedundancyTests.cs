using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Airlock.Tests.Control;

/// <summary>A primary and a backup, two instances of the program on 127.0.0.1.</summary>
public sealed class RedundancyTests
{
    [Fact]
    public async Task Backup_SyncsFromPrimary_ReceivesItsChanges_AndLocksItsOwnControls()
    {
        using var primary = new LicensedAreaApp(listen: true);
        var p = await primary.AdminAsync();
        var key = (await LicensedAreaApp.JsonOf(await p.PostAsync("/api/redundancy/regenerate-key", null)))
            .GetProperty("key").GetString();
        await LicensedAreaApp.JsonOf(await p.PutAsJsonAsync("/api/redundancy", new { role = "primary" }));

        using var backup = new LicensedAreaApp();
        var b = await backup.AdminAsync();
        // A backup without the master's key is refused before anything is saved.
        Assert.Equal(HttpStatusCode.BadRequest, (await b.PutAsJsonAsync("/api/redundancy",
            new { role = "backup", masterHost = "127.0.0.1", masterPort = primary.Port })).StatusCode);
        await LicensedAreaApp.JsonOf(await b.PutAsJsonAsync("/api/redundancy",
            new { role = "backup", masterHost = "127.0.0.1", masterPort = primary.Port, key }));
        await LicensedAreaApp.Until(async () => State(await b.GetFromJsonAsync<JsonElement>("/api/redundancy")) == "BackupSynced",
            "the backup to sync");
        Assert.Single(await p.GetFromJsonAsync<JsonElement[]>("/api/redundancy/children") ?? []);

        // A change made on the primary reaches the backup.
        await LicensedAreaApp.JsonOf(await p.PostAsJsonAsync("/api/panel/tokens", new { label = "studio desk" }));
        await LicensedAreaApp.Until(async () => (await b.GetFromJsonAsync<JsonElement[]>("/api/panel/tokens") ?? [])
            .Any(t => t.GetProperty("label").GetString() == "studio desk"), "the change to reach the backup");

        // So do a new channel and a new alert group, and a deleted group leaves the backup too.
        int channel = (await LicensedAreaApp.JsonOf(await p.PostAsJsonAsync("/api/channels", new { name = "synced" })))
            .GetProperty("channels").GetInt32();
        var group = (await LicensedAreaApp.JsonOf(await p.PostAsJsonAsync("/api/alert-groups", new { name = "synced ops" })))
            .GetProperty("id").GetString();
        async Task<bool> BackupHasGroup() => (await b.GetFromJsonAsync<JsonElement[]>("/api/alert-groups") ?? [])
            .Any(g => g.GetProperty("id").GetString() == group);
        await LicensedAreaApp.Until(async () => await BackupHasGroup() && (await b.GetFromJsonAsync<JsonElement[]>("/api/channels") ?? [])
            .Any(c => c.GetProperty("id").GetInt32() == channel), "the channel and the group to reach the backup");
        Assert.Equal(HttpStatusCode.NoContent, (await p.DeleteAsync($"/api/alert-groups/{group}")).StatusCode);
        await LicensedAreaApp.Until(async () => !await BackupHasGroup(), "the deleted group to leave the backup");

        // The synced backup's own controls are locked.
        var refused = await b.PostAsJsonAsync("/api/panel/tokens", new { label = "local" });
        Assert.Equal(HttpStatusCode.Locked, refused.StatusCode);
        Assert.Equal("ERR_LOCKED", (await refused.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("error").GetString());

        // The primary made the backup of a primary that is not there: its next settings save closes
        // the session it still serves.
        await LicensedAreaApp.JsonOf(await p.PutAsJsonAsync("/api/redundancy",
            new { role = "backup", masterHost = "127.0.0.1", masterPort = LicensedAreaApp.FreePort(), key }));
        await LicensedAreaApp.Until(async () => State(await p.GetFromJsonAsync<JsonElement>("/api/redundancy")) == "BackupDisconnected",
            "the former primary to miss its own primary");
        await LicensedAreaApp.JsonOf(await p.PutAsJsonAsync("/api/settings", new { maxDelayCapSeconds = 45 }));
        await LicensedAreaApp.Until(async () => (await p.GetFromJsonAsync<JsonElement[]>("/api/redundancy/children") ?? []).Length == 0,
            "the served session to close");
    }

    private static string? State(JsonElement r) => r.GetProperty("redundancy").GetProperty("state").GetString();
}
