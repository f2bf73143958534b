using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Airlock.Streaming.Aac;
using Airlock.Streaming.Scte35;
namespace Airlock.Streaming.Hls
{
    public class HLSPackager : IDisposable
    {
        public StreamLogger Log { get; set; }

        private readonly Dictionary<int, HLSEncoder> encoders = new Dictionary<int, HLSEncoder>();
        private readonly Dictionary<int, IHLSOutput> outputs = new Dictionary<int, IHLSOutput>();
        private IWaveProvider sourceStream;
        private byte[] readBuffer = Array.Empty<byte>();

        public bool Enabled { get; set; } = false;
        public string Name { get; private set; }

        private TimeSpan mediaSegmentDuration = TimeSpan.FromSeconds(2);
        public double TargetLufs { get; set; } = -23;

        /// <summary>
        /// markingBytes is the length of the current ad break in source bytes and
        /// markingBytesRemaining counts down from it, one window per Package call.
        /// </summary>
        private int markingBytes = 0;
        private int markingBytesRemaining = 0;
        private int segmentByteCount = 0;
        // Bytes of source audio per transcode window, computed once per source format.
        private int inputBytesPerSegment = 0;
        private bool markSegments = false;
        /// <summary>
        /// Increments with each generated splice insert and is also truncated to a byte for
        /// AvailNum, so AvailNum wraps after 255.
        /// </summary>
        private uint spliceEventID = 1;
        private Scte35Message scte35Message;

        /// <summary>
        /// Metadata history is time-limited to 7 (by insert time) and also capped at 50 entries in
        /// AddToHistory.
        /// </summary>
        public TimeLimitedQueue<Tuple<DateTime, string, string>> MetadataHistory { get; set; } = new TimeLimitedQueue<Tuple<DateTime, string, string>>(7, tuple => tuple.Item1);
        private string Title;

        /// <summary>
        /// Raised when the packager is stopped (or Disposed).
        /// </summary>
        public event EventHandler<StoppedEventArgs> PlaybackStopped;

        public HLSPackager(string Name)
        {
            this.Name = Name;
            // Log is never set yet when the constructor runs, so this call never writes anything.
            Log?.Invoke("[HLSPackager] -[" + Name + "] - created " + mediaSegmentDuration.ToString(), null);
        }

        public TimeSpan MediaSegmentDuration
        {
            get
            {
                return mediaSegmentDuration;
            }
            set
            {
                this.mediaSegmentDuration = value;
                Log?.Invoke("[HLSPackager] -[" + this.Name + "] - set media segment duration " + mediaSegmentDuration.ToString(), null);
                RecomputeSegmentThreshold();
                foreach (var encoder in encoders.Values)
                {
                    encoder.MediaSegmentDuration = mediaSegmentDuration;
                }
            }
        }

        private bool emitProgramDateTime;
        /// <summary>
        /// Forwarded to every encoder, existing and future.
        /// </summary>
        public bool EmitProgramDateTime
        {
            get => emitProgramDateTime;
            set
            {
                emitProgramDateTime = value;
                foreach (var encoder in encoders.Values)
                {
                    encoder.EmitProgramDateTime = value;
                }
            }
        }

        private HlsContainer containerFormat;
        public HlsContainer Container
        {
            get => containerFormat;
            set
            {
                containerFormat = value;
                foreach (var encoder in encoders.Values)
                {
                    encoder.Container = value;
                }
            }
        }

        public bool MarkSegments
        {
            get
            {
                return markSegments;
            }
            set
            {
                if (value == markSegments) return;
                // Toggling while running flushes the current window first, so audio already
                // buffered is packaged under the old marking state.
                if (Enabled) Package();
                else scte35Message = null;
                markSegments = value;
            }
        }

        public HLSEncoder[] Encoders
        {
            get
            {
                return encoders.Values.ToArray();
            }
        }

        public IHLSOutput[] Outputs
        {
            get
            {
                return outputs.Values.ToArray();
            }
        }

        public int Id { get; set; } = -1;

        public void GenerateSCTE35(double duration)
        {
            if (scte35Message == null)
            {
                scte35Message = new Scte35Message();
                scte35Message.SpliceInfoSection.SpliceCommandType = (byte)SpliceCommandType.SpliceInsert;
                scte35Message.SpliceInfoSection.Tier = 0x0fff;
                scte35Message.SpliceInfoSection.PTSAdjustment = 0;
            }
            scte35Message.SpliceInfoSection.SpliceCommand = new SpliceCommandInsert
            {
                BreakDuration = new BreakDuration((UInt64)(duration * 90000d), true),
                SpliceEventID = spliceEventID,
                OutOfNetworkIndicator = true,
                ProgramSpliceFlag = true,
                DurationFlag = true,
                SpliceTime = new SpliceTime { TimeSpecifiedFlag = true, PTSTime = 0 },
                UniqueProgramID = 0,
                AvailNum = (byte)spliceEventID,
                AvailsExpected = 0
            };
            spliceEventID++;
            // Sealing must follow every change to the splice command so the section's encoded form
            // matches the new break.
            scte35Message.SpliceInfoSection.Seal();
        }

        public void Rename(string Name)
        {
            Log?.Invoke("[HLSPackager] -[" + this.Name + "] - renaming packager to " + Name + " child encoders will also be renamed", null);
            bool wasEnabled = Enabled;
            // Stopping and replaying around the rename keeps encoders from publishing under a
            // half-renamed set of names.
            if (Enabled) Stop();

            foreach (var encoder in encoders.Values)
            {
                // Renaming by substring replace also changes any other occurrence of the old
                // packager name inside an encoder name.
                encoder.Name = encoder.Name.Replace(this.Name, Name);
            }
            this.Name = Name;

            if (wasEnabled) Play();
            RefreshMasterPlaylist();
        }

        /// <summary>
        /// Invoked once per transcode window, while holding _encodeMutex. Every
        /// writer takes that same lock, so writes can never interleave.
        /// </summary>
        private void Package()
        {
            lock (_encodeMutex)
            {
                double currentPos = 0;
                if (markingBytes > 0 && sourceStream != null)
                {
                    // Integer division gives whole seconds only; at 192,000 bytes per second,
                    // 300,000 bytes already marked give a position of 1, not 1.5625.
                    currentPos = (markingBytes - markingBytesRemaining) / sourceStream.WaveFormat.AverageBytesPerSecond;
                }

                foreach (var encoder in encoders.Values)
                {
                    if (!encoder.Enabled) continue;
                    if (markingBytes > 0 && sourceStream != null)
                    {
                        // The break duration passed here is also truncated to whole seconds by
                        // integer division.
                        encoder.Package(markSegments, markingBytes / sourceStream.WaveFormat.AverageBytesPerSecond, currentPos, scte35Message);
                    }
                    else
                    {
                        encoder.Package(markSegments, -1, -1, scte35Message);
                    }
                    foreach (var output in outputs.Values)
                    {
                        if (!output.Enabled) continue;
                        // Each enabled encoder's media playlist is pushed to every enabled output
                        // right after that encoder packages.
                        output.WritePlaylist(encoder.Name + ".m3u8", encoder.GetPlaylist());
                    }
                }

                if (markingBytes > 0)
                {
                    // The countdown subtracts the bytes of the window just packaged; once it
                    // reaches zero the break ends and marking turns off on its own.
                    markingBytesRemaining -= segmentByteCount;
                    if (markingBytesRemaining <= 0)
                    {
                        markingBytes = 0;
                        markingBytesRemaining = 0;
                        markSegments = false;
                    }
                }
                // Resetting here is what starts the next window; EncodeBytes fills up to the
                // threshold from this zero.
                segmentByteCount = 0;
            }
        }

        public int AddEncoding(CodecProfile profile, int Bitrate, int id = -1)
        {
            if (profile == CodecProfile.undefined) return -1;
            string profileSuffix = profile == CodecProfile.XheAac ? "XHE" : AacProfiles.ProfileToFDKMode(profile).ToString();
            string newEncoderName = $"{Name}_{profileSuffix}_{Bitrate}";
            Log?.Invoke("[HLSPackager] -[" + Name + "] -  adding encoder " + newEncoderName, null);
            // Duplicates are rejected by profile and bitrate, not by name, so two encoders never
            // share a generated name.
            if (encoders.Values.Any(encoder => encoder.Profile == profile && encoder.Bitrate == Bitrate))
            {
                throw new Exception("Encoder already exists");
            }
            var newEncoder = new HLSEncoder(newEncoderName, profile, Bitrate, containerFormat, TargetLufs)
            {
                MediaSegmentDuration = this.mediaSegmentDuration,
                EmitProgramDateTime = this.emitProgramDateTime,
                Log = this.Log
            };

            // selected id must not conflict with existing, get next Id if not defined
            newEncoder.Id = id == -1 ? GetNextEncoderId() : ( ValidEncoderId(id) ? id: throw new ArgumentException("Invalid id"));

            lock (_encodeMutex)
            {
                // If we're already fed, init this encoder so it can be brought
                // enabled on its own without an output restart.
                if (sourceStream != null)
                {
                    newEncoder.Init(new BufferedWaveProvider(sourceStream.WaveFormat)
                    {
                        DiscardOnBufferOverflow = true,
                        ReadFully = false
                    });
                }

                encoders.Add(newEncoder.Id, newEncoder);
                foreach (var output in outputs.Values)
                {
                    newEncoder.SegmentChanged += output.SegmentChangedEventHandler;
                }

                // Adding an XHE encoder changes the window rounding, so the threshold is
                // recomputed under the same lock.
                RecomputeSegmentThreshold();
            }

            RefreshMasterPlaylist();
            return newEncoder.Id;
        }

        private bool ValidEncoderId(int id)
        {
            //id must not be in use yet
            return !encoders.Any(encoder => encoder.Key == id);
        }

        private int GetNextEncoderId()
        {
            //id is one past the max of existing encoders
            return encoders.Count > 0 ? encoders.Keys.Max() + 1 : 1;
        }

        public void DeleteEncoding(int encoderId)
        {
            lock (_encodeMutex)
            {
                if (!encoders.ContainsKey(encoderId)) return;
                var encoder = encoders[encoderId];
                Log?.Invoke("[HLSPackager] -[" + Name + "] - removing encoder " + encoder.Name, null);
                encoders.Remove(encoderId);
                // The encoder is removed from the map before disposal so a concurrent Package
                // under the lock can no longer reach it.
                encoder.Dispose();
                foreach (var output in outputs.Values)
                {
                    output.RemovePlaylist(encoder.Name + ".m3u8");
                    if (containerFormat == HlsContainer.Fmp4)
                    {
                        // fMP4 renditions also leave their init segment behind.
                        output.RemovePlaylist(encoder.InitSegmentName);
                    }
                }
                RecomputeSegmentThreshold();
            }
            RefreshMasterPlaylist();
        }

        public void AddOutput(IHLSOutput Output)
        {
            lock (_encodeMutex)
            {
                Log?.Invoke("[HLSPackager] -[" + Name + "] - adding output " + Output.Name, null);
                outputs.Add(Output.Id, Output);
                foreach (var encoder in encoders.Values)
                {
                    encoder.SegmentChanged += Output.SegmentChangedEventHandler;
                }
            }
            RefreshMasterPlaylist();
        }
        public void DeleteOutput(int OutputId)
        {
            lock (_encodeMutex)
            {
                // An unknown OutputId throws KeyNotFoundException here, unlike DeleteEncoding,
                // which ignores unknown ids.
                var output = outputs[OutputId];
                Log?.Invoke("[HLSPackager] -[" + Name + "] - removing output " + output.Name, null);
                outputs.Remove(OutputId);
                foreach (var encoder in encoders.Values)
                {
                    encoder.SegmentChanged -= output.SegmentChangedEventHandler;
                }
            }
            RefreshMasterPlaylist();
        }

        public void Play()
        {
            Enabled = true;
            Log?.Invoke("[HLSPackager] -[" + Name + "] - starting packager (externally triggered)", null);
        }

        public void Stop()
        {
            Enabled = false;
            Log?.Invoke("[HLSPackager] -[" + Name + "] - stoping packager", null);
            PlaybackStopped?.Invoke(this, new StoppedEventArgs());
        }

        public void RefreshMasterPlaylist()
        {
            Log?.Invoke("HLS Packager:" + Name + " - refreshing master playlist", null);
            // Init segments first, so the playlists below list media that is
            // already fetchable.
            PublishInitSegments();
            // The master playlist is rebuilt from scratch each time, listing only enabled
            // encoders, and written to every enabled output.
            string playlist = "#EXTM3U\r\n#EXT-X-VERSION:3\r\n";
            foreach (var encoder in encoders.Values)
            {
                if (!encoder.Enabled) continue;
                playlist += encoder.MasterDetails;
            }
            foreach (var output in outputs.Values)
            {
                if (!output.Enabled) continue;
                output.WritePlaylist(Name + ".m3u8", playlist);
            }
        }

        /// <summary>
        /// fMP4 only: pushes each enabled encoder's init segment to every output.
        /// It must run before the playlists are published, since a player fetches
        /// the init segment right after the first playlist poll.
        /// A no-op in TS mode.
        /// </summary>
        public void PublishInitSegments()
        {
            if (containerFormat != HlsContainer.Fmp4) return;
            foreach (var encoder in encoders.Values)
            {
                if (!encoder.Enabled) continue;
                byte[] initSegment = encoder.BuildInitSegment();
                // An encoder that cannot build an init segment yet is skipped and does not block
                // the others.
                if (initSegment == null) continue;
                foreach (var output in outputs.Values)
                {
                    if (!output.Enabled) continue;
                    output.WriteInitSegment(encoder.InitSegmentName, initSegment);
                }
            }
        }

        /// <summary>
        /// Bytes of source audio per transcode window (MediaSegmentDuration of
        /// PCM). Recomputed whenever the source format, the encoders or the
        /// segment duration change.
        ///
        /// With an XHE encoder present the window is rounded to a whole number
        /// of access units at the source sample rate.
        /// </summary>
        private void RecomputeSegmentThreshold()
        {
            if (sourceStream == null) return;
            WaveFormat format = sourceStream.WaveFormat;
            // At 48 kHz stereo 16-bit (192,000 bytes per second) and 2 s, the window is 384,000
            // bytes.
            int bytes = (int)(format.AverageBytesPerSecond * mediaSegmentDuration.TotalSeconds);
            if (encoders.Values.Any(e => e.Profile == CodecProfile.XheAac))
            {
                int xheAus = HLSEncoder.XheSegmentAus(mediaSegmentDuration, format.SampleRate);
                // For XHE the window becomes whole access units times samples per unit times
                // BlockAlign, so every rendition is cut on an access-unit boundary.
                bytes = xheAus * Xhe.XheAacEncoder.AuSamples(format.SampleRate) * format.BlockAlign;
            }
            // The buffer is only reallocated when the threshold actually changes.
            if (bytes == inputBytesPerSegment) return;
            inputBytesPerSegment = bytes;
            // The read buffer is sized to that threshold so a whole window can be
            // pulled off the source in one read.
            readBuffer = new byte[inputBytesPerSegment];
        }

        public void Init(IWaveProvider waveProvider)
        {
            WaveFormat format = waveProvider.WaveFormat;
            // Float input is converted first, so the format check below sees the converted 16-bit
            // PCM format.
            if (format.Encoding == WaveFormatEncoding.IeeeFloat)
            {
                //convert to 16 bit pcm
                waveProvider = waveProvider.ToSampleProvider().ToWaveProvider16();
                format = waveProvider.WaveFormat;
            }
            // Only 16 bit PCM with at most 7 channels at one of the supported rates.
            if (format.BitsPerSample != 16
                || format.Channels > 7
                || format.Encoding != WaveFormatEncoding.Pcm
                || (format.SampleRate != 8000
                    && format.SampleRate != 11025
                    && format.SampleRate != 12000
                    && format.SampleRate != 16000
                    && format.SampleRate != 22050
                    && format.SampleRate != 24000
                    && format.SampleRate != 32000
                    && format.SampleRate != 44100
                    && format.SampleRate != 48000
                    && format.SampleRate != 64000
                    && format.SampleRate != 88200
                    && format.SampleRate != 96000))
            {
                Log?.Invoke("[HLSPackager] -[" + Name + "] - Source Wave format not supported", null);
                throw new FormatException("Wave Format of source not supported");
            }

            sourceStream = waveProvider;
            RecomputeSegmentThreshold();

            foreach (var encoder in encoders.Values)
            {
                // Each encoder gets its own buffer fed by EncodeBytes; overflow discards audio
                // rather than throwing.
                encoder.Init(new BufferedWaveProvider(waveProvider.WaveFormat)
                {
                    DiscardOnBufferOverflow = true,
                    ReadFully = false
                });
            }

            // fMP4 init segments need the source format, so they can only be built now.
            PublishInitSegments();
        }

        /// <summary>
        /// Marks the next segments up to the specified end time.
        /// Any existing markings will be overwritten.
        /// </summary>
        /// <param name="end">The end time</param>
        public void MarkSegmentsTillTime(DateTime end)
        {
            // An end time already in the past gives a negative period, which MarkSegmentsForPeriod
            // ignores.
            MarkSegmentsForPeriod(end - DateTime.Now);
        }
        public void MarkSegmentsForPeriod(int periodMs)
        {
            MarkSegmentsForPeriod(TimeSpan.FromMilliseconds(periodMs));
        }
        /// <summary>
        /// Marks the segments covering the given period of source audio and
        /// generates a SCTE-35 splice insert for it. Does nothing before Init
        /// or for a period that is not positive.
        /// </summary>
        /// <param name="period"></param>
        public void MarkSegmentsForPeriod(TimeSpan period)
        {
            if (period <= TimeSpan.Zero || sourceStream == null) return;

            Log?.Invoke("HLS Packager:" + Name + " - Begin marking segments for " + period.TotalSeconds.ToString("f2"), null);
            // Setting MarkSegments through the property flushes the current window first when the
            // packager is enabled.
            this.MarkSegments = true;
            // At 192,000 bytes per second a 30 s break marks 5,760,000 bytes.
            this.markingBytes = (int)(period.TotalSeconds * sourceStream.WaveFormat.AverageBytesPerSecond);
            this.markingBytesRemaining = this.markingBytes;

            GenerateSCTE35(period.TotalSeconds);
        }

        // Serialises packaging and changes to the encoder and output sets.
        private readonly object _encodeMutex = new object();

        /// <summary>
        /// Package the specified number of bytes. This could include multiple HLS segments
        /// </summary>
        /// <param name="ByteCount">Byte count.</param>
        /// <remarks>
        /// Writes the same byte count into every enabled rendition and packages one
        /// transcode window each time a window is complete, so all renditions emit
        /// each segment at the same time.
        /// </remarks>
        public void EncodeBytes(int ByteCount)
        {
            if (sourceStream == null)
            {
                Log?.Invoke("[HLSPackager] -[" + Name + "] - EncodeBytes called before Init", null);
                return;
            }

            while (ByteCount > 0)
            {
                // Pull at most to the end of the current window so nothing
                // carries into the next package boundary.
                int chunkThreshold = Math.Min(inputBytesPerSegment,
                    markingBytesRemaining > 0 ? markingBytesRemaining : inputBytesPerSegment);
                int readBytes = Math.Min(ByteCount, chunkThreshold - segmentByteCount);

                int bytesRead = sourceStream.Read(readBuffer, 0, readBytes);
                ByteCount -= bytesRead;
                segmentByteCount += bytesRead;
                // A short read is logged; the encoders are fed just the bytes actually read
                // and the loop reads again, unless nothing was read, which ends the call.
                if (bytesRead != readBytes)
                {
                    Log?.Invoke("[HLSPackager] -[" + Name + "] - Input buffer underfilled", null);
                }
                if (bytesRead <= 0) break;

                foreach (var encoder in encoders.Values)
                {
                    if (encoder.SourceProvider == null)
                    {
                        // Encoder added after Init — give it its own source buffer
                        // now so it can be brought enabled on its own.
                        encoder.Init(new BufferedWaveProvider(sourceStream.WaveFormat)
                        {
                            DiscardOnBufferOverflow = true,
                            ReadFully = false
                        });
                    }
                    // A disabled encoder is not fed at all.
                    if (!encoder.Enabled) continue;
                    ((BufferedWaveProvider)encoder.SourceProvider).AddSamples(readBuffer, 0, bytesRead);
                    encoder.EncodeBytes(bytesRead);
                }

                // A short read leaves segmentByteCount under the threshold, so packaging waits
                // until later reads complete the window.
                if (segmentByteCount >= chunkThreshold)
                    Package();
            }
        }

        public void Dispose()
        {
            Log?.Invoke("[HLSPackager] -[" + Name + "] -  Disposing", null);
            // Dispose stops the packager and disposes encoders but does not dispose outputs, which
            // stay owned by their creator.
            Stop();

            foreach (var encoder in encoders.Values)
            {
                encoder.Dispose();
            }
        }

        public void SetMetadata(string key, string value)
        {
            switch (key.ToUpperInvariant())
            {
                case "CUE":
                    // "TRUE..." turns marking on with no duration, so it stays on until switched
                    // off or a timed break ends it.
                    if (value.ToUpperInvariant().StartsWith("TRUE"))
                    {
                        MarkSegments = true;
                    }
                    else if (value == "0" || !double.TryParse(value, out double seconds))
                    {
                        MarkSegments = false;
                    }
                    else
                    {
                        MarkSegmentsForPeriod(TimeSpan.FromSeconds(seconds));
                    }
                    // Every CUE value is recorded in the history, whatever marking it caused.
                    AddToHistory(key, value);
                    break;
                case "TITLE":
                    this.Title = value;
                    AddToHistory(key, value);
                    break;
                default:
                    break;
            }
        }

        private void AddToHistory(string key, string value)
        {
            //add to history with insert datetime
            MetadataHistory.Enqueue(Tuple.Create(DateTime.Now, key, value));
            //keep at most 50 entries
            while (MetadataHistory.Count > 50)
            {
                MetadataHistory.Dequeue();
            }

        }

        public string GetMetadata(string key)
        {
            string res = string.Empty;
            switch (key.ToUpperInvariant())
            {
                case "CUE":
                    // Returns the marking state as "True" or "False", not the break duration that
                    // was set.
                    res = MarkSegments.ToString();
                    break;
                case "TITLE":
                    res = Title ?? "";
                    break;
                default:
                    break;
            }
            return res;
        }

        public void SetMetadata(Dictionary<string, string> metadata)
        {
            foreach (KeyValuePair<string, string> kvp in metadata)
            {
                SetMetadata(kvp.Key, kvp.Value);
            }
        }

    }
}
