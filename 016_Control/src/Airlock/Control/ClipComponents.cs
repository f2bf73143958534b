using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using Airlock.Engine;

namespace Airlock.Control;

/// <summary>
/// One channel's frame layout for clip muxing: the mux step rearranges the raw slot bytes
/// into an ordinary container, so it needs the exact dimensions and pixel format the receiver
/// delivered.
/// </summary>
public sealed record ClipFormat(
    int Width,
    int Height,
    double Fps,
    string FfPixFmt,
    int RowBytes,
    int SlotStrideBytes,
    int AudioStrideBytes,
    int SampleRate,
    /// CURRENT audio channel count — read at write time rather than captured once.
    Func<int> AudioChannels);

/// <summary>
/// Writes dump clips AND transcodes them to .mp4 (H.264 video, AAC audio). The pool-bound
/// element queues released slot ids here; committing a clip drains the queued slots and
/// hands off to a background task for the disk write.
/// </summary>
public sealed class ClipWriter : ISlotRecycler
{
    readonly FramePool _pool;
    readonly int _channelId;
    readonly string _clipDirectory;
    readonly AuditService _audit;
    readonly Db? _db;
    readonly ClipFormat? _format;
    readonly string? _ffmpegPath;
    readonly ConcurrentQueue<int> _pending = new();

    public ClipWriter(FramePool pool, int channelId, string clipDirectory, AuditService audit, Db? db = null, ClipFormat? format = null, string? ffmpegPath = null)
    {
        _pool = pool;
        _channelId = channelId;
        _clipDirectory = clipDirectory;
        _audit = audit;
        _db = db;
        _format = format;
        _ffmpegPath = ffmpegPath;
    }

    /// <summary>Queues one 1-based ring slot for inclusion in the clip being written.</summary>
    public void Release(int slot) => _pending.Enqueue(slot);

    /// <summary>Writes the collected window to a clip directory on a background task.</summary>
    public string? Commit(double fps, long skipFirst, long skipLast, string principal = "", string sourceInterface = "")
    {
        var slots = new List<int>();
        while (_pending.TryDequeue(out int slot)) slots.Add(slot);
        if (slots.Count == 0) return null;

        // Eight hex chars of a fresh GUID; the same id keys the database row, the directory name
        // and the audit events.
        var clipId = Guid.NewGuid().ToString("n")[..8];
        var dir = Path.Combine(_clipDirectory, $"ch{_channelId}", $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{clipId}");
        // The row starts as "writing" and WriteClip's finally block moves it to raw, ready or
        // failed, so a row stuck at "writing" means the background task never finished.
        _db?.Clips.Insert(new ClipDoc { Id = clipId, Channel = _channelId, TsUtc = DateTime.UtcNow, Frames = slots.Count, DurationSeconds = slots.Count / fps, Dir = dir, Status = "writing", Principal = principal, SourceInterface = sourceInterface });

        // Fire-and-forget: the caller gets the id before any byte is on disk, and the dequeued
        // slots stay out of the pool until WriteClip releases them.
        _ = Task.Run(() => WriteClip(clipId, dir, slots, fps, skipFirst, skipLast));
        return clipId;
    }

    void WriteClip(string clipId, string dir, List<int> slots, double fps, long skipFirst, long skipLast)
    {
        string status = "raw";
        try
        {
            Directory.CreateDirectory(dir);
            var videoPath = Path.Combine(dir, "video.bin");
            var audioPath = Path.Combine(dir, "audio.pcm");
            bool haveAudio = false;
            using (var video = File.Create(videoPath))
            using (var audio = File.Create(audioPath))
                foreach (var slot in slots)
                {
                    WriteVideoFrame(video, slot);
                    // True if any slot carried audio; with none, the mux runs video-only and gets
                    // no -shortest.
                    haveAudio |= WriteAudioFrame(audio, slot);
                }
            File.WriteAllText(Path.Combine(dir, "manifest.json"), JsonSerializer.Serialize(new
            {
                clip = clipId, channel = _channelId, frames = slots.Count, durationSeconds = slots.Count / fps,
                skip_first = skipFirst, skip_last = skipLast,
                width = _format?.Width, height = _format?.Height, fps, pixelFormat = _format?.FfPixFmt,
                ts = DateTime.UtcNow,
            }));
            // Status stays "raw" when no format or ffmpeg is configured or the transcode fails;
            // the raw files are kept either way.
            if (_format is not null && _ffmpegPath is not null && Transcode(dir, videoPath, haveAudio ? audioPath : null, fps)) status = "ready";
            _audit.Write(_channelId, "DUMP_CLIP_WRITTEN", "system", "engine", $"{{\"clip\":\"{clipId}\",\"frames\":{slots.Count},\"status\":\"{status}\"}}");
        }
        catch (Exception ex)
        {
            status = "failed";
            // The exception message is spliced in unescaped, so a quote or backslash in it yields
            // invalid JSON.
            _audit.Write(_channelId, "DUMP_CLIP_FAILED", "system", "engine", $"{{\"clip\":\"{clipId}\",\"error\":\"{ex.Message}\"}}");
        }
        finally
        {
            // Runs on success and failure alike, so every drained slot goes back to the pool
            // exactly once.
            foreach (var slot in slots) _pool.Release(slot);
            if (_db is not null)
            {
                var doc = _db.Clips.FindById(clipId);
                if (doc is not null) { doc.Status = status; _db.Clips.Update(doc); }
            }
        }
    }

    /// <summary>Rows out of the pool stride are repacked tight so the container rows are exact.</summary>
    void WriteVideoFrame(FileStream video, int slot)
    {
        var frame = _pool.Video(slot);
        // Equal row and stride widths mean the slot is already tight and is written in one call;
        // without a format there is no geometry to repack by.
        if (_format is null || _format.RowBytes == _format.SlotStrideBytes) { video.Write(frame); return; }
        for (int y = 0; y < _format.Height; y++)
            video.Write(frame.Slice(y * _format.SlotStrideBytes, _format.RowBytes));
    }

    /// <summary>
    /// Planar f32 → interleaved s16le at the audio block's own sample count (the last block of
    /// a frame is partial).
    /// </summary>
    bool WriteAudioFrame(FileStream aud, int slot)
    {
        if (_format is null) return false;
        ref var h = ref _pool.Header(slot);
        int samples = h.AudioSamples;
        // Read per frame, so a channel-count change mid-clip takes effect from the next frame.
        int channels = _format.AudioChannels();
        if (samples <= 0 || channels <= 0) return false;
        var audio = _pool.Audio(slot);
        Span<byte> frame = stackalloc byte[4];
        for (int i = 0; i < samples; i++)
        {
            float l = BitConverter.ToSingle(audio.Slice(i * 4, 4));
            // Second plane starts at AudioStrideBytes; mono is duplicated into both sides because
            // the mux always declares two channels.
            float r = channels > 1 ? BitConverter.ToSingle(audio.Slice(_format.AudioStrideBytes + i * 4, 4)) : l;
            BitConverter.TryWriteBytes(frame, ToS16(l));
            BitConverter.TryWriteBytes(frame[2..], ToS16(r));
            aud.Write(frame);
        }
        return true;
    }

    /// <summary>
    /// Example: 0.5f gives 16383; out-of-range input such as 1.5f clamps to 32767.
    /// </summary>
    static short ToS16(float v) => (short)Math.Clamp((int)(v * 32767f), short.MinValue, short.MaxValue);

    /// <summary>
    /// Encodes the raw video (H.264) and the s16le audio (AAC) into <c>clip.mp4</c> in the
    /// dump directory, and the audio alone into <c>clip.wav</c>.
    /// </summary>
    bool Transcode(string dir, string videoPath, string? audioPath, double fps)
    {
        try
        {
            var psi = new ProcessStartInfo(_ffmpegPath!) { RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
            var args = new List<string> { "-v", "error", "-y", "-f", "rawvideo", "-pix_fmt", _format!.FfPixFmt, "-s", $"{_format.Width}x{_format.Height}", "-r", fps.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture), "-i", videoPath };
            // "-ac 2" matches WriteAudioFrame, which always emits two interleaved channels.
            if (audioPath is not null) args.AddRange(new[] { "-f", "s16le", "-ar", _format.SampleRate.ToString(), "-ac", "2", "-i", audioPath });
            // Re-encoding to yuv420p keeps the H.264 output playable whatever the source pixel
            // format.
            args.AddRange(new[] { "-c:v", "libx264", "-preset", "veryfast", "-crf", "23", "-pix_fmt", "yuv420p" });
            if (audioPath is not null) args.AddRange(new[] { "-c:a", "aac", "-b:a", "128k", "-shortest" });
            args.AddRange(new[] { "-movflags", "+faststart", Path.Combine(dir, "clip.mp4") });
            // A second output: WAV takes only the audio stream, as 16-bit PCM.
            if (audioPath is not null) args.Add(Path.Combine(dir, "clip.wav"));
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            if (p is null) return false;
            // A hung encoder is killed after two minutes; the kill is best-effort because the
            // process may exit first.
            if (!p.WaitForExit(120_000)) { try { p.Kill(); } catch { } return false; }
            return p.ExitCode == 0 && File.Exists(Path.Combine(dir, "clip.mp4"));
        }
        catch { return false; }
    }
}
