namespace Airlock.Control;

/// <summary>Loudness measurement for an audio encoder.
/// <c>IntegratedLufs</c> is null while no integrated value is available.</summary>
public record AudioEncoderLoudness(double? IntegratedLufs, double GainReductionDb, double AudioProcGainReductionDb = 0.0);
