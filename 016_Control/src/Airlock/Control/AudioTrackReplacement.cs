namespace Airlock.Control;

/// <summary>An aux track worker whose planes overwrite the source's planes from <see cref="BaseChannel"/> on.</summary>
public sealed record AudioTrackReplacement(AuxTrackWorker Worker, int BaseChannel);
