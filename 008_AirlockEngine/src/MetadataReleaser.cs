using System;

namespace Airlock.Engine;

/// <summary>
/// Per aired frame: drops the entries of frames skipped since the last aired frame, then releases
/// every entry due at the aired frame.
/// </summary>
public sealed class MetadataReleaser
{
    private readonly MetadataQueue _queue;
    private long _lastAired;
    public MetadataReleaser(MetadataQueue queue) => _queue = queue;

    /// <summary>Sweeps and releases for input frame <paramref name="airedInputFrameIndex"/>,
    /// handing each released entry to <paramref name="send"/>. Returns how many entries were
    /// released and how many skipped entries were dropped.</summary>
    public (int Released, int Swept) OnAired(long airedInputFrameIndex, byte[] buffer,
        Action<byte[], int>? send = null)
    {
        // This drops the frames strictly between the previous and current aired frame. For
        // example, last 10 and now 13 drops 11–12. For consecutive frames the range is empty. On
        // the first call the range starts at 1.
        var swept = _queue.DropSkipped(_lastAired + 1, airedInputFrameIndex - 1);
        var released = 0;
        // buffer should hold MetadataQueue.EntryBytes so any held entry fits.
        while (_queue.TryReleaseDue(airedInputFrameIndex, buffer) is var rlen and > 0)
        {
            send?.Invoke(buffer, rlen);
            released++;
        }
        _lastAired = airedInputFrameIndex;
        return (released, swept);
    }
}
