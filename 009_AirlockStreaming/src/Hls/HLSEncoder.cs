/*
 * Turns PCM from an IWaveProvider into AAC or xHE-AAC and builds HLS media segments and playlists
 * from it. After construction, Init gives the encoder its source and allocates the buffers,
 * repeated EncodeBytes calls append encoded access units to middleBuffer, and each Package call
 * cuts what has gathered into a numbered segment. A segment is either ADTS bytes carrying an ID3
 * timestamp or an fMP4 fragment. Segments sit in a rolling window, SegmentChanged reports each one
 * added or removed, and GetPlaylist and MasterDetails describe the window. The buffer position,
 * the per-segment access-unit sizes and the run flag are shared between EncodeBytes, Package and
 * ConfigureEncoder.
 */
using System.Globalization;
using System.Text;
using Airlock.Streaming.Aac;
using NAudio.Wave;

namespace Airlock.Streaming.Hls
{
    public class HLSEncoder : IDisposable
    {
        #region Fields

        /// <summary>
        /// Set by Dispose; once true, EncodeBytes and Package return without doing anything.
        /// </summary>
        private bool disposed;
        private DateTime Start;
        /// <summary>
        /// Total of the segment lengths since Init, kept below HLSPRIVID3Frame.MaxTimestamp. It
        /// feeds the ID3 timestamp and the SCTE-35 splice PTS.
        /// </summary>
        private TimeSpan Runtime = TimeSpan.Zero;
        /// <summary>
        /// Count of encoded bytes waiting in middleBuffer. Package resets it to 0 or to the
        /// carried-over residue, and ConfigureEncoder zeroes it for fMP4.
        /// </summary>
        private int middleBufferPosition;

        /// <summary>
        /// PCM bytes consumed since the last Package, which resets it.
        /// </summary>
        private int segmentInputBytes;
        /// <summary>
        /// Whether the last access unit scanned by the previous Package had its top bit set, so a
        /// run that continues across a segment boundary is not taken as a new run start.
        /// </summary>
        private bool prevAuFlagged;
        /// <summary>
        /// Double buffer: Package swaps the two arrays. An ADTS segment's payload is the array
        /// itself, so its bytes stay valid only until encoding writes into that array again after
        /// the next Package.
        /// </summary>
        private byte[] middleBuffer = [];
        private byte[] middleBufferBackup = [];
        /// <summary>Access units encoded into the current segment, in order.</summary>
        private readonly List<int> segmentAuSizes = [];

        private IWaveProvider? waveProvider;
        /// <summary>
        /// True when the previous packaged segment was inside a cue-out; AddCueManifestStrings uses
        /// it to choose between CUE-OUT, CUE-OUT-CONT and CUE-IN.
        /// </summary>
        private bool markingSegments;
        private HlsContainer container;
        public StreamLogger? Log { get; set; }

        /// <summary>
        /// The source PCM provider this encoder was initialised with, or null if it hasn't
        /// been initialised yet.
        /// </summary>
        public IWaveProvider? SourceProvider => waveProvider;

        #endregion

        #region Events

        /// <summary>
        /// Raised with Added for each packaged segment, with Removed when a segment leaves
        /// OldSegments, and with Removed for every held segment on Dispose.
        /// </summary>
        public event EventHandler<SegmentChangedEventArgs>? SegmentChanged;

        #endregion

        #region Properties

        /// <summary>
        /// This encoders ID
        /// </summary>
        public int Id { get; set; } = -1;
        /// <summary>
        /// This encoders name
        /// </summary>
        public string Name { get; internal set; }

        /// <summary>
        /// Init sizes the buffers from this value, so changing it after Init does not resize them.
        /// </summary>
        public TimeSpan MediaSegmentDuration { get; internal set; }

        /// <summary>
        /// The media-sequence number of the most recently produced segment.
        /// </summary>
        public int CurrentSegmentIndex { get; private set; }

        /// <summary>The fixed wall-clock epoch segment numbering is derived from.</summary>
        public static readonly DateTime SegmentIndexEpoch = new(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// The media-sequence number for a given instant:
        /// floor((utc - epoch) / segment duration), with the duration at least half a second.
        /// </summary>
        public static int WallClockSegmentIndex(DateTime utcNow, TimeSpan segmentDuration)
            => (int)((utcNow - SegmentIndexEpoch).TotalSeconds / Math.Max(segmentDuration.TotalSeconds, 0.5));

        /// <summary>
        /// Access units per HLS segment: the segment duration rounded to whole xHE-AAC
        /// access units, and never fewer than one.
        /// </summary>
        internal static int XheSegmentAus(TimeSpan segmentDuration, int sampleRate)
            => Math.Max(1,
                (int)Math.Round(segmentDuration.TotalSeconds * sampleRate / Xhe.XheAacEncoder.AuSamples(sampleRate)));

        /// <summary>
        /// When true, only the first segment listed in the playlist gets a program date-time tag.
        /// </summary>
        public bool EmitProgramDateTime { get; set; } = false;

        /// <summary>
        /// The Output Profile for this encoder. <seealso cref="CodecProfile.AAClc"/>,
        /// <seealso cref="CodecProfile.HE_AAC"/>, <seealso cref="CodecProfile.HEv2_AAC"/>
        /// and <seealso cref="CodecProfile.XheAac"/> are supported.
        /// </summary>
        public CodecProfile Profile
        {
            get => profile;
            set
            {
                // Assigning the current value does not rebuild the encoder.
                if (profile != value)
                {
                    profile = value;
                    // ConfigureEncoder sets Enabled to false, and this setter does not restore it,
                    // unlike Container.
                    ConfigureEncoder();
                }
            }
        }
        /// <summary>
        /// The encoding bitrate for this encoders AAC encoder
        /// </summary>
        public int Bitrate
        {
            get => bitrate;
            set
            {
                if (bitrate != value)
                {
                    bitrate = value;
                    // Rebuilds the encoder the same way as Profile and also leaves Enabled false.
                    ConfigureEncoder();
                }
            }
        }
        /// <summary>
        /// Stream is on/off
        /// </summary>
        public bool Enabled { get; set; } = true;

        /// <summary>
        /// Number of segments to keep in the playlist
        /// </summary>
        public int SegmentCount { get; set; } = 10;

        /// <summary>
        /// The container this encoder emits: ADTS (.aac segments) or fragmented MP4
        /// (.m4s segments with an init segment). Changing it rebuilds the encoder.
        /// </summary>
        public HlsContainer Container
        {
            get => container;
            set
            {
                if (container != value)
                {
                    container = value;
                    // Container saves Enabled before the rebuild and restores it afterwards,
                    // because ConfigureEncoder clears it.
                    bool wasEnabled = Enabled;
                    ConfigureEncoder();
                    Enabled = wasEnabled;
                }
            }
        }

        /// <summary>
        /// While this is undefined, or bitrate is not positive, ConfigureEncoder builds no encoder.
        /// </summary>
        private CodecProfile profile = CodecProfile.undefined;
        /// <summary>
        /// Current TargetLufs
        /// </summary>
        public double TargetLufs { get; }
        /// <summary>
        /// In bits per second. ADTS segment length is payload bits divided by this value, and
        /// xHE-AAC receives it divided by 1000.
        /// </summary>
        private int bitrate = -1;

        /// <summary>
        /// Encoded parts that make up the current (and in process) segment
        /// </summary>
        public Queue<HLSSegment> CurrentSegments = [];

        /// <summary>
        /// Encoded parts that made up the previous segment
        /// </summary>
        public Queue<HLSSegment> OldSegments = [];

        #endregion

        #region Constructors

        /// <summary>
        /// Fields are set directly rather than through the properties, so ConfigureEncoder runs
        /// once, at the end, with every value in place.
        /// </summary>
        public HLSEncoder(string Name, CodecProfile profile, int Bitrate, HlsContainer container = HlsContainer.Adts, double targetLufs = -23)
        {
            Log?.Invoke($"[HLSEncoder] - {Name} - Created", null);
            // Must be set before ConfigureEncoder and Init, which derive the RAP cadence and the
            // buffer size from it.
            MediaSegmentDuration = TimeSpan.FromSeconds(5);
            this.Name = Name;
            this.profile = profile;
            bitrate = Bitrate;
            this.container = container;
            TargetLufs = targetLufs;
            ConfigureEncoder();
            // Turns the stream back on after ConfigureEncoder has switched it off.
            Enabled = true;
        }

        #endregion

        #region Public Functions

        /// <summary>
        /// Called to configure the encoder with the current <seealso cref="Bitrate"/> and <seealso cref="Profile"/>
        /// </summary>
        public void ConfigureEncoder()
        {
            // Without a defined profile and a positive bitrate, the existing encoder and its
            // buffers stay as they are.
            if (Profile != CodecProfile.undefined && bitrate > 0)
            {
                Enabled = false;

                if (profile != CodecProfile.XheAac)
                {
                    // fMP4 stores bare access units in its own boxes, so the muxer emits raw
                    // frames there; ADTS keeps per-frame headers.
                    Encoder = new AacEncoder(AacProfiles.ProfileToFDKMode(profile), bitrate)
                    {
                        TransportMux = container == HlsContainer.Fmp4
                            ? TransportMux.Raw
                            : TransportMux.Adts,
                    };
                }
                else
                {
                    // Bits per second become kilobits here, so 64000 becomes 64.
                    Encoder = new Xhe.XheAacEncoder(bitrate / 1000, TargetLufs);
                }

                // When Init has already run, the rebuilt encoder is initialised against the same
                // source. The xHE RAP interval is set first so it is in place before Init.
                if (SourceProvider is not null)
                {
                    // Re-initialise the rebuilt encoder against the existing source.
                    ConfigureXheRapCadence();
                    Encoder.Init(SourceProvider);
                }

                // Access-unit sizes and the run flag describe the old encoder's output, so they
                // are discarded.
                segmentAuSizes.Clear();
                prevAuFlagged = false;
                // fMP4 bytes need matching access-unit sizes, so buffered output is dropped with them.
                if (container == HlsContainer.Fmp4)
                {
                    // Only fMP4 drops buffered bytes, because they would no longer match the
                    // cleared size list; ADTS keeps what was already encoded.
                    middleBufferPosition = 0;
                }
            }
        }

        /// <summary>
        /// Initializes the audio encoder for use
        /// </summary>
        /// <param name="waveProvider"></param>
        public void Init(IWaveProvider waveProvider)
        {
            // Stored before ConfigureXheRapCadence runs, because that method reads the sample rate
            // from this field.
            this.waveProvider = waveProvider;
            /// buffer full_segment_length * 2
            int bufferSIze = (int)(2.0 * MediaSegmentDuration.TotalSeconds * waveProvider.WaveFormat.AverageBytesPerSecond);
            // Twice the segment duration of PCM input. For example, 5 s of 48 kHz stereo 16-bit
            // input at 192000 B/s gives 1,920,000 bytes.
            middleBuffer = new byte[bufferSIze];
            middleBufferBackup = new byte[bufferSIze];

            Start = DateTime.Now;
            Runtime = TimeSpan.Zero;

            // xHE-AAC: the RAP interval is the segment duration in whole access units.
            ConfigureXheRapCadence();

            // Does nothing when no encoder was configured.
            Encoder?.Init(waveProvider);
        }

        /// <summary>
        /// Sets the xHE-AAC encoder's RAP interval to the configured segment duration,
        /// rounded to a whole number of access units.
        /// </summary>
        private void ConfigureXheRapCadence()
        {
            // Applies only to an xHE-AAC encoder that already has a source.
            if (Encoder is not Xhe.XheAacEncoder xhe || waveProvider is null)
            {
                return;
            }

            int rate = waveProvider.WaveFormat.SampleRate;
            // If AuSamples returned 2048 at 48 kHz, a 5 s segment would round 117.19 to 117 access
            // units, giving an interval of 239,616 samples.
            xhe.RapIntervalSamples = XheSegmentAus(MediaSegmentDuration, rate)
                * Xhe.XheAacEncoder.AuSamples(rate);
        }

        /// <summary>
        /// Null until ConfigureEncoder sees a defined profile and a positive bitrate.
        /// </summary>
        private IAudioEncoder? Encoder { get; set; }
        /// <summary>
        /// The master playlist stream information for this encoder
        /// </summary>
        public string MasterDetails
        {
            get
            {
                // AAC takes its object type from Common.AACAOTMap using the encoder mode; xHE-AAC
                // uses 42.
                int? AOT = profile == CodecProfile.undefined ? null : Encoder switch
                {
                    AacEncoder aac => (int)Common.AACAOTMap[aac.Mode],
                    Xhe.XheAacEncoder => 42,
                    _ => null,
                };

                // Returns "ERROR" when the profile is undefined or no encoder exists. Otherwise it
                // returns a stream-info line followed by the rendition playlist name.
                return AOT is null
                    ? "ERROR"
                    : $"#EXT-X-STREAM-INF:BANDWIDTH={Encoder?.BitRate},CODECS=\"mp4a.40.{AOT}\"\r\n" + Name + ".m3u8\r\n";
            }
        }
        /// <summary>
        /// Encodes bytes to the current media segment if the buffer is full packages the segment
        /// </summary>
        /// <param name="ByteCount"></param>
        public void EncodeBytes(int ByteCount)
        {
            if (disposed || Encoder is null)
            {
                return;
            }

            // EncodeFrame fills count with the encoded bytes and decodedBytes with the PCM bytes
            // it consumed.
            int count = 0;
            byte[] bytes;
            int decodedBytes = 0;
            int encodedBytes = 0;

            // ByteCount is measured in PCM input bytes, and the loop runs until that much input
            // has been consumed.
            while (ByteCount > 0)
            {
                try
                {
                    bytes = Encoder.EncodeFrame(ref count, ref decodedBytes, false);
                    ByteCount -= decodedBytes;
                    encodedBytes += decodedBytes;
                    segmentInputBytes += decodedBytes;
                    // When a frame neither consumes input nor produces output, there is nothing
                    // more to encode yet, so the loop exits.
                    if (count == 0 && decodedBytes == 0)
                    {
                        break;
                    }

                    Buffer.BlockCopy(bytes, 0, middleBuffer, middleBufferPosition, count);
                    middleBufferPosition += count;

                    // fMP4 keeps the size of every access unit; Package needs them for the sample
                    // table and to find cut points.
                    if (count > 0 && container == HlsContainer.Fmp4)
                    {
                        segmentAuSizes.Add(count);
                    }
                }
                catch (Exception ex)
                {
                    Log?.Invoke($"[HLSEncoder] - {Name} - Exception occurred during encoding {ex}", ex);
                    // An encoder exception ends this call, and the bytes already appended stay in
                    // the buffer.
                    break;
                }
            }
        }

        /// <summary>
        /// Disposes this encoder
        /// </summary>
        public void Dispose()
        {
            // Set first so that later EncodeBytes and Package calls return immediately.
            disposed = true;
            Log?.Invoke($"[HLSEncoder] - {Name} - Disposing", null);
            // Union removes each distinct segment once, even if it appears in both queues.
            foreach (HLSSegment? segment in OldSegments.Union(CurrentSegments))
            {
                SegmentChanged?.Invoke(this, new() { ChangeType = ChangeType.Removed, Segment = segment });
            }

            // Handlers are detached only after they have received the removal events.
            SegmentChanged = null!;

            Encoder?.Dispose();
        }
        #endregion

        #region Internal Functions

        /// <summary>
        /// Packages an encoded segment
        /// </summary>
        internal void Package(bool markSegments, double duration = -1, double elapsed = -1, Scte35.Scte35Message? scte35Message = null)
        {
            if (waveProvider is null)
            {
                Log?.Invoke($"[HLSEncoder] - {Name} - Package function exited: waveProvider is null.", null);
                return;
            }

            if (disposed)
            {
                return;
            }

            HLSSegment segment = new();

            // Captures the filled buffer and its length before the swap makes a fresh buffer
            // current.
            byte[] tmpBuf = middleBuffer;
            int tmpBufSize = middleBufferPosition;

            // Only xHE-AAC in fMP4 needs the run-start cut below.
            bool fmp4Xhe = container == HlsContainer.Fmp4 && Encoder is Xhe.XheAacEncoder;

            // For xHE-AAC in fMP4, the segment is cut before the last access unit whose top bit
            // starts a new flagged run; the access units after the cut carry over to the next segment.
            List<int>? residueSizes = null;
            int auBase = 0;
            // Example: sizes [300,280,310] with top bits [1,0,1] and prevAuFlagged false. Index 0
            // is skipped because i is 0, and index 2 starts a run, so the cut falls at offset 580.
            // The segment takes 580 bytes, and [310] carries over. When several run starts exist,
            // the last one wins.
            if (fmp4Xhe && segmentAuSizes.Count > 0)
            {
                int cutIndex = -1;
                int cutOffset = 0;
                int offset = 0;
                bool previousFlagged = prevAuFlagged;
                for (int i = 0; i < segmentAuSizes.Count; i++)
                {
                    // Reads the top bit of the first byte of each access unit.
                    bool flagged = (middleBuffer[offset] & 0x80) != 0;
                    if (flagged && !previousFlagged && i > 0)
                    {
                        cutIndex = i;
                        cutOffset = offset;
                    }
                    previousFlagged = flagged;
                    offset += segmentAuSizes[i];
                }

                if (cutIndex > 0)
                {
                    residueSizes = segmentAuSizes.GetRange(cutIndex, segmentAuSizes.Count - cutIndex);
                    segmentAuSizes.RemoveRange(cutIndex, segmentAuSizes.Count - cutIndex);
                    auBase = cutOffset;
                    tmpBufSize = cutOffset;
                    // The residue begins with a flagged access unit, but it becomes index 0 next
                    // time, which the i > 0 test skips anyway.
                    prevAuFlagged = false;
                }
                else
                {
                    // With no cut, the last access unit's flag carries into the next scan.
                    prevAuFlagged = previousFlagged;
                    if ((middleBuffer[0] & 0x80) == 0)
                    {
                        Log?.Invoke(
                            $"[HLSEncoder] - {Name} - segment does not start on an IPF (no run start in window) — joins here will glitch",
                            null);
                    }
                }
            }

            // Swaps the two buffers so EncodeBytes writes into the other array while tmpBuf
            // becomes this segment's payload.
            middleBufferPosition = 0;
            middleBuffer = middleBufferBackup;
            middleBufferBackup = tmpBuf;

            // Moves the carried-over access units to the front of the new buffer so they open the
            // next segment.
            if (residueSizes is not null)
            {
                int residueBytes = residueSizes.Sum();
                Buffer.BlockCopy(tmpBuf, auBase, middleBuffer, 0, residueBytes);
                middleBufferPosition = residueBytes;
            }

            // Numbering starts from the wall clock. At 5 s segments, 100 s after the epoch gives
            // 20, so the first segment is 21.
            if (CurrentSegmentIndex == 0)
            {
                // First segment: derive the number from the shared epoch rather than starting at 1.
                CurrentSegmentIndex = WallClockSegmentIndex(DateTime.UtcNow, MediaSegmentDuration);
            }

            segment.SegmentIndex = ++CurrentSegmentIndex;

            // fMP4 path. The decode time is segment index times samples per segment, for example
            // 21 × 240000 at 5 s and 48 kHz.
            if (container == HlsContainer.Fmp4 && waveProvider is not null)
            {
                int sampleRate = waveProvider.WaveFormat.SampleRate;
                int samplesPerAu = SamplesPerAccessUnit;
                long segmentSamples = (long)(MediaSegmentDuration.TotalSeconds * sampleRate);
                if (fmp4Xhe)
                {
                    // xHE-AAC uses the rounded whole-access-unit count, so decode times line up
                    // with the RAP cadence.
                    segmentSamples = (long)XheSegmentAus(MediaSegmentDuration, sampleRate) * samplesPerAu;
                }

                // The decode time follows from the segment index.
                long decodeTime = segment.SegmentIndex * segmentSamples;

                // Only tmpBufSize bytes are passed, which leaves out the residue after a cut.
                segment.AudioPayload = Fmp4.Fmp4MediaSegment.Build(
                    (uint)segment.SegmentIndex, decodeTime, segmentAuSizes, samplesPerAu,
                    new ReadOnlySpan<byte>(tmpBuf, 0, tmpBufSize));
                segment.PayloadSize = segment.AudioPayload.Length;
                // For example, 235 access units × 1024 samples / 48000 ≈ 5.013 s.
                segment.SegmentLength = (double)segmentAuSizes.Count * samplesPerAu / sampleRate;

                // The residue sizes become the start of the next segment's list.
                segmentAuSizes.Clear();
                if (residueSizes is not null)
                {
                    segmentAuSizes.AddRange(residueSizes);
                }
            }
            else
            {
                segment.AudioPayload = tmpBuf;
                segment.PayloadSize = tmpBufSize;
                // For example, 40000 bytes × 8 / 64000 bps = 5 s.
                segment.SegmentLength = (double)(segment.PayloadSize * 8) / bitrate;
            }

            segmentInputBytes = 0;

            segment.WallClockUtc = DateTime.UtcNow;
            TimeSpan segmentRuntime = Runtime + TimeSpan.FromSeconds(segment.SegmentLength);
            // When the runtime would pass the ID3 timestamp limit, both it and Start move back by
            // the limit.
            if (segmentRuntime > HLSPRIVID3Frame.MaxTimestamp)
            {
                Start += HLSPRIVID3Frame.MaxTimestamp;
                segmentRuntime = segmentRuntime - HLSPRIVID3Frame.MaxTimestamp;
            }
            Runtime = segmentRuntime;

            // The cast requires a splice-insert command. The PTS uses 90 kHz ticks masked to 33
            // bits, so 10 s gives 900000.
            if (scte35Message is not null)
            {
                ((Scte35.SpliceCommandInsert)scte35Message.SpliceInfoSection.SpliceCommand).SpliceTime = new()
                {
                    TimeSpecifiedFlag = true,
                    PTSTime = ((ulong)(Runtime.TotalMilliseconds * 90)) & 0x1FFFFFFFF,
                };

                // Sealed after the splice time is set, so the encoded section includes it.
                scte35Message.SpliceInfoSection.Seal();
            }

            // Only ADTS segments carry the ID3 PRIV timestamp.
            if (container == HlsContainer.Adts)
            {
                segment.ID3Tag = new ID3v2Tag();
                segment.ID3Tag.Frames.Add(new HLSPRIVID3Frame()
                {
                    TimeStamp = segmentRuntime,
                });
            }

            Log?.Invoke($"[HLSEncoder] - {Name} - Created segment {segment.SegmentIndex} Length {segment.SegmentLength}", null);
            // Cue tags are attached before the enqueue and the Added event, so handlers and the
            // playlist both see them.
            AddCueManifestStrings(segment, markSegments, duration, elapsed, scte35Message);
            CurrentSegments.Enqueue(segment);

            SegmentChanged?.Invoke(this, new() { ChangeType = ChangeType.Added, Segment = segment });

            // CurrentSegments holds at most SegmentCount segments, and OldSegments holds another
            // SegmentCount. With 10, the 21st segment triggers removal of the first, so files
            // outlive their playlist entry by one window.
            if (CurrentSegments.Count > SegmentCount)
            {
                segment = CurrentSegments.Dequeue();
                OldSegments.Enqueue(segment);
                if (OldSegments.Count > SegmentCount)
                {
                    SegmentChanged?.Invoke(this, new() { ChangeType = ChangeType.Removed, Segment = OldSegments.Dequeue() });
                }
            }
        }

        internal string GetPlaylist()
        {
            string M3U8Header = "#EXTM3U\r\n";
            // Version 7 is used for fMP4, which relies on EXT-X-MAP; ADTS uses 3.
            string Version = $"#EXT-X-VERSION:{(container == HlsContainer.Fmp4 ? 7 : 3)}\r\n";
            // The media sequence is the index of the oldest listed segment, or 0 when the list is
            // empty.
            string SequenceNumber = $"#EXT-X-MEDIA-SEQUENCE:{(CurrentSegments.Count > 0 ? CurrentSegments.Peek().SegmentIndex : 0)}\r\n";

            string prefaceInformation =
                $"{M3U8Header}" +
                $"{Version}" +
                $"{SequenceNumber}" +
                $"#EXT-X-TARGETDURATION:{(int)MediaSegmentDuration.TotalSeconds + 1}\r\n";
            if (container == HlsContainer.Fmp4)
            {
                prefaceInformation += $"#EXT-X-MAP:URI=\"{InitSegmentName}\"\r\n";
            }

            bool firstInQueue = true;
            foreach (HLSSegment part in CurrentSegments)
            {
                string m3u8Parts = "";
                // PDT on the first part only, and only when configured.
                if (firstInQueue && EmitProgramDateTime && part.WallClockUtc is not null)
                {
                    m3u8Parts += $"#EXT-X-PROGRAM-DATE-TIME:{part.WallClockUtc.Value:yyyy-MM-dd'T'HH:mm:ss.fff'Z'}\r\n";
                }

                firstInQueue = false;
                
                // Invariant culture keeps a dot as the decimal separator whatever the host locale.
                m3u8Parts += $"#EXTINF:{part.SegmentLength.ToString(CultureInfo.InvariantCulture)},\r\n";
                foreach (string additionalString in part.AdditionalManifestStrings)
                {
                    m3u8Parts += additionalString + "\r\n";
                }

                m3u8Parts += GetSegmentName(part) + "\r\n";

                prefaceInformation += m3u8Parts;
            }

            return prefaceInformation;
        }

        /// <summary>
        /// The extension is added only for a non-negative profile. Name "hi" with index 21 in fMP4
        /// gives hi000000021.m4s.
        /// </summary>
        public string GetSegmentName(HLSSegment segment)
            => Name + segment.SegmentIndex.ToString("000000000") +
               ((int)Profile > -1 ? (container == HlsContainer.Fmp4 ? ".m4s" : ".aac") : "");
        
        public string InitSegmentName => Name + "-init.mp4";

        /// <summary>
        /// Treats FrameSize as PCM bytes per frame; 4096 bytes of 16-bit stereo gives 1024 samples.
        /// It falls back to 1024 when no size is known.
        /// </summary>
        private int SamplesPerAccessUnit
        {
            get
            {
                if (waveProvider is null || Encoder is null || Encoder.FrameSize <= 0)
                {
                    return 1024;
                }

                return Encoder.FrameSize / (waveProvider.WaveFormat.Channels * sizeof(short));
            }
        }

        /// <summary>
        /// Builds the fMP4 init segment for this rendition from the encoder's
        /// AudioSpecificConfig. Null when this encoder isn't running the fMP4 container.
        /// </summary>
        public byte[]? BuildInitSegment()
        {
            // Returns null unless the container is fMP4 and Init has supplied a source.
            if (container != HlsContainer.Fmp4 || waveProvider is null)
            {
                return null;
            }

            byte[]? asc = Encoder switch
            {
                AacEncoder aac => aac.AudioSpecificConfig,
                Xhe.XheAacEncoder xhe => xhe.AudioSpecificConfig,
                _ => null,
            };

            // An empty or missing AudioSpecificConfig yields no init segment.
            if (asc is null || asc.Length <= 0)
            {
                return null;
            }

            return Fmp4.Fmp4InitSegment.Build(
                waveProvider.WaveFormat.SampleRate, waveProvider.WaveFormat.Channels, asc);
        }
        #endregion

        /// <summary>
        /// Works as a two-state machine across successive segments, driven by the previous
        /// segment's markSegments value.
        /// </summary>
        private void AddCueManifestStrings(HLSSegment segment, bool markSegments, double duration = -1, double elapsed = -1, Scte35.Scte35Message? scte35Message = null)
        {
            if (markSegments)
            {
                string cueString = "#EXT-X-CUE-OUT";
                // The first marked segment gets CUE-OUT. When duration is positive it gets a
                // Duration value, preceded by an OATCLS line if a SCTE-35 message exists.
                if (!markingSegments)
                {
                    if(duration > 0)
                    {
                        cueString = (scte35Message is not null ? ("#EXT-OATCLS-SCTE35:" + scte35Message.SpliceInfoSection.EncodeToBase64() + "\r\n" + cueString) : cueString);
                        cueString += ": Duration=" + duration.ToString("F2", CultureInfo.InvariantCulture);
                    }
                }
                else
                {
                    // Later marked segments get CUE-OUT-CONT, with elapsed time and duration when
                    // both are given.
                    cueString += "-CONT";
                    if(duration > -1 && elapsed > -1)
                    {
                        cueString += ": ElapsedTime=" + elapsed.ToString("F2", CultureInfo.InvariantCulture) + ",Duration=" + duration.ToString("F2", CultureInfo.InvariantCulture) + ",SCTE35=" + scte35Message?.SpliceInfoSection.EncodeToBase64();
                    }
                }

                segment.AdditionalManifestStrings.Add(cueString);
            }
            else
            {
                // The first unmarked segment after a marked run gets CUE-IN.
                if (markingSegments == true)
                {
                    segment.AdditionalManifestStrings.Add("#EXT-X-CUE-IN");
                }
            }
            Log?.Invoke($"[HLSEncoder] - {Name} - Segment {segment.SegmentIndex} set cue string: {segment.AdditionalManifestStrings.LastOrDefault()}", null);
            markingSegments = markSegments;
        }
    }
}
