namespace Airlock.Decode;

using System.Runtime.InteropServices;
using static DecodePipeline;

/// <summary>
/// Plays a local video file as a video + audio source: frames are copied out as raw bytes and
/// audio is handed through in the same sample-pull shape the NDI output uses.
///
/// Looping: once the video side has drained to EOS and <see cref="Loop"/> is on, the pipeline
/// seeks back to the start.</summary>
public sealed class FilePlayer : IDisposable
{
    /// <summary>
    /// Owns the native pipeline; every pull, unmap, seek and error poll goes through it, and
    /// Dispose releases it.
    /// </summary>
    private readonly Running _run;

    /// <summary>True once a <see cref="Loop"/>-off file has played through to its end. Check
    /// this after <c>TryCopyFrame</c> returns false.</summary>
    public bool Ended { get; private set; }

    /// <summary>Whether playback seeks back to the start once the video reaches EOS, or
    /// stops at the end.</summary>
    public bool Loop { get; set; }

    /// <summary>The source's frame rate as reported by the pulled frames — falls back to 25/1
    /// until a first frame with a valid rate has been pulled.</summary>
    public int FpsNum { get; private set; } = 25;
    public int FpsDen { get; private set; } = 1;

    /// <param name="path">local file path</param>
    /// <param name="width">output frame width</param>
    /// <param name="height">output frame height</param>
    /// <param name="audio">whether the audio track is decoded</param>
    public FilePlayer(string path, int width, int height, bool audio, bool loop)
    {
        _run = DecodePipeline.StartFile(path, width, height, audio);
        Loop = loop;
    }

    /// <summary>
    /// Copies one frame into <paramref name="dst"/> (at most <c>dst.Length</c> bytes). At EOS:
    /// seeks back to 0 and tries once more when <see cref="Loop"/> is on, otherwise sets
    /// <see cref="Ended"/> and returns false (dst left untouched — keep the previous frame).
    /// </summary>
    public bool TryCopyFrame(byte[] dst, ulong timeoutNs)
    {
        // A false pull is not yet the end: it may only be a timeout, so the EOS state decides what
        // follows.
        if (!_run.TryPullVideo(timeoutNs, out var f))
        {
            if (!_run.VideoIsEos())
                return false;
            if (!Loop)
            {
                Ended = true;
                return false;
            }
            // After the seek only one more pull is tried; if that also times out the caller gets
            // false with Ended still unset and simply calls again.
            _run.SeekToStart();
            if (!_run.TryPullVideo(timeoutNs, out f))
                return false;
        }
        // A rate of zero in either part is treated as unknown, so the last valid rate (or 25/1) is
        // kept rather than overwritten.
        if (f.FpsNum > 0 && f.FpsDen > 0)
        {
            FpsNum = f.FpsNum;
            FpsDen = f.FpsDen;
        }
        // the mapped sample buffer is only valid until UnmapVideo — copy inside that window now.
        Marshal.Copy(f.Data, dst, 0, Math.Min(dst.Length, f.Bytes));
        _run.UnmapVideo();
        return true;
    }

    /// <summary>
    /// Each successful audio pull must be followed by UnmapAudio once the block has been used.
    /// </summary>
    public bool TryPullAudio(ulong timeoutNs, out AudioSample block) => _run.TryPullAudio(timeoutNs, out block);

    public void UnmapAudio() => _run.UnmapAudio();

    public string PollError() => _run.PollError();

    public void Dispose() => _run.Dispose();
}
