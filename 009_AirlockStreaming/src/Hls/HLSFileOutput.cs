using System.Text;

namespace Airlock.Streaming.Hls
{
    /// <summary>
    /// Supports writing HLS media segments to a file on disk.
    /// </summary>
    public class HLSFileOutput : IHLSOutput, IDisposable, IHasMonitoringStatus
    {
        private string? outputDirectory;

        /// <summary>
        /// Optional logging callback.
        /// </summary>
        public StreamLogger? Log { get; set; }

        private readonly Queue<(string LogData, DateTime TimeStamp)> queue = [];

        #region IMonitorable Implementation
        private int segmentsWritten;
        private int playlistsWritten;
        private int errorCount;
        private long bytesWritten;
        private DateTime? _lastSuccessUtc;
        private DateTime? _lastErrorUtc;
        private string? _lastError;

        /// <summary>
        /// Queue of log messages
        /// </summary>
        public Queue<(string LogData, DateTime TimeStamp)> Queue => queue;
        /// <summary>
        /// Clears the queue
        /// </summary>
        public void ClearQueue()
            => queue.Clear();

        /// <summary>
        /// Adds an item to a queue that can be retrieved by an outside console for troubleshooting
        /// </summary>
        /// <param name="item"></param>
        public void AddToQueue(string item)
        {
            // Caps the troubleshooting log at 999 entries by dropping the oldest.
            if (queue.Count >= 999)
            {
                queue.Dequeue();
            }

            queue.Enqueue((item, DateTime.Now));
        }
        #endregion
        /// <summary>
        /// The directory this output will write to
        /// </summary>
        public string? OutputDirectory
        {
            get { return outputDirectory; }
            set
            {
                try
                {
                    if (value is not null && !Directory.Exists(value))
                    {
                        Directory.CreateDirectory(value);
                    }
                }
                catch (Exception ex)
                {
                    string msg = "File Out: OutputDirectory (" + value + ") does not exist and could not be created";
                    AddToQueue(msg);
                    Log?.Invoke(msg, ex);
                }
                // Stored even when creation fails; writes then fail per file and are recorded as
                // errors.
                outputDirectory = value; 
            }
        }

        /// <inheritdoc/>
        public int Id { get; set; } = -1;

        /// <inheritdoc/>
        public string Name { get; set; } = "";

        /// <inheritdoc/>
        public bool Enabled { get; set; } = true;

        /// <inheritdoc/>
        public string Type { get => GetType().Name; }

        /// <param name="outputDirectory">The directory segments and the playlist will be written to.</param>
        public HLSFileOutput(string? outputDirectory)
        {
            OutputDirectory = outputDirectory;
        }

        /// <summary>
        /// Handles a segment lifecycle event by writing the segment to disk or removing it.
        /// </summary>
        /// <param name="source">The encoder that raised the event.</param>
        /// <param name="args">The segment event details.</param>
        public void SegmentChangedEventHandler(object source, SegmentChangedEventArgs args)
        {            
            // Segment names come from the encoder, so the files match the playlist entries.
            HLSEncoder encoder = (HLSEncoder)source;
            string segmentName = encoder.GetSegmentName(args.Segment!);
            string fileSpec = Path.Combine(OutputDirectory ?? "", segmentName);
            switch (args.ChangeType)
            {
                case ChangeType.Added:
                    try
                    {
                        // The stream is disposed only in the callback, so it stays open until the
                        // write ends; if EndWrite throws, it is never disposed.
                        FileStream fs = new(fileSpec, FileMode.Create);
                        byte[] bytes = args.Segment!.GetBytes();
                        fs.BeginWrite(bytes, 0, bytes.Length, new AsyncCallback((ar) =>
                        {
                            try
                            {
                                fs.EndWrite(ar);
                                fs.Dispose();
                                // Counters change on callback threads with plain increments.
                                segmentsWritten++;
                                bytesWritten += bytes.Length;
                                _lastSuccessUtc = DateTime.UtcNow;
                            }
                            catch (Exception ex)
                            {
                                RecordError("File Out: " + Name + " - Failed to write segment " + segmentName, ex);
                            }
                        }), null);
                    }
                    catch (Exception ex)
                    {
                        RecordError("File Out: " + Name + " - Failed to write segment " + segmentName, ex);
                    }
                    break;
                case ChangeType.Removed:
                    try
                    {
                        File.Delete(fileSpec);
                        // A delete of a missing file counts as success.
                        _lastSuccessUtc = DateTime.UtcNow;
                    }
                    catch (Exception ex)
                    {
                        // Delete failures are logged without raising errorCount, unlike write
                        // failures.
                        _lastErrorUtc = DateTime.UtcNow;
                        string err = "File Out: " + Name + " - Failed to delete segment " + segmentName;
                        _lastError = err;
                        AddToQueue(err);
                        Log?.Invoke(err, ex);
                    }
                    break;
            }
        }

        /// <summary>
        /// Writes the current playlist to the output directory.
        /// </summary>
        /// <param name="name">The playlist file name.</param>
        /// <param name="body">The playlist text to write.</param>
        public void WritePlaylist(string name, string body)
        {
            string fileSpec = Path.Combine(OutputDirectory ?? "", name);
            try
            {
                FileStream fs = new(fileSpec, FileMode.Create);
                // ASCII encoding; any non-ASCII characters in the playlist are replaced.
                byte[] bytes = Encoding.ASCII.GetBytes(body);
                fs.BeginWrite(bytes, 0, bytes.Length, new AsyncCallback((ar) =>
                {
                    try
                    {
                        fs.EndWrite(ar);
                        fs.Dispose();
                        playlistsWritten++;
                        bytesWritten += bytes.Length;
                        _lastSuccessUtc = DateTime.UtcNow;
                    }
                    catch (Exception ex)
                    {
                        RecordError("File Out: " + Name + " - Failed to write playlist " + name, ex);
                    }
                }), null);
            }
            catch (Exception ex)
            {
                RecordError("File Out: " + Name + " - Failed to write playlist " + name, ex);
            }
        }

        /// <summary>
        /// Writes a fMP4 initialisation segment to the output directory.
        /// </summary>
        /// <param name="name">The init segment file name.</param>
        /// <param name="bytes">The init segment bytes to write.</param>
        public void WriteInitSegment(string name, byte[] bytes)
        {
            string fileSpec = Path.Combine(OutputDirectory ?? "", name);
            try
            {
                FileStream fs = new(fileSpec, FileMode.Create);
                // The caller's array is written asynchronously, so it must not change until the
                // write completes.
                fs.BeginWrite(bytes, 0, bytes.Length, new AsyncCallback((ar) =>
                {
                    try
                    {
                        fs.EndWrite(ar);
                        fs.Dispose();
                        bytesWritten += bytes.Length;
                        _lastSuccessUtc = DateTime.UtcNow;
                    }
                    catch (Exception ex)
                    {
                        RecordError("File Out: " + Name + " - Failed to write init segment " + name, ex);
                    }
                }), null);
            }
            catch (Exception ex)
            {
                RecordError("File Out: " + Name + " - Failed to write init segment " + name, ex);
            }
        }

        /// <summary>
        /// Deletes a playlist from the output directory.
        /// </summary>
        /// <param name="name">The playlist file name to remove.</param>
        public void RemovePlaylist(string name)
        {
            string fileSpec = Path.Combine(OutputDirectory ?? "", name);
            try
            {
                File.Delete(fileSpec);
                _lastSuccessUtc = DateTime.UtcNow;
            }
            catch (Exception ex)
            {
                // As with segment deletes, errorCount is not raised here.
                _lastErrorUtc = DateTime.UtcNow;
                string err = "File Out: " + Name + " - Failed to delete playlist " + name;
                _lastError = err;
                AddToQueue(err);
                Log?.Invoke(err, ex);
            }
        }

        /// <summary>
        /// Validates the output configuration before the HLS stream starts.
        /// </summary>
        /// <exception cref="DirectoryNotFoundException">Thrown when no output directory is configured.</exception>
        public void Init()
        {
            // Fails before streaming when no directory was configured.
            if (OutputDirectory is null)
                throw new DirectoryNotFoundException("Output directory cannot be null");
        }

        /// <summary>
        /// Releases resources used by this output.
        /// </summary>
        public void Dispose()
        {
        }

        private void RecordError(string msg, Exception e)
        {
            errorCount++;
            _lastErrorUtc = DateTime.UtcNow;
            _lastError = msg + ": " + e.Message;
            AddToQueue(msg);
            Log?.Invoke(msg, e);
        }

        /// <summary>Clears monitoring counters</summary>
        public void ResetMonitoring()
        {
            // Resets counters and the message log together, so the next snapshot starts from zero.
            errorCount = 0; _lastSuccessUtc = null!; _lastErrorUtc = null!; _lastError = null;
            queue.Clear();
            segmentsWritten = 0;
            playlistsWritten = 0;
            bytesWritten = 0;
        }

        /// <summary>Snapshot for the monitoring endpoint.</summary>
        public OutputMonitoringStatus ToMonitoringStatus()
            => new()
            {
                Kind = "hls-file",
                Name = Name,
                State = Enabled ? "publishing" : "disabled",
                Connected = Enabled,
                BytesSent = bytesWritten,
                LastSuccessUtc = _lastSuccessUtc,
                LastErrorUtc = _lastErrorUtc,
                LastError = _lastError,
                ErrorCount = errorCount,
                Reconnects = 0,
            };
    }
}
