/*
 * Uploads HLS media segments, playlists and init segments to an FTP server, deletes segments and
 * playlists when they are removed, and keeps counters for monitoring. Every transfer goes through
 * one lazily created client, guarded by _clientLock, and EnsureConnected reconnects it before each
 * operation when needed. Each operation's outcome sets the sticky connected flag. Failures never
 * escape to the caller: RecordError counts them, keeps the last message and time, adds the message
 * to a bounded queue and logs it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using FluentFTP;

namespace Airlock.Streaming.Hls
{
    public class HLSFtpOutput : IHLSOutput , IDisposable, IHasMonitoringStatus
    {
        /// <summary>
        /// Protects the lazily-created client. HLS writes arrive from several
        /// threads (encoder segment events, playlist writes), so only one op
        /// may use the connection at a time.
        /// </summary>
        private readonly object _clientLock = new object();
        private AsyncFtpClient _client;
        /// <summary>
        /// Records the last operation's result: set true after a successful connect or transfer,
        /// and false after any failure, after Dispose and when Enabled is cleared.
        /// </summary>
        private bool _connected;
        /// <summary>
        /// Separates the first connection from later ones, so that reconnects counts only
        /// connections made after a previous success.
        /// </summary>
        private bool _everConnected;

        // ---- Monitoring counters ----
        private int segmentsWritten;
        private int playlistsWritten;
        private int errorCount;
        private int reconnects;
        /// <summary>
        /// Sums the payload length of successful uploads only; deletes and failed uploads add
        /// nothing.
        /// </summary>
        private long bytesSent;
        private string _lastError;
        private DateTime? _lastSuccessUtc;
        private DateTime? _lastErrorUtc;

        public string BaseAddress { get; set; } = "";
        public string OutputDirectory { get; set; } = "";

        public StreamLogger Log { get; set; }

        private bool _enabled = true;
        public bool Enabled
        {
            get => _enabled;
            set
            {
                _enabled = value;
                // Clearing the flag here means that after re-enabling, Connected reads false until
                // the next operation succeeds.
                if (!value) Connected = false;
            }
        }

        /// <summary>
        /// Reports a live connection: the sticky flag (last operation's verdict)
        /// ANDed with Enabled, so a disabled output reads disconnected.
        /// </summary>
        public bool Connected
        {
            get => _connected && Enabled;
            private set => _connected = value;
        }
        public int Port { get; set; } = 21;

        public string Type => GetType().Name;

        public string Name { get; set; } = "";

        public string UserName { get; set; } = "";

        public string Password { get; set; } = "";

        public int Id { get; set; } = -1;

        public Queue<(string, DateTime)> Queue => queue;

        private readonly Queue<(string, DateTime)> queue = new Queue<(string, DateTime)>();
        public void ClearQueue()
        {
            queue.Clear();
        }
        public void AddToQueue(string item)
        {
            // Keeps at most 999 entries: when the queue is full, the oldest entry is dropped
            // first, so the 1000th add evicts the first message. Entries are stamped with local
            // time.
            if (queue.Count >= 999)
                queue.Dequeue();
            queue.Enqueue((item, DateTime.Now));
        }

        public void Init()
        {
            try {
                // Connects eagerly as a connection test. A failure is recorded but not rethrown,
                // and later uploads retry the connection through EnsureConnected.
                lock (_clientLock) EnsureConnected();
                Log?.Invoke($"[HLSFtpOutput] - [{Name}] - Connected Successfully", null);
            } catch (Exception ex) {
                Connected = false;
                RecordError($"FTP Out: {Name} - Connection test failed: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Lazily creates the client and makes sure it is connected, returning it
        /// ready for an operation. HLSPackager holds long-lived outputs it never
        /// calls Dispose() on, and FTP connections can drop during segment gaps,
        /// so reconnecting here is what keeps operation from silently stopping.
        /// </summary>
        private AsyncFtpClient EnsureConnected()
        {
            if (_client == null)
            {
                _client = new AsyncFtpClient(BaseAddress, UserName, Password, Port);
            }
            // Connect blocks on the async call. If it throws, _client stays non-null, and the next
            // call tries Connect again on the same instance.
            if (!_client.IsConnected)
            {
                _client.Connect().GetAwaiter().GetResult();
                if (_everConnected) reconnects++;
                _everConnected = true;
            }
            Connected = true;
            return _client;
        }

        public void SegmentChangedEventHandler(object source, SegmentChangedEventArgs args)
        {
            if (!Enabled) return;
            // The cast throws InvalidCastException unless the event was raised by an HLSEncoder,
            // so this handler must only be subscribed to encoder events.
            HLSEncoder encoder = (HLSEncoder)source;
            string segmentName = encoder.GetSegmentName(args.Segment);
            // Change types other than Added and Removed are ignored.
            switch(args.ChangeType)
            {
                case ChangeType.Added:
                    {
                        byte[] data = args.Segment.GetBytes();
                        UploadData(segmentName, data);
                        break;
                    }
                case ChangeType.Removed:
                    DeleteFile(segmentName, "segment");
                    break;                
            }            
        }

        public void WritePlaylist(string name, string body)
        {
            if (!Enabled) return;
            // ASCII encoding turns any non-ASCII character in the playlist body into '?'.
            byte[] data = System.Text.Encoding.ASCII.GetBytes(body);
            UploadData(name, data);
        }

        public void RemovePlaylist(string name)
        {
            DeleteFile(name, "playlist");
        }

        public void WriteInitSegment(string name, byte[] bytes)
        {
            if (!Enabled) return;
            UploadData(name, bytes);
        }

        /// <summary>
        /// Send the specified filename and data as a file.
        /// </summary>
        /// <param name="fileName">File name.</param>
        /// <param name="data">Data.</param>
        private void UploadData(string fileName, byte[] data)
        {
            try
            {
                lock (_clientLock)
                {
                    // EnsureConnected runs inside the try so a failed connection
                    // (e.g. the FTP server being unreachable) is reported through the
                    // same RecordError path as a failed upload instead of escaping the
                    // caller's stack.
                    AsyncFtpClient client = EnsureConnected();
                    // Overwrites any existing remote file, and the last argument asks FluentFTP to
                    // create missing remote directories. A Failed status is turned into an
                    // exception so that it takes the same catch path as a thrown error.
                    var result = client.UploadBytes(data, $"{OutputDirectory}/{fileName}", FtpRemoteExists.Overwrite, true).GetAwaiter().GetResult();
                    if (result == FtpStatus.Failed) throw new IOException("FTP upload reported failure");
                }
                Connected = true;
                bytesSent += data.Length;
                // Files are classed by a case-sensitive extension check: only .m3u8 counts as a
                // playlist, so init segments are counted as segments.
                if (fileName.EndsWith(".m3u8"))
                {
                    playlistsWritten++;
                }
                else
                {
                    segmentsWritten++;
                }
                _lastSuccessUtc = DateTime.UtcNow;
                Log?.Invoke($"[HLSFtpOutput] - [{Name}] - {fileName} uploaded to FTP Site", null);
            }
            catch (Exception ex)
            {
                // A failure in either the connect or the upload marks the output disconnected. The
                // next call reconnects if the client reports it is not connected.
                Connected = false;
                RecordError($"FTP: {Name} - Failed to upload file {fileName}: {ex.Message}", ex);
            }
        }

        private void DeleteFile(string fileName, string what)
        {
            try
            {
                // A delete that fails, for example because the file is already gone, is recorded
                // exactly like a failed upload.
                lock (_clientLock) EnsureConnected().DeleteFile($"{OutputDirectory}/{fileName}").GetAwaiter().GetResult();
                Connected = true;
                _lastSuccessUtc = DateTime.UtcNow;
                Log?.Invoke($"[HLSFtpOutput] - [{Name}] - {what} {fileName} Deleted from FTP Site", null);
            }
            catch (Exception ex)
            {
                Connected = false;
                RecordError($"FTP: {Name} - Failed to delete {what} {fileName}: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Errors from Disconnect are swallowed so that the client is still disposed and cleared. A
        /// later operation builds a fresh client through EnsureConnected.
        /// </summary>
        public void Dispose()
        {
            lock (_clientLock)
            {
                try
                {
                    if (_client != null && _client.IsConnected)
                    {
                        _client.Disconnect().GetAwaiter().GetResult();
                    }
                }
                catch { }
                _client?.Dispose();
                _client = null;
            }
            Connected = false;
        }

        // ==================================================================
        // IHasMonitoringStatus
        // ==================================================================

        public void ResetMonitoring()
        {
            // Clears the counters, the error details and the message queue, but leaves the
            // connection state and _everConnected as they are, so a later connect still counts as
            // a reconnect.
            errorCount = 0;
            reconnects = 0;
            _lastError = null;
            _lastSuccessUtc = null;
            _lastErrorUtc = null;
            queue.Clear();
            segmentsWritten = 0;
            playlistsWritten = 0;
            bytesSent = 0;
        }

        public OutputMonitoringStatus ToMonitoringStatus()
        {
            return new OutputMonitoringStatus
            {
                Kind = "hls-ftp",
                Name = Name,
                State = !Enabled ? "disabled" : Connected ? "connected" : "disconnected",
                Connected = Connected,
                BytesSent = bytesSent,
                LastSuccessUtc = _lastSuccessUtc,
                LastErrorUtc = _lastErrorUtc,
                LastError = _lastError,
                ErrorCount = errorCount,
                Reconnects = reconnects
            };
        }

        private void RecordError(string msg, Exception e = null)
        {
            // Takes the queue's lock rather than _clientLock, so the error count, last error and
            // queue entry are updated together. The log call runs after the lock is released.
            lock (queue)
            {
                errorCount++;
                _lastErrorUtc = DateTime.UtcNow;
                _lastError = msg;
                AddToQueue(msg);
            }
            Log?.Invoke(msg, e);
        }
    }
}
