namespace Airlock.Control;

/// <summary>
/// What a licence credential grants: quotas, feature flags and the redundancy role it is for.
/// A feature string is a list of items split by ',', ';' or white space. "KEY=count" sets a quota
/// (VCH video channels, ACH audio channels, VENC/AENC video/audio encoders, VDEC/ADEC video/audio
/// decoders, AES67 endpoints; "*" means unlimited), "ROLE=primary|backup|standalone" ties the
/// licence to one redundancy role, and any other item is a feature flag (HLSDELAY, XHEAAC,
/// SCRIPTING, PANEL, ...). Items of the V2 string override the same items of the native V1 string.
/// </summary>
public sealed class LicenseGrant
{
    /// <summary>Flags an active trial carries on top of its grant.</summary>
    private static readonly string[] TrialFlags = { "HLSDELAY", "XHEAAC", "SCRIPTING", "PANEL" };

    /// <summary>Nothing granted.</summary>
    public static readonly LicenseGrant None = new();

    public int VideoChannels { get; private set; }
    public int AudioChannels { get; private set; }
    public int VideoEncoders { get; private set; }
    public int AudioEncoders { get; private set; }
    public int VideoDecoders { get; private set; }
    public int AudioDecoders { get; private set; }
    public int Aes67Endpoints { get; private set; }
    public IReadOnlySet<string> Flags => _flags;
    /// <summary>The role the licence is for; null when it is good for any role.</summary>
    public string? Role { get; private set; }
    public string RoleLabel => Role ?? "any";

    private readonly HashSet<string> _flags = new(StringComparer.OrdinalIgnoreCase);

    public bool Has(string flag) => _flags.Contains(flag);

    /// <summary>Why this licence does not cover <paramref name="role"/>; null when it does.</summary>
    public string? RoleMismatch(string role) =>
        Role is null || string.Equals(Role, role, StringComparison.OrdinalIgnoreCase)
            ? null
            : $"the licence is for a {Role} server but this server is {role}";

    /// <param name="nativeMappable">False where the native (V1) string cannot be mapped on this host
    /// (Docker): only the V2 string then counts.</param>
    public static LicenseGrant Parse(string? allowedFeatures, string? allowedFeaturesV2, bool trialActive, bool nativeMappable)
    {
        var grant = new LicenseGrant();
        if (nativeMappable) grant.Apply(allowedFeatures);
        grant.Apply(allowedFeaturesV2);
        if (trialActive) grant._flags.UnionWith(TrialFlags);
        return grant;
    }

    private void Apply(string? features)
    {
        if (string.IsNullOrWhiteSpace(features)) return;
        foreach (var item in features.Split(new[] { ',', ';', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = item.IndexOf('=');
            if (eq < 0) { _flags.Add(item.ToUpperInvariant()); continue; }
            var key = item[..eq].ToUpperInvariant();
            var value = item[(eq + 1)..];
            if (key == "ROLE") { Role = value.ToLowerInvariant(); continue; }
            var count = value == "*" ? int.MaxValue : int.TryParse(value, out var n) && n > 0 ? n : 0;
            switch (key)
            {
                case "VCH": VideoChannels = count; break;
                case "ACH": AudioChannels = count; break;
                case "VENC": VideoEncoders = count; break;
                case "AENC": AudioEncoders = count; break;
                case "VDEC": VideoDecoders = count; break;
                case "ADEC": AudioDecoders = count; break;
                case "AES67": Aes67Endpoints = count; break;
            }
        }
    }
}
