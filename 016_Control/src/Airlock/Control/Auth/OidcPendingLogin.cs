namespace Airlock.Control.Auth;

/// <summary>An OIDC login between the redirect to the provider and its callback.</summary>
public sealed record OidcPendingLogin(string Nonce, string Verifier, string Callback, DateTime CreatedUtc);
