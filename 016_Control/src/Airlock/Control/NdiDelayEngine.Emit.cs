using System;
using System.Runtime.InteropServices;
using Airlock.Engine;
using Airlock.Interop;

namespace Airlock.Control;

/// <summary>
/// The output half of the delay engine: one emission per output deadline. The core picks the
/// frame (live, delayed, fill or hold); censor, slate, fade and watermark are composed over a copy
/// (the pool slot itself may air again); then the frame goes to NDI, the encode taps, the meters
/// and the preview, and its metadata is released.
/// </summary>
public sealed partial class NdiDelayEngine
{
    private long _previewOutNextMs;

    private unsafe void Emit(IntPtr recv, IntPtr send, VideoFormat fmt, int liveSlot, int audioRate, int audioChannels)
    {
        var core = _core!;
        var pool = _pool!;
        var decision = core.Tick(liveSlot);
        // A live frame the FIFO took belongs to the delay now; one it didn't is ours to air or free.
        bool recorded = liveSlot >= 0 && core.OfferInputSlot(liveSlot);
        while (core.TryDequeueTrigger(out var trigger))
            TriggerSink?.Invoke(trigger, decision);

        int slot = decision.SlotIndex;
        if (slot < 0)
        {
            // Nothing has aired yet (no frame to hold).
            if (liveSlot >= 0 && !recorded) pool.Release(liveSlot);
            return;
        }

        ref var hdr = ref pool.Header(slot);
        bool programme = decision.Kind is SourceKind.Live or SourceKind.Delay;
        long airedInput = programme ? hdr.InputFrameIndex : -1;
        Censor.OnFrame(_inputFrameIndex, airedInput);
        var fade = _fader.OnTick(core.State, _sawDump);
        _sawDump = false;

        int frameBytes = fmt.StrideBytes * fmt.Yres;
        string censorVideo = Censor.VideoThisFrame;
        bool slate = _slateActive;
        bool compose = censorVideo != "none" || slate || _watermarked || fade.Kind != FadeKind.None;

        // ---- audio: the slot's planes into the emission scratch ----
        int samples = hdr.AudioSamples;
        int channels = hdr.AudioBytes / AudioChannelStrideBytes;
        int rate = decision.Kind == SourceKind.Fill ? FillAudioRate : audioRate;
        if (samples > 0 && channels > 0)
        {
            fixed (float* dst = _audioEmitScratch)
            {
                Buffer.MemoryCopy((byte*)pool.AudioPtr(slot), dst, (long)_audioEmitScratch.Length * sizeof(float), hdr.AudioBytes);
                // Fill slots carry the fill's planes only; the aux tracks play their own fill.
                if (decision.Kind == SourceKind.Fill && _auxTracks.Length > 0)
                {
                    WriteAuxFillPlanes(dst, channels, samples);
                    channels = Math.Min(MaxAudioChannels, channels + _auxPlaneCount);
                }
                int main = decision.Kind == SourceKind.Fill ? channels - Math.Min(channels, _auxPlaneCount) : MainProcChannels(channels);
                var planar = _audioEmitScratch.AsSpan(0, channels * MaxAudioSamplesPerFrame);
                _audioProc.Process(planar, MaxAudioSamplesPerFrame, main, samples, rate, _protectedSourceMask);
                Censor.Apply(planar, MaxAudioSamplesPerFrame, main, samples, rate, _protectedSourceMask);
                if (slate && _slateMute) planar.Clear();
                if (fade.Kind != FadeKind.None) RampAudio(dst, channels, samples, fade.AlphaStart, fade.AlphaEnd);
                if (_watermarked && _wmTone is { } tone)
                {
                    var mono = _wmToneMono.AsSpan(0, samples);
                    mono.Clear();
                    tone.Apply(mono, samples);
                    for (int c = 0; c < channels; c++)
                        for (int i = 0; i < samples; i++)
                            dst[c * MaxAudioSamplesPerFrame + i] += mono[i];
                }
                MeterEmittedAudio(dst, samples, channels, rate);
                var a = new audio_frame_v3_t
                {
                    sample_rate = rate, no_channels = channels, no_samples = samples, timecode = hdr.Timecode,
                    FourCC = FourCC_audio_type_e.FourCC_audio_type_FLTP, p_data = (IntPtr)dst,
                    channel_stride_in_bytes = AudioChannelStrideBytes,
                };
                Ndi.send_send_audio_v3(send, ref a);
                core.Counters.AudioFrameOut();
            }
        }
        else
        {
            channels = 0;
            samples = 0;
        }

        // ---- video: compose over a copy when anything covers the frame ----
        fixed (byte* scratch = _wmVideoScratch)
        {
            byte* video = (byte*)pool.VideoPtr(slot);
            if (compose)
            {
                Buffer.MemoryCopy(video, scratch, _wmVideoScratch.Length, frameBytes);
                var frame = _wmVideoScratch.AsSpan(0, frameBytes);
                if (censorVideo != "none") _videoMask?.Apply(frame, censorVideo, Censor.BlurBlock);
                if (slate) _slateMask?.Apply(frame, "image", 0);
                if (fade.Kind != FadeKind.None && PrimeFadeFrom(fmt, fade.Kind, liveSlot))
                {
                    VideoBlend.Lerp(_fadeFromScratch.AsSpan(0, frameBytes), frame, _fadeVideoScratch.AsSpan(0, frameBytes),
                        (int)(fade.AlphaEnd * 256));
                    _fadeVideoScratch.AsSpan(0, frameBytes).CopyTo(frame);
                }
                if (_watermarked) _videoWatermark?.Blend(frame);
                video = scratch;
            }

            // Frame-attached metadata airs with its frame when the cue gate lets it.
            IntPtr frameMeta = IntPtr.Zero;
            if (programme && hdr.MetadataBytes > 0 && MayAir(pool.Metadata(slot)[..hdr.MetadataBytes], airedInput))
                frameMeta = pool.MetadataPtr(slot);
            var v = new video_frame_v2_t
            {
                xres = fmt.Xres, yres = fmt.Yres, FourCC = fmt.FourCC,
                frame_rate_N = fmt.FrameRateN, frame_rate_D = fmt.FrameRateD, picture_aspect_ratio = fmt.Par,
                frame_format_type = fmt.FrameFormat, timecode = hdr.Timecode,
                p_data = (IntPtr)video, line_stride_in_bytes = fmt.StrideBytes, p_metadata = frameMeta,
            };
            Ndi.send_send_video_v2(send, ref v);
            core.Counters.FrameOut();

            foreach (var tap in _encodeTaps)
                tap.OnAiredFrame(pool, in decision, core.OutputFrameIndex, fmt.Xres, fmt.Yres, fmt.FrameRateN, fmt.FrameRateD,
                    compose ? _wmVideoScratch.AsSpan(0, frameBytes) : default,
                    channels > 0 ? MemoryMarshal.AsBytes(_audioEmitScratch.AsSpan(0, channels * MaxAudioSamplesPerFrame)) : default,
                    samples);

            long now = Environment.TickCount64;
            if (now - _previewOutNextMs >= PreviewThrottleMs)
            {
                _previewOutNextMs = now;
                if (compose) PublishPreviewScratch("out", fmt, _wmVideoScratch);
                else PublishPreviewSlot("out", fmt, slot);
            }
        }

        // ---- metadata queued against the aired input frame, then any originated item ----
        if (programme)
        {
            _airedForMeta = airedInput;
            _metaReleaser!.OnAired(airedInput, _metaReleaseBuf, _sendMetaFrame);
        }
        if (_originLen > 0)
        {
            int len = _originLen;
            _originLen = 0;
            SendMetadataFrame(_originBuf, len);
        }

        // ---- slot ownership: the newest aired live/delay slot is held (the core may repeat it) ----
        _prevAiredSlot = slot;
        int owned = decision.Kind == SourceKind.Delay || (decision.Kind == SourceKind.Live && slot == liveSlot && !recorded) ? slot : -1;
        if (owned >= 0)
        {
            if (_heldDelaySlot >= 0 && _heldDelaySlot != owned) pool.Release(_heldDelaySlot);
            _heldDelaySlot = owned;
        }
        if (liveSlot >= 0 && !recorded && owned != liveSlot) pool.Release(liveSlot);
    }
}
