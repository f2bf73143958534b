using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Airlock.Control;
using Airlock.Engine;
using Airlock.Scripting;
using Microsoft.Extensions.DependencyInjection;

namespace Airlock.Tests.Control;

/// <summary>
/// Channel policy scripts through the program's HTTP API: stored, validated, versioned and
/// activated over REST, then run on the program's own script host against a sim channel.
/// </summary>
public sealed class ScriptTests : IDisposable
{
    public const int Channel = 1;

    private sealed class App : TestApp
    {
        public App()
        {
            // One enabled video channel with no NDI source: the program runs it on its sim loop.
            using var db = new Db(Path.Combine(Dir, "airlock.db"));
            db.Channels.Upsert(new ChannelDoc { Id = Channel, Name = "Main", Kind = ChannelKind.Video, Enabled = true });
        }
    }

    private readonly App _app = new();

    public void Dispose() => _app.Dispose();

    private static async Task<JsonElement> Json(HttpResponseMessage r) => await r.Content.ReadFromJsonAsync<JsonElement>();

    [Fact]
    public async Task LuaJavaScriptAndCSharpScriptsAreValidatedActivated_AndRunIsRefusedUnlicensed()
    {
        var http = await _app.AdminAsync();
        // The channel each script would dump comes from a script variable set over REST.
        (await http.PutAsJsonAsync("/api/script-vars/target", new { value = Channel.ToString(), type = "number" })).EnsureSuccessStatusCode();

        var scripts = new (string Language, string Bad, string Good)[]
        {
            ("Lua", "function main(", "function main(trigger, channel, name)\n  air:Dump(tonumber(air:GetVar('target')))\nend"),
            ("JavaScript", "function main( {", "function main(trigger, channel, name) { air.Dump(Number(air.GetVar('target'))); }"),
            ("CSharp", "Dump(1", "Dump(int.Parse(GetVar(\"target\")));"),
        };

        foreach (var (language, bad, good) in scripts)
        {
            var check = await Json(await http.PostAsJsonAsync("/api/scripts/validate", new { language, source = bad }));
            Assert.False(check.GetProperty("ok").GetBoolean());
            Assert.NotEqual(0, check.GetProperty("diagnostics").GetArrayLength());

            var name = "dump-" + language;
            var created = await http.PostAsJsonAsync("/api/scripts", new { name, language, source = good, enabled = true });
            Assert.Equal(HttpStatusCode.OK, created.StatusCode);
            int id = (await Json(created)).GetProperty("id").GetInt32();
            Assert.Equal(HttpStatusCode.OK, (await http.PostAsync($"/api/scripts/{id}/activate/1", null)).StatusCode);

            // Without a SCRIPTING licence the program refuses an operator run.
            Assert.Equal(HttpStatusCode.Conflict, (await http.PostAsync($"/api/scripts/{id}/run", null)).StatusCode);
        }
    }

    [Fact]
    public async Task SavingVersionsRollsBackAndRejectsBadInput()
    {
        var http = await _app.AdminAsync();
        var created = await Json(await http.PostAsJsonAsync("/api/scripts",
            new { name = "versions", language = "Lua", source = "function main() end -- v1", enabled = false }));
        int id = created.GetProperty("id").GetInt32();
        (await http.PutAsJsonAsync($"/api/scripts/{id}",
            new { name = "versions", language = "Lua", source = "function main() end -- v2" })).EnsureSuccessStatusCode();

        // Rolling back restores v1's source; the next save is numbered after the highest row (v3).
        var back = await Json(await http.PostAsync($"/api/scripts/{id}/activate/1", null));
        Assert.Equal((1, "function main() end -- v1"), (back.GetProperty("version").GetInt32(), back.GetProperty("source").GetString()));
        var next = await Json(await http.PutAsJsonAsync($"/api/scripts/{id}",
            new { name = "versions", language = "Lua", source = "function main() end -- v3" }));
        Assert.Equal(3, next.GetProperty("version").GetInt32());
        Assert.Equal(3, (await Json(await http.GetAsync($"/api/scripts/{id}/versions"))).GetArrayLength());

        // Refusals: an unknown version, a syntax error, a trigger of the wrong shape, and a
        // script bound to its own completion.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsync($"/api/scripts/{id}/activate/9", null)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PutAsJsonAsync($"/api/scripts/{id}",
            new { name = "versions", language = "Lua", source = "function main(" })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PutAsJsonAsync($"/api/scripts/{id}",
            new { name = "versions", language = "Lua", source = "function main() end", trigger = new { kind = "gpi", edge = "sideways" } })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PutAsJsonAsync($"/api/scripts/{id}",
            new { name = "versions", language = "Lua", source = "function main() end", trigger = new { kind = "scriptCompleted", scriptId = id } })).StatusCode);
        Assert.Equal(3, (await Json(await http.GetAsync($"/api/scripts/{id}"))).GetProperty("version").GetInt32());
    }

    [Fact]
    public void ScheduleWithDayOfMonthAndDayOfWeek_FiresOnEither()
    {
        // Standard cron: with both day fields restricted, a day matching either one fires.
        var cron = CronSchedule.TryParse("0 9 1 * 1")!;
        Assert.True(cron.Matches(new DateTime(2025, 6, 2, 9, 0, 0)));    // Monday the 2nd
        Assert.True(cron.Matches(new DateTime(2025, 7, 1, 9, 0, 0)));    // Tuesday the 1st
        Assert.False(cron.Matches(new DateTime(2025, 6, 3, 9, 0, 0)));   // Tuesday the 3rd
        Assert.False(cron.Matches(new DateTime(2025, 6, 2, 10, 0, 0)));  // Monday, wrong hour
    }
}
