using System.IO.MemoryMappedFiles;

namespace Airlock.Engine;

/// <summary>
/// Cross-process watchdog bus. Each relay maps it, owns one channel and stamps
/// it whenever it produces a frame; AgeMs() tells how long a channel has gone
/// without a beat (long.MaxValue if it never beat).
/// </summary>
public sealed class Heartbeat : IDisposable
{
    private const int HeaderBytes = 16;          // [0..3] state, [4..7] failback request
    private const int BytesPerChannel = 16;      // frameCount (8) + lastBeat ms (8)

    private readonly MemoryMappedFile _mmf;
    private readonly MemoryMappedViewAccessor _view;
    public int ChannelCount { get; }

    private Heartbeat(MemoryMappedFile mmf, int channelCount)
    {
        _mmf = mmf;
        _view = mmf.CreateViewAccessor(0, HeaderBytes + channelCount * BytesPerChannel);
        ChannelCount = channelCount;
    }

    /// <summary>
    /// Adopt the existing file if it already has the right size for this channel
    /// count, keeping its watchdog state and failback request; otherwise recreate
    /// it zeroed.
    /// </summary>
    public static Heartbeat CreateOrOpen(string path, int channelCount)
    {
        // These sizes must match HeaderBytes and BytesPerChannel, or adoption would compare
        // against the wrong length.
        var len = 16 + channelCount * 16;
        // A file of any other length is recreated zeroed, dropping the state and the failback
        // request along with every channel's last beat.
        bool adopt = File.Exists(path) && new FileInfo(path).Length == len;
        var fs = new FileStream(path, adopt ? FileMode.Open : FileMode.Create,
            FileAccess.ReadWrite, FileShare.ReadWrite);
        // FileMode.Create truncates to zero, and SetLength extends with zero bytes, so every
        // channel then reads as never beaten.
        if (!adopt) fs.SetLength(len);
        return new Heartbeat(MemoryMappedFile.CreateFromFile(
            fs, null, 0, MemoryMappedFileAccess.ReadWrite, HandleInheritability.None, false), channelCount);
    }

    /// <summary>Fresh file, zeroed.</summary>
    public static Heartbeat Create(string path, int channelCount)
    {
        var fs = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
        fs.SetLength(HeaderBytes + channelCount * BytesPerChannel);
        return new Heartbeat(MemoryMappedFile.CreateFromFile(
            fs, null, 0, MemoryMappedFileAccess.ReadWrite, HandleInheritability.None, false), channelCount);
    }

    public static Heartbeat Open(string path, int channelCount)
    {
        var fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
        return new Heartbeat(MemoryMappedFile.CreateFromFile(
            fs, null, 0, MemoryMappedFileAccess.ReadWrite, HandleInheritability.None, false), channelCount);
    }

    public WatchdogState State
    {
        get { _view.Read(0, out int s); return (WatchdogState)s; }
        set => _view.Write(0, (int)value);
    }

    public bool FailbackRequested
    {
        get { _view.Read(4, out int v); return v != 0; }
        set => _view.Write(4, value ? 1 : 0);
    }

    public void Beat(int channel, long frameCount)
    {
        _view.Write(HeaderBytes + channel * BytesPerChannel, frameCount);
        // Timestamps come from TickCount64, which is counted from system start, so ages compare
        // correctly only between processes on the same machine.
        _view.Write(HeaderBytes + channel * BytesPerChannel + 8, Environment.TickCount64);
    }

    public long AgeMs(int channel)
    {
        _view.Read(HeaderBytes + channel * BytesPerChannel + 8, out long t);
        // A zero stamp means the channel was never written, so it reports long.MaxValue and always
        // counts as stale.
        return t == 0 ? long.MaxValue : Environment.TickCount64 - t;
    }

    public long FrameCount(int channel)
    {
        _view.Read(HeaderBytes + channel * BytesPerChannel, out long c);
        return c;
    }

    public void Dispose() { _view.Dispose(); _mmf.Dispose(); }
}
