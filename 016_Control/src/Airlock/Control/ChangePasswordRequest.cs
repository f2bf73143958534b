namespace Airlock.Control;

/// <summary>Body of the own-password change: the current and the new password.</summary>
public record ChangePasswordRequest(string Current, string New);
