namespace Airlock.Streaming.Rtp;

/// <summary>Receives one data-channel event; the view is only valid for the call.</summary>
public delegate void RtpDataEventSink(in RtpDataEventView e);

/// <summary>Receives a media packet the FEC decoder rebuilt.</summary>
public delegate void FecRecoveredSink(ushort sequence, byte payloadType, uint timestamp, ReadOnlySpan<byte> payload, bool fromRow);
