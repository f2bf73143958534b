/*
 * Carries the result of a license check as one immutable value: validity and reason, limits,
 * features, online-check history and hardware identity.
 */
namespace Airlock.Control;

/// <summary>
/// The last three flags default to false, so callers that construct it can leave them out.
/// </summary>
public sealed record LicenseStatus(
    bool Valid, string Reason, string Source, string SerialMasked, string Owner,
    bool IsDemo, DateTime? ExpiresUtc, int? DaysRemaining, int Channels, int Encoders, int AudioChannels, int AudioEncoders,
    IReadOnlyList<string> Features, string LicenseRole, int OfflineFailures, DateTime? LastOnlineCheckUtc, string LastOnlineResult, string HardwareId,
    bool HlsDelay = false, bool XheAac = false, bool Scripting = false);
