using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Airlock.Control
{
    /// <summary>Common runtime for data receivers: stats, event fan-out, and the line-framing
    /// accumulator. Subclasses own their socket lifecycle (accept loop / receive loop).</summary>
    public abstract class DataReceiverBase : IDataReceiver, IAsyncDisposable
    {
        protected readonly DataReceiverDoc Doc;
        protected readonly CancellationTokenSource Cts = new CancellationTokenSource();
        protected Task Loop;
        private volatile string _state = "Disconnected";
        private string _lastError;
        private long _messages;
        private long _bytes;
        private long _lastReceivedTicks;

        protected DataReceiverBase(DataReceiverDoc doc)
        {
            Doc = doc;
        }

        public string State => _state;
        /// <summary>
        /// Interlocked reads keep these 64-bit counters untorn on 32-bit platforms while receive
        /// threads update them.
        /// </summary>
        public long MessagesReceived => Interlocked.Read(ref _messages);
        /// <summary>Zero the message and byte counters.</summary>
        public void ResetStats()
        {
            // Last-received time and last error are deliberately left as they are; only counters
            // are zeroed.
            Interlocked.Exchange(ref _messages, 0);
            Interlocked.Exchange(ref _bytes, 0);
        }
        public long BytesReceived => Interlocked.Read(ref _bytes);
        public DateTime? LastReceivedAtUtc
        {
            get
            {
                var t = Interlocked.Read(ref _lastReceivedTicks);
                // Zero ticks means nothing has been received yet, reported as null.
                return t > 0 ? new DateTime(t, DateTimeKind.Utc) : null;
            }
        }
        public string LastError => _lastError;
        public abstract int BoundPort { get; }
        public abstract IReadOnlyList<DataReceiverClient> Clients { get; }

        public event Action<DataReceivedEvent> DataReceived;
        public event Action<string, bool> ClientChanged;

        public abstract void Start();

        public abstract bool TrySend(string text);

        protected void SetState(string state) => _state = state;

        protected void SetError(string error)
        {
            _lastError = error;
            // Any error also switches the state to Error until a subclass sets another state.
            _state = "Error";
        }

        /// <summary>Deliver a received chunk. In <c>lines</c> framing the chunk is split on
        /// newlines (via <paramref name="lines"/>); otherwise it is reported whole.</summary>
        protected void Deliver(string source, byte[] buffer, int count, LineAssembler lines)
        {
            // Bytes count raw received bytes, including newlines and partial lines not yet
            // delivered as messages.
            Interlocked.Add(ref _bytes, count);
            Interlocked.Exchange(ref _lastReceivedTicks, DateTime.UtcNow.Ticks);
            if (lines == null)
            {
                // Raw framing counts each read as one message, so a peer's single write may be
                // reported as several chunks.
                Interlocked.Increment(ref _messages);
                // Handlers run synchronously on the receive thread; a slow or throwing handler
                // stalls or breaks that receive loop.
                DataReceived?.Invoke(new DataReceivedEvent(Doc.Id, Doc.Name, source,
                    Encoding.UTF8.GetString(buffer, 0, count), count));
                return;
            }
            // A chunk holding only part of a line yields nothing here; the bytes stay buffered in
            // the assembler for the next read.
            foreach (var (text, byteLen) in lines.Append(buffer, count))
            {
                Interlocked.Increment(ref _messages);
                DataReceived?.Invoke(new DataReceivedEvent(Doc.Id, Doc.Name, source, text, byteLen));
            }
        }

        protected void RaiseClientChanged(string endpoint, bool connected)
        {
            ClientChanged?.Invoke(endpoint, connected);
        }

        /// <summary>A framing assembler for this receiver's mode, or null for <c>raw</c>.</summary>
        protected LineAssembler NewAssembler() => Doc.Framing == "lines" ? new LineAssembler() : null;

        /// <summary>Delivers what the peer sends on the stream until it closes.</summary>
        protected async Task ReadAllAsync(string endpoint, Stream stream, CancellationToken ct)
        {
            var lines = NewAssembler();
            var buffer = new byte[4096];
            int n;
            while ((n = await stream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                Deliver(endpoint, buffer, n, lines);
        }

        /// <summary>Sends the keep-alive message on its interval until cancelled; nothing when it is unset.</summary>
        protected async Task KeepAliveLoopAsync(CancellationToken ct)
        {
            if (string.IsNullOrEmpty(Doc.KeepAliveMessage) || Doc.KeepAliveIntervalSec < 1) return;
            try
            {
                while (true)
                {
                    await Task.Delay(TimeSpan.FromSeconds(Doc.KeepAliveIntervalSec), ct).ConfigureAwait(false);
                    TrySend(Doc.KeepAliveMessage);
                }
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>In <c>lines</c> framing each sent message ends with a newline.</summary>
        protected byte[] Line(string text) => Encoding.UTF8.GetBytes(Doc.Framing == "lines" ? text + "\n" : text);

        /// <summary>The configured bind address, or any-address (0.0.0.0) when left blank.</summary>
        protected IPAddress BindAddressOrAny() =>
            string.IsNullOrWhiteSpace(Doc.BindAddress) ? IPAddress.Any : IPAddress.Parse(Doc.BindAddress);

        public async ValueTask DisposeAsync()
        {
            // Cancel first, then close the sockets so blocking accepts or receives return, then
            // await the loop.
            Cts.Cancel();
            CloseCore();
            // Any exception from the loop is swallowed so disposal always completes.
            if (Loop != null) { try { await Loop.ConfigureAwait(false); } catch { /* exit normally on cancellation */ } }
            Cts.Dispose();
        }

        protected abstract void CloseCore();
    }

    /// <summary>Reassembles <c>\n</c>-delimited lines out of arbitrarily chunked TCP reads.
    /// Lines may span reads; a trailing <c>\r</c> is stripped (CRLF peers). A buffer that
    /// reaches the cap without a newline is flushed as one oversized message so a
    /// misbehaving or non-delimited peer can't grow it without bound.</summary>
    public sealed class LineAssembler
    {
        private readonly int _max;
        private readonly List<byte> _buf;

        public LineAssembler(int maxBufferedBytes = 64 * 1024)
        {
            _max = maxBufferedBytes;
            _buf = new List<byte>();
        }

        /// <summary>Feed one chunk; returns the complete lines it produced, as
        /// (text, content byte length without the newline) pairs, in order.</summary>
        public List<(string Text, int Bytes)> Append(byte[] buffer, int count)
        {
            var lines = new List<(string, int)>();
            for (var i = 0; i < count; i++)
            {
                var b = buffer[i];
                if (b == (byte)'\n')
                {
                    var end = _buf.Count;
                    // Only one trailing CR is stripped, so "abc\r\n" yields "abc" with length 3.
                    if (end > 0 && _buf[end - 1] == (byte)'\r') end--;
                    // Empty lines, including a bare CRLF, produce no message.
                    if (end > 0)
                        lines.Add((Encoding.UTF8.GetString(new ReadOnlySpan<byte>(_buf.GetRange(0, end).ToArray())), end));
                    _buf.Clear();
                    continue;
                }
                _buf.Add(b);
                // With the default 64 KiB cap, 70000 bytes without a newline yield one 65536-byte
                // message and keep 4464 buffered.
                if (_buf.Count >= _max)
                {
                    // A flush can split a multi-byte UTF-8 character, leaving replacement
                    // characters at the cut on both sides.
                    lines.Add((Encoding.UTF8.GetString(new ReadOnlySpan<byte>(_buf.ToArray())), _buf.Count));
                    _buf.Clear();
                }
            }
            return lines;
        }
    }
}
