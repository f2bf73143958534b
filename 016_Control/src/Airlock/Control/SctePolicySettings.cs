using Airlock.Engine;

namespace Airlock.Control;

/// <summary>
/// Per-channel SCTE policy, applied to the engine as one <see cref="CueGate.CuePolicy"/> (the manual
/// block rides on top). The defaults are <see cref="CueGate.CuePolicy.Default"/>'s.
/// </summary>
public sealed class SctePolicySettings
{
    public bool ReEmitNdi { get; set; } = true;
    public bool ConvertToScte35 { get; set; } = true;
    public bool DropAbsolute { get; set; } = true;
    public int AbsoluteToleranceFrames { get; set; } = CueGate.DefaultAbsoluteToleranceFrames;
    public bool BlockSpliceOut { get; set; }
    public bool BlockSpliceIn { get; set; }
    public bool BlockTimeSignal { get; set; }
    /// <summary>Pass (true) or strip (false) non-SCTE metadata such as captions.</summary>
    public bool PassNonScteMetadata { get; set; } = true;

    /// <summary>Null = valid.</summary>
    public string? Validate() =>
        AbsoluteToleranceFrames is < 0 or > 300 ? "absoluteToleranceFrames must be 0..300" : null;
}
