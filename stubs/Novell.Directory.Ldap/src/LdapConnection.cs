// Stand-in for Novell.Directory.Ldap's LdapConnection: only the members Airlock calls. Binds and
// searches are real LDAP v3 operations, handed on to System.DirectoryServices.Protocols (on Linux
// that loads libldap).
using System.Net;
using Sds = System.DirectoryServices.Protocols;

namespace Novell.Directory.Ldap;

public class LdapConnection : IDisposable
{
    public const int ScopeSub = 2;

    private Sds.LdapConnection? _conn;
    private bool _bound;

    /// <summary>LDAPS: TLS from the first byte. Set before connecting.</summary>
    public bool SecureSocketLayer { get; set; }

    /// <summary>
    /// Nothing is dialled here, unlike the library's ConnectAsync:
    /// System.DirectoryServices.Protocols opens the connection on the first bind or request, so an
    /// unreachable host fails only there.
    /// </summary>
    public Task ConnectAsync(string host, int port)
    {
        _conn = new Sds.LdapConnection(new Sds.LdapDirectoryIdentifier(host, port), null, Sds.AuthType.Basic)
        {
            AutoBind = false,
        };
        _conn.SessionOptions.ProtocolVersion = 3;
        _conn.SessionOptions.SecureSocketLayer = SecureSocketLayer;
        return Task.CompletedTask;
    }

    public Task StartTlsAsync()
    {
        Run(() => Conn.SessionOptions.StartTransportLayerSecurity(null));
        return Task.CompletedTask;
    }

    /// <summary>Simple bind; a wrong password throws <see cref="LdapException"/> with result code 49.</summary>
    public Task BindAsync(string dn, string passwd) => Task.Run(() =>
    {
        Conn.AuthType = Sds.AuthType.Basic;
        Run(() => Conn.Bind(new NetworkCredential(dn, passwd)));
        _bound = true;
    });

    public Task<ILdapSearchResults> SearchAsync(string @base, int scope, string filter, string[] attrs, bool typesOnly) =>
        Task.Run<ILdapSearchResults>(() =>
        {
            // No bind yet means an anonymous search.
            if (!_bound)
            {
                Conn.AuthType = Sds.AuthType.Anonymous;
                Run(() => Conn.Bind());
                _bound = true;
            }
            var request = new Sds.SearchRequest(@base, filter, (Sds.SearchScope)scope, attrs) { TypesOnly = typesOnly };
            var response = (Sds.SearchResponse)Run(() => Conn.SendRequest(request));
            // Every entry is read into a list before the task completes, whereas the library's
            // results arrive as the server sends them.
            var entries = new List<LdapEntry>();
            foreach (Sds.SearchResultEntry e in response.Entries)
            {
                var set = new LdapAttributeSet();
                foreach (string name in e.Attributes.AttributeNames)
                {
                    var values = e.Attributes[name].GetValues(typeof(string)).Cast<string>().ToArray();
                    set[name] = new LdapAttribute(name, values);
                }
                entries.Add(new LdapEntry(e.DistinguishedName, set));
            }
            return new LdapSearchResults(entries);
        });

    public void Dispose() => _conn?.Dispose();

    private Sds.LdapConnection Conn => _conn ?? throw new LdapException("not connected", LdapException.ConnectError);

    private static void Run(Action a) => Run<object?>(() => { a(); return null; });

    private static T Run<T>(Func<T> f)
    {
        try { return f(); }
        catch (Sds.DirectoryOperationException ex) { throw new LdapException(ex.Message, (int)ex.Response.ResultCode); }
        catch (Sds.LdapException ex) { throw new LdapException(ex.Message, ex.ErrorCode); }
    }
}
