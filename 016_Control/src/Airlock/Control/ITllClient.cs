/*
 * Port that loads a license snapshot, activates by serial, license string or trial, and
 * deactivates.
 */
namespace Airlock.Control;

public interface ITllClient
{
    LicenseSnapshot Load();

    string ActivateSerial(string serial);

    string RegisterLicenseString(string license);

    string ActivateTrial(string email);

    string Deactivate();

    string HardwareId { get; }
}
