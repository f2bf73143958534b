extern alias oidc;
using System.IdentityModel.Tokens.Jwt;
using System.Net;
using Airlock.Control;
using Airlock.Control.Redundancy;
using Microsoft.Extensions.Configuration;

namespace Airlock.Tests.Auth;

public sealed class AuthTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("airlock-auth-").FullName;
    private readonly Db _db;
    private readonly AuditService _audit;
    private readonly ConfigChangeBus _bus = new();
    private readonly FakeLdap _ldap = new();

    public AuthTests()
    {
        _db = new Db(Path.Combine(_dir, "airlock.db"));
        _audit = new AuditService(_db);
    }

    public void Dispose()
    {
        _db.Database.Dispose();
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    private AuthService NewAuth() => new(_db, _ldap, _audit,
        new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["DataDir"] = _dir }).Build(), _bus);

    private static JwtSecurityToken Validate(AuthService auth, string token)
    {
        new JwtSecurityTokenHandler { MapInboundClaims = false }.ValidateToken(token, auth.ValidationParameters, out var t);
        return (JwtSecurityToken)t;
    }

    private void SaveSettings(Action<SettingsDoc> change)
    {
        var s = _db.GetSettings();
        change(s);
        _db.Settings.Upsert(s);
    }

    [Fact]
    public async Task BootstrapAdmin_SignsIn_ChangesPassword_AndKeyOutlivesRestart()
    {
        AuthService.EnsureBootstrapAdmin(_db);   // Db may already have made it at startup
        Assert.False(AuthService.EnsureBootstrapAdmin(_db));
        var auth = NewAuth();

        var ok = await auth.LoginAsync("admin", "airlock-change-me");
        Assert.True(ok.Success);
        var jwt = Validate(auth, ok.Token!);
        Assert.Equal("admin", jwt.Claims.Single(c => c.Type == "role").Value);
        Assert.Equal("admin", jwt.Claims.Single(c => c.Type == "name").Value);
        long sub = long.Parse(jwt.Subject);

        Assert.Equal(401, (await auth.LoginAsync("admin", "wrong")).Status);
        Assert.Equal(401, (await auth.LoginAsync("nobody", "x")).Status);

        await auth.ChangeOwnPasswordAsync(sub, "wrong", "n3w");
        Assert.True((await auth.LoginAsync("admin", "airlock-change-me")).Success);
        await auth.ChangeOwnPasswordAsync(sub, "airlock-change-me", "n3w");
        Assert.False((await auth.LoginAsync("admin", "airlock-change-me")).Success);
        var again = await auth.LoginAsync("admin", "n3w");
        Assert.True(again.Success);

        // A second service over the same data folder trusts the first one's tokens.
        Validate(NewAuth(), again.Token!);
        Assert.Contains(_audit.Search(null, null, null, 10, 0).Items, e => e.Action == "PASSWORD_CHANGED" && e.UserId == sub);
    }

    [Fact]
    public async Task Users_CreateDeleteAndRoleOverride_FollowTheRules()
    {
        var auth = NewAuth();
        var published = new List<string>();
        _bus.CollectionChanged += published.Add;
        _bus.CollectionChanged += _ => throw new InvalidOperationException("a bad listener");

        Assert.Equal(400, (await auth.CreateUserAsync("bob", "pw", "root", 1)).Status);
        var created = await auth.CreateUserAsync("bob", "pw", "viewer", 1);
        Assert.True(created.IsSuccess);
        Assert.Equal(409, (await auth.CreateUserAsync("bob", "pw", "viewer", 1)).Status);
        Assert.True((await auth.LoginAsync("bob", "pw")).Success);
        Assert.Contains("users", published);

        string id = created.Value!.Id;
        Assert.Equal(409, (await auth.SetApplicationRoleOverrideAsync(id, "admin", 99, 1)).Status);
        Assert.True((await auth.SetApplicationRoleOverrideAsync(id, "admin", 0, 1)).IsSuccess);
        Assert.Equal("admin", _db.Users.FindById(id).Role);

        Assert.True((await auth.DeleteUserAsync(id, 1)).IsSuccess);
        Assert.Equal(404, (await auth.DeleteUserAsync(id, 1)).Status);
        Assert.False((await auth.LoginAsync("bob", "pw")).Success);
    }

    [Fact]
    public async Task LdapUsers_AreProvisionedWithMappedRole_UnlessOverridden()
    {
        var auth = NewAuth();
        Assert.False(auth.LdapAvailable);
        SaveSettings(s => s.Ldap = new LdapSettings
        {
            Enabled = true, Host = "127.0.0.1",
            RoleMappings = { new RoleMapping { Group = "cn=ops,dc=x", Role = "operator" }, new RoleMapping { Group = "cn=staff,dc=x", Role = "viewer" } },
        });
        Assert.True(auth.LdapAvailable);

        _ldap.Groups = new[] { "CN=staff,dc=x", "cn=ops,dc=x" };
        var first = await auth.LoginAsync("carol", "pw");
        Assert.Equal("operator", first.Role);   // the most privileged mapping wins
        var carol = _db.Users.FindOne(u => u.Username == "carol");
        Assert.Equal("ldap", carol.AuthMode);

        _ldap.Error = "invalid credentials";
        Assert.Equal(401, (await auth.LoginAsync("carol", "bad")).Status);
        _ldap.Error = null;

        await auth.SetApplicationRoleOverrideAsync(carol.Id, "admin", null, 1);
        Assert.Equal("admin", (await auth.LoginAsync("carol", "pw")).Role);
        await auth.ClearApplicationRoleOverrideAsync(carol.Id, 1);
        Assert.Equal("operator", (await auth.LoginAsync("carol", "pw")).Role);

        // No mapped group and no default role refuses the sign-in.
        _ldap.Groups = new[] { "cn=other,dc=x" };
        Assert.Equal(403, (await auth.LoginAsync("dave", "pw")).Status);
        Assert.Equal(@"a\2a\28b\29\5c", RoleMapper.EscapeLdapFilterValue(@"a*(b)\"));
    }

    [Fact]
    public void ApiClients_IssueTokensOnlyForValidCredentials()
    {
        var auth = NewAuth();
        var clients = new ApiClientService(_db, _audit, _bus);
        var created = clients.Create("ci", "operator", 1).Value!;
        Assert.True(clients.TryFindByCredentials(created.Id, out _));

        Assert.Equal("unsupported_grant_type", clients.TryIssueToken("password", created.Id, created.Secret, "", "127.0.0.1").Error);
        Assert.Equal("invalid_client", clients.TryIssueToken("client_credentials", created.Id, "nope", "", "127.0.0.1").Error);
        Assert.Equal("invalid_scope", clients.TryIssueToken("client_credentials", created.Id, created.Secret, "admin", "127.0.0.1").Error);
        var (ok, doc, _) = clients.TryIssueToken("client_credentials", created.Id, created.Secret, "operator", "127.0.0.1");
        Assert.True(ok);
        Assert.Equal("127.0.0.1", doc!.LastIp);
        var jwt = Validate(auth, auth.CreateMachineToken(doc));
        Assert.Equal("operator", jwt.Claims.Single(c => c.Type == "role").Value);
        long.Parse(jwt.Subject);

        Assert.True(clients.SetEnabled(created.Id, false, 1));
        Assert.Equal("invalid_client", clients.TryIssueToken("client_credentials", created.Id, created.Secret, "", null).Error);
        Assert.True(clients.Delete(created.Id, 1));
        Assert.False(clients.TryFindByCredentials(created.Id, out _));
    }

    [Fact]
    public void Audit_SearchPagesAndFilters_AlarmHistory_ClearAndRetention()
    {
        _audit.Write(3, "ALARM_RAISED", "system", "engine", "{\"alarm\":\"ALARM_SOURCE_LOST\"}");
        _audit.Write(3, "ALARM_RAISED", "system", "engine", "{\"alarm\":\"ALARM_FIFO_OVERFLOW\"}");
        _audit.Write(0, "STATS_RESET", 7L, "EVENT");
        _audit.Write(3, "DUMP", "rest", "admin", "{}", depth: 120);

        var page = _audit.Search(null, null, 3, 2, 0);
        Assert.Equal(3, page.Total);
        Assert.Equal(2, page.Items.Count);
        Assert.Equal("DUMP", page.Items[0].Action);    // newest first
        Assert.Equal(120, page.Items[0].Depth);
        Assert.Empty(_audit.Search(DateTime.UtcNow.AddMinutes(1), null, null, 10, 0).Items);

        // Alarm codes are numbered in catalog order from 1: ALARM_SOURCE_LOST is the first.
        var lost = _audit.GetAlarmHistory(3, 1, null, CancellationToken.None);
        Assert.Contains("ALARM_SOURCE_LOST", Assert.Single(lost).Detail);
        Assert.Equal(2, _audit.GetAlarmHistory(null, null, null, CancellationToken.None).Count);

        SaveSettings(s => s.DataLogRetentionDays = 30);
        Assert.Equal(0, new AuditRetentionService(_audit, _db).PruneOnce(DateTime.UtcNow));
        Assert.Equal(4, new AuditRetentionService(_audit, _db).PruneOnce(DateTime.UtcNow.AddDays(400)));
        _audit.Write(0, "X", "system", "t");
        Assert.Equal(1, _audit.ClearHistory(9));
        Assert.Equal("AUDIT_CLEARED", Assert.Single(_audit.Search(null, null, null, 10, 0).Items).Action);
    }

    [Fact]
    public async Task Oidc_CodeFlowAgainstStandInProvider_SignsInMappedUser()
    {
        await using var idp = new oidc::OidcStandIn.OidcStandInProvider { Username = "erin", Groups = new[] { "airlock-admins" } };
        await idp.StartAsync();
        var auth = NewAuth();
        var oidc = new OidcService(_db, auth);
        Assert.False(oidc.Available);
        SaveSettings(s => s.Oidc = new OidcSettings
        {
            Enabled = true, Authority = idp.Issuer, ClientId = idp.ClientId, ClientSecret = idp.ClientSecret,
            RoleMappings = { new RoleMapping { Group = "airlock-admins", Role = "admin" } },
        });
        Assert.True(oidc.Available);

        const string callback = "http://127.0.0.1/api/auth/oidc/callback";
        var (ok, _, _, url) = await oidc.BuildAuthorizeUrlAsync(callback, CancellationToken.None);
        Assert.True(ok);
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var redirect = await http.GetAsync(url);
        Assert.Equal(HttpStatusCode.Redirect, redirect.StatusCode);
        var query = System.Web.HttpUtility.ParseQueryString(redirect.Headers.Location!.Query);

        var (done, target, _, _) = await oidc.HandleCallbackAsync(query["code"]!, query["state"]!, null, callback, CancellationToken.None);
        Assert.True(done);
        var jwt = Validate(auth, Uri.UnescapeDataString(target!["/#token=".Length..]));
        Assert.Equal("erin", jwt.Claims.Single(c => c.Type == "name").Value);
        Assert.Equal("admin", jwt.Claims.Single(c => c.Type == "role").Value);
        Assert.Equal("oidc", _db.Users.FindOne(u => u.Username == "erin").AuthMode);

        // The state is single-use.
        var (replayed, _, status, _) = await oidc.HandleCallbackAsync(query["code"]!, query["state"]!, null, callback, CancellationToken.None);
        Assert.False(replayed);
        Assert.Equal(400, status);
    }

    private sealed class FakeLdap : ILdapClient
    {
        public IReadOnlyList<string> Groups { get; set; } = Array.Empty<string>();
        public string? Error { get; set; }

        public Task<(IReadOnlyList<string> Groups, string? Error)> AuthenticateAsync(LdapSettings settings, string username, string password) =>
            Task.FromResult(Error is null ? (Groups, (string?)null) : ((IReadOnlyList<string>)Array.Empty<string>(), Error));
    }
}
