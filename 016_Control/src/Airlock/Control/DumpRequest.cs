namespace Airlock.Control;

/// <summary>A dump is carried out only when <c>Confirm</c> is true.</summary>
public record DumpRequest(bool Confirm);
