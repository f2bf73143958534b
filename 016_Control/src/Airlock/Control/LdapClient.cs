/*
 * Authenticates a user against an LDAP directory: it connects with optional SSL or StartTLS, binds
 * a service account if one is configured, finds the user's entry through an escaped filter, reads
 * its memberOf groups and then binds as that entry with the given password. Errors come back as a
 * message with an empty group list instead of being thrown.
 */
using Novell.Directory.Ldap;

namespace Airlock.Control;

public sealed class LdapClient : ILdapClient
{
    public async Task<(IReadOnlyList<string> Groups, string? Error)> AuthenticateAsync(LdapSettings s, string username, string password)
    {
        // A simple bind with an empty password can succeed as an unauthenticated bind, so it is
        // refused here.
        if (string.IsNullOrWhiteSpace(password)) return (Array.Empty<string>(), "empty password");
        try
        {
            using var conn = new LdapConnection { SecureSocketLayer = s.Security == "ssl" };
            await conn.ConnectAsync(s.Host, s.Port);
            if (s.Security == "starttls") await conn.StartTlsAsync();
            if (!string.IsNullOrWhiteSpace(s.BindDn))
                await conn.BindAsync(s.BindDn, s.BindPassword);

            var filter = s.UserFilter.Replace("{0}", RoleMapper.EscapeLdapFilterValue(username));
            var search = await conn.SearchAsync(s.BaseDn, LdapConnection.ScopeSub, filter, new[] { "memberOf" }, false);
            LdapEntry? entry = null;
            // Only the first matching entry is used.
            while (await search.HasMoreAsync()) { entry = await search.NextAsync(); break; }
            if (entry is null) return (Array.Empty<string>(), "user not found");

            var groups = entry.GetAttributeSet().TryGetValue("memberOf", out var memberOf)
                ? memberOf.StringValueArray.ToList() : new List<string>();

            // Groups are returned only if this bind succeeds. A wrong password throws and is
            // reported as invalid credentials.
            await conn.BindAsync(entry.Dn, password);
            return (groups, null);
        }
        catch (LdapException ex) when (ex.ResultCode == 49)
        { return (Array.Empty<string>(), "invalid credentials"); }
        catch (Exception ex) { return (Array.Empty<string>(), ex.Message); }
    }
}
