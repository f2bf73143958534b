namespace Airlock.Streaming.Aac;

/// <summary>
/// Constants and maps shared by the libfdk-aac encoder and decoder wrappers.
/// </summary>
public static class Common
{
    /// <summary>libfdk-aac transport types.</summary>
    public enum TRANSPORT_TYPE
    {
        TT_UNKNOWN = -1,
        TT_MP4_RAW = 0,
        TT_MP4_ADIF = 1,
        TT_MP4_ADTS = 2,
        TT_MP4_LATM_MCP1 = 6,
        TT_MP4_LATM_MCP0 = 7,
        TT_MP4_LOAS = 10,
    }

    /// <summary>libfdk-aac decoder parameters (AACDEC_PARAM).</summary>
    public enum AACDEC_PARAM
    {
        AAC_PCM_MIN_OUTPUT_CHANNELS = 0x0011,
        AAC_PCM_MAX_OUTPUT_CHANNELS = 0x0012,
        AAC_CONCEAL_METHOD = 0x0100,
    }

    /// <summary>libfdk-aac encoder parameters (AACENC_PARAM).</summary>
    public enum AACENC_PARAM
    {
        AACENC_AOT = 0x0100,
        AACENC_BITRATE = 0x0101,
        AACENC_SAMPLERATE = 0x0103,
        AACENC_CHANNELMODE = 0x0106,
        AACENC_CHANNELORDER = 0x0107,
        AACENC_AFTERBURNER = 0x0200,
        AACENC_TRANSMUX = 0x0300,
        AACENC_ANCILLARY_BITRATE = 0x0500,
    }

    /// <summary>The object type each encoder mode produces.</summary>
    public static readonly IReadOnlyDictionary<AACModes, AACObjectTypeEnum> AACAOTMap = new Dictionary<AACModes, AACObjectTypeEnum>
    {
        [AACModes.AACLC] = AACObjectTypeEnum.AOT_AAC_LC,
        [AACModes.AACHE] = AACObjectTypeEnum.AOT_SBR,
        [AACModes.AACHE2] = AACObjectTypeEnum.AOT_PS,
    };

    /// <summary>Sample rate to the 4-bit MPEG-4 sampling frequency index.</summary>
    public static readonly IReadOnlyDictionary<int, int> AACSampleRateMap = new Dictionary<int, int>
    {
        [96000] = 0, [88200] = 1, [64000] = 2, [48000] = 3, [44100] = 4, [32000] = 5,
        [24000] = 6, [22050] = 7, [16000] = 8, [12000] = 9, [11025] = 10, [8000] = 11, [7350] = 12,
    };
}
