namespace Airlock.Streaming.Aac;

/// <summary>
/// Raised by an encoder when encoded data is available.
/// </summary>
public class DataAvailableEventArgs : EventArgs
{
}
