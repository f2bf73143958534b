/*
 * Contract an HLS encoder uses to publish segments, init segments and playlists to a destination,
 * and to read back its recent error messages.
 */
using System.Collections.Generic;


namespace Airlock.Streaming.Hls;

public interface IHLSOutput : IDisposable
{
    public void Init();
    bool Enabled { get; set; }
    string Name { get; set; }
    int Id { get; set; }
    string Type { get; }
    void SegmentChangedEventHandler(object source, SegmentChangedEventArgs args);
    void WritePlaylist(string name, string body);
    void RemovePlaylist(string name);
    Queue<(string LogData, DateTime TimeStamp)> Queue { get; }
    void ClearQueue();
    /// <summary>
    /// The default body does nothing, so outputs that never receive init segments need not
    /// implement it.
    /// </summary>
    void WriteInitSegment(string name, byte[] bytes) { }

}
