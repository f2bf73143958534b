using System.Globalization;
using System.Text.RegularExpressions;

namespace Airlock.Lwrp;

/// <summary>
/// A parsed LWRP protocol line — the bytes shown between the surrounding CR LF. Classification is
/// purely syntactic: a line whose command code (the number before the single space) falls in the
/// GPIO (100–150 input, 151–199 output) range and carries a pin-state run parses as <see cref="GpioLine"/>, which carries
/// the extra fields; a code in 200–216 or 1000–1004 parses as <see cref="ErrorLine"/> (code + message) and
/// anything else as <see cref="RawLine"/> (unstructured chatter). "Begin"/"End" parse as their
/// surrounding lines.
/// </summary>
public abstract record LwrpLine(string Raw)
{
    /// <summary>Parses one wire line (without trailing CR LF). Never returns null.</summary>
    public static LwrpLine Parse(string line)
    {
        // Only trailing CR and LF are stripped for matching; Raw keeps the line exactly as passed
        // in.
        string trimmed = line.TrimEnd('\r', '\n');
        if (trimmed == "Begin") return new BeginLine(line);
        if (trimmed == "End") return new EndLine(line);

        // A code needs three or four digits followed by a space, so a bare "100" or "Begin" falls
        // through to RawLine.
        var code = MessageCodeRegex.Match(trimmed);
        if (code.Success && int.TryParse(code.Groups[1].Value, out int value))
        {
            if (value >= 100 && value < 200)
            {
                // The line must end with " N=<digits>". A state run longer than five matches here
                // but fails PortState.TryParse's length check, so the line becomes RawLine.
                var states = GpioPortRegex.Match(trimmed);
                if (states.Success
                    && PortState.TryParse(states.Groups["states"].ValueSpan, out var portState))
                {
                    var kind = value <= 150 ? GpioKind.Gpi : GpioKind.Gpo;
                    int port = int.Parse(states.Groups["port"].Value, CultureInfo.InvariantCulture);
                    return new GpioLine(line, kind, port, portState);
                }
                return new RawLine(line); // GPIO range but no state run — treat as unstructured
            }
            if (value is >= 200 and <= 216 or >= 1000 and <= 1004)
                return new ErrorLine(line, value, trimmed[code.Length..].TrimStart());
        }
        // Lines with no code, and codes outside both ranges, end up here.
        return new RawLine(line);
    }

    private static readonly Regex MessageCodeRegex = new(@"^(?<code>\d{3,4}) ", RegexOptions.Compiled);

    // GPIO body: "<code> [C/OV ID:…] <five level pins: l/h/L/H> [N=…]". The five-pin run is taken
    // as the longest trailing run of 'l';'h';'L';'H' characters that has at least five.
    private static readonly Regex GpioPortRegex = new(
        @"^(?<code>\d{3}) (?:[A-Za-z0-9:/=+\-]+ )?(?<states>(?:[lhLH]{5,})) N=(?<port>\d+)$",
        RegexOptions.Compiled);
}

/// <summary>A GPIO event line. Equality is by value.</summary>
public sealed record GpioLine(string Raw, GpioKind Kind, int Port, PortState State)
    : LwrpLine(Raw);

/// <summary>An LWRP error response. Code 1000/1004 are auth failures.</summary>
public sealed record ErrorLine(string Raw, int Code, string Message) : LwrpLine(Raw)
{
    /// <summary>True when this error is an authentication failure (1000 or 1004).</summary>
    public bool IsAuthError => Code == 1000 || Code == 1004;
}

/// <summary>The "Begin" response line.</summary>
public sealed record BeginLine(string Raw) : LwrpLine(Raw);

/// <summary>The "End" response line.</summary>
public sealed record EndLine(string Raw) : LwrpLine(Raw);

/// <summary>An unstructured line (chatter that isn't an error or GPIO event).</summary>
public sealed record RawLine(string Raw) : LwrpLine(Raw);
