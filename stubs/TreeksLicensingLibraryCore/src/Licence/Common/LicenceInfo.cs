// A stand-in for the licensing library's licence record (stubs/TreeksLicensingLibraryCore).
namespace TreeksLicensingLibraryCore.Licence.Common;

/// <summary>A stored licence as the library reads it back. The stand-in never stores one.</summary>
public sealed class LicenceInfo
{
    public string SerialNumber { get; init; } = "";
    public string OwnerName { get; init; } = "";
    public bool IsDemo { get; init; }
    public bool ExpirationDateEnabled { get; init; }
    public DateTime ExpirationDate { get; init; }
    public string AllowedFeatures { get; init; } = "";
    public string AllowedFeaturesV2 { get; init; } = "";
}
