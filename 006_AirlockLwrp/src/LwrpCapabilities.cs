using System.Globalization;
using System.Text.RegularExpressions;

namespace Airlock.Lwrp;

/// <summary>
/// What a device declares about itself in its <c>VER</c> reply: the protocol and system versions,
/// its name, and how many sources, destinations, GPI ports and GPO ports it has. A field the line
/// does not carry stays null (or 0 for the counts).
/// </summary>
public sealed record LwrpCapabilities(
    string? LwrpVersion, string? DeviceName, string? SystemVersion,
    int Nsrc, int Ndst, int Ngpi, int Ngpo)
{
    /// <summary>Reads a <c>VER LWRP:… DEVN:… SYSV:… NSRC:… NDST:… NGPI:… NGPO:…</c> line; a
    /// quoted value loses its quotes.</summary>
    public static LwrpCapabilities Parse(string line)
    {
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match m in FieldRegex.Matches(line))
            fields[m.Groups["key"].Value] = m.Groups["value"].Value.Trim('"');
        string? Text(string key) => fields.TryGetValue(key, out var v) ? v : null;
        int Count(string key) => int.TryParse(Text(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;
        return new LwrpCapabilities(Text("LWRP"), Text("DEVN"), Text("SYSV"),
            Count("NSRC"), Count("NDST"), Count("NGPI"), Count("NGPO"));
    }

    private static readonly Regex FieldRegex = new(@"(?<key>[A-Za-z]+):(?<value>""[^""]*""|\S+)", RegexOptions.Compiled);
}
