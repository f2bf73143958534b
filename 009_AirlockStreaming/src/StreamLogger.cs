namespace Airlock.Streaming;

/// <summary>
/// Logging callback the streaming outputs report through: a message and, when one was caught, the
/// exception behind it.
/// </summary>
public delegate void StreamLogger(string message, Exception? exception);
