/*
 * Two requests make one sign-in and must arrive in order. BuildAuthorizeUrlAsync creates the
 * state, nonce and PKCE verifier, files them under the state and returns the provider URL.
 * HandleCallbackAsync takes that entry out again, exchanges the code together with the verifier,
 * validates the id token and checks the nonce before deriving a user name and role. Discovery
 * metadata comes from one cached ConfigurationManager per authority, and a single HttpClient
 * serves both discovery and the token request. Every outcome comes back as a tuple carrying the
 * HTTP status and error body for the caller to send.
 */
using System.Collections.Concurrent;
using System.IdentityModel.Tokens.Jwt;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Airlock.Control.Auth;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;
using Microsoft.IdentityModel.Tokens;

namespace Airlock.Control;

/// <summary>
/// OIDC sign-in: authorization-code flow with PKCE against the configured provider. The login
/// redirect remembers state, nonce and verifier in memory for ten minutes; the callback redeems the
/// code, validates the id token against the provider's keys, maps the role claim to a role and
/// hands the user to <see cref="AuthService.SignInExternal"/>. The UI gets its token in the
/// redirect's fragment.
/// </summary>
public sealed class OidcService
{
    /// <summary>
    /// Callbacks for older entries are refused, and such entries are dropped at the next sweep.
    /// </summary>
    private static readonly TimeSpan PendingLifetime = TimeSpan.FromMinutes(10);

    private readonly Db _db;
    private readonly AuthService _auth;
    private readonly HttpClient _http;
    /// <summary>
    /// Keyed by state; an entry leaves on its callback, or when SweepExpired runs at the start of
    /// another login.
    /// </summary>
    private readonly ConcurrentDictionary<string, OidcPendingLogin> _pending = new();
    /// <summary>
    /// Holds one authority with its manager; a different authority replaces both.
    /// </summary>
    private (string Authority, ConfigurationManager<OpenIdConnectConfiguration> Manager)? _config;

    public OidcService(Db db, AuthService auth)
    {
        _db = db; _auth = auth;
        // The 15-second timeout covers both the discovery fetches and the code exchange, because
        // the same client is passed to the document retriever.
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
    }

    /// <summary>OIDC sign-in is offered when it is enabled with an authority and a client id.</summary>
    public bool Available => _db.GetSettings().Oidc is { Enabled: true } o
        && !string.IsNullOrWhiteSpace(o.Authority) && !string.IsNullOrWhiteSpace(o.ClientId);

    public async Task<(bool Ok, int Status, object? Body, string? Url)> BuildAuthorizeUrlAsync(string callback, CancellationToken ct)
    {
        if (!Available) return (false, StatusCodes.Status404NotFound, new { error = "OIDC sign-in is not enabled" }, null);
        var o = _db.GetSettings().Oidc!;
        OpenIdConnectConfiguration config;
        // The filter lets cancellation propagate; any other failure to reach discovery becomes a
        // 502 carrying the exception message.
        try { config = await ConfigurationFor(o.Authority).GetConfigurationAsync(ct).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return (false, StatusCodes.Status502BadGateway, new { error = "identity provider unreachable: " + ex.Message }, null);
        }

        SweepExpired();
        // Each token is 32 random bytes written as 43 base64url characters, which falls within
        // PKCE's 43 to 128 character range for verifiers.
        string state = RandomToken(), nonce = RandomToken(), verifier = RandomToken();
        _pending[state] = new OidcPendingLogin(nonce, verifier, callback, DateTime.UtcNow);
        // The S256 challenge is base64url of SHA-256 over the verifier's ASCII bytes; only the
        // verifier kept in _pending can answer it later.
        string challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        // The scope falls back to "openid" when none is configured.
        var query = new Dictionary<string, string>
        {
            ["response_type"] = "code",
            ["client_id"] = o.ClientId,
            ["redirect_uri"] = callback,
            ["scope"] = string.IsNullOrWhiteSpace(o.Scopes) ? "openid" : o.Scopes,
            ["state"] = state,
            ["nonce"] = nonce,
            ["code_challenge"] = challenge,
            ["code_challenge_method"] = "S256",
        };
        // An endpoint that already has a query, such as ".../authorize?tenant=a", gets "&" so the
        // added parameters extend that query.
        string sep = config.AuthorizationEndpoint.Contains('?') ? "&" : "?";
        string url = config.AuthorizationEndpoint + sep
            + string.Join("&", query.Select(kv => kv.Key + "=" + Uri.EscapeDataString(kv.Value)));
        return (true, StatusCodes.Status302Found, null, url);
    }

    public async Task<(bool Ok, string? RedirectOrToken, int Status, object? Body)> HandleCallbackAsync(
        string code, string state, string? error, string callback, CancellationToken ct)
    {
        // The state is spent on first use, whatever the outcome.
        if (string.IsNullOrEmpty(state) || !_pending.TryRemove(state, out var pending)
            || DateTime.UtcNow - pending.CreatedUtc > PendingLifetime)
            return (false, null, StatusCodes.Status400BadRequest, new { error = "unknown or expired sign-in state" });
        // A provider-reported error is checked after the state, so an error callback still
        // consumes its state.
        if (!string.IsNullOrEmpty(error))
            return (false, null, StatusCodes.Status401Unauthorized, new { error });
        // Settings are read again because sign-in may have been switched off between the redirect
        // and the callback.
        if (!Available) return (false, null, StatusCodes.Status404NotFound, new { error = "OIDC sign-in is not enabled" });
        var o = _db.GetSettings().Oidc!;

        JwtSecurityToken idToken;
        try
        {
            var config = await ConfigurationFor(o.Authority).GetConfigurationAsync(ct).ConfigureAwait(false);
            // redirect_uri must repeat the value sent in the authorize request, which is why the
            // stored callback is used; code_verifier ties the code to the login that produced the
            // challenge.
            using var response = await _http.PostAsync(config.TokenEndpoint, new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code",
                ["code"] = code,
                ["redirect_uri"] = pending.Callback,
                ["client_id"] = o.ClientId,
                ["client_secret"] = o.ClientSecret,
                ["code_verifier"] = pending.Verifier,
            }), ct).ConfigureAwait(false);
            string json = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // The provider's error body is passed back verbatim inside the message.
            if (!response.IsSuccessStatusCode)
                return (false, null, StatusCodes.Status401Unauthorized, new { error = "code exchange failed: " + json });
            using var doc = JsonDocument.Parse(json);
            // A missing or null id_token produces the message below; a non-string value makes
            // GetString throw, which ends in the generic failure branch.
            if (!doc.RootElement.TryGetProperty("id_token", out var raw) || raw.GetString() is not { } rawToken)
                return (false, null, StatusCodes.Status401Unauthorized, new { error = "no id_token in the token response" });

            // With inbound mapping off, claim types keep their token names, so the lookups for
            // "nonce", "preferred_username", "email" and the configured role claim match.
            var handler = new JwtSecurityTokenHandler { MapInboundClaims = false };
            // Signature, issuer and audience (the client id) are checked here, and lifetime is
            // checked by the library's defaults; any failure throws and becomes a 401.
            handler.ValidateToken(rawToken, new TokenValidationParameters
            {
                ValidIssuer = config.Issuer,
                ValidAudience = o.ClientId,
                IssuerSigningKeys = config.SigningKeys,
            }, out var validated);
            idToken = (JwtSecurityToken)validated;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return (false, null, StatusCodes.Status401Unauthorized, new { error = "sign-in failed: " + ex.Message });
        }
        // A token without a nonce claim compares null with the stored nonce and is refused.
        if (idToken.Claims.FirstOrDefault(c => c.Type == "nonce")?.Value != pending.Nonce)
            return (false, null, StatusCodes.Status401Unauthorized, new { error = "nonce mismatch" });

        // The name comes from preferred_username, then email, then the subject.
        string? username = idToken.Claims.FirstOrDefault(c => c.Type == "preferred_username")?.Value
            ?? idToken.Claims.FirstOrDefault(c => c.Type == "email")?.Value
            ?? idToken.Subject;
        if (string.IsNullOrEmpty(username))
            return (false, null, StatusCodes.Status401Unauthorized, new { error = "the id token names no user" });
        // Every claim of the configured type is passed on, so a provider sending several group
        // claims has all of them offered to RoleMapper.Map.
        var groups = idToken.Claims.Where(c => c.Type == o.RoleClaim).Select(c => c.Value);
        var result = _auth.SignInExternal(username, "oidc", RoleMapper.Map(groups, o.RoleMappings, o.DefaultRole));
        if (!result.Success) return (false, null, result.Status, new { error = result.Error });
        // The token is URL-escaped and placed in the fragment of a redirect to the UI root.
        return (true, "/#token=" + Uri.EscapeDataString(result.Token!), StatusCodes.Status302Found, null);
    }

    private ConfigurationManager<OpenIdConnectConfiguration> ConfigurationFor(string authority)
    {
        authority = authority.TrimEnd('/');
        if (_config is { } c && c.Authority == authority) return c.Manager;
        // HTTPS is required for the metadata fetch only when the authority itself starts with
        // https:.
        var manager = new ConfigurationManager<OpenIdConnectConfiguration>(
            authority + "/.well-known/openid-configuration",
            new OpenIdConnectConfigurationRetriever(),
            new HttpDocumentRetriever(_http) { RequireHttps = authority.StartsWith("https:", StringComparison.OrdinalIgnoreCase) });
        _config = (authority, manager);
        return manager;
    }

    private void SweepExpired()
    {
        // ConcurrentDictionary allows removal during enumeration without throwing.
        foreach (var (key, p) in _pending)
            if (DateTime.UtcNow - p.CreatedUtc > PendingLifetime) _pending.TryRemove(key, out _);
    }

    private static string RandomToken() => Base64Url(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// This is standard Base64 with the padding stripped and '+' and '/' swapped to '-' and '_',
    /// the form PKCE and URLs use.
    /// </summary>
    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
