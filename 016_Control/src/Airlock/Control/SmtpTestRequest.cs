namespace Airlock.Control;

/// <summary>Body of POST /api/settings/smtp-test: where the test mail goes.</summary>
public record SmtpTestRequest(string ToAddress);
