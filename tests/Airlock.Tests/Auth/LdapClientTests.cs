using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Airlock.Control;

namespace Airlock.Tests.Auth;

/// <summary>
/// LdapClient's search rules over the Novell.Directory.Ldap stand-in against a private slapd on
/// 127.0.0.1 (Debian packages slapd and ldap-utils). Sign-in itself is tested through the program
/// in <see cref="AuthTests"/>.
/// </summary>
public sealed class LdapClientTests : IAsyncLifetime
{
    private Slapd _slapd = null!;

    public async Task InitializeAsync() => _slapd = await Slapd.StartAsync();

    public async Task DisposeAsync() => await _slapd.DisposeAsync();

    [Fact]
    public async Task Search_EscapesTheName_AndRunsAnonymouslyWithoutServiceAccount()
    {
        var settings = _slapd.Settings();
        var client = new LdapClient();

        Assert.Equal("user not found", (await client.AuthenticateAsync(settings, "nobody", "pw")).Error);
        // A wildcard in the name is escaped, so it matches no entry.
        Assert.Equal("user not found", (await client.AuthenticateAsync(settings, "fr*", "pw")).Error);
        // With no service account the search runs anonymously.
        settings.BindDn = "";
        Assert.Null((await client.AuthenticateAsync(settings, "frank", "pw")).Error);
    }
}

/// <summary>
/// A private slapd on 127.0.0.1 and a free port, seeded with frank (password pw, in the groups ops and
/// staff) and grace (password pw, in no group); memberOf is kept by the overlay.
/// </summary>
internal sealed class Slapd : IAsyncDisposable
{
    public const string Base = "dc=airlock,dc=test";
    private readonly string _dir = Directory.CreateTempSubdirectory("airlock-slapd-").FullName;
    public int Port { get; } = TestApp.FreePort();
    private Process? _process;

    /// <summary>Enabled settings for this server, searching under the admin account.</summary>
    public LdapSettings Settings() => new()
    {
        Enabled = true, Host = "127.0.0.1", Port = Port, Security = "none",
        BindDn = $"cn=admin,{Base}", BindPassword = "secret", BaseDn = Base, UserFilter = "(uid={0})",
    };

    public static async Task<Slapd> StartAsync()
    {
        var s = new Slapd();
        try { await s.InitializeAsync(); }
        catch { await s.DisposeAsync(); throw; }
        return s;
    }

    private async Task InitializeAsync()
    {
        Directory.CreateDirectory(Path.Combine(_dir, "data"));
        File.WriteAllText(Path.Combine(_dir, "slapd.conf"), $"""
            include /etc/ldap/schema/core.schema
            include /etc/ldap/schema/cosine.schema
            include /etc/ldap/schema/inetorgperson.schema
            modulepath /usr/lib/ldap
            moduleload back_mdb
            moduleload memberof
            pidfile {_dir}/slapd.pid
            database mdb
            suffix "{Base}"
            rootdn "cn=admin,{Base}"
            rootpw secret
            directory {_dir}/data
            overlay memberof
            """);
        _process = Process.Start(new ProcessStartInfo("/usr/sbin/slapd",
            $"-d 0 -f {_dir}/slapd.conf -h ldap://127.0.0.1:{Port}/") { RedirectStandardError = true, RedirectStandardOutput = true })!;
        File.WriteAllText(Path.Combine(_dir, "seed.ldif"), $"""
            dn: {Base}
            objectClass: dcObject
            objectClass: organization
            o: airlock
            dc: airlock

            dn: uid=frank,{Base}
            objectClass: inetOrgPerson
            uid: frank
            cn: Frank
            sn: F
            userPassword: pw

            dn: uid=grace,{Base}
            objectClass: inetOrgPerson
            uid: grace
            cn: Grace
            sn: G
            userPassword: pw

            dn: cn=ops,{Base}
            objectClass: groupOfNames
            cn: ops
            member: uid=frank,{Base}

            dn: cn=staff,{Base}
            objectClass: groupOfNames
            cn: staff
            member: uid=frank,{Base}
            """);
        for (int i = 0; ; i++)
        {
            var add = Process.Start(new ProcessStartInfo("ldapadd",
                $"-x -H ldap://127.0.0.1:{Port}/ -D cn=admin,{Base} -w secret -f {_dir}/seed.ldif") { RedirectStandardError = true, RedirectStandardOutput = true })!;
            await add.WaitForExitAsync();
            if (add.ExitCode == 0) break;
            if (i == 50) throw new InvalidOperationException("slapd did not come up: " + await add.StandardError.ReadToEndAsync());
            await Task.Delay(100);
        }
    }

    public ValueTask DisposeAsync()
    {
        try { _process?.Kill(); _process?.WaitForExit(5000); } catch (InvalidOperationException) { }
        try { Directory.Delete(_dir, true); } catch (IOException) { }
        return ValueTask.CompletedTask;
    }
}
