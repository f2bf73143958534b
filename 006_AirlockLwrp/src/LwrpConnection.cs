using System.Net.Sockets;
using System.Text;

namespace Airlock.Lwrp;

/// <summary>
/// One device session over TCP, redialled until disposed. On connect it logs in and asks for
/// <c>VER</c>; the reply fills <see cref="Capabilities"/>, the state turns Connected and
/// <see cref="SessionReady"/> fires. After that every line is parsed (<see cref="LwrpLine.Parse"/>)
/// and raised through <see cref="LineReceived"/>; GPIO lines also through
/// <see cref="IndicationReceived"/>, and the lines between "Begin" and "End" once more as one
/// <see cref="BlockReceived"/>.
/// </summary>
public sealed class LwrpConnection : IAsyncDisposable
{
    /// <summary>Wait between a lost or refused session and the next dial.</summary>
    public const int ReconnectDelayMs = 2000;

    private readonly LwrpConnectionOptions _options;
    private readonly CancellationTokenSource _cts = new();
    private readonly object _sendLock = new();
    private NetworkStream? _stream;
    private Task? _loop;

    public LwrpConnection(LwrpConnectionOptions options)
    {
        _options = options;
    }

    public LwrpConnectionState State { get; private set; } = LwrpConnectionState.Disconnected;

    /// <summary>What the device declared in its last <c>VER</c> reply; null before the first one.</summary>
    public LwrpCapabilities? Capabilities { get; private set; }

    /// <summary>The handshake completed; the connection accepts <see cref="TrySend"/>.</summary>
    public event Action<LwrpConnection>? SessionReady;

    /// <summary>The lines between a "Begin" and its "End".</summary>
    public event Action<IReadOnlyList<LwrpLine>>? BlockReceived;

    public event Action<LwrpLine>? LineReceived;

    public event Action<GpioLine>? IndicationReceived;

    public event Action<LwrpConnectionState>? StateChanged;

    public void Start() => _loop ??= Task.Run(() => RunAsync(_cts.Token));

    /// <summary>Sends one command line; false while the session is not Connected or the write fails.</summary>
    public bool TrySend(string command)
    {
        lock (_sendLock)
        {
            if (State != LwrpConnectionState.Connected || _stream is null) return false;
            return Write(_stream, command);
        }
    }

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        lock (_sendLock) _stream?.Dispose();
        if (_loop is not null)
        {
            try { await _loop; } catch (OperationCanceledException) { }
        }
        _cts.Dispose();
    }

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            SetState(LwrpConnectionState.Connecting);
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync(_options.Host, _options.Port, ct);
                var stream = client.GetStream();
                lock (_sendLock) _stream = stream;
                Write(stream, string.IsNullOrEmpty(_options.Password) ? "LOGIN" : "LOGIN " + _options.Password);
                Write(stream, "VER");
                await ReadAsync(stream, ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // A refused dial, a dropped socket or a failing subscriber ends this session; the
                // loop dials again after the delay.
            }
            catch (OperationCanceledException) { }
            finally
            {
                lock (_sendLock) _stream = null;
            }
            // A refused login stays visible until the next dial.
            if (State != LwrpConnectionState.AuthFailed) SetState(LwrpConnectionState.Disconnected);
            try { await Task.Delay(ReconnectDelayMs, ct); }
            catch (OperationCanceledException) { return; }
        }
    }

    private async Task ReadAsync(NetworkStream stream, CancellationToken ct)
    {
        using var reader = new StreamReader(stream, Encoding.UTF8, leaveOpen: true);
        List<LwrpLine>? block = null;
        while (await reader.ReadLineAsync(ct) is { } raw)
        {
            var line = LwrpLine.Parse(raw);
            if (State == LwrpConnectionState.Connecting)
            {
                // Until the VER reply, only a login refusal or the reply itself matters.
                if (line is ErrorLine { IsAuthError: true })
                {
                    SetState(LwrpConnectionState.AuthFailed);
                    return;
                }
                if (!raw.StartsWith("VER ", StringComparison.OrdinalIgnoreCase)) continue;
                Capabilities = LwrpCapabilities.Parse(raw);
                SetState(LwrpConnectionState.Connected);
                LineReceived?.Invoke(line);
                SessionReady?.Invoke(this);
                continue;
            }

            LineReceived?.Invoke(line);
            switch (line)
            {
                case BeginLine:
                    block = new List<LwrpLine>();
                    break;
                case EndLine:
                    if (block is not null) BlockReceived?.Invoke(block);
                    block = null;
                    break;
                default:
                    block?.Add(line);
                    if (line is GpioLine gpio) IndicationReceived?.Invoke(gpio);
                    break;
            }
        }
    }

    private static bool Write(NetworkStream stream, string command)
    {
        try
        {
            stream.Write(Encoding.UTF8.GetBytes(command + "\r\n"));
            return true;
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or SocketException)
        {
            return false;
        }
    }

    private void SetState(LwrpConnectionState state)
    {
        if (State == state) return;
        State = state;
        StateChanged?.Invoke(state);
    }
}
