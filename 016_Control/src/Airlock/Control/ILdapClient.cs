/*
 * Authenticates a username and password against LDAP with the given settings, returning group
 * names or an error string.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Novell.Directory.Ldap;

namespace Airlock.Control;

/// <summary>LDAP authentication port.</summary>
public interface ILdapClient
{
    Task<(IReadOnlyList<string> Groups, string? Error)> AuthenticateAsync(
        LdapSettings settings, string username, string password);
}
