using Airlock.Streaming.Hls;

namespace Airlock.Streaming.Aac
{
    /// <summary>
    /// Represents a file based aac audio output
    /// </summary>
    public class AACFileOutput
    {
        #region Fields
        /// <summary>
        /// Null until OutputDirectory is set; Init throws when it is still null.
        /// </summary>
        private string outputDirectory;

        /// <summary>
        /// Optional logging callback.
        /// </summary>
        public StreamLogger? Log { get; set; }

        private readonly Queue<(string LogData, DateTime TimeStamp)> queue = [];
        #endregion

        /// <summary>
        /// A running log of output diagnostic messages
        /// </summary>
        public Queue<(string LogData, DateTime TimeStamp)> Queue => queue;
        /// <summary>
        /// Clears the queue of log messages
        /// </summary>
        public void ClearQueue()
            => queue.Clear();

        /// <summary>
        /// Adds an item to the queue
        /// </summary>
        /// <param name="item"></param>
        public void AddToQueue(string item)
        {
            // Caps the diagnostic log at 999 entries by dropping the oldest before each add.
            if (queue.Count >= 999)
            {
                queue.Dequeue();
            }

            queue.Enqueue((item, DateTime.Now));
        }

        /// <summary>
        /// The Output Directory to write to
        /// </summary>
        public string? OutputDirectory
        {
            get 
            { 
                return outputDirectory; 
            }
            set 
            {
                try
                {
                    // A failed create is logged and the value is still stored, so later writes
                    // fail per file instead of here.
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
                outputDirectory = value!; 
            }
        }

        #region Public Functions
        /// <summary>
        /// Writes a media segment to the output directory
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        public void SegmentChangedEventHandler(object sender, SegmentChangedEventArgs args)
        {
            try
            {
                // The sender must be an HLSEncoder; any other sender makes the cast throw, which
                // the outer catch logs.
                HLSEncoder? encoder = (HLSEncoder?)sender;
                // Nine-digit zero-padded index, so index 42 gives Name + "000000042.aac".
                string fileName = encoder!.Name + args.Segment!.SegmentIndex.ToString("000000000") + ".aac";
                string fileSpec = Path.Combine(OutputDirectory ?? "", fileName);
                switch (args.ChangeType)
                {
                    case ChangeType.Added:
                        {
                            // The stream is disposed only in the write callback, so it stays open
                            // until the write completes.
                            FileStream fs = new(fileSpec, FileMode.Create);
                            fs.BeginWrite(args.Segment.AudioPayload!, 0, args.Segment.PayloadSize,
                            new AsyncCallback((ar) =>
                            {
                                try
                                {
                                    // EndWrite surfaces write errors; if it throws, Dispose is
                                    // skipped.
                                    fs.EndWrite(ar);
                                    fs.Dispose();
                                }
                                catch (Exception ex)
                                {
                                    Log?.Invoke("AAC File Out: Exception writing segment", ex);
                                }
                            }), null);
                        }
                        break;
                    case ChangeType.Removed:
                        {
                            // Deleting a file that is already gone does not throw; other failures
                            // reach the outer catch.
                            File.Delete(fileSpec);
                        }
                        break;
                    default: break;
                }
            }
            catch (Exception ex)
            {
                string msg = "An exception occurred during SegmentChanged";
                AddToQueue(msg);
                Log?.Invoke(msg, ex);
            }
        }

        /// <summary>
        /// Called when starting a file based output
        /// </summary>
        /// <exception cref="DirectoryNotFoundException"></exception>
        public void Init()
        {
            // Fails fast before streaming when no directory was configured.
            if (OutputDirectory is null)
                throw new DirectoryNotFoundException("Output directory cannot be null");
        }
        #endregion
    }
}
