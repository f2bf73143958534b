using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Airlock.Control;

namespace Airlock.Tests.Auth;

/// <summary>
/// LdapClient over the Novell.Directory.Ldap stand-in against a private slapd on 127.0.0.1
/// (Debian packages slapd and ldap-utils).
/// </summary>
public sealed class LdapClientTests : IAsyncLifetime
{
    private const string Base = "dc=airlock,dc=test";
    private readonly string _dir = Directory.CreateTempSubdirectory("airlock-slapd-").FullName;
    private readonly int _port = FreePort();
    private Process? _slapd;

    public async Task InitializeAsync()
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
        _slapd = Process.Start(new ProcessStartInfo("/usr/sbin/slapd",
            $"-d 0 -f {_dir}/slapd.conf -h ldap://127.0.0.1:{_port}/") { RedirectStandardError = true, RedirectStandardOutput = true })!;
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

            dn: cn=ops,{Base}
            objectClass: groupOfNames
            cn: ops
            member: uid=frank,{Base}
            """);
        for (int i = 0; ; i++)
        {
            var add = Process.Start(new ProcessStartInfo("ldapadd",
                $"-x -H ldap://127.0.0.1:{_port}/ -D cn=admin,{Base} -w secret -f {_dir}/seed.ldif") { RedirectStandardError = true, RedirectStandardOutput = true })!;
            await add.WaitForExitAsync();
            if (add.ExitCode == 0) break;
            if (i == 50) throw new InvalidOperationException("slapd did not come up: " + await add.StandardError.ReadToEndAsync());
            await Task.Delay(100);
        }
    }

    public Task DisposeAsync()
    {
        try { _slapd?.Kill(); _slapd?.WaitForExit(5000); } catch (InvalidOperationException) { }
        try { Directory.Delete(_dir, true); } catch (IOException) { }
        return Task.CompletedTask;
    }

    [Fact]
    public async Task Authenticate_BindsSearchesAndReadsGroups()
    {
        var settings = new LdapSettings
        {
            Enabled = true, Host = "127.0.0.1", Port = _port, Security = "none",
            BindDn = $"cn=admin,{Base}", BindPassword = "secret", BaseDn = Base, UserFilter = "(uid={0})",
        };
        var client = new LdapClient();

        var (groups, error) = await client.AuthenticateAsync(settings, "frank", "pw");
        Assert.Null(error);
        Assert.Equal($"cn=ops,{Base}", Assert.Single(groups), ignoreCase: true);

        Assert.Equal("invalid credentials", (await client.AuthenticateAsync(settings, "frank", "nope")).Error);
        Assert.Equal("user not found", (await client.AuthenticateAsync(settings, "nobody", "pw")).Error);
        // A wildcard in the name is escaped, so it matches no entry.
        Assert.Equal("user not found", (await client.AuthenticateAsync(settings, "fr*", "pw")).Error);
        // With no service account the search runs anonymously.
        settings.BindDn = "";
        Assert.Null((await client.AuthenticateAsync(settings, "frank", "pw")).Error);
    }

    private static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }
}
