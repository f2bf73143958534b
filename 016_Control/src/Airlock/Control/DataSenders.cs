using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using Serilog.Events;

namespace Airlock.Control
{
    /// <summary>
    /// A Data Sender's outgoing TCP connection: a supervisor task that connects to the
    /// configured target, reconnects with exponential backoff when it drops, and sends
    /// messages written to it while connected. <see cref="Send"/> returns false instead
    /// of throwing when there is no connection.
    /// </summary>
    public sealed class TcpDataSender : IDataSender, IAsyncDisposable
    {
        /// <summary>
        /// The first retry after a drop waits 1 s (attempt 1), then doubles each failure: 2 s, 4 s,
        /// … until capped.
        /// </summary>
        private static readonly TimeSpan ReconnectInitialDelay = TimeSpan.FromSeconds(1);
        /// <summary>
        /// Cap on the pre-jitter delay, so a long outage settles at 48–72 s between attempts.
        /// </summary>
        private static readonly TimeSpan ReconnectMaxDelay = TimeSpan.FromSeconds(60);

        private DataSendDoc Doc;
        private ILogger _log;
        private readonly CancellationTokenSource _cts;
        private readonly object _sendLock;
        private volatile NetworkStream _stream;
        private volatile string _state;
        private Task _supervisor;

        public TcpDataSender(DataSendDoc doc, ILogger log)
        {
            Doc = doc;
            _log = log;
            _cts = new CancellationTokenSource();
            _sendLock = new object();
            _state = "Disconnected";
        }

        public string State => _state;

        public void Start()
        {
            _supervisor = Task.Run(() => RunAsync(_cts.Token));
        }

        public bool Send(string text)
        {
            // Read the volatile field once so the null check and the write use the same stream
            // even if the session clears it meanwhile.
            var stream = _stream;
            if (stream == null) return false;
            var payload = System.Text.Encoding.UTF8.GetBytes(Doc.AppendNewline ? text + "\n" : text);
            try
            {
                // The lock keeps concurrent senders from interleaving bytes of two messages on the
                // wire.
                lock (_sendLock) stream.Write(payload);
                return true;
            }
            catch
            {
                // Dropped concurrently — the supervisor is already reconnecting.
                return false;
            }
        }

        public async ValueTask DisposeAsync()
        {
            _cts.Cancel();
            if (_supervisor != null)
            {
                try { await _supervisor.ConfigureAwait(false); } catch { /* exit normally on cancellation */ }
            }
            _cts.Dispose();
        }

        private async Task RunAsync(CancellationToken ct)
        {
            var attempt = 0;
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    _state = "Connecting";
                    var connected = await RunSessionAsync(ct).ConfigureAwait(false);
                    // Only a session that reached Connected resets the count; repeated connect
                    // failures keep growing the delay.
                    if (connected) attempt = 0; // a session that reached Connected resets the backoff
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    // Cancellation from disposal ends the loop; an OperationCanceledException from
                    // any other source falls through to the generic handler and retries.
                    break;
                }
                catch (Exception ex)
                {
                    _log.Debug("data send to {Host}:{Port} failed — {Error}", Doc.Host, Doc.Port, ex.Message);
                }

                _state = "Disconnected";
                // Incremented after a successful session too, so a dropped connection waits
                // Backoff(1), about 1 s, before reconnecting.
                attempt++;
                try { await Task.Delay(Backoff(attempt), ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { break; }
            }
            _state = "Disconnected";
        }

        /// <summary>One connect → send → idle-until-drop session. Returns whether it reached Connected.</summary>
        private async Task<bool> RunSessionAsync(CancellationToken ct)
        {
            using var session = CancellationTokenSource.CreateLinkedTokenSource(ct);
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(Doc.Host, Doc.Port, session.Token).ConfigureAwait(false);
            var stream = tcp.GetStream();
            // Published only after ConnectAsync completes, so Send never sees a half-open client.
            _stream = stream;
            _state = "Connected";
            try
            {
                // Sent on every (re)connect.
                if (!string.IsNullOrEmpty(Doc.InitMessage)) Send(Doc.InitMessage);

                // Nothing is ever expected from the receiver — this read only detects the
                // far end closing the connection.
                var buffer = new byte[1024];
                // ReadAsync returns 0 only when the peer closes; a reset throws instead and is
                // logged by the supervisor as a failure.
                while (await stream.ReadAsync(buffer, session.Token).ConfigureAwait(false) != 0)
                {
                }
                return true;
            }
            finally
            {
                // Cleared before the TcpClient is disposed so Send stops using the stream; a Send
                // racing this still fails into its catch and returns false.
                _stream = null;
                session.Cancel();
            }
        }

        /// <summary>Exponential backoff between 1 s and 60 s with up to ±20 % jitter.</summary>
        private static TimeSpan Backoff(int attempt)
        {
            // Example: attempt 3 gives 1000 × 2² = 4000 ms; attempt 7 gives 64000 ms, which the
            // next line cuts to 60000.
            var millis = ReconnectInitialDelay.TotalMilliseconds * Math.Pow(2, attempt - 1);
            var capped = Math.Min(millis, ReconnectMaxDelay.TotalMilliseconds);
            // Multiplier in [0.8, 1.2), spreading reconnects of many senders so they don't hit the
            // target at once.
            var jitter = 0.8 + Random.Shared.NextDouble() * 0.4;
            return TimeSpan.FromMilliseconds(capped * jitter);
        }
    }

    /// <summary>
    /// Sends each message as a single UDP datagram to a fixed target. There is no
    /// connection, so no reconnect loop — <see cref="State"/> reports
    /// <c>Ready</c>/<c>Disconnected</c> based on whether the target resolved, not on
    /// reachability (UDP has no session to lose).
    /// </summary>
    public sealed class UdpDataSender : IDataSender, IAsyncDisposable
    {
        private DataSendDoc Doc;
        private ILogger _log;
        private UdpClient _udp;
        private IPEndPoint _target;
        private volatile string _state;

        public UdpDataSender(DataSendDoc doc, ILogger log)
        {
            Doc = doc;
            _log = log;
            _state = "Disconnected";
        }

        public string State => _state;

        public void Start()
        {
            try
            {
                var addrs = Dns.GetHostAddresses(Doc.Host);
                // Only the first resolved address is used; the socket's address family is taken
                // from it so IPv4 and IPv6 targets both work.
                _target = new IPEndPoint(addrs[0], Doc.Port);
                _udp = new UdpClient(_target.AddressFamily);
                _state = "Ready";
            }
            catch (Exception ex)
            {
                _log.Warning("udp send target {Host}:{Port} unresolvable — {Error}", Doc.Host, Doc.Port, ex.Message);
                _state = "Disconnected";
            }
        }

        public bool Send(string text)
        {
            // Null when Start failed to resolve or was never called; Send then reports false
            // rather than throwing.
            if (_udp == null || _target == null) return false;
            var payload = System.Text.Encoding.UTF8.GetBytes(Doc.AppendNewline ? text + "\n" : text);
            // Success only means the datagram was handed to the socket, not that it arrived.
            try { _udp.Send(payload, payload.Length, _target); return true; }
            catch { return false; }
        }

        public ValueTask DisposeAsync()
        {
            _udp?.Dispose();
            return ValueTask.CompletedTask;
        }
    }
}
