namespace Airlock.Streaming.Aac;

/// <summary>
/// The AAC encoder modes: AAC-LC, HE-AAC (SBR) and HE-AAC v2 (SBR + parametric stereo).
/// </summary>
public enum AACModes
{
    AACLC,
    AACHE,
    AACHE2,
}
