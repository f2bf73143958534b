/*
 * Publishes HLS output to an SFTP server through an SSH.NET SftpClient that Init connects once.
 * Uploads and deletes run synchronously on the calling thread. Each failure is caught and passed
 * to RecordError, which updates counters, a bounded message queue and the optional logger. Every
 * write path skips only when the client is null; Enabled affects only the reported state. Connect
 * and disconnect timestamps feed ConnectedDuration and the monitoring snapshot.
 */
using System.Collections.Generic;
using Airlock.Streaming;
using Renci.SshNet;

namespace Airlock.Streaming.Hls;

public class HLSSFTPOutput : IHLSOutput, IHasMonitoringStatus
{
    public StreamLogger? Log { get; set; }

    private SftpClient _client;

    private int segmentsWritten = 0;
    private int playlistsWritten = 0;
    private int errorCount = 0;
    private long bytesSent = 0;
    private string? _lastError;
    /// <summary>
    /// _connectedAtUtc and _disconnectedAtUtc are set only by Init and Dispose, so a drop that the
    /// client notices on its own leaves no disconnect time.
    /// </summary>
    private DateTime? _lastSuccessUtc, _lastErrorUtc, _connectedAtUtc, _disconnectedAtUtc;


    public string BaseAddress { get; set; } = "";
    public string OutputDirectory { get; set; } = "";

    public bool Enabled { get; set; } = true;
    public int Port { get; set; } = 22;
    public string Name { get; set; } = "";
    public string Type => GetType().Name;
    public string UserName { get; set; } = "";
    public string Password { get; set; } = "";
    public int Id { get; set; } = -1;

    private readonly Queue<(string, DateTime)> queue = new Queue<(string, DateTime)>();
    public Queue<(string, DateTime)> Queue => queue;
    public void ClearQueue()
    {
        queue.Clear();
    }

    public void AddToQueue(string item)
    {
        // Caps the queue at 999 messages by dropping the oldest first.
        if (queue.Count >= 999)
            queue.Dequeue();
        queue.Enqueue((item, DateTime.Now));
    }

    public void Init()
    {
        // The client is assigned before Connect, so if Connect throws the field is non-null but
        // disconnected. Later calls will then fail and be recorded as errors instead of being
        // skipped.
        _client = new SftpClient(BaseAddress, Port, UserName, Password);
        _client.Connect();
        if (_client.IsConnected)
        {
            _connectedAtUtc = DateTime.UtcNow;
            _disconnectedAtUtc = null;
        }
        // Library error events are subscribed only after a successful Connect returns.
        _client.ErrorOccurred += _client_ErrorOccurred;

    }

    public void Dispose()
    {
        // The disconnect time is stamped before disposal so that ConnectedDuration can still
        // report the session length afterwards.
        if (_client != null && _client.IsConnected)
            _disconnectedAtUtc = DateTime.UtcNow;
        _client?.Dispose();
    }

    /// <summary>
    /// While connected, this is the time since Init. After Dispose it is the fixed session length;
    /// for example, disposing 300 s after connecting gives 300 s. It is null if Init never
    /// connected, or if the link dropped without Dispose.
    /// </summary>
    public TimeSpan? ConnectedDuration
    {
        get
        {
            if (_connectedAtUtc is null) return null;
            if (_client?.IsConnected == true) return DateTime.UtcNow - _connectedAtUtc.Value;
            if (_disconnectedAtUtc is not null) return _disconnectedAtUtc.Value - _connectedAtUtc.Value;
            return null;
        }
    }


    private void _client_ErrorOccurred(object sender, Renci.SshNet.Common.ExceptionEventArgs e)
    {
        RecordError($"SFTP: {Name} - SSH connection error: {e.Exception.Message}", e.Exception);
    }

    private void RecordError(string msg, Exception? e = null)
    {
        // Locking on the queue keeps the error fields and the queue entry updated together.
        lock (queue)
        {
            errorCount++;
            _lastErrorUtc = DateTime.UtcNow;
            _lastError = msg;
            AddToQueue(msg);
        }
        Log?.Invoke(msg, e);
    }

    public void RemovePlaylist(string name)
    {
        if (_client == null)
            return;

        try
        {
            // Paths are OutputDirectory and the name joined by a slash; for example "live" and
            // "a.m3u8" give "live/a.m3u8". An empty OutputDirectory yields "/a.m3u8".
            _client.DeleteFile(OutputDirectory + "/" + name);
            _lastSuccessUtc = DateTime.UtcNow;
        }
        catch (Exception e)
        {
            RecordError($"SFTP: {Name} - Failed to delete playlist {name}: {e.Message}", e);
        }
    }


    public void SegmentChangedEventHandler(object source, SegmentChangedEventArgs args)
    {
        if (_client == null)
            return;

        var encoder = (HLSEncoder)source;

        string path = OutputDirectory + "/" + encoder.GetSegmentName(args.Segment);

        switch (args.ChangeType)
        {
            // The upload blocks until the segment has been written or has failed.
            case ChangeType.Added:
                var bytes = args.Segment.GetBytes();
                using (var stream = new MemoryStream(bytes))
                {
                    try
                    {
                        _client.UploadFile(stream, path);
                        segmentsWritten++;
                        bytesSent += bytes.Length;
                        _lastSuccessUtc = DateTime.UtcNow;
                    }
                    catch (Exception e)
                    {
                        RecordError($"SFTP: {Name} - Failed to write segment {path}: {e.Message}", e);
                    }

                }
                break;
            case ChangeType.Removed:
                try
                {
                    // The whole delete path reuses the segment name that the encoder gives for the
                    // removed segment.
                    _client.DeleteFile(path);
                    _lastSuccessUtc = DateTime.UtcNow;
                }
                catch (Exception e)
                {
                    RecordError($"SFTP: {Name} - Failed to delete segment {path}: {e.Message}", e);
                }
                break;
            default:
                break;
        }
    }

    public void WriteInitSegment(string name, byte[] bytes)
    {
        if (_client == null)
            return;

        using (var stream = new MemoryStream(bytes))
        {
            try
            {
                _client.UploadFile(stream, OutputDirectory + "/" + name);
                // An init segment adds to bytesSent but not to segmentsWritten.
                bytesSent += bytes.Length;
                _lastSuccessUtc = DateTime.UtcNow;
            }
            catch (Exception e)
            {
                RecordError($"SFTP: {Name} - Failed to write init segment {name}: {e.Message}", e);
            }
        }
    }

    public void WritePlaylist(string name, string body)
    {
        if (_client == null)
            return;

        // ASCII encoding turns any non-ASCII character in the playlist into '?'.
        var content = System.Text.Encoding.ASCII.GetBytes(body);

        using (var contentStream = new MemoryStream(content))
        {
            try
            {
                _client.UploadFile(contentStream, OutputDirectory + "/" + name);
                playlistsWritten++;
                bytesSent += content.Length;
                _lastSuccessUtc = DateTime.UtcNow;
            }
            catch (Exception e)
            {
                RecordError($"SFTP: {Name} - Failed to write playlist {name}: {e.Message}", e);
            }
        }
    }

    /// <summary>
    /// Resets statistics and the queue only; the connection and its timestamps are untouched.
    /// </summary>
    public void ResetMonitoring()
    {
        errorCount = 0;
        _lastError = null;
        _lastSuccessUtc = null;
        _lastErrorUtc = null;
        queue.Clear();
        segmentsWritten = 0;
        playlistsWritten = 0;
        bytesSent = 0;
    }

    /// <summary>
    /// When enabled, State follows the live IsConnected flag, so a dropped connection shows as
    /// "disconnected" without any call.
    /// </summary>
    public OutputMonitoringStatus ToMonitoringStatus() => new()
    {
        Kind = "hls-sftp",
        Name = Name,
        State = !Enabled ? "disabled" : (_client?.IsConnected == true) ? "connected" : "disconnected",
        Connected = _client?.IsConnected == true,
        BytesSent = bytesSent,
        LastSuccessUtc = _lastSuccessUtc,
        LastErrorUtc = _lastErrorUtc,
        LastError = _lastError,
        ErrorCount = errorCount,
        Reconnects = 0,
    };
}
