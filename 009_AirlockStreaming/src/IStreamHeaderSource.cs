namespace Airlock.Streaming;

/// <summary>
/// An encoder whose stream needs header pages replayed to every listener that joins mid-stream.
/// </summary>
public interface IStreamHeaderSource
{
    /// <summary>The header bytes a fresh listener must receive before any audio.</summary>
    byte[] StreamHeaders();
}
