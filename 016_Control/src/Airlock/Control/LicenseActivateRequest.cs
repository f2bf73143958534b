namespace Airlock.Control;

/// <param name="ConfirmRoleSwitch">True → switch the redundancy role the new licence requires.</param>
public record LicenseActivateRequest(string Serial, bool ConfirmRoleSwitch = false);
