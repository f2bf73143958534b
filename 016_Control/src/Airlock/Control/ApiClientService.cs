/*
 * Keeps machine-client records in LiteDB and performs the client-credentials check. Create stores
 * only a hash of the generated secret, so the plaintext exists solely in the returned
 * ApiClientCreated. The overloads that take a userId validate their input or check the result, and
 * they write the audit entry after the base overload has changed the store and published the
 * change. TryIssueToken runs its checks in a fixed order and counts per-client requests that pass
 * those checks in an in-memory window, which is kept apart from the collection.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Airlock.Control.Auth;
using Airlock.Control.Redundancy;
using LiteDB;
using Microsoft.AspNetCore.Identity;

namespace Airlock.Control;

/// <summary>
/// Machine credentials: CRUD over the "apiClients" collection and the client-credentials
/// check behind POST /api/oauth/token. A client's token carries the client's role; each client may
/// take at most <see cref="MaxTokensPerWindow"/> tokens per ten minutes. Changes publish "apiClients".
/// </summary>
public sealed class ApiClientService
{
    public const int TokenLifetimeSeconds = 3600;
    public const int MaxTokensPerWindow = 20;
    /// <summary>
    /// 10 × 60 000 = 600 000 ms, compared against differences of Environment.TickCount64, which
    /// counts milliseconds.
    /// </summary>
    private const long WindowMs = 10 * 60_000;

    private readonly ILiteCollection<ApiClientDoc> _clients;
    private readonly AuditService _audit;
    private readonly ConfigChangeBus? _bus;
    private readonly PasswordHasher<ApiClientDoc> _hasher = new();
    /// <summary>
    /// Per client id: the tick at which the current window began and the number of requests counted
    /// in it.
    /// </summary>
    private readonly ConcurrentDictionary<string, (long Start, int Count)> _windows = new();

    public ApiClientService(Db db, AuditService audit, ConfigChangeBus? bus = null)
    {
        _clients = db.Database.GetCollection<ApiClientDoc>("apiClients");
        _audit = audit;
        _bus = bus;
    }

    public IEnumerable<ApiClientDoc> List() => _clients.FindAll().OrderBy(c => c.CreatedAt);

    /// <summary>The list the admin UI shows; the secret hash never leaves the service.</summary>
    public IEnumerable<object> GetAll() => List().Select(a => (object)new
    {
        a.Id, a.Label, a.Role, a.Enabled, a.CreatedAt, a.LastSeenAt, a.LastIp,
    }).ToList();

    public ApiClientCreated Create(string label, string role)
    {
        // 8 random bytes give 16 lowercase hex digits after "ac_".
        var doc = new ApiClientDoc
        {
            Id = "ac_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant(),
            Label = label, Role = role, Enabled = true, CreatedAt = DateTime.UtcNow,
        };
        // 32 random bytes encode to 44 Base64 characters with one '=' pad; trimming the pad and
        // swapping '+' and '/' yields a 43-character URL-safe string after "as_".
        string secret = "as_" + Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
        doc.SecretHash = _hasher.HashPassword(doc, secret);
        _clients.Insert(doc);
        _bus?.Publish("apiClients");
        // The plaintext secret appears only in this return value; nothing stored lets it be read
        // back.
        return new ApiClientCreated(doc.Id, secret, doc.Label, doc.Role);
    }

    public AuthResult<ApiClientCreated> Create(string name, string role, long userId)
    {
        // The name is trimmed before it is stored, and the role must pass RoleMapper.IsRole; the
        // audit entry is written only on success.
        if (string.IsNullOrWhiteSpace(name)) return AuthResult<ApiClientCreated>.Fail(400, "name required");
        if (!RoleMapper.IsRole(role)) return AuthResult<ApiClientCreated>.Fail(400, "invalid role");
        var created = Create(name.Trim(), role);
        _audit.Write(0, "API_CLIENT_CREATE", userId, created.Id, $"{{\"role\":\"{created.Role}\"}}");
        return AuthResult<ApiClientCreated>.Ok(created);
    }

    /// <summary>
    /// Updates and publishes even when the flag already had this value; returns false only for an
    /// unknown id.
    /// </summary>
    public bool SetEnabled(string id, bool enabled)
    {
        var doc = _clients.FindById(id);
        if (doc is null) return false;
        doc.Enabled = enabled;
        _clients.Update(doc);
        _bus?.Publish("apiClients");
        return true;
    }

    public bool SetEnabled(string id, bool enabled, long userId)
    {
        if (!SetEnabled(id, enabled)) return false;
        // enabled is lower-cased so the audit detail holds a JSON boolean, e.g. {"enabled":false}.
        _audit.Write(0, "API_CLIENT_ENABLED", userId, id, $"{{\"enabled\":{enabled.ToString().ToLowerInvariant()}}}");
        return true;
    }

    public bool Delete(string id)
    {
        if (!_clients.Delete(id)) return false;
        _bus?.Publish("apiClients");
        return true;
    }

    public bool Delete(string id, long userId)
    {
        if (!Delete(id)) return false;
        _audit.Write(0, "API_CLIENT_DELETE", userId, id);
        return true;
    }

    /// <summary>Whether a client with this id exists (enabled or not).</summary>
    public bool TryFindByCredentials(string clientId, out ApiClientDoc? doc)
    {
        // A null or empty id never reaches the collection.
        doc = string.IsNullOrEmpty(clientId) ? null : _clients.FindById(clientId);
        return doc is not null;
    }

    /// <summary>
    /// RFC 6749 §4.4: grant_type must be client_credentials, the client enabled and its secret right;
    /// a scope, when asked for, must be the client's role.
    /// </summary>
    public (bool Ok, ApiClientDoc? Doc, string? Error) TryIssueToken(string grantType, string clientId,
        string clientSecret, string scope, string? ip)
    {
        if (grantType != "client_credentials") return (false, null, "unsupported_grant_type");
        // An unknown id, a disabled client, an empty secret and a wrong secret all produce the
        // same invalid_client error. Any verify result other than Failed passes, including one
        // that asks for a rehash.
        if (!TryFindByCredentials(clientId, out var doc) || !doc!.Enabled
            || string.IsNullOrEmpty(clientSecret)
            || _hasher.VerifyHashedPassword(doc, doc.SecretHash, clientSecret) == PasswordVerificationResult.Failed)
            return (false, null, "invalid_client");
        // An empty scope is accepted; a non-empty scope must equal the role exactly.
        if (!string.IsNullOrEmpty(scope) && scope != doc.Role) return (false, null, "invalid_scope");
        long now = Environment.TickCount64;
        // The window is fixed from its first request. More than WindowMs after Start, the entry
        // restarts at count 1; otherwise the count rises. Requests 1 to 20 pass, and the 21st
        // reaches Count 21 and is refused. Refused requests still raise the count, so every later
        // request fails until the window restarts.
        var w = _windows.AddOrUpdate(doc.Id, _ => (now, 1),
            (_, x) => now - x.Start > WindowMs ? (now, 1) : (x.Start, x.Count + 1));
        if (w.Count > MaxTokensPerWindow) return (false, null, "too many token requests for this client");
        // Last-seen data is written only for requests that receive a token.
        doc.LastSeenAt = DateTime.UtcNow;
        doc.LastIp = ip;
        _clients.Update(doc);
        return (true, doc, null);
    }
}
