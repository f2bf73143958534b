using Airlock.Streaming.Aac;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Airlock.Streaming.Rtmp
{
    /// <summary>
    /// Wave stream RTMP packaging. Supports setting up multiple transports.
    /// </summary>
    public class RTMPPackager : IDisposable
    {
        /// <summary>
        /// Approximate interval between encode attempts in ms.
        /// </summary>
        public static readonly int MSPerEncode = 50;

        /// <summary>
        /// Null when no logger was passed, so every log call goes through ?.Invoke.
        /// </summary>
        private readonly StreamLogger _log;
        /// <summary>
        /// Returns a snapshot array, so callers may iterate it while outputs are added or removed.
        /// </summary>
        public RTMPSocket[] RTMPSockets => rtmpSockets.Values.ToArray();

        /// <summary>
        /// Milliseconds of audio per encoded frame, set in Play from the frame size and the source
        /// byte rate.
        /// </summary>
        private double _frameTime;
        /// <summary>
        /// Fractional milliseconds left over after truncating a timestamp, carried into the next
        /// frame.
        /// </summary>
        private double _frameRemainder;

        /// <summary>
        /// Keyed by socket Id, so adding two sockets with the same Id throws from Dictionary.Add.
        /// </summary>
        private Dictionary<int, RTMPSocket> rtmpSockets = new Dictionary<int, RTMPSocket>();
        private AACModes? profile = null;
        /// <summary>
        /// The AAC profile.
        /// </summary>
        public AACModes? Profile
        {
            get => profile;
            set
            {
                // Assigning the current value again does nothing, so the encoder is not rebuilt on
                // every set.
                if (profile != value)
                {
                    profile = value;
                    ConfigureEncoder();
                }
            }
        }

        /// <summary>
        /// -1 marks the bitrate as unset; ConfigureEncoder does nothing until it is positive.
        /// </summary>
        private int bitrate = -1;
        /// <summary>
        /// The AAC bitrate.
        /// </summary>
        public int Bitrate
        {
            get => bitrate;
            set
            {
                if (bitrate != value)
                {
                    bitrate = value;
                    ConfigureEncoder();
                }
            }
        }

        /// <summary>
        /// RTMP name.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// RTMP ID.
        /// </summary>
        public int Id { get; set; } = -1;
        /// <summary>
        /// Is RTMP playing?
        /// </summary>
        public bool Enabled { get; private set; } = false;

        IAudioEncoder Encoder;
        IWaveProvider sourceStream;
        Dictionary<string, object> codecMetaData;
        /// <summary>
        /// Bounded to MaxMetadataHistoryEntries and locked on itself, because the property getter
        /// can run on another thread.
        /// </summary>
        private readonly Queue<(DateTime timestamp, string key, string value)> metadataHistory = new Queue<(DateTime, string, string)>();
        private const int MaxMetadataHistoryEntries = 50;

        /// <summary>
        /// A chronological record of the most recent metadata values pushed to the streaming clients.
        /// Duplicate values that do not change the current metadata are not included.
        /// </summary>
        public IReadOnlyList<(DateTime timestamp, string key, string value)> MetadataHistory
        {
            get
            {
                lock (metadataHistory)
                {
                    // Returns a copy, so callers never see the queue change under them.
                    return metadataHistory.ToList();
                }
            }
        }

        /// <summary>
        /// RTMP Packager. Encodes PCM waveprovider into AAC and sends to the configured RTMP receivers.
        /// </summary>
        /// <param name="Name">Packager Name.</param>
        /// <param name="log">Optional log callback invoked when exceptions occur.</param>
        public RTMPPackager(string Name, StreamLogger log = null)
        {
            this.Name = Name;
            _log = log;
        }

        /// <summary>
        /// Configure the AAC of the packager.
        /// </summary>
        public void ConfigureEncoder()
        {
            // No encoder is built until both a profile and a positive bitrate have been set.
            if (Profile != null && bitrate > 0)
            {
                // Enabled is cleared before Stop, and Stop calls back into ConfigureEncoder. With
                // Enabled false that inner call does not restart, so it cannot recurse forever.
                bool restart = Enabled;
                Enabled = false;
                if (restart)
                {
                    Stop();
                }

                Encoder = new AacEncoder((AACModes)Profile, bitrate);

                ((AacEncoder)Encoder).TransportMux = TransportMux.RAW;

                if (sourceStream != null)
                {
                    // The new encoder is initialised only if Init has already supplied a source;
                    // otherwise Init does it later.
                    Encoder.Init(sourceStream);
                }

                if (restart)
                {
                    Play();
                }
            }
        }

        /// <summary>
        /// Rename RTMP reciever.
        /// </summary>
        /// <param name="Name">New name.</param>
        public void Rename(string Name)
        {
            this.Name = Name;
        }

        /// <summary>
        /// Start packing and sending. Uses sourceStream.
        /// </summary>
        public void Play()
        {
            // Floating-point division. For example, at 44.1 kHz 16-bit stereo the rate is 176400 B/s,
            // and a 4096-byte frame gives about 23.22 ms. It requires Encoder and
            // sourceStream to be set.
            _frameTime = ((Encoder.FrameSize * 1000.0 / sourceStream.WaveFormat.AverageBytesPerSecond));

            Enabled = true;
            _log?.Invoke($"Packager:{Name} - starting packager externally triggered", null);
            // A fresh dictionary is built on every Play, and every current socket shares this one
            // instance.
            codecMetaData = new Dictionary<string, object>();
            codecMetaData.Add("duration", 0);
            codecMetaData.Add("audiocodecid", (int)RTMPSocket.AudioCodec.AAC);
            codecMetaData.Add("audiodatarate", Encoder.BitRate / 1000);
            codecMetaData.Add("audiosamplerate", sourceStream.WaveFormat.SampleRate);
            codecMetaData.Add("audiosamplesize", sourceStream.WaveFormat.BitsPerSample);
            codecMetaData.Add("stereo", sourceStream.WaveFormat.Channels == 2);
            codecMetaData.Add("Encoder", "CleanStream");

            foreach (RTMPSocket socket in rtmpSockets.Values)
            {
                // Metadata is assigned before Connect so the socket has it as it connects.
                socket.CodecMetaData = codecMetaData;
                socket.Connect();
            }
        }

        /// <summary>
        /// Stop RTMP send.
        /// </summary>
        public void Stop()
        {
            Enabled = false;

            foreach (RTMPSocket socket in rtmpSockets.Values)
            {
                socket.Disconnect(false, 10);
            }

            _log?.Invoke($"Packager:{Name} - stopping packager", null);
            // Rebuilds the AAC encoder so the next Play starts from a fresh encoder state.
            ConfigureEncoder(); //Clean up configuration of AAC encoder
        }

        /// <summary>
        /// Initialize encoding. Will configure the output stream.
        /// </summary>
        /// <param name="waveProvider">Source PCM provider.</param>
        public void Init(IWaveProvider waveProvider)
        {
            WaveFormat srcFormat = waveProvider.WaveFormat;
            // Float sources are converted to 16-bit PCM first, because only 16-bit PCM passes the
            // check below.
            if (srcFormat.Encoding == WaveFormatEncoding.IeeeFloat)
            {
                waveProvider = waveProvider.ToSampleProvider().ToWaveProvider16();
                srcFormat = waveProvider.WaveFormat;
            }

            // Accepts only 16-bit PCM with one or two channels at one of the listed sample rates.
            if (srcFormat.BitsPerSample != 16 ||
                srcFormat.Channels > 2 ||
                srcFormat.Encoding != WaveFormatEncoding.Pcm ||
                ((srcFormat.SampleRate != 8000) &&
                (srcFormat.SampleRate != 11025) &&
                (srcFormat.SampleRate != 12000) &&
                (srcFormat.SampleRate != 16000) &&
                (srcFormat.SampleRate != 22050) &&
                (srcFormat.SampleRate != 24000) &&
                (srcFormat.SampleRate != 32000) &&
                (srcFormat.SampleRate != 44100) &&
                (srcFormat.SampleRate != 48000) &&
                (srcFormat.SampleRate != 64000) &&
                (srcFormat.SampleRate != 88200) &&
                (srcFormat.SampleRate != 96000)))
            {
                _log?.Invoke($"Packager:{Name} - Source Wave format not supported", null);
                throw new FormatException("Wave Format of source not supported");
            }

            sourceStream = waveProvider;
            // Requires ConfigureEncoder to have built Encoder already, or this throws.
            Encoder.Init(sourceStream);
        }

        /// <summary>
        /// Add an RTMP transport as an output to the packager.
        /// </summary>
        /// <param name="Output">RTMP transport</param>
        public void AddOutput(RTMPSocket Output)
        {
            _log?.Invoke($"Packager:{Name} - adding socket {Output.Name}", null);

            if (Enabled)
            {
                // A socket added while playing connects at once with the shared codec metadata;
                // otherwise it waits for Play.
                Output.CodecMetaData = codecMetaData;  //Use same codec data with all RTMP sockets
                Output.Connect();
            }

            rtmpSockets.Add(Output.Id, Output);
        }
        /// <summary>
        /// Remove an RTMP transport from the packager.
        /// </summary>
        /// <param name="Id">The RTMP transport ID.</param>
        public void DeleteOutput(int Id)
        {
            if (rtmpSockets.TryGetValue(Id, out RTMPSocket removed))
            {
                _log?.Invoke($"Packager:{Name} - removing output {removed.Name}", null);
                rtmpSockets.Remove(Id);
            }
            else
            {
                _log?.Invoke($"Packager:{Name} - can't remove output {Id} doesn't exist", null);
            }
        }
        /// <summary>
        /// Encode PCM to AAC and send to outputs.
        /// </summary>
        /// <param name="ByteCount">The PCM bytes to encode (data should be stored in sourceStream).</param>
        public void EncodeBytes(int ByteCount)
        {
            int byteOut = 0;
            byte[] encoded;

            int count = 0;
            while (ByteCount > 0)
            {
                try
                {
                    // byteOut receives the size of the encoded frame and count the PCM bytes
                    // consumed; a call may consume input without yet emitting a frame.
                    encoded = Encoder.EncodeFrame(ref byteOut, ref count, false);
                    ByteCount -= count;

                    // Stops the loop when the encoder makes no progress, so it cannot spin
                    // forever.
                    if (byteOut == 0 && count == 0) break; //Nothing was processed
                }
                catch (Exception e)
                {
                    _log?.Invoke("Exception occurred during encoding", e);
                    break;
                }

                if (byteOut != 0) //If atleast one frame is available - otherwise continue processing wave data until a frame is available
                {
                    foreach (RTMPSocket socket in rtmpSockets.Values)
                    {
                        // The AudioSpecificConfig goes to each socket once, before its first audio
                        // frame.
                        if (!socket.AudioSpecificConfigSet)
                        {
                            if (Encoder is AacEncoder) socket.SetSpecificConfig(((AacEncoder)Encoder).AudioSpecificConfig);
                            socket.AudioSpecificConfigSet = true;
                        }

                        try
                        {
                            // The fraction kept from the previous frame is added, so the rounding
                            // loss is not lost over time. The cast below truncates.
                            double timestamp = _frameTime + _frameRemainder;
                            // This runs inside the per-socket loop, so with several sockets the
                            // remainder advances once per socket, not once per frame.
                            _frameRemainder = timestamp - Math.Truncate(timestamp);

                            socket.SendAudio(encoded, byteOut, RTMPSocket.AudioControlByte(sourceStream.WaveFormat), (uint)timestamp);
                        }
                        catch (Exception e)
                        {
                            // A failure on one socket is logged and the other sockets still
                            // receive the frame.
                            _log?.Invoke($"Exception occured while sending {byteOut} bytes on {socket}", e);
                        }
                    }
                }
            }
        }

        public void Dispose()
        {
            _log?.Invoke($"Packager:{Name} - Disposing", null);
            Stop();
        }

        /// <summary>
        /// Sets a metadata key value pair on every output and sends the metadata.
        /// Values that differ from the current ones are recorded in the metadata history.
        /// </summary>
        /// <param name="key">Metadata key name.</param>
        /// <param name="value">Metadata key value.</param>
        public void SetMetadata(string key, string value)
        {
            try
            {
                bool changed = false;
                foreach (RTMPSocket socket in rtmpSockets.Values)
                {
                    lock (socket.Metadata)
                    {
                        // A key that is missing counts as a change, just as a differing value
                        // does.
                        if (!socket.Metadata.TryGetValue(key, out string current) || value != current)
                        {
                            changed = true;
                            socket.Metadata[key] = value;
                        }
                    }

                    // Metadata is sent to every socket even when nothing changed.
                    socket.SendMetadata(false);
                }

                if (changed)
                {
                    // Recorded once per call, not once per socket, and only when at least one
                    // socket changed.
                    RecordMetadataHistory(key, value);
                }
            }
            catch(Exception e)
            {
                _log?.Invoke($"Packager:{Name} - Failed to send metadata with exception:" + e.ToString(), null);
            }
        }

        /// <summary>
        /// Sets a table of metadata key value pairs on every output and sends the metadata.
        /// Values that differ from the current ones are recorded in the metadata history.
        /// </summary>
        /// <param name="keyValuePairs">A table of public keyvalue pairs.</param>
        public void SetMetadata(Dictionary<string, string> keyValuePairs)
        {
            try
            {
                // Tracks which keys changed on any socket, so each changed key goes into the
                // history once.
                var appliedKeys = keyValuePairs.ToDictionary(kv => kv.Key, kv => false);

                foreach (RTMPSocket socket in rtmpSockets.Values)
                {
                    lock (socket.Metadata)
                    {
                        foreach (var keyValuePair in keyValuePairs)
                        {
                            if (!socket.Metadata.TryGetValue(keyValuePair.Key, out string current) || keyValuePair.Value != current)
                            {
                                appliedKeys[keyValuePair.Key] = true;
                                socket.Metadata[keyValuePair.Key] = keyValuePair.Value;
                            }
                        }
                    }

                    socket.SendMetadata(false);
                }

                foreach (var applied in appliedKeys.Where(p => p.Value))
                {
                    RecordMetadataHistory(applied.Key, keyValuePairs[applied.Key]);
                }
            }
            catch (Exception e)
            {
                _log?.Invoke($"Packager:{Name} - Failed to send metadata table with exception:" + e.ToString(), null);
            }
        }

        private void RecordMetadataHistory(string key, string value)
        {
            lock (metadataHistory)
            {
                metadataHistory.Enqueue((DateTime.Now, key, value));
                // Drops the oldest entries to keep at most 50.
                while (metadataHistory.Count > MaxMetadataHistoryEntries)
                {
                    metadataHistory.Dequeue();
                }
            }
        }

        /// <summary>
        /// Gets a metadata value from the first output.
        /// </summary>
        /// <param name="key">Key to look up data for.</param>
        /// <returns>The value, or null if the key is not set.</returns>
        public string GetMetadata(string key)
        {
            // Throws InvalidOperationException when no outputs exist.
            RTMPSocket sockets = rtmpSockets.First().Value; //Use first built rtmp connection for lookup

            lock (sockets.Metadata)
            {
                return rtmpSockets.First().Value.Metadata.TryGetValue(key, out string dataObject)
                    ? dataObject
                    : null;
            }
        }
    }
}
