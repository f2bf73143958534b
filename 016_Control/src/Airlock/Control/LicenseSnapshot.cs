namespace Airlock.Control;

/// <summary>
/// The stored licence credential as the registry holds it: serial, owner (a trial's e-mail), the
/// demo flag, the optional expiry, and the two feature strings that <see cref="LicenseGrant"/> parses.
/// </summary>
public sealed record LicenseSnapshot(
    string SerialNumber, string OwnerName, bool IsDemo, bool ExpirationDateEnabled, DateTime ExpirationDate,
    string AllowedFeatures, string AllowedFeaturesV2);
