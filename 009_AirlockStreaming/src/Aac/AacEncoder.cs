/*
 * Drives an fdk-aac encoder from 16-bit PCM pulled through an IWaveProvider. Init validates the
 * source format, configures and primes the encoder, and sizes the reusable buffers. The encode
 * methods read SourceStream.WaveFormat, so Init must come first. EncodeTime and EncodeSamples turn
 * their argument into a byte count for EncodeBytes, which encodes as many whole frames as it can,
 * while EncodeFrame encodes at most one. PCM too short for a frame waits in spareAudio for the
 * next call, and every encode returns the shared output buffer, which is valid only up to
 * encodedSize.
 */
using System;
using System.Linq;
using NAudio.Utils;
using NAudio.Wave;
namespace Airlock.Streaming.Aac {
	public class AacEncoder : IAudioEncoder {
		private fdkAacEncoder encoder;
		public IWaveProvider SourceStream { get; private set; }
		private float movingAverageBytesEncoded = 0.0f;
		public byte[] AudioSpecificConfig {
			// Returns the first confSize bytes of the encoder's config buffer, or an empty array
			// when there is no buffer.
			get { return this.encoder.Info.confBuf?.Take((int)encoder.Info.confSize).ToArray() ?? [];}
		}
		/// <summary>
		/// Holds up to 8192 bytes of source PCM not yet encoded; the next encode call replays them
		/// ahead of new source data.
		/// </summary>
		CircularBuffer spareAudio;
		public AacEncoder(AACModes mode, int BitRate) {
			this.encoder = new fdkAacEncoder (fdkAacEncoder.Modules.All, 0, 0);
			this.encoder.Mode = mode;
			this.encoder.BitRate = BitRate;
			this.spareAudio = new CircularBuffer (8192);
		}
		public TransportMux TransportMux {
			get { return encoder.TransportMux; } 
			set { encoder.TransportMux = value;}}
		public AACModes Mode { get { return encoder.Mode; } }
		public int BitRate { get { return encoder.BitRate; } }
		public float Volume { get { return 1.0f; } set { if (value != 1.0f) throw new InvalidOperationException ("AacEncoder does not support setting the device volume");} }
		public PlaybackState PlaybackState { get; private set; }
		public int FrameSize { get { return encoder.FrameSize; } }
		public event EventHandler<StoppedEventArgs> PlaybackStopped;
		public event EventHandler<DataAvailableEventArgs> DataAvailable;
		public void Dispose() { encoder.Dispose (); }
		public void Init(IWaveProvider waveProvider) {
			var wf = waveProvider.WaveFormat;
			// Accepts only 16-bit PCM with at most seven channels, at one of twelve listed sample
			// rates, and requires exactly two channels in AACHE2 mode.
			if (wf.BitsPerSample != 16 || wf.Channels > 7 || wf.Encoding != WaveFormatEncoding.Pcm || (wf.Channels != 2 && this.encoder.Mode == AACModes.AACHE2) || (wf.SampleRate != 8000 && wf.SampleRate != 11025 && wf.SampleRate != 12000 && wf.SampleRate != 16000 && wf.SampleRate != 22050 && wf.SampleRate != 24000 && wf.SampleRate != 32000 && wf.SampleRate != 44100 && wf.SampleRate != 48000 && wf.SampleRate != 64000 && wf.SampleRate != 88200 && wf.SampleRate != 96000))
				throw new FormatException ("Wave Format of source not supported");
			encoder.Channels = waveProvider.WaveFormat.Channels;
			encoder.SampleRate = waveProvider.WaveFormat.SampleRate;
			this.SourceStream = waveProvider;
			encoder.Prime ();
			// Output capacity is one frame's input size plus the bytes that frame can encode to at
			// the bitrate. For example, FrameSize 4096 at 128000 bit/s from 48 kHz stereo (192000
			// bytes/s) gives 4096 + 4096*16000/192000 = 4437 bytes.
			_frameOutputBuffer = BufferHelpers.Ensure (_frameOutputBuffer, (int)(FrameSize + (double)(FrameSize * (BitRate / 8)) / SourceStream.WaveFormat.AverageBytesPerSecond));
			_frameInputBuffer = BufferHelpers.Ensure (_frameInputBuffer, FrameSize);
			spareAudio.Reset ();
		}
		public void Pause() {
			Stop ();
		}
		public void Play() {
			encoder.Prime ();
			PlaybackState = PlaybackState.Playing;
		}
		public void EncodeData(byte[] data, int offset, int length) {
			this.encoder.WriteAncillaryData (data,offset,length);
		}
		public byte[] EncodeTime(TimeSpan time,ref int encodedSize) {
			int ByteCount = (int)(time.TotalSeconds * SourceStream.WaveFormat.AverageBytesPerSecond);
			int bytesRead = 0;
			return EncodeBytes (ByteCount, ref encodedSize,ref bytesRead);
		}
		public byte[] EncodeSamples(int SampleCount,ref int encodedSize) {
			// Byte count for SampleCount frames of interleaved audio; for example, 1024 samples of
			// 16-bit stereo is 2*2*1024 = 4096 bytes.
			int ByteCount = (SourceStream.WaveFormat.BitsPerSample / 8) * SourceStream.WaveFormat.Channels * SampleCount;
			int bytesRead = 0;
			return EncodeBytes (ByteCount, ref encodedSize,ref bytesRead);
        }
		byte[] _frameOutputBuffer = new byte[0], _frameInputBuffer=new byte[0];
		public byte[] EncodeBytes(int ByteCount,ref int encodedSize, ref int bytesConsumed, bool primeSegment = false) {
			int primeSegmentPadding = 0;
			ByteCount += primeSegmentPadding;

			int inputPosInBuffer = 0;
			encodedSize = 0;
				
			int spareBytesRead = 0;
			_frameInputBuffer = BufferHelpers.Ensure (_frameInputBuffer, ByteCount + spareAudio.Count);

			spareBytesRead = spareAudio.Read (_frameInputBuffer, primeSegmentPadding, spareAudio.Count);
			int fileBytesRead = SourceStream.Read (_frameInputBuffer, spareBytesRead + primeSegmentPadding, ByteCount);
			// ByteCount becomes the amount of PCM actually in the buffer, which is less than
			// requested when the source runs short.
			ByteCount = fileBytesRead + spareBytesRead;
			_frameOutputBuffer = BufferHelpers.Ensure (_frameOutputBuffer, (int)(FrameSize + ((double)ByteCount * (BitRate / 8)) / SourceStream.WaveFormat.AverageBytesPerSecond));


			// Encodes only while more than one full frame remains, so a leftover of exactly
			// FrameSize bytes is kept for the next call rather than encoded now.
			while (ByteCount - inputPosInBuffer > encoder.FrameSize) {
				int iEncoded = 0;
				int iConsumed = 0;
				var d =encoder.Encode (_frameInputBuffer, inputPosInBuffer, encoder.FrameSize,ref iEncoded, ref iConsumed);
				Buffer.BlockCopy (d,0,_frameOutputBuffer,encodedSize, iEncoded);
				encodedSize += iEncoded;
				// iConsumed is scaled by 2 to advance in bytes over the 16-bit samples that Init
				// requires.
				inputPosInBuffer += (iConsumed * 2);
			}
			if (ByteCount > inputPosInBuffer) {
				spareAudio.Write (_frameInputBuffer, inputPosInBuffer, ByteCount - inputPosInBuffer);
			}
			bytesConsumed = fileBytesRead;
			movingAverageBytesEncoded = movingAverageBytesEncoded * 0.9f + (inputPosInBuffer) * 0.1f;
			return _frameOutputBuffer;
		}

		public byte[] EncodeFrame(ref int encodedSize, ref int bytesConsumed, bool primeSegment = false) {
			int primeSegmentPadding = 0;

			encodedSize = 0;

			if (encoder.FrameSize < 0) {
				encoder.Prime ();
                this._frameOutputBuffer = BufferHelpers.Ensure(_frameOutputBuffer, (int)(FrameSize + (double)(FrameSize * (BitRate / 8)) / SourceStream.WaveFormat.AverageBytesPerSecond));
				this._frameInputBuffer = BufferHelpers.Ensure(_frameInputBuffer, FrameSize);
			}
			
			int spareBytesRead = spareAudio.Read (_frameInputBuffer, primeSegmentPadding, spareAudio.Count);
			int fileBytesRead = SourceStream.Read (_frameInputBuffer, spareBytesRead + primeSegmentPadding, FrameSize-primeSegmentPadding-spareBytesRead);
			// With too little PCM for a frame, everything read, spare bytes included, goes back to
			// spareAudio and nothing is encoded, so encodedSize stays 0.
			if (fileBytesRead + spareBytesRead < FrameSize) {
				this.spareAudio.Write (_frameInputBuffer, 0, fileBytesRead + spareBytesRead);
				bytesConsumed = fileBytesRead;
				encodedSize = 0;
				return this._frameOutputBuffer;
			} else {
				int iEncoded = 0;
				int iConsumed = 0;
				var d =encoder.Encode (_frameInputBuffer, 0, FrameSize,ref iEncoded, ref iConsumed);
				Buffer.BlockCopy (d,0,_frameOutputBuffer,0, iEncoded);
				encodedSize += iEncoded;

				// Here bytesConsumed is the encoder's consumption in bytes, unlike the short path
				// above, where it counts only source bytes.
				bytesConsumed = iConsumed * 2;
				return this._frameOutputBuffer;
			}
		}


		
		public void Stop() {
			PlaybackState = PlaybackState.Stopped;
			if (PlaybackStopped != null)
				PlaybackStopped (this, new StoppedEventArgs ());
		}
	}
}
