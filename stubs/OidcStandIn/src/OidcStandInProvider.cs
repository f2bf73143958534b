// Stand-in OpenID Connect identity provider, for runs and tests only. It serves discovery, JWKS,
// an authorize endpoint that signs in one configured user without a prompt, and a token endpoint
// that redeems the code (client secret and PKCE checked) for an RS256 id token.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace OidcStandIn;

public sealed class OidcStandInProvider : IAsyncDisposable
{
    private readonly RSA _rsa = RSA.Create(2048);
    private readonly string _kid = Guid.NewGuid().ToString("n")[..8];
    private readonly ConcurrentDictionary<string, (string ClientId, string RedirectUri, string? Nonce, string? Challenge)> _codes = new();
    private WebApplication? _app;

    public string ClientId { get; init; } = "airlock";
    public string ClientSecret { get; init; } = "airlock-secret";
    public string Username { get; init; } = "alice";
    public string[] Groups { get; init; } = { "airlock-admins" };

    /// <summary>Base URL once started, e.g. http://127.0.0.1:5099 (also the issuer).</summary>
    public string Issuer { get; private set; } = "";

    /// <summary>Listens on the given URL; port 0 picks a free one.</summary>
    public async Task StartAsync(string url = "http://127.0.0.1:0")
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.ClearProviders();
        _app = builder.Build();
        _app.MapGet("/.well-known/openid-configuration", () => Results.Json(new
        {
            issuer = Issuer,
            authorization_endpoint = Issuer + "/authorize",
            token_endpoint = Issuer + "/token",
            jwks_uri = Issuer + "/jwks",
            response_types_supported = new[] { "code" },
            subject_types_supported = new[] { "public" },
            id_token_signing_alg_values_supported = new[] { "RS256" },
        }));
        _app.MapGet("/jwks", () =>
        {
            var p = _rsa.ExportParameters(false);
            return Results.Json(new { keys = new[] { new { kty = "RSA", use = "sig", alg = "RS256", kid = _kid, n = B64(p.Modulus!), e = B64(p.Exponent!) } } });
        });
        _app.MapGet("/authorize", (HttpRequest req) =>
        {
            var q = req.Query;
            // Unlike a provider with registered clients, any redirect_uri is accepted here; only
            // client_id and response_type are checked.
            if (q["client_id"] != ClientId || q["response_type"] != "code" || string.IsNullOrEmpty(q["redirect_uri"]))
                return Results.BadRequest(new { error = "invalid_request" });
            string code = B64(RandomNumberGenerator.GetBytes(24));
            // A code has no lifetime: it stays in _codes until a token request removes it, however
            // late that comes.
            _codes[code] = (ClientId, q["redirect_uri"]!, q["nonce"], q["code_challenge"]);
            string sep = q["redirect_uri"].ToString().Contains('?') ? "&" : "?";
            return Results.Redirect($"{q["redirect_uri"]}{sep}code={Uri.EscapeDataString(code)}&state={Uri.EscapeDataString(q["state"].ToString())}");
        });
        _app.MapPost("/token", async (HttpRequest req) =>
        {
            var f = await req.ReadFormAsync();
            if (f["grant_type"] != "authorization_code" || f["client_id"] != ClientId || f["client_secret"] != ClientSecret)
                return Results.Json(new { error = "invalid_client" }, statusCode: 401);
            if (!_codes.TryRemove(f["code"].ToString(), out var c) || c.RedirectUri != f["redirect_uri"])
                return Results.Json(new { error = "invalid_grant" }, statusCode: 400);
            // The verifier is always hashed with SHA-256, whatever code_challenge_method was sent,
            // so a challenge sent with the plain method never matches.
            if (c.Challenge is not null && B64(SHA256.HashData(Encoding.ASCII.GetBytes(f["code_verifier"].ToString()))) != c.Challenge)
                return Results.Json(new { error = "invalid_grant" }, statusCode: 400);
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var claims = new Dictionary<string, object?>
            {
                ["iss"] = Issuer, ["aud"] = ClientId, ["sub"] = "sub-" + Username, ["preferred_username"] = Username,
                ["groups"] = Groups, ["iat"] = now, ["exp"] = now + 300,
            };
            if (c.Nonce is not null) claims["nonce"] = c.Nonce;
            return Results.Json(new { access_token = B64(RandomNumberGenerator.GetBytes(24)), token_type = "Bearer", expires_in = 300, id_token = Sign(claims) });
        });
        await _app.StartAsync();
        Issuer = _app.Urls.First().TrimEnd('/');
    }

    /// <summary>Completes once the host stops (SIGTERM or Ctrl+C).</summary>
    public Task WaitForShutdownAsync() => _app?.WaitForShutdownAsync() ?? Task.CompletedTask;

    private string Sign(Dictionary<string, object?> claims)
    {
        string head = B64(JsonSerializer.SerializeToUtf8Bytes(new { alg = "RS256", typ = "JWT", kid = _kid }));
        string body = B64(JsonSerializer.SerializeToUtf8Bytes(claims));
        byte[] sig = _rsa.SignData(Encoding.ASCII.GetBytes(head + "." + body), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return head + "." + body + "." + B64(sig);
    }

    private static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public async ValueTask DisposeAsync()
    {
        if (_app is not null) await _app.DisposeAsync();
        _rsa.Dispose();
    }
}
