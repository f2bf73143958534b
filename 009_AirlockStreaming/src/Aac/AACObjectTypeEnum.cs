namespace Airlock.Streaming.Aac;

/// <summary>
/// MPEG-4 audio object types, as libfdk-aac numbers them (AUDIO_OBJECT_TYPE).
/// </summary>
public enum AACObjectTypeEnum
{
    AOT_NULL_OBJECT = 0,
    AOT_AAC_LC = 2,
    AOT_SBR = 5,
    AOT_PS = 29,
    AOT_USAC = 42,
}
