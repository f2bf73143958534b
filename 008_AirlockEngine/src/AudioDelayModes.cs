namespace Airlock.Engine;

/// <summary>How a plain Exit leaves delay: speed up to empty the line, or roll it out into live.</summary>
public enum AudioExitMode { Censor, Compress, Rollout }

/// <summary>What a Dump does to the cut audio: cut it out, or mask it with the censor file.</summary>
public enum AudioDumpStrategy { Passthrough, DumpOut, CensorOut }

/// <summary>Which dumps restart the build once the line is back in delay.</summary>
public enum AudioBuildAfterDump { Immediate, Disabled, Dump, DumpAll, Both }

/// <summary>How Build gains depth: slowed replay, or a fill inserted while the line records.</summary>
public enum AudioBuildMode { Full, Expand, Insert }

/// <summary>What plays during an insert build: the fill file (tempo-set to fit) or silence.</summary>
public enum AudioFillStrategy { None, Silent, Insert }

/// <summary>What replaces censored audio.</summary>
public enum AudioCensorStrategy { Tone, Silence, File }
