/*
 * Request body carrying the e-mail address used to start a licence trial.
 */
namespace Airlock.Control;

public record LicenseTrialRequest(string Email);
