namespace Airlock.Engine;

/// <summary>
/// Minimal semantic classifier for SCTE-104 packets, built on <see cref="Scte104Decoder"/>.
/// </summary>
public static class Scte104Classifier
{
    /// <summary>Minimal classification result.</summary>
    public readonly record struct Classification(
        bool IsValid,
        int OperationCount,
        bool HasAbsoluteTimestamp);

    /// <summary>Classify a SCTE-104 payload using the decoder.</summary>
    public static Classification Classify(ReadOnlySpan<byte> message)
    {
        // Decode never throws, so bad input comes back here as IsValid false and is never an
        // exception.
        var cue = Scte104Decoder.Decode(message);
        // OperationCount is 1 for any recognised envelope-less op, num_ops for a MOM, and 0 for
        // short or unrecognised input.
        return new Classification(
            IsValid: cue.IsValid,
            OperationCount: cue.OperationCount,
            HasAbsoluteTimestamp: cue.HasAbsoluteTimestamp);
    }
}
