/*
 * Publishes HLS output to an S3-compatible object store: segment add and remove events, init
 * segments and playlists become PutObject or DeleteObject calls, each sent on a background task so
 * the caller never waits. Init must run first, because every write path silently returns while the
 * client is null or the output is disabled. Outcomes are known only inside those tasks, which
 * update shared counters and timestamps on success or go through RecordError on failure.
 * RecordError feeds a bounded queue of recent messages and the optional logger. ToMonitoringStatus
 * reports all of this as a snapshot.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;

namespace Airlock.Streaming.Hls;

public class HLSS3Output : IHLSOutput, IHasMonitoringStatus
{
    public StreamLogger? Log { get; set; }
    private AmazonS3Client s3Client;

    private int segmentsWritten = 0;
    private int playlistsWritten = 0;
    private int errorCount = 0;
    private long bytesSent = 0;
    private DateTime? _lastSuccessUtc;
    private DateTime? _lastErrorUtc;
    private string? _lastError;


    /// <summary>
    /// System names of every region the AWS SDK knows, for offering choices of RegionEndpoint.
    /// </summary>
    public static IEnumerable<string> AvailableEndpoints => Amazon.RegionEndpoint.EnumerableAllRegions.Select(ep => ep.SystemName);

    public string Type => GetType().Name;

    public TimeSpan? TimeSinceLastSuccess => _lastSuccessUtc is null ? null : DateTime.UtcNow - _lastSuccessUtc.Value;

    public TimeSpan? TimeSinceLastError => _lastErrorUtc is null ? null : DateTime.UtcNow - _lastErrorUtc.Value;

    public void Dispose()
    {
        s3Client?.Dispose();
    }

    public bool Enabled { get; set; } = true;
    public string Domain { get; set; } = "amazonaws.com";
    public string Name { get; set; } = "";
    public string BucketName { get; set; } = "";
    public string S3Directory { get; set; } = "";
    public string S3SecretKey { get; set; } = "";
    public string S3AccessKey { get; set; } = "";
    public int Id { get; set; } = -1;

    public string RegionEndpoint { get; set; } = "";

    /// <summary>
    /// Recent error messages with their local timestamps; kept to at most 999 entries by AddToQueue
    /// and guarded by locking on the queue itself.
    /// </summary>
    private readonly Queue<(string, DateTime)> queue = new Queue<(string, DateTime)>();

    public Queue<(string, DateTime)> Queue => queue;
    public void ClearQueue()
    {
        lock (queue)
            queue.Clear();
    }

    public int QueueCount
    {
        get
        {
            lock (queue)
                return queue.Count;
        }
    }

    public void AddToQueue(string item)
    {
        lock (queue)
        {
            // When the queue is full, the oldest entry is dropped first, so the count stays at 999
            // once reached.
            if (queue.Count >= 999)
                queue.Dequeue();
            queue.Enqueue((item, DateTime.Now));
        }
    }


    /// <summary>
    /// Deploy HLSStreamChunks to an S3 output
    /// </summary>
    public void Init()
    {
        var awsCredentials = new Amazon.Runtime.BasicAWSCredentials(S3AccessKey, S3SecretKey);
        var config = new Amazon.S3.AmazonS3Config
        {
            ServiceURL = $"https://s3.{RegionEndpoint}.{Domain}",
            ForcePathStyle = true,
        };
        s3Client = new Amazon.S3.AmazonS3Client(awsCredentials, config);
    }

    private void RecordError(string msg)
    {
        // The lock keeps the counter, timestamp, message and queue entry consistent with each
        // other. AddToQueue takes the same lock again, which is allowed because Monitor locks are
        // re-entrant.
        lock (queue)
        {
            errorCount++;
            _lastErrorUtc = DateTime.UtcNow;
            _lastError = msg;
            AddToQueue(msg);
        }
        // The logger is called outside the lock, so a slow log sink does not block other writers.
        Log?.Invoke(msg, null);
    }

    public void RemovePlaylist(string name)
    {
        if (s3Client == null || !Enabled)
            return;

        var putRequest = new DeleteObjectRequest
        {
            BucketName = BucketName,
            Key = $"{S3Directory}/{name}",
        };

        // Fire-and-forget: this method returns before the delete finishes, and any outcome is seen
        // only through the monitoring fields.
        _ = Task.Run(async () =>
        {
            try
            {
                var response = await s3Client.DeleteObjectAsync(putRequest);
                // A playlist delete counts as success on either 200 or 204; any other status is
                // recorded as an error.
                if (response.HttpStatusCode == HttpStatusCode.OK || response.HttpStatusCode == HttpStatusCode.NoContent)
                {
                    _lastSuccessUtc = DateTime.UtcNow;
                    return;
                }

                RecordError($"[HLSS3Output] - [{Name}] - Failed to delete playlist {name}. HTTP status code: {response.HttpStatusCode}");
            }
            catch (Exception ex)
            {
                RecordError($"[HLSS3Output] - [{Name}] - Error deleting playlist from S3: {ex.Message}");
            }
        });
    }


    public void SegmentChangedEventHandler(object source, SegmentChangedEventArgs args)
    {
        // The sender must be an HLSEncoder, which supplies the object name. The cast is outside
        // the try blocks, so any other sender type throws to the event raiser.
        var encoder = (HLSEncoder)source;


        switch (args.ChangeType)
        {
            case ChangeType.Added:
                var bytes = args.Segment.GetBytes();
                var stream = new MemoryStream(bytes);
                // The try block catches only failures raised while the upload is being set up.
                // Failures during the transfer itself are recorded by the background task in
                // UploadSegment.
                try
                {
                    UploadSegment(stream, encoder.GetSegmentName(args.Segment), bytes.Length);
                }
                catch (Exception ex)
                {
                    RecordError($"[HLSS3Output] - [{Name}] - Failed to upload segment {encoder.GetSegmentName(args.Segment)}: {ex.Message}");
                }
                break;
            case ChangeType.Removed:
                try
                {
                    DeleteSegment(encoder.GetSegmentName(args.Segment));
                }
                catch (Exception ex)
                {
                    RecordError($"[HLSS3Output] - [{Name}] - Failed to delete segment {encoder.GetSegmentName(args.Segment)}: {ex.Message}");
                }
                break;
            // Change types other than Added and Removed are ignored.
            default:
                break;
        }
    }

    private void UploadSegment(Stream stream, string segmentName, int length)
    {
        if (s3Client == null || !Enabled)
            return;

        // The key is S3Directory and the segment name joined by a slash; for example "live" and
        // "seg5.ts" give "live/seg5.ts". The content type is chosen from the file name by
        // HlsContentTypes.
        var putRequest = new PutObjectRequest
        {
            BucketName = BucketName,
            Key = $"{S3Directory}/{segmentName}",
            InputStream = stream,
            ContentType = HlsContentTypes.ForName(segmentName),
        };

        _ = Task.Run(async () =>
        {
            try
            {
                var response = await s3Client.PutObjectAsync(putRequest);
                // Only a 200 response counts the segment and its byte length. Any other status is
                // recorded as an error, and the counters stay unchanged.
                if (response.HttpStatusCode == HttpStatusCode.OK)
                {
                    segmentsWritten++;
                    bytesSent += length;
                    _lastSuccessUtc = DateTime.UtcNow;
                }
                else
                {
                    RecordError($"[HLSS3Output] - [{Name}] - Failed to upload segment {segmentName} to S3. HTTP status code: {response.HttpStatusCode}");
                }
            }
            catch (Exception ex)
            {
                RecordError($"[HLSS3Output] - [{Name}] - Error writing Segment to S3: {ex.Message}");
            }
        });
    }

    private void DeleteSegment(string segmentName)
    {
        if (s3Client == null || !Enabled)
            return;
        var deleteRequest = new DeleteObjectRequest
        {
            BucketName = BucketName,
            Key = $"{S3Directory}/{segmentName}",
        };

        _ = Task.Run(async () =>
        {
            try
            {
                var response = await s3Client.DeleteObjectAsync(deleteRequest);
                // For segment deletes only 204 counts as success; any other status, including 200,
                // is recorded as an error.
                if (response.HttpStatusCode == HttpStatusCode.NoContent)
                {
                    _lastSuccessUtc = DateTime.UtcNow;
                    return;
                }

                RecordError($"[HLSS3Output] - [{Name}] - Failed to delete segment {segmentName} from S3. HTTP status code: {response.HttpStatusCode}");
            }
            catch (Exception ex)
            {
                RecordError($"[HLSS3Output] - [{Name}] - Error deleting segment from S3: {ex.Message}");
            }
        });
    }


    public void WriteInitSegment(string name, byte[] bytes)
    {
        if (s3Client == null || !Enabled)
            return;

        try
        {
            var stream = new MemoryStream(bytes);
            // Init segments go through the same upload path as media segments, so a successful one
            // also increments segmentsWritten.
            UploadSegment(stream, name, bytes.Length);
        }
        catch (Exception ex)
        {
            RecordError($"[HLSS3Output] - [{Name}] - Failed to upload init segment {name}: {ex.Message}");
        }
    }

    public void WritePlaylist(string name, string body)
    {
        if (s3Client == null || !Enabled)
            return;
        // The playlist is sent as a string body with a fixed M3U8 content type, whatever the file
        // name.
        var putRequest = new PutObjectRequest
        {
            BucketName = BucketName,
            Key = $"{S3Directory}/{name}",
            ContentBody = body,
            ContentType = "application/x-mpegURL",
        };

        _ = Task.Run(async () =>
        {
            try
            {
                var response = await s3Client.PutObjectAsync(putRequest);
                if (response.HttpStatusCode == HttpStatusCode.OK)
                {
                    playlistsWritten++;
                    // Adds the body's character count, not an encoded byte count.
                    bytesSent += body.Length;
                    _lastSuccessUtc = DateTime.UtcNow;
                    return;
                }

                RecordError($"[HLSS3Output] - [{Name}] - Failed to write string to S3. HTTP status code: {response.HttpStatusCode}");
            }
            catch (Exception ex)
            {
                RecordError($"[HLSS3Output] - [{Name}] - Error writing playlist to S3: {ex.Message}");
            }
        });
    }

    /// <summary>
    /// Clears statistics and the error queue only. The S3 client and its settings stay as they are.
    /// </summary>
    public void ResetMonitoring()
    {
        errorCount = 0;
        _lastSuccessUtc = null;
        _lastErrorUtc = null;
        _lastError = null;
        ClearQueue();
        segmentsWritten = 0;
        playlistsWritten = 0;
        bytesSent = 0;
    }

    /// <summary>
    /// State is checked in order: a disabled output reports "disabled" even without a client, then
    /// a missing client reports "uninitialised". Reconnects is always 0 here.
    /// </summary>
    public OutputMonitoringStatus ToMonitoringStatus() => new()
    {
        Kind = "hls-s3",
        Name = Name,
        State = !Enabled ? "disabled" : s3Client == null ? "uninitialised" : "publishing",
        Connected = Enabled && s3Client != null,
        BytesSent = bytesSent,
        LastSuccessUtc = _lastSuccessUtc,
        LastErrorUtc = _lastErrorUtc,
        LastError = _lastError,
        ErrorCount = errorCount,
        Reconnects = 0,
    };
}
