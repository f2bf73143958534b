using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace Airlock.Tests;

/// <summary>
/// The program in-process over a data folder of its own (a fresh temp folder unless one is given; a
/// subclass may seed it in its constructor), with SAP discovery on 127.0.0.1. Program is internal, so
/// the tests' factories derive from this internal class.
/// </summary>
internal class TestApp(string? dir = null) : WebApplicationFactory<Program>
{
    protected readonly string Dir = dir ?? Directory.CreateTempSubdirectory("airlock-").FullName;

    protected override void ConfigureWebHost(Microsoft.AspNetCore.Hosting.IWebHostBuilder builder) =>
        builder.UseSetting("DataDir", Dir).UseSetting("Aes67:SapGroup", "127.0.0.1");

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>
    /// The program's own <c>app.Run()</c> also stops the host when the factory stops it, and disposes
    /// the services as it returns; the factory's second stop may then meet them disposed. That race
    /// belongs to the test host alone, so it is not a failure of the test.
    /// </summary>
    public override async ValueTask DisposeAsync()
    {
        try { await base.DisposeAsync(); }
        catch (AggregateException e) when (e.InnerExceptions.All(x => x is ObjectDisposedException)) { }
    }

    /// <summary>A client signed in as the bootstrap admin.</summary>
    public async Task<HttpClient> AdminAsync()
    {
        var http = CreateClient();
        var login = await http.PostAsJsonAsync("/api/auth/login", new { username = "admin", password = "airlock-change-me" });
        login.EnsureSuccessStatusCode();
        var token = (await login.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("token").GetString();
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return http;
    }

    /// <summary>The body of a response that must have succeeded.</summary>
    public static async Task<JsonElement> JsonOf(HttpResponseMessage r)
    {
        var text = await r.Content.ReadAsStringAsync();
        Assert.True(r.IsSuccessStatusCode, $"{(int)r.StatusCode}: {text}");
        return JsonDocument.Parse(text).RootElement.Clone();
    }

    /// <summary>An audio channel's delay status, from the program's list of audio channels.</summary>
    public static async Task<JsonElement> AudioStatus(HttpClient http, int n) =>
        (await JsonOf(await http.GetAsync("/api/audio-channels"))).EnumerateArray()
            .First(c => c.GetProperty("channelId").GetInt32() == n).GetProperty("status");

    /// <summary>Polls until <paramref name="done"/> holds (20 s at most by default).</summary>
    public static async Task Until(Func<Task<bool>> done, string what, int timeoutMs = 20000)
    {
        var sw = Stopwatch.StartNew();
        while (!await done())
        {
            Assert.True(sw.ElapsedMilliseconds < timeoutMs, $"timed out waiting for {what}");
            await Task.Delay(50);
        }
    }

    /// <summary>A port on 127.0.0.1 that was free a moment ago.</summary>
    public static int FreePort(SocketType type = SocketType.Stream)
    {
        using var s = new Socket(AddressFamily.InterNetwork, type, type == SocketType.Stream ? ProtocolType.Tcp : ProtocolType.Udp);
        s.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)s.LocalEndPoint!).Port;
    }
}
