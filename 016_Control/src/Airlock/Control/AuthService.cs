using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Airlock.Control.Auth;
using Airlock.Control.Redundancy;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;

namespace Airlock.Control;

/// <summary>
/// Sign-in: local users with PBKDF2 password hashes, directory users through LDAP, and the
/// HMAC-signed JWT bearer tokens every route checks. Tokens carry "sub" (the user's numeric key),
/// "name" and "role" (viewer / operator / admin). The signing key lives in the data folder
/// (jwt.key), so tokens survive a restart.
/// </summary>
public sealed class AuthService
{
    public const string Issuer = "airlock";
    public const string BootstrapUsername = "admin";
    public const string BootstrapPassword = "airlock-change-me";
    private static readonly TimeSpan UserTokenLifetime = TimeSpan.FromHours(12);

    private readonly Db _db;
    private readonly ILdapClient _ldap;
    private readonly AuditService _audit;
    private readonly ConfigChangeBus? _bus;
    private readonly PasswordHasher<UserDoc> _hasher = new();
    private readonly SymmetricSecurityKey _key;

    public AuthService(Db db, ILdapClient ldap, AuditService audit, IConfiguration config, ConfigChangeBus? bus = null)
    {
        _db = db; _ldap = ldap; _audit = audit; _bus = bus;
        _key = new SymmetricSecurityKey(LoadOrCreateKey(config["DataDir"] ?? Directory.GetCurrentDirectory()));
        ValidationParameters = new TokenValidationParameters
        {
            ValidIssuer = Issuer,
            ValidAudience = Issuer,
            IssuerSigningKey = _key,
            ValidAlgorithms = new[] { SecurityAlgorithms.HmacSha256 },
            NameClaimType = "name",
            RoleClaimType = "role",
            ClockSkew = TimeSpan.FromMinutes(1),
        };
    }

    public TokenValidationParameters ValidationParameters { get; }

    /// <summary>LDAP sign-in is offered when it is enabled and a host is set.</summary>
    public bool LdapAvailable => _db.GetSettings().Ldap is { Enabled: true } l && !string.IsNullOrWhiteSpace(l.Host);

    /// <summary>
    /// Claims are kept under their JWT names ("sub", "name", "role"), as the routes read them.
    /// </summary>
    public void ConfigureTokenValidation(JwtBearerOptions opts)
    {
        opts.MapInboundClaims = false;
        opts.TokenValidationParameters = ValidationParameters;
    }

    /// <summary>
    /// Creates the bootstrap admin when the user collection is empty; true when it did. The caller
    /// (startup) announces it.
    /// </summary>
    public static bool EnsureBootstrapAdmin(Db db)
    {
        if (db.Users.Count() > 0) return false;
        var doc = new UserDoc
        {
            Id = Guid.NewGuid().ToString("n"), Username = BootstrapUsername, Role = "admin",
            CreatedAt = DateTime.UtcNow,
        };
        doc.PasswordHash = new PasswordHasher<UserDoc>().HashPassword(doc, BootstrapPassword);
        db.Users.Insert(doc);
        return true;
    }

    public string HashPassword(UserDoc user, string password) => _hasher.HashPassword(user, password);

    /// <summary>
    /// The numeric key a user id carries as the token's "sub": an id that is a number is used as
    /// it is, any other id maps to a stable positive 63-bit value of its SHA-256.
    /// </summary>
    public static long UserKey(string id) =>
        long.TryParse(id, out long n) ? n
            : BitConverter.ToInt64(SHA256.HashData(Encoding.UTF8.GetBytes(id)), 0) & long.MaxValue;

    public UserDoc? FindByKey(long key) => _db.Users.FindAll().FirstOrDefault(u => UserKey(u.Id) == key);

    /// <summary>
    /// Local users check their password hash. A name with no local account (or one provisioned from
    /// the directory) goes to LDAP when it is available.
    /// </summary>
    public async Task<LoginResult> LoginAsync(string username, string password, CancellationToken ct = default)
    {
        username = (username ?? "").Trim();
        if (username.Length == 0 || string.IsNullOrEmpty(password))
            return LoginResult.Fail(StatusCodes.Status401Unauthorized, "invalid credentials");
        var user = _db.Users.FindOne(u => u.Username == username);
        if (user is not null && IsLocal(user))
        {
            if (string.IsNullOrEmpty(user.PasswordHash)) return LoginResult.Fail(StatusCodes.Status401Unauthorized, "invalid credentials");
            var check = _hasher.VerifyHashedPassword(user, user.PasswordHash, password);
            if (check == PasswordVerificationResult.Failed)
                return LoginResult.Fail(StatusCodes.Status401Unauthorized, "invalid credentials");
            if (check == PasswordVerificationResult.SuccessRehashNeeded) user.PasswordHash = _hasher.HashPassword(user, password);
            user.LastLogin = DateTime.UtcNow;
            _db.Users.Update(user);
            return Issue(user);
        }
        if ((user is null || user.AuthMode == "ldap") && LdapAvailable)
        {
            var (groups, error) = await _ldap.AuthenticateAsync(_db.GetSettings().Ldap!, username, password).ConfigureAwait(false);
            if (error is not null) return LoginResult.Fail(StatusCodes.Status401Unauthorized, "invalid credentials");
            var ldap = _db.GetSettings().Ldap!;
            return SignInExternal(username, "ldap", RoleMapper.Map(groups, ldap.RoleMappings, ldap.DefaultRole));
        }
        return LoginResult.Fail(StatusCodes.Status401Unauthorized, "invalid credentials");
    }

    /// <summary>
    /// A user the directory or the OIDC provider vouched for: provisioned on first sign-in, its role
    /// kept in step with the mapped role unless an admin set an override. No mapped role and no
    /// override refuses the sign-in.
    /// </summary>
    public LoginResult SignInExternal(string username, string authMode, string? mappedRole)
    {
        var user = _db.Users.FindOne(u => u.Username == username);
        if (user is not null && user.AuthMode != authMode)
            return LoginResult.Fail(StatusCodes.Status409Conflict, "username belongs to another sign-in mode");
        if (user is null)
        {
            if (mappedRole is null) return LoginResult.Fail(StatusCodes.Status403Forbidden, "no role is mapped for this user");
            user = new UserDoc
            {
                Id = Guid.NewGuid().ToString("n"), Username = username, Role = mappedRole, AuthMode = authMode,
                CreatedAt = DateTime.UtcNow, LastLogin = DateTime.UtcNow,
            };
            _db.Users.Insert(user);
            _audit.Write(0, "USER_PROVISIONED", authMode, username, $"{{\"username\":\"{username}\",\"role\":\"{mappedRole}\"}}");
            _bus?.Publish("users");
            return Issue(user);
        }
        if (!user.RoleOverride)
        {
            if (mappedRole is null) return LoginResult.Fail(StatusCodes.Status403Forbidden, "no role is mapped for this user");
            if (user.Role != mappedRole) { user.Role = mappedRole; user.RoleEpoch++; }
        }
        user.LastLogin = DateTime.UtcNow;
        _db.Users.Update(user);
        return Issue(user);
    }

    /// <summary>Every successful sign-in is audited, whichever mode vouched for the user.</summary>
    private LoginResult Issue(UserDoc user)
    {
        _audit.Write(0, "LOGIN", user.AuthMode is { Length: > 0 } mode ? mode : "local", user.Username);
        return LoginResult.Ok(CreateToken(user), user.Username, user.Role, (int)UserTokenLifetime.TotalSeconds);
    }

    public string CreateToken(UserDoc user) =>
        CreateToken(UserKey(user.Id), user.Username, user.Role, UserTokenLifetime);

    /// <summary>Client-credentials token: the client's id is its name and its role the only scope.</summary>
    public string CreateMachineToken(ApiClientDoc client) =>
        CreateToken(UserKey(client.Id), client.Id, client.Role, TimeSpan.FromSeconds(ApiClientService.TokenLifetimeSeconds));

    private string CreateToken(long sub, string name, string role, TimeSpan lifetime)
    {
        var now = DateTime.UtcNow;
        var token = new JwtSecurityToken(Issuer, Issuer,
            new[] { new Claim("sub", sub.ToString()), new Claim("name", name), new Claim("role", role) },
            now, now + lifetime, new SigningCredentials(_key, SecurityAlgorithms.HmacSha256));
        return new JwtSecurityTokenHandler().WriteToken(token);
    }

    /// <summary>Fixed-time comparison of a presented bearer against a shared secret; an empty secret never matches.</summary>
    public static bool VerifySecretHmac(string presented, string? secret)
    {
        if (string.IsNullOrEmpty(secret)) return false;
        byte[] key = Encoding.UTF8.GetBytes(secret);
        return CryptographicOperations.FixedTimeEquals(
            HMACSHA256.HashData(key, Encoding.UTF8.GetBytes(presented ?? "")),
            HMACSHA256.HashData(key, key));
    }

    public Task<IResult> ChangeOwnPasswordAsync(long id, string current, string newPassword) =>
        Task.FromResult(ChangeOwnPassword(id, current, newPassword));

    private IResult ChangeOwnPassword(long id, string current, string newPassword)
    {
        var user = FindByKey(id);
        if (user is null) return Results.NotFound();
        if (!IsLocal(user)) return Results.BadRequest(new { error = "the password is managed by the directory" });
        if (string.IsNullOrEmpty(newPassword)) return Results.BadRequest(new { error = "new password required" });
        if (string.IsNullOrEmpty(user.PasswordHash)
            || _hasher.VerifyHashedPassword(user, user.PasswordHash, current ?? "") == PasswordVerificationResult.Failed)
            return Results.BadRequest(new { error = "current password is wrong" });
        user.PasswordHash = _hasher.HashPassword(user, newPassword);
        _db.Users.Update(user);
        _audit.Write(0, "PASSWORD_CHANGED", id, user.Id);
        _bus?.Publish("users");
        return Results.Ok();
    }

    public Task<IReadOnlyList<object>> GetAllUsersAsync(Db db, bool excludeSystem = false)
    {
        IReadOnlyList<object> list = db.Users.FindAll()
            .Where(u => !excludeSystem || u.AuthMode != "system")
            .OrderBy(u => u.Username)
            .Select(u => (object)new
            {
                u.Id, u.Username, u.Role, u.CreatedAt, u.LastLogin,
                authMode = string.IsNullOrEmpty(u.AuthMode) ? "internal" : u.AuthMode,
                roleOverride = u.RoleOverride, roleEpoch = u.RoleEpoch,
            })
            .ToList();
        return Task.FromResult(list);
    }

    public Task<AuthResult<UserDoc>> CreateUserAsync(string username, string password, string role, long adminId)
    {
        username = (username ?? "").Trim();
        if (username.Length == 0) return Task.FromResult(AuthResult<UserDoc>.Fail(400, "username required"));
        if (!RoleMapper.IsRole(role)) return Task.FromResult(AuthResult<UserDoc>.Fail(400, "invalid role"));
        if (string.IsNullOrEmpty(password)) return Task.FromResult(AuthResult<UserDoc>.Fail(400, "password required"));
        if (_db.Users.Exists(u => u.Username == username)) return Task.FromResult(AuthResult<UserDoc>.Fail(409, "username taken"));
        var doc = new UserDoc { Id = Guid.NewGuid().ToString("n"), Username = username, Role = role, CreatedAt = DateTime.UtcNow };
        doc.PasswordHash = _hasher.HashPassword(doc, password);
        _db.Users.Insert(doc);
        _audit.Write(0, "USER_CREATE", adminId, doc.Id, $"{{\"username\":\"{username}\",\"role\":\"{role}\"}}");
        _bus?.Publish("users");
        return Task.FromResult(AuthResult<UserDoc>.Ok(doc));
    }

    public Task<AuthResult<bool>> DeleteUserAsync(string id, long adminId)
    {
        if (!_db.Users.Delete(id)) return Task.FromResult(AuthResult<bool>.Fail(404, "user not found"));
        _audit.Write(0, "USER_DELETE", adminId, id);
        _bus?.Publish("users");
        return Task.FromResult(AuthResult<bool>.Ok(true));
    }

    /// <summary>
    /// An admin pins the user's role, over whatever the directory maps. RoleEpoch, when given, must
    /// match the stored one, so a role the admin did not see (changed by a sign-in meanwhile) is
    /// not overwritten blindly.
    /// </summary>
    public Task<AuthResult<object>> SetApplicationRoleOverrideAsync(string id, string role, long? roleEpoch, long adminId)
    {
        if (!RoleMapper.IsRole(role)) return Task.FromResult(AuthResult<object>.Fail(400, "invalid role"));
        var user = _db.Users.FindById(id);
        if (user is null) return Task.FromResult(AuthResult<object>.Fail(404, "user not found"));
        if (roleEpoch is { } e && e != user.RoleEpoch)
            return Task.FromResult(AuthResult<object>.Fail(409, "the user's role changed meanwhile; reload and retry"));
        user.Role = role; user.RoleOverride = true; user.RoleEpoch++;
        _db.Users.Update(user);
        _audit.Write(0, "USER_ROLE_SET", adminId, id, $"{{\"role\":\"{role}\"}}");
        _bus?.Publish("users");
        return Task.FromResult(AuthResult<object>.Ok(new { user.Id, user.Role, roleOverride = true, roleEpoch = user.RoleEpoch }));
    }

    /// <summary>Hands the role back to the directory; it follows the mapping from the next sign-in.</summary>
    public Task<AuthResult<object>> ClearApplicationRoleOverrideAsync(string id, long adminId)
    {
        var user = _db.Users.FindById(id);
        if (user is null) return Task.FromResult(AuthResult<object>.Fail(404, "user not found"));
        user.RoleOverride = false; user.RoleEpoch++;
        _db.Users.Update(user);
        _audit.Write(0, "USER_ROLE_MANAGED", adminId, id);
        _bus?.Publish("users");
        return Task.FromResult(AuthResult<object>.Ok(new { user.Id, user.Role, roleOverride = false, roleEpoch = user.RoleEpoch }));
    }

    private static bool IsLocal(UserDoc u) => string.IsNullOrEmpty(u.AuthMode) || u.AuthMode == "internal";

    private static byte[] LoadOrCreateKey(string dataDir)
    {
        string path = Path.Combine(dataDir, "jwt.key");
        if (File.Exists(path))
        {
            byte[] existing = Convert.FromBase64String(File.ReadAllText(path).Trim());
            if (existing.Length >= 32) return existing;
        }
        byte[] key = RandomNumberGenerator.GetBytes(64);
        Directory.CreateDirectory(dataDir);
        File.WriteAllText(path, Convert.ToBase64String(key));
        return key;
    }
}

/// <summary>Outcome of a sign-in: the bearer token, or the status and reason it was refused.</summary>
public sealed record LoginResult(bool Success, int Status, string? Token, string? Username, string? Role,
    int ExpiresIn, string? Error)
{
    public static LoginResult Ok(string token, string username, string role, int expiresIn) =>
        new(true, StatusCodes.Status200OK, token, username, role, expiresIn, null);

    public static LoginResult Fail(int status, string error) => new(false, status, null, null, null, 0, error);

    public IResult ToHttpResult() => Success
        ? Results.Ok(new { token = Token, username = Username, role = Role, expiresIn = ExpiresIn })
        : Results.Problem(statusCode: Status, detail: Error);
}

/// <summary>Outcome of a user or API-client change: a value, or the status and reason it failed.</summary>
public sealed record AuthResult<T>(T? Value, int Status, string? Error)
{
    public bool IsSuccess => Error is null;

    public static AuthResult<T> Ok(T value) => new(value, StatusCodes.Status200OK, null);

    public static AuthResult<T> Fail(int status, string error) => new(default, status, error);

    public IResult ToHttpResult() => IsSuccess ? Results.Ok(Value) : Results.Json(new { error = Error }, statusCode: Status);

    public IResult ToOk(Func<T, object?> body) =>
        IsSuccess ? Results.Ok(body(Value!)) : Results.Json(new { error = Error }, statusCode: Status);
}
