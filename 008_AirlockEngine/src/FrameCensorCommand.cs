namespace Airlock.Engine;

/// <summary>What the controller asks a channel's frame censor to do.</summary>
public enum FrameCensorCommand
{
    Censor,
    CensorOn,
    CensorOff,
    CensorPostOn,
    CensorPostOff,
    ForceCensorOff,
    CensorBothOn,
    CensorBothOff,
    Cough,
    CoughOff,
    SetLiveCensor,
    SetClipCensor,
    FadeToLive,
    FadeToClip,
    FadeToBlack,
    LiveFadeToBlack,
    ClipCensorFade,
    Stop,
}

/// <summary>Which censor covers the aired frame: none, a pre (delayed-section) or a post (held) censor.</summary>
public enum FrameCensorKind { None, Pre, Post }
