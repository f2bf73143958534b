namespace Airlock.Streaming.Mp3;

/// <summary>libmp3lame channel modes (MPEG_mode).</summary>
public enum MPEGMode
{
    Stereo = 0,
    JointStereo = 1,
    DualChannel = 2,
    Mono = 3,
}

/// <summary>libmp3lame VBR modes (vbr_mode); Off is CBR.</summary>
public enum VBRMode
{
    Off = 0,
    MT = 1,
    RH = 2,
    ABR = 3,
    MTRH = 4,
}

/// <summary>The MPEG version libmp3lame picked (lame_get_version).</summary>
public enum MPEGVersion
{
    MPEG2 = 0,
    MPEG1 = 1,
    MPEG2_5 = 2,
}
