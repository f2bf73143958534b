namespace Airlock.Aes67;

/// <summary>
/// Packet timing, DSCP marking, default receive latency and PTP need of one stream kind.
/// </summary>
public sealed record StreamProfile(
    StreamProfileKind Kind,
    double PacketTimeMs,
    int Dscp,
    int DefaultLinkOffsetMs,
    bool RequiresPtp)
{
    // DSCP code points: AF41, EF (expedited forwarding) and CS6 (network control).
    public const int DscpAf41 = 34;
    public const int DscpEf = 46;
    public const int DscpCs6 = 48;

    /// <summary>
    /// Only this profile requires PTP.
    /// </summary>
    public static readonly StreamProfile Aes67 = new(
        StreamProfileKind.Aes67, 1.0, DscpAf41, DefaultLinkOffsetMs: 20, RequiresPtp: true);

    public static readonly StreamProfile LivewireLive = new(
        StreamProfileKind.LivewireLive, 1.0, DscpCs6, DefaultLinkOffsetMs: 5, RequiresPtp: false);

    public static readonly StreamProfile LivewireStandard = new(
        StreamProfileKind.LivewireStandard, 5.0, DscpEf, DefaultLinkOffsetMs: 20, RequiresPtp: false);

    /// <summary>
    /// Unknown kinds fall back to Aes67.
    /// </summary>
    public static StreamProfile ForKind(StreamProfileKind kind) => kind switch
    {
        StreamProfileKind.LivewireLive => LivewireLive,
        StreamProfileKind.LivewireStandard => LivewireStandard,
        _ => Aes67
    };

    /// <summary>
    /// Lowercase, hyphenated, stable - used as the settings value. Never the
    /// enum's ToString(), which is PascalCase and contains no hyphen.
    /// </summary>
    public string Token => Kind switch
    {
        StreamProfileKind.LivewireLive => "livewire-live",
        StreamProfileKind.LivewireStandard => "livewire-standard",
        _ => "aes67"
    };

    /// <summary>
    /// Case and surrounding whitespace are ignored. Null, empty and unknown tokens all give Aes67.
    /// </summary>
    public static StreamProfile Parse(string? token) => (token ?? "").Trim().ToLowerInvariant() switch
    {
        "livewire-live" => LivewireLive,
        "livewire-standard" => LivewireStandard,
        _ => Aes67
    };

    /// <summary>Exactly the spellings <see cref="Parse"/> accepts - no more, no less.</summary>
    public static bool IsValidToken(string? token) =>
        (token ?? "").Trim().ToLowerInvariant() is "" or "aes67" or "livewire-live" or "livewire-standard";

    /// <summary>
    /// 1.0 ms gives 1,000,000 ns, and 5.0 ms gives 5,000,000 ns.
    /// </summary>
    public long PtimeNanos => (long)(PacketTimeMs * 1e6);
}
