extern alias oidc;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Airlock.Control;
using Airlock.Control.Redundancy;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace Airlock.Tests.Auth;

/// <summary>
/// Sign-in, users, API clients and the audit trail through the program's HTTP API; each test runs
/// its own program over a fresh data folder.
/// </summary>
public sealed class AuthTests : IDisposable
{
    /// <summary>
    /// Every App built from the same folder opens the same database file.
    /// </summary>
    private sealed class App(string dir) : TestApp(dir)
    {
        public Db Db => Get<Db>();

        /// <summary>
        /// Uses a fresh anonymous client, so a sign-in never carries an earlier token.
        /// </summary>
        public Task<HttpResponseMessage> LoginAsync(string username, string password) =>
            CreateClient().PostAsJsonAsync("/api/auth/login", new { username, password });

        /// <summary>A client carrying the bearer token the sign-in gave.</summary>
        public async Task<HttpClient> SignedInAsync(string username, string password, string role)
        {
            var login = await LoginAsync(username, password);
            Assert.Equal(HttpStatusCode.OK, login.StatusCode);
            // The login body carries the role and the bearer token checked and used below.
            var body = await Json(login);
            Assert.Equal(role, body.GetProperty("role").GetString());
            return WithToken(body.GetProperty("token").GetString()!);
        }

        public HttpClient WithToken(string token)
        {
            // Redirects are not followed, so an OIDC redirect comes back as a 302 the test can
            // inspect.
            var http = CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return http;
        }
    }

    private readonly string _dir = Directory.CreateTempSubdirectory("airlock-auth-").FullName;
    /// <summary>
    /// Holds every started App, so Dispose can stop any the test did not stop itself.
    /// </summary>
    private readonly List<App> _apps = new();

    private App Start()
    {
        var app = new App(_dir);
        _apps.Add(app);
        return app;
    }

    /// <summary>Stops the program and closes its database, which the host does not own.</summary>
    private static void Stop(App app)
    {
        try
        {
            // The Db is resolved before the host is disposed, because resolving it afterwards
            // would go through a disposed provider.
            var db = app.Db;
            app.Dispose();
            db.Dispose();
        }
        catch (ObjectDisposedException) { }
    }

    public void Dispose()
    {
        foreach (var app in _apps) Stop(app);
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    private static async Task<JsonElement> Json(HttpResponseMessage r) => await r.Content.ReadFromJsonAsync<JsonElement>();

    /// <summary>
    /// The audit endpoint wraps its entries in an items array.
    /// </summary>
    private static async Task<JsonElement[]> AuditAsync(HttpClient admin) =>
        (await Json(await admin.GetAsync("/api/audit"))).GetProperty("items").EnumerateArray().ToArray();

    /// <summary>
    /// Looks up a user's id by exact username, failing the test unless exactly one user has that
    /// name.
    /// </summary>
    private static async Task<string> UserIdAsync(HttpClient admin, string username) =>
        (await Json(await admin.GetAsync("/api/users"))).EnumerateArray()
            .Single(u => u.GetProperty("username").GetString() == username).GetProperty("id").GetString()!;

    [Fact]
    public async Task ProgramStarts_BootstrapAdminSignsIn_ChangesPassword_AndTokenOutlivesRestart()
    {
        var app = Start();
        // Without a token even a read route answers 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await app.CreateClient().GetAsync("/api/channels")).StatusCode);
        // A wrong password and an unknown user are both refused with the same 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await app.LoginAsync("admin", "wrong")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await app.LoginAsync("nobody", "x")).StatusCode);

        // A fresh data folder signs in with the bootstrap admin credentials.
        var admin = await app.SignedInAsync("admin", "airlock-change-me", "admin");
        Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync("/api/channels")).StatusCode);
        // A wrong current password is refused with 400 and leaves the password unchanged.
        Assert.Equal(HttpStatusCode.BadRequest,
            (await admin.PostAsJsonAsync("/api/users/me/password", new { current = "wrong", @new = "n3w" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK,
            (await admin.PostAsJsonAsync("/api/users/me/password", new { current = "airlock-change-me", @new = "n3w" })).StatusCode);
        // After the change, the bootstrap password no longer signs in.
        Assert.Equal(HttpStatusCode.Unauthorized, (await app.LoginAsync("admin", "airlock-change-me")).StatusCode);
        // The raw token is kept to replay against the restarted program.
        var token = admin.DefaultRequestHeaders.Authorization!.Parameter!;

        // A restarted program over the same data folder keeps the password and trusts the old token.
        Stop(app);
        // Starts a second host over the same folder and the same database.
        var again = Start();
        var sameToken = again.WithToken(token);
        Assert.Equal(HttpStatusCode.OK, (await sameToken.GetAsync("/api/channels")).StatusCode);
        await again.SignedInAsync("admin", "n3w", "admin");
        var audit = await AuditAsync(sameToken);
        // Exactly one BOOTSTRAP_ADMIN_CREATED entry exists, so the second start did not create the
        // admin again.
        Assert.Single(audit, e => e.GetProperty("action").GetString() == "BOOTSTRAP_ADMIN_CREATED");
        Assert.Contains(audit, e => e.GetProperty("action").GetString() == "PASSWORD_CHANGED");
        Assert.Contains(audit, e => e.GetProperty("action").GetString() == "LOGIN");
    }

    [Fact]
    public async Task AdminCreatesViewer_WhoReadsChannels_AndIsRefusedAdminRoutes()
    {
        var app = Start();
        var published = new List<string>();
        // Records each collection name published on the config bus.
        var bus = app.Services.GetRequiredService<ConfigChangeBus>();
        bus.CollectionChanged += published.Add;
        // A listener that throws must not fail the request; the 200 and the "users" entry below
        // show the other listener still ran.
        bus.CollectionChanged += _ => throw new InvalidOperationException("a bad listener");
        var admin = await app.SignedInAsync("admin", "airlock-change-me", "admin");

        // An unknown role name is rejected with 400 before any user is created.
        Assert.Equal(HttpStatusCode.BadRequest,
            (await admin.PostAsJsonAsync("/api/users", new { username = "vic", password = "pw", role = "root" })).StatusCode);
        Assert.Equal(HttpStatusCode.OK,
            (await admin.PostAsJsonAsync("/api/users", new { username = "vic", password = "pw", role = "viewer" })).StatusCode);
        // The same username again is refused with 409.
        Assert.Equal(HttpStatusCode.Conflict,
            (await admin.PostAsJsonAsync("/api/users", new { username = "vic", password = "pw", role = "viewer" })).StatusCode);
        Assert.Contains("users", published);

        var viewer = await app.SignedInAsync("vic", "pw", "viewer");
        Assert.Equal(HttpStatusCode.OK, (await viewer.GetAsync("/api/channels")).StatusCode);
        // A viewer can read channels but is refused 403 on user administration.
        Assert.Equal(HttpStatusCode.Forbidden, (await viewer.GetAsync("/api/users")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden,
            (await viewer.PostAsJsonAsync("/api/users", new { username = "x", password = "pw", role = "admin" })).StatusCode);

        // A role change names the epoch the admin saw; a stale one is refused.
        string id = await UserIdAsync(admin, "vic");
        // The user was just created, so its epoch is 0; 99 is stale and refused with 409.
        Assert.Equal(HttpStatusCode.Conflict,
            (await admin.PostAsJsonAsync($"/api/users/{id}/role", new { role = "operator", roleEpoch = 99 })).StatusCode);
        Assert.Equal(HttpStatusCode.OK,
            (await admin.PostAsJsonAsync($"/api/users/{id}/role", new { role = "operator", roleEpoch = 0 })).StatusCode);

        Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync($"/api/users/{id}")).StatusCode);
        // A second delete of the same id finds nothing and answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync($"/api/users/{id}")).StatusCode);
        // The deleted user can no longer sign in.
        Assert.Equal(HttpStatusCode.Unauthorized, (await app.LoginAsync("vic", "pw")).StatusCode);
    }

    [Fact]
    public async Task ApiClient_GetsTokenAtOAuthEndpoint_ForItsOwnRoleOnly()
    {
        var app = Start();
        var admin = await app.SignedInAsync("admin", "airlock-change-me", "admin");
        // The creation response is the only place the client secret appears in this test.
        var created = await Json(await admin.PostAsJsonAsync("/api/api-clients", new { name = "ci", role = "operator" }));
        string id = created.GetProperty("id").GetString()!, secret = created.GetProperty("secret").GetString()!;

        var anon = app.CreateClient();
        // Posts a form-encoded token request for this client, with an empty scope unless one is
        // given.
        Task<HttpResponseMessage> Token(string grant, string s, string scope = "") =>
            anon.PostAsync("/api/oauth/token", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = grant, ["client_id"] = id, ["client_secret"] = s, ["scope"] = scope,
            }));
        // Each refusal is a 401 whose detail field carries the OAuth error code.
        async Task<string?> Refusal(HttpResponseMessage r)
        {
            Assert.Equal(HttpStatusCode.Unauthorized, r.StatusCode);
            return (await Json(r)).GetProperty("detail").GetString();
        }

        // With no scope asked, the granted scope is the client's own role.
        var ok = await Json(await Token("client_credentials", secret));
        Assert.Equal("operator", ok.GetProperty("scope").GetString());
        var machine = app.WithToken(ok.GetProperty("access_token").GetString()!);
        Assert.Equal(HttpStatusCode.OK, (await machine.GetAsync("/api/channels")).StatusCode);
        // An operator token reads channels but is refused 403 on the admin route.
        Assert.Equal(HttpStatusCode.Forbidden, (await machine.GetAsync("/api/users")).StatusCode);

        // Only client_credentials is accepted; password is an unsupported grant type.
        Assert.Equal("unsupported_grant_type", await Refusal(await Token("password", secret)));
        Assert.Equal("invalid_client", await Refusal(await Token("client_credentials", "nope")));
        // Asking for admin, above the client's operator role, is refused as invalid_scope.
        Assert.Equal("invalid_scope", await Refusal(await Token("client_credentials", secret, "admin")));

        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsJsonAsync($"/api/api-clients/{id}/enabled", new { enabled = false })).StatusCode);
        // A disabled client is refused as invalid_client even with the right secret.
        Assert.Equal("invalid_client", await Refusal(await Token("client_credentials", secret)));
        Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync($"/api/api-clients/{id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync($"/api/api-clients/{id}")).StatusCode);
    }

    [Fact]
    public async Task LdapUser_SignsInAgainstSlapd_WithMappedRole_AndTheAuditRecordsIt()
    {
        // The directory is disposed when the test ends, which stops slapd and removes its folder.
        await using var slapd = await Slapd.StartAsync();
        var app = Start();
        var admin = await app.SignedInAsync("admin", "airlock-change-me", "admin");
        // LDAP sign-in is off until the settings enable it.
        Assert.False((await Json(await admin.GetAsync("/api/auth/modes"))).GetProperty("ldap").GetBoolean());
        var ldap = slapd.Settings();
        // Group names compare case-insensitively; frank is in both groups and the most privileged mapping wins.
        ldap.RoleMappings.Add(new RoleMapping { Group = $"CN=ops,{Slapd.Base}", Role = "operator" });
        ldap.RoleMappings.Add(new RoleMapping { Group = $"cn=staff,{Slapd.Base}", Role = "viewer" });
        // The settings PUT carries only the ldap section.
        Assert.Equal(HttpStatusCode.OK, (await admin.PutAsJsonAsync("/api/settings", new { ldap })).StatusCode);
        Assert.True((await Json(await admin.GetAsync("/api/auth/modes"))).GetProperty("ldap").GetBoolean());

        // frank matches both mappings and gets operator, the more privileged of the two.
        var frank = await app.SignedInAsync("frank", "pw", "operator");
        Assert.Equal(HttpStatusCode.OK, (await frank.GetAsync("/api/channels")).StatusCode);
        // A wrong directory password is refused with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await app.LoginAsync("frank", "nope")).StatusCode);
        // The first LDAP sign-in provisions a local user, and the audit entry records its source
        // and principal.
        var entry = Assert.Single(await AuditAsync(admin), e => e.GetProperty("action").GetString() == "USER_PROVISIONED");
        Assert.Equal("ldap", entry.GetProperty("source").GetString());
        Assert.Equal("frank", entry.GetProperty("principal").GetString());

        // An admin's override outranks the directory until it is cleared.
        string id = await UserIdAsync(admin, "frank");
        // Sets an admin override on the provisioned user, which replaces the role mapped from the
        // directory.
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsJsonAsync($"/api/users/{id}/role", new { role = "admin" })).StatusCode);
        await app.SignedInAsync("frank", "pw", "admin");
        // Removing the override returns frank to the role mapped from the directory.
        Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync($"/api/users/{id}/role-override")).StatusCode);
        await app.SignedInAsync("frank", "pw", "operator");

        // No mapped group and no default role refuses the sign-in.
        Assert.Equal(HttpStatusCode.Forbidden, (await app.LoginAsync("grace", "pw")).StatusCode);
    }

    [Fact]
    public async Task OidcUser_SignsInThroughTheRedirectFlow_AgainstStandInProvider()
    {
        await using var idp = new oidc::OidcStandIn.OidcStandInProvider { Username = "erin", Groups = new[] { "airlock-admins" } };
        await idp.StartAsync();
        var app = Start();
        var browser = app.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
        // Before OIDC is configured the login route answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await browser.GetAsync("/api/auth/oidc/login")).StatusCode);
        var admin = await app.SignedInAsync("admin", "airlock-change-me", "admin");
        var oidcSettings = new OidcSettings
        {
            Enabled = true, Authority = idp.Issuer, ClientId = idp.ClientId, ClientSecret = idp.ClientSecret,
            RoleMappings = { new RoleMapping { Group = "airlock-admins", Role = "admin" } },
        };
        // The settings PUT carries only the oidc section.
        Assert.Equal(HttpStatusCode.OK, (await admin.PutAsJsonAsync("/api/settings", new { oidc = oidcSettings })).StatusCode);

        // The login redirects the browser to the provider.
        var toIdp = await browser.GetAsync("/api/auth/oidc/login");
        Assert.Equal(HttpStatusCode.Redirect, toIdp.StatusCode);
        // The provider listens on a real socket outside the test host, so a real HttpClient
        // reaches it; with redirects off, the callback location can be read.
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var back = await http.GetAsync(toIdp.Headers.Location);
        Assert.Equal(HttpStatusCode.Redirect, back.StatusCode);
        // Only the path and query are kept, so the in-memory client can replay the callback
        // against the test host.
        string callback = back.Headers.Location!.PathAndQuery;

        var done = await browser.GetAsync(callback);
        Assert.Equal(HttpStatusCode.Redirect, done.StatusCode);
        // The final redirect carries the token in a URL fragment prefixed with /#token=.
        string target = done.Headers.Location!.OriginalString;
        Assert.StartsWith("/#token=", target);
        // The token is URL-escaped in the fragment and is unescaped before use.
        var erin = app.WithToken(Uri.UnescapeDataString(target["/#token=".Length..]));
        // Listing users works only because erin signed in with the admin role.
        var users = await Json(await erin.GetAsync("/api/users"));
        Assert.Contains(users.EnumerateArray(), u => u.GetProperty("username").GetString() == "erin"
            && u.GetProperty("authMode").GetString() == "oidc" && u.GetProperty("role").GetString() == "admin");

        // The state is single-use.
        Assert.Equal(HttpStatusCode.BadRequest, (await browser.GetAsync(callback)).StatusCode);
    }
}
