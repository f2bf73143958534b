namespace Airlock.Control;

/// <summary>
/// What happens to one channel group of a video channel's NDI source audio (channels
/// <see cref="BaseChannel"/> .. <see cref="BaseChannel"/>+<see cref="Channels"/>-1): "protected"
/// (delayed, and censored with the programme), "passthrough" (delayed untouched: the censor leaves
/// it alone) or "replaced" (its planes carry the aux track named <see cref="SourceTrackName"/>).
/// </summary>
public sealed class NdiAudioTrackPolicy
{
    public int BaseChannel { get; set; }
    public int Channels { get; set; } = 2;
    public string Policy { get; set; } = "protected";
    public string? SourceTrackName { get; set; }

    /// <summary>
    /// The censor's channel mask: bit n set = source channel n is censored with the rest. Every
    /// channel is, except the "passthrough" groups, which air untouched.
    /// </summary>
    public static uint ProtectedMask(IEnumerable<NdiAudioTrackPolicy> policies)
    {
        uint mask = uint.MaxValue;
        foreach (var g in policies.Where(g => g.Policy == "passthrough"))
            for (int c = g.BaseChannel; c < g.BaseChannel + g.Channels && c < 32; c++)
                mask &= ~(1u << c);
        return mask;
    }

    /// <summary>Shape checks over a whole list; null = valid. Groups may not overlap.</summary>
    public static string? ValidateList(List<NdiAudioTrackPolicy> policies)
    {
        var used = new bool[16];
        foreach (var g in policies)
        {
            if (g.BaseChannel is < 0 or > 15) return "baseChannel must be 0..15";
            if (g.Channels < 1 || g.BaseChannel + g.Channels > 16) return $"group at channel {g.BaseChannel + 1}: channels must fit within 16";
            if (g.Policy is not ("passthrough" or "protected" or "replaced")) return $"group at channel {g.BaseChannel + 1}: policy must be passthrough|protected|replaced";
            if (g.Policy == "replaced" && string.IsNullOrWhiteSpace(g.SourceTrackName)) return $"group at channel {g.BaseChannel + 1}: replaced needs sourceTrackName";
            for (int c = g.BaseChannel; c < g.BaseChannel + g.Channels; c++)
            {
                if (used[c]) return $"groups overlap at channel {c + 1}";
                used[c] = true;
            }
        }
        return null;
    }
}
