using TreeksLicensingLibraryCore.Licence;
using TreeksLicensingLibraryCore.Licence.Common;

namespace Airlock.Control;

/// <summary>
/// The licence registry through the licensing library: reads the stored credential and passes
/// activation, registration, trial and deactivation requests on, returning the library's answer.
/// </summary>
public sealed class TllClient : ITllClient
{
    private readonly LicenceManager _manager;

    public TllClient(ILogger log)
    {
        var source = log.ForContext("Source", "Tll");
        _manager = new LicenceManager(LicenseInitChunk.Bytes, message => source.Information("Licensing: {Message}", message));
    }

    public string HardwareId => _manager.HardwareId;

    /// <summary>The stored credential, or null when none is registered.</summary>
    public LicenseSnapshot Load() => _manager.LoadStoredLicence() is { } info ? ToSnapshot(info) : null;

    public string ActivateSerial(string serial) => _manager.ActivateSerial(serial);

    public string RegisterLicenseString(string license) => _manager.RegisterLicenceString(license);

    public string ActivateTrial(string email) => _manager.RequestTrial(email);

    public string Deactivate() => _manager.Deactivate();

    private static LicenseSnapshot ToSnapshot(LicenceInfo info) => new(
        info.SerialNumber, info.OwnerName, info.IsDemo, info.ExpirationDateEnabled, info.ExpirationDate,
        info.AllowedFeatures, info.AllowedFeaturesV2);
}
