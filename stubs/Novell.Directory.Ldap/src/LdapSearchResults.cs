// Stand-in for Novell.Directory.Ldap's search results: the entries of one completed search, read in order.
namespace Novell.Directory.Ldap;

public interface ILdapSearchResults
{
    Task<bool> HasMoreAsync();
    Task<LdapEntry> NextAsync();
}

internal sealed class LdapSearchResults(IReadOnlyList<LdapEntry> entries) : ILdapSearchResults
{
    private int _next;

    public Task<bool> HasMoreAsync() => Task.FromResult(_next < entries.Count);

    public Task<LdapEntry> NextAsync() =>
        _next < entries.Count ? Task.FromResult(entries[_next++]) : throw new InvalidOperationException("no more entries");
}
