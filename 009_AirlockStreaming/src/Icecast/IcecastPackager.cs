/*
 * Encodes PCM audio from an NAudio wave provider into frames with a replaceable encoder (an
 * Mp3Encoder by default) and sends each frame to every Icecast socket registered under its Id.
 * BitrateKbps, SampleRate, Channels and EncoderFactory each rebuild the encoder through
 * ConfigureEncoder once all three numbers are positive, and Init supplies the source to whichever
 * encoder exists. Play then needs both the encoder and the source, or it throws. Afterwards the
 * caller drives EncodeBytes, which paces frames with a fractional timing carry. Metadata is
 * written into each socket's own dictionary under a lock, and changes are logged in
 * MetadataHistory.
 */
using Concentus.Structs;
using Concentus.Enums;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Airlock.Streaming.Icecast
{
    public class IcecastPackager : IDisposable
    {
        /// <summary>
        /// Static, so every packager shares the same logger; it is called with a message and either
        /// the exception or null.
        /// </summary>
        public static StreamLogger Logger { get; set; }

        /// <summary>The encoder currently in effect. Null before
        /// BitrateKbps/SampleRate/Channels are configured.</summary>
        internal Aac.IAudioEncoder ActiveEncoder => Encoder;

        /// <summary>Stream headers of the active encoder, or null if the encoder provides none.</summary>
        public byte[] EncoderStreamHeaders() => (Encoder as IStreamHeaderSource)?.StreamHeaders();

        /// <summary>Creates a fresh encoder for the audio chain. Setting it rebuilds the encoder.</summary>
        public Func<Aac.IAudioEncoder> EncoderFactory
        {
            get => encoderFactory;
            set
            {
                encoderFactory = value;
                ConfigureEncoder();
            }
        }

        /// <summary>
        /// Copies the values into a new array on each read, so later AddOutput/DeleteOutput calls
        /// don't change an array already returned.
        /// </summary>
        public IcecastSocket[] IcecastSockets => icecastSockets.Values.ToArray();

        public int Id { get; set; } = -1;

        /// <summary>
        /// This setter and the next two rebuild the encoder only when the value actually changes.
        /// Each starts at -1, and ConfigureEncoder does nothing until all three are positive.
        /// </summary>
        public int BitrateKbps
        {
            get => bitrateKbps;
            set
            {
                if (bitrateKbps != value)
                { bitrateKbps = value; ConfigureEncoder(); }
            }
        }
        public int SampleRate
        {
            get => sampleRate;
            set
            {
                if (sampleRate != value)
                { sampleRate = value; ConfigureEncoder(); }
            }
        }
        public int Channels
        {
            get => channels;
            set
            {
                if (channels != value)
                { channels = value; ConfigureEncoder(); }
            }
        }

        /// <summary>Short description of this output for logging.</summary>
        public string Name { get; set; }

        /// <summary>
        /// Each entry holds (time of change, key, new value), with Item1 given as the entry's
        /// timestamp.
        /// </summary>
        public TimeLimitedQueue<Tuple<DateTime, string, string>> MetadataHistory { get; set; } = new(7, tuple => tuple.Item1);

        private readonly Dictionary<int, IcecastSocket> icecastSockets = new();
        /// <summary>
        /// True only between Play and Stop; AddOutput checks it to decide whether a new socket
        /// connects at once.
        /// </summary>
        public bool Enabled { get; private set; } = false;
        private int bitrateKbps = -1;
        private int sampleRate = -1;
        private int channels = -1;
        private Aac.IAudioEncoder Encoder;

        /// <summary>
        /// Output-frame period in milliseconds; the fractional part of each frame's
        /// duration is carried in _frameRemainder.
        /// </summary>
        private double _frameTime;
        private double _frameRemainder;

        public IcecastPackager(string Name)
        {
            this.Name = Name;
        }
        public void Rename(string Name)
        {
            this.Name = Name;
        }
        public void Play()
        {
            if (Encoder == null || sourceStream == null)
                throw new InvalidOperationException("Packager:" + Name + " - Play() before BitrateKbps/SampleRate/Channels/Init configured the encoder");
            // Frame duration derived from the encoder's frame size and the source byte rate.
            _frameTime = Encoder.FrameSize / (sourceStream.WaveFormat.AverageBytesPerSecond / 1000.0);
            Enabled = true;
            Logger?.Invoke("Packager:" + Name + " - starting packager externally triggered", null);

            foreach (var socket in icecastSockets.Values)
            {
                socket.Connect();
            }

        }
        public void Stop()
        {
            Enabled = false;
            foreach (var socket in icecastSockets.Values)
            {
                socket.Disconnect(false, 5);
            }
            Logger?.Invoke("Packager:" + Name + " - stopping packager", null);
            // Leaves a freshly built encoder behind, so a later Play starts from a new encoder
            // state.
            ConfigureEncoder();
        }


        /// <summary>
        /// (Re)creates the encoder, using <see cref="EncoderFactory"/> when set. Stops the
        /// packager first and restarts playback if it was playing. Must be called once before Play().
        /// </summary>
        public void ConfigureEncoder()
        {
            // If any of the three settings is still unset or non-positive, the call is a no-op and
            // any existing encoder is kept.
            if (bitrateKbps > 0 && sampleRate > 0 && channels > 0)
            {
                var wasEnabled = Enabled;

                // Enabled is cleared before Stop, so Stop's own call back into ConfigureEncoder
                // sees a stopped packager and doesn't try to stop or replay again.
                Enabled = false;
                if (wasEnabled) Stop();

                Encoder?.Dispose();
                // No factory: an Mp3Encoder at the configured bitrate.
                Encoder = encoderFactory?.Invoke() ?? new Mp3.Mp3Encoder(bitrateKbps);
                // Without a source the new encoder stays uninitialised until Init supplies one.
                if (sourceStream != null)
                    Encoder.Init(sourceStream);

                if (wasEnabled) Play();
            }
        }
        public void EncodeBytes(int ByteCount)
        {
            // Nothing encodable yet: the samples are discarded.
            if (Encoder == null)
                return;

            int encodedPcmByteCount = 0;
            byte[] encodedBytes;
            int bytesconsumed = 0;
            // ByteCount only decreases by what the encoder reports as consumed. The loop ends when
            // that reaches zero or less, when a call neither encodes nor consumes anything, or
            // when encoding throws.
            while (ByteCount > 0)
            {
                try
                {
                    encodedBytes = Encoder.EncodeFrame(ref encodedPcmByteCount, ref bytesconsumed, false);
                    ByteCount -= bytesconsumed;
                    if (encodedPcmByteCount == 0 && bytesconsumed == 0)
                    {
                        // nothing encodable and nothing consumed (trailing partial frame):
                        // don't spin forever waiting for ByteCount to hit exactly zero
                        break;
                    }
                }
                catch (Exception ex)
                {
                    Logger?.Invoke("Packager:" + Name + " - Exception occurred during encoding", ex);
                    break;
                }
                // The count returned through encodedPcmByteCount is passed as the length of
                // encodedBytes; calls that only consumed input send nothing.
                if (encodedPcmByteCount != 0)
                {
                    foreach (var socket in icecastSockets.Values)
                    {
                        try
                        {
                            // The fractional part carries into the next frame, so truncated
                            // durations still average out. Example: 26.122 sends 26 and keeps
                            // 0.122; the next frame is 26.244, which sends 26 and keeps 0.244.
                            // Once the carry passes 1, a frame sends 27.
                            double t = _frameTime + _frameRemainder;
                            _frameRemainder = t - Math.Truncate(t);
                            socket.SendAudio(encodedBytes, encodedPcmByteCount, Array.Empty<byte>(), (uint)t);
                        }
                        catch (Exception e)
                        {
                            // A failing socket is only logged, and the remaining sockets still
                            // receive the frame.
                            Logger?.Invoke($"Packager:{Name} - Exception occured while sending {encodedPcmByteCount} bytes on {socket}", e);
                        }
                    }
                }
            }
        }
        private NAudio.Wave.IWaveProvider sourceStream;

        private Func<Aac.IAudioEncoder> encoderFactory;

        public void Init(IWaveProvider waveProvider)
        {

            // WaveFormatEncoding.IeeeFloat is converted to 16 bit PCM
            var waveFormat = waveProvider.WaveFormat;

            if (waveFormat.Encoding == WaveFormatEncoding.IeeeFloat)
            {
                // Float samples become 16-bit PCM here so that the format check below can accept
                // them.
                waveProvider = waveProvider.ToSampleProvider().ToWaveProvider16();
                waveFormat = waveProvider.WaveFormat;
            }


            // Only 16-bit PCM with one or two channels is accepted.
            if (waveFormat.BitsPerSample != 16 || waveFormat.Channels > 2 || waveFormat.Encoding != WaveFormatEncoding.Pcm)
            {
                Logger?.Invoke("Packager:" + Name + " - Source Wave format not supported", null);
                throw new FormatException("Wave Format of source not supported");
            }
            // The source is compared with SampleRate and Channels only once those are set.
            // Example: a 48000 Hz source with SampleRate 44100 throws, while an unset SampleRate
            // accepts any rate.
            if ((sampleRate > 0 && waveFormat.SampleRate != sampleRate) ||
                (channels > 0 && waveFormat.Channels != channels))
            {
                Logger?.Invoke("Packager:" + Name +
                    $" - Source is {waveFormat.SampleRate} Hz/{waveFormat.Channels} ch " +
                    $"but the packager is configured for {sampleRate} Hz/{channels} ch", null);
                throw new FormatException("Wave Format of source does not match the configured SampleRate/Channels");
            }

            sourceStream = waveProvider;
            // If no encoder exists yet, ConfigureEncoder later initialises the new one with this
            // stored source.
            Encoder?.Init(sourceStream);
        }
        public void AddOutput(IcecastSocket Output)
        {
            Logger?.Invoke("Packager:" + Name + " - adding socket " + Output.Name, null);
            if (Enabled)
            {
                // The socket connects before it is stored, so a duplicate Id makes Dictionary.Add
                // throw after Connect has already run.
                Output.Connect();
            }
            icecastSockets.Add(Output.Id, Output);
        }
        public void DeleteOutput(int Id)
        {
            if(icecastSockets.TryGetValue(Id,out IcecastSocket val))
            {
                Logger?.Invoke("Packager:" + Name + " - removing output " + val.Name, null);
                // The socket is removed from the set but not disconnected here.
                icecastSockets.Remove(Id);
            }
            else
            {
                Logger?.Invoke("Packager:" + Name + " - can't remove output " + Id + " doesn't exist", null);
            }
            
        }

        public void Dispose()
        {
            Logger?.Invoke("Packager:" + Name + " - Disposing", null);
            // Stop disconnects every socket and builds a new encoder through ConfigureEncoder.
            Stop();
            GC.SuppressFinalize(this);
        }

        public void SetMetadata(string key, string value)
        {
            try
            {
                bool updateHistory = false;
                foreach (var socket in icecastSockets.Values)
                {
                    // Locks on the socket's own Metadata dictionary, the same object GetMetadata
                    // locks.
                    lock (socket.Metadata)
                    {
                        if (!socket.Metadata.TryGetValue(key, out string prevValue) || value != prevValue)
                        {
                            updateHistory = true;
                            socket.Metadata[key] = value;
                        }
                    }
                    // Sent to every socket, whether or not its value changed.
                    socket.SendMetadata();
                }
                // One history entry is added per call, however many sockets changed.
                if (updateHistory)
                    MetadataHistory.Enqueue(new Tuple<DateTime, string, string>(DateTime.Now, key, value));
            }
            catch (Exception e)
            {
                // The exception is appended to the message text, and null is passed as the
                // exception argument.
                Logger?.Invoke("Packager:" + Name + " - Failed to send metadata with exception:" + e, null);
            }
        }
        public void SetMetadata(Dictionary<string, string> keyValuePairs)
        {
            try
            {
                // One flag per key, so each changed key is recorded once, even when several
                // sockets changed.
                Dictionary<string, bool> updateHistory = keyValuePairs.ToDictionary(kv => kv.Key, kv => false);
                foreach (var socket in icecastSockets.Values)
                {
                    lock (socket.Metadata)
                    {
                        foreach (var kv in keyValuePairs)
                        {
                            if (!socket.Metadata.TryGetValue(kv.Key, out string prevValue) || kv.Value != prevValue)
                            {
                                updateHistory[kv.Key] = true;
                                socket.Metadata[kv.Key] = kv.Value;
                            }
                        }
                    }
                    socket.SendMetadata();
                }
                foreach (var kv in updateHistory.Where(p => p.Value))
                    MetadataHistory.Enqueue(new Tuple<DateTime, string, string>(DateTime.Now, kv.Key, keyValuePairs[kv.Key]));

                // Only this overload trims the history to 50 entries.
                while (MetadataHistory.Count > 50)
                    MetadataHistory.Dequeue();
            }
            catch (Exception e)
            {
                Logger?.Invoke("Packager:" + Name + " - Failed to send metadata table with exception:" + e, null);
            }
        }
        public string GetMetadata(string key)
        {
            // Reads from the first socket in dictionary order, assuming all sockets hold the same
            // metadata. It returns null when there are no sockets or the key is absent.
            var socket = icecastSockets.Values.FirstOrDefault();
            if (socket == null) return null;
            lock (socket.Metadata)
                return socket.Metadata.TryGetValue(key, out string val) ? val : null;

        }
    }
}
