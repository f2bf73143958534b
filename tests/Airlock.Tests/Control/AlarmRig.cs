using System.Net;
using System.Net.Sockets;
using System.Text;
using Airlock.Control;
using Airlock.Engine;

namespace Airlock.Tests.Control;

/// <summary>
/// The program over a throw-away data folder, shared by the alarm, SNMP and settings tests (one
/// collection, so they run one after another); it runs until the test process ends.
/// </summary>
internal sealed class AlarmApp : TestApp
{
    public static readonly Lazy<AlarmApp> Shared = new(() => new AlarmApp());

    /// <summary>
    /// An enabled audio channel whose delay core is set to a device backend this host's core does not
    /// serve: the core refuses its settings and stays down, so ALARM_AUDIO_DOWN is raised and stays.
    /// </summary>
    public void DownAudioChannel(int id, string name)
    {
        Get<Db>().Channels.Upsert(new ChannelDoc
        {
            Id = id, Name = name, Kind = ChannelKind.Audio, Enabled = true,
            Audio = new AudioDelaySettings { DeviceBackend = "asio" },
        });
        Get<AudioDelayService>().Enable(id);
    }
}

/// <summary>An HTTP listener on 127.0.0.1 that answers each request 200 and hands back its body.</summary>
internal sealed class WebhookSink : IDisposable
{
    private readonly HttpListener _listener = new();
    public readonly string Url = $"http://127.0.0.1:{TestApp.FreePort()}/hook/";
    public readonly System.Threading.Channels.Channel<string> Bodies = System.Threading.Channels.Channel.CreateUnbounded<string>();

    public WebhookSink()
    {
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = ServeAsync();
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            var ctx = await _listener.GetContextAsync();
            using (var reader = new StreamReader(ctx.Request.InputStream)) Bodies.Writer.TryWrite(await reader.ReadToEndAsync());
            ctx.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}

/// <summary>A one-connection SMTP listener on 127.0.0.1 that hands back the DATA it receives.</summary>
internal sealed class SmtpSink : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
    public readonly Task<string> Message;

    public SmtpSink()
    {
        _listener.Start();
        Message = ReceiveAsync();
    }

    private async Task<string> ReceiveAsync()
    {
        using var client = await _listener.AcceptTcpClientAsync();
        using var stream = client.GetStream();
        using var reader = new StreamReader(stream, Encoding.ASCII);
        using var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
        await writer.WriteLineAsync("220 localhost ready");
        var data = new StringBuilder();
        while (await reader.ReadLineAsync() is { } line)
        {
            var verb = line.Split(' ')[0].ToUpperInvariant();
            if (verb is "EHLO" or "HELO") await writer.WriteLineAsync("250 localhost");
            else if (verb == "DATA")
            {
                await writer.WriteLineAsync("354 go ahead");
                while (await reader.ReadLineAsync() is { } body && body != ".") data.AppendLine(body);
                await writer.WriteLineAsync("250 queued");
            }
            else if (verb == "QUIT") { await writer.WriteLineAsync("221 bye"); break; }
            else await writer.WriteLineAsync("250 OK");
        }
        return data.ToString();
    }

    public void Dispose() => _listener.Stop();
}
