namespace Airlock.Streaming.Livewire;

/// <summary>Counters of a <see cref="LivewireL24Sender"/>.</summary>
public readonly record struct LivewireSendStats(long PacketsSent, long BytesSent, long SamplesSent, uint LastTimestamp, long Underruns, long EpochResyncs);
