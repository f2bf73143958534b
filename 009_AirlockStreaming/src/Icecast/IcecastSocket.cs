/*
 * Streams encoded audio to an Icecast or SHOUTcast v1 server as a source client and reports its
 * health for monitoring. Connect and the reconnect timer both run ConnectCore off the caller's
 * thread. ConnectCore does the ICY password or HTTP PUT handshake, writes the optional stream
 * header, and only then publishes the client and stream under _sync. SendAudio writes to whatever
 * stream is published, and a failed write closes it and schedules a reconnect. A generation
 * counter is bumped by each connect, disconnect, reconnect and failed send, so a background step
 * that has been overtaken sees the change and drops its work.
 */
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;

namespace Airlock.Streaming.Icecast
{
    /// <summary>
    /// A source connection to an Icecast (HTTP PUT) or SHOUTcast v1 (ICY) server. Connect runs in
    /// the background; audio sent while not connected is dropped. A failed send closes the
    /// connection and a reconnect follows after <see cref="ReconnectDelaySeconds"/>.
    /// </summary>
    public class IcecastSocket : IHasMonitoringStatus
    {
        /// <summary>
        /// Selects the handshake: HTTP sends a PUT with Basic auth to Port, while ICY sends the
        /// bare password to Port + 1.
        /// </summary>
        public enum SHOUT_PROTOCOL
        {
            SHOUT_PROTOCOL_HTTP,
            SHOUT_PROTOCOL_ICY,
        }

        /// <summary>
        /// Only FORMAT_OGG changes behaviour here, because SendMetadata skips the out-of-band
        /// update for it.
        /// </summary>
        public enum SHOUT_FORMAT
        {
            FORMAT_OGG,
            FORMAT_MP3,
        }

        /// <summary>
        /// Wait used after a failed connect or a failed send; Disconnect passes its own delay
        /// instead.
        /// </summary>
        private const int ReconnectDelaySeconds = 5;

        /// <summary>
        /// Guards the connection fields, the generation counter and the counters. Metadata is
        /// guarded by its own lock.
        /// </summary>
        private readonly object _sync = new();
        private TcpClient? _client;
        private NetworkStream? _stream;
        /// <summary>
        /// Whether a connection should exist. An attempt that finishes while this is false closes
        /// its socket, and no retry is scheduled.
        /// </summary>
        private bool _wanted;
        private bool _isPublic;
        /// <summary>
        /// Each background attempt or timer carries the value it started with. It gives up if the
        /// field has moved on, so a superseded attempt never publishes its connection.
        /// </summary>
        private int _generation;
        private long _bytesSent;
        private int _errorCount;
        private int _reconnects;
        private DateTime? _lastSuccessUtc;
        private DateTime? _lastErrorUtc;
        private string? _lastError;
        /// <summary>
        /// Window for the bitrate measurement. It closes at the first successful send at least one
        /// second after it opened.
        /// </summary>
        private DateTime _rateStart = DateTime.UtcNow;
        private long _rateBytes;
        private double _bitrateKbps;

        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string Host { get; set; } = "127.0.0.1";
        public int Port { get; set; } = 8000;
        public string Mount { get; set; } = "/stream";
        public string Username { get; set; } = "source";
        public string Password { get; set; } = "";
        public SHOUT_PROTOCOL Protocol { get; set; } = SHOUT_PROTOCOL.SHOUT_PROTOCOL_HTTP;
        public SHOUT_FORMAT Format { get; set; } = SHOUT_FORMAT.FORMAT_MP3;
        public string ContentType { get; set; } = "audio/mpeg";
        public string? StreamName { get; set; }
        public string? Genre { get; set; }
        public string? Url { get; set; }

        /// <summary>Bytes every new connection sends before any audio (e.g. Ogg Opus headers).</summary>
        public Func<byte[]>? StreamHeader { get; set; }

        /// <summary>Stream metadata (song, title, artist, ...); callers lock it while editing.</summary>
        public Dictionary<string, string> Metadata { get; } = new();

        public bool Connected => _stream != null;

        /// <summary>
        /// Takes effect at the next handshake only, since the public flag travels in the headers
        /// ConnectCore builds.
        /// </summary>
        public void SetPublic(bool isPublic) => _isPublic = isPublic;

        /// <summary>Starts connecting in the background; does nothing while connected.</summary>
        public void Connect()
        {
            int generation;
            lock (_sync)
            {
                // Set even when already connected, so a later failed send still reconnects.
                _wanted = true;
                if (_stream != null) return;
                // A fresh generation makes any pending reconnect timer give up when it fires.
                generation = ++_generation;
            }
            // Runs on the thread pool so the caller never waits for DNS, the TCP connect or the
            // handshake.
            Task.Run(() => ConnectCore(generation));
        }

        /// <summary>
        /// Closes the connection; with <paramref name="reconnect"/> a new connection is made after
        /// <paramref name="delaySeconds"/>.
        /// </summary>
        public void Disconnect(bool reconnect, int delaySeconds)
        {
            int generation;
            lock (_sync)
            {
                // With reconnect false, this also stops an in-flight ConnectCore from publishing
                // and a pending timer from reconnecting, because both check _wanted and the
                // generation.
                _wanted = reconnect;
                generation = ++_generation;
                // A send already writing to the old stream then fails, sees the newer generation,
                // and returns without a second close or reconnect.
                CloseLocked();
            }
            if (reconnect) ScheduleReconnect(generation, delaySeconds);
        }

        /// <summary>
        /// Waits delaySeconds and then reconnects only if the generation taken by the caller is
        /// still current. Example: Disconnect(true, 5) takes generation 7; if Connect runs 2 s
        /// later it takes 8, so the timer sees 7 != 8 and does nothing.
        /// </summary>
        private void ScheduleReconnect(int generation, int delaySeconds)
        {
            Task.Delay(TimeSpan.FromSeconds(delaySeconds)).ContinueWith(_ =>
            {
                lock (_sync)
                {
                    if (!_wanted || generation != _generation || _stream != null) return;
                    generation = ++_generation;
                    _reconnects++;
                }
                // Runs on the timer's thread and outside the lock, because it blocks on the
                // network.
                ConnectCore(generation);
            });
        }

        private void ConnectCore(int generation)
        {
            TcpClient? client = null;
            try
            {
                bool icy = Protocol == SHOUT_PROTOCOL.SHOUT_PROTOCOL_ICY;
                client = new TcpClient { NoDelay = true };
                // SHOUTcast v1 takes sources on the port after the listener port.
                client.Connect(Host, icy ? Port + 1 : Port);
                var stream = client.GetStream();
                // Bounds each handshake read and every later audio write. A write that times out
                // throws in SendAudio and takes its failure path.
                stream.ReadTimeout = 10000;
                stream.WriteTimeout = 10000;
                if (icy)
                {
                    // The ICY handshake is the password line, a reply starting with OK, then the
                    // icy- headers; the extra CRLF ends the header block.
                    Write(stream, Password + "\r\n");
                    string reply = ReadLine(stream);
                    if (!reply.StartsWith("OK", StringComparison.Ordinal)) throw new IOException("ICY server refused the password: " + reply);
                    Write(stream, Headers("icy-") + "\r\n");
                }
                else
                {
                    string auth = Convert.ToBase64String(Encoding.UTF8.GetBytes(Username + ":" + Password));
                    // A missing leading slash is added so the request line stays valid;
                    // SendMetadata normalises the mount the same way.
                    string mount = Mount.StartsWith('/') ? Mount : "/" + Mount;
                    Write(stream,
                        $"PUT {mount} HTTP/1.1\r\nHost: {Host}:{Port}\r\nAuthorization: Basic {auth}\r\n" +
                        $"User-Agent: Airlock\r\nContent-Type: {ContentType}\r\n" + Headers("ice-") +
                        "Expect: 100-continue\r\n\r\n");
                    string status = ReadLine(stream);
                    // Read the rest of the response head.
                    while (ReadLine(stream).Length > 0) { }
                    // Example: "HTTP/1.1 100 Continue" gives parts[1] = "100" and passes.
                    // "HTTP/1.0 401 Unauthorized" gives "401" and throws into the catch below,
                    // which may schedule a retry.
                    var parts = status.Split(' ');
                    if (parts.Length < 2 || (parts[1] != "100" && parts[1] != "200")) throw new IOException("Icecast refused the source: " + status);
                }

                // Written before the stream is published, so on each new connection it comes
                // before any audio from SendAudio.
                var header = StreamHeader?.Invoke();
                if (header is { Length: > 0 }) stream.Write(header, 0, header.Length);

                lock (_sync)
                {
                    // The attempt was superseded during the handshake, by Disconnect or a newer
                    // attempt, so the socket is closed and the current state is left as it is.
                    if (!_wanted || generation != _generation)
                    {
                        client.Dispose();
                        return;
                    }
                    _client = client;
                    _stream = stream;
                    _lastSuccessUtc = DateTime.UtcNow;
                }
                IcecastPackager.Logger?.Invoke($"Icecast:{Name} - connected to {Host}:{Port}{Mount}", null);
                // Every new connection re-sends the current metadata.
                SendMetadata();
            }
            catch (Exception e)
            {
                // Failures in DNS, connect, handshake or header write all land here. A retry
                // follows only while a connection is wanted and this attempt is still the current
                // generation.
                client?.Dispose();
                RecordError("connect failed: " + e.Message, e);
                bool again;
                lock (_sync) again = _wanted && generation == _generation;
                if (again) ScheduleReconnect(generation, ReconnectDelaySeconds);
            }
        }

        /// <summary>
        /// Builds one CRLF-terminated line per header. The prefix + public line comes first, then
        /// name, genre and url when set, and content-type only for ICY. Example: prefix "ice-",
        /// public, StreamName "Jazz" gives "ice-public: 1\r\nice-name: Jazz\r\n".
        /// </summary>
        private string Headers(string prefix)
        {
            var sb = new StringBuilder();
            sb.Append(prefix).Append("public: ").Append(_isPublic ? "1" : "0").Append("\r\n");
            if (!string.IsNullOrEmpty(StreamName)) sb.Append(prefix).Append("name: ").Append(StreamName).Append("\r\n");
            if (!string.IsNullOrEmpty(Genre)) sb.Append(prefix).Append("genre: ").Append(Genre).Append("\r\n");
            if (!string.IsNullOrEmpty(Url)) sb.Append(prefix).Append("url: ").Append(Url).Append("\r\n");
            if (prefix == "icy-") sb.Append("content-type: ").Append(ContentType).Append("\r\n");
            return sb.ToString();
        }

        private static void Write(Stream stream, string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Reads byte by byte up to LF, dropping CR, and turns each byte into the char of the same
        /// value. If the stream ends after some bytes, the partial line is returned; if it ends
        /// before any byte, ReadLine throws.
        /// </summary>
        private static string ReadLine(Stream stream)
        {
            var sb = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) >= 0 && b != '\n')
            {
                if (b != '\r') sb.Append((char)b);
            }
            if (b < 0 && sb.Length == 0) throw new IOException("connection closed by the server");
            return sb.ToString();
        }

        /// <summary>
        /// Sends <paramref name="count"/> encoded bytes. The extra data and the frame duration
        /// (milliseconds) are accepted for the caller's pacing and not sent.
        /// </summary>
        public void SendAudio(byte[] buffer, int count, byte[] extra, uint durationMs)
        {
            // Stream and generation are read together, so a later failure can tell whether this
            // write belonged to the current connection.
            NetworkStream? stream;
            int generation;
            lock (_sync)
            {
                stream = _stream;
                generation = _generation;
            }
            // While not connected the audio is dropped, and no error is recorded.
            if (stream == null) return;
            try
            {
                // Written outside the lock so a slow network write does not block status reads or
                // Disconnect.
                stream.Write(buffer, 0, count);
                lock (_sync)
                {
                    _bytesSent += count;
                    _rateBytes += count;
                    _lastSuccessUtc = DateTime.UtcNow;
                    var elapsed = (_lastSuccessUtc.Value - _rateStart).TotalSeconds;
                    if (elapsed >= 1.0)
                    {
                        // Example: 20 000 bytes over 1.25 s gives 20000 * 8 / 1000 / 1.25 = 128
                        // kbps, and the window restarts at this send.
                        _bitrateKbps = _rateBytes * 8 / 1000.0 / elapsed;
                        _rateBytes = 0;
                        _rateStart = _lastSuccessUtc.Value;
                    }
                }
            }
            catch (Exception e)
            {
                RecordError("send failed: " + e.Message, e);
                bool again;
                lock (_sync)
                {
                    // Another path already closed or replaced this connection, so this failure
                    // must not close the newer one or schedule a second reconnect.
                    if (generation != _generation) return;
                    CloseLocked();
                    generation = ++_generation;
                    again = _wanted;
                }
                if (again) ScheduleReconnect(generation, ReconnectDelaySeconds);
            }
        }

        /// <summary>
        /// Pushes the metadata to the server's admin interface (updinfo). Ogg streams carry their
        /// metadata in-band, so nothing is sent for them.
        /// </summary>
        public void SendMetadata()
        {
            // Metadata set while disconnected is sent when ConnectCore next succeeds.
            if (Format == SHOUT_FORMAT.FORMAT_OGG || !Connected) return;
            string query;
            lock (Metadata)
            {
                if (Metadata.Count == 0) return;
                // Keys are lower-cased and both sides are percent-escaped. Example: { Song: "A &
                // B" } becomes song=A%20%26%20B.
                query = string.Join("&", Metadata.Select(kv => Uri.EscapeDataString(kv.Key.ToLowerInvariant()) + "=" + Uri.EscapeDataString(kv.Value)));
            }
            string mount = Mount.StartsWith('/') ? Mount : "/" + Mount;
            // ICY puts the password in the admin.cgi query. The Icecast form names the mount in
            // the query, and the Basic header below is added for both.
            var uri = Protocol == SHOUT_PROTOCOL.SHOUT_PROTOCOL_ICY
                ? $"http://{Host}:{Port}/admin.cgi?pass={Uri.EscapeDataString(Password)}&mode=updinfo&{query}"
                : $"http://{Host}:{Port}/admin/metadata?mount={Uri.EscapeDataString(mount)}&mode=updinfo&{query}";
            Task.Run(async () =>
            {
                try
                {
                    using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                    using var request = new HttpRequestMessage(HttpMethod.Get, uri);
                    request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                        Convert.ToBase64String(Encoding.UTF8.GetBytes(Username + ":" + Password)));
                    using var response = await http.SendAsync(request);
                    // A failed update is only recorded; the audio connection is left open.
                    if (!response.IsSuccessStatusCode) RecordError("metadata update failed: " + (int)response.StatusCode, null);
                }
                catch (Exception e)
                {
                    RecordError("metadata update failed: " + e.Message, e);
                }
            });
        }

        /// <summary>
        /// The caller must hold _sync. _stream is cleared first, so status reads report
        /// disconnected, and disposing the client closes the socket under any write in progress.
        /// </summary>
        private void CloseLocked()
        {
            _stream = null;
            _client?.Dispose();
            _client = null;
        }

        /// <summary>
        /// The logger is called outside the lock, so slow logging never holds up senders.
        /// </summary>
        private void RecordError(string message, Exception? e)
        {
            lock (_sync)
            {
                _errorCount++;
                _lastErrorUtc = DateTime.UtcNow;
                _lastError = message;
            }
            IcecastPackager.Logger?.Invoke($"Icecast:{Name} - {message}", e);
        }

        /// <summary>
        /// "connecting" also covers the wait before a scheduled reconnect. The bitrate reads 0
        /// while disconnected, although the last measured value is kept.
        /// </summary>
        public OutputMonitoringStatus ToMonitoringStatus()
        {
            lock (_sync)
            {
                return new OutputMonitoringStatus
                {
                    Kind = "icecast",
                    Name = Name,
                    State = _stream != null ? "connected" : _wanted ? "connecting" : "stopped",
                    Connected = _stream != null,
                    BitrateKbps = _stream != null ? _bitrateKbps : 0,
                    BytesSent = _bytesSent,
                    LastSuccessUtc = _lastSuccessUtc,
                    LastErrorUtc = _lastErrorUtc,
                    LastError = _lastError,
                    ErrorCount = _errorCount,
                    Reconnects = _reconnects,
                };
            }
        }

        public override string ToString() => $"{Name} ({Host}:{Port}{Mount})";
    }
}
