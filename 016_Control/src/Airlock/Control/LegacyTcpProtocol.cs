using Airlock.Engine;

namespace Airlock.Control;

/// <summary>
/// Pure parse + encode for the line-based ASCII-TCP control protocol. No I/O;
/// <see cref="LegacyTcpListener"/> does the sockets. Commands are
/// <c>\r\n</c>-terminated lines; replies are <c>STATUS</c> lines and multi-line
/// <c>BEGIN</c>/<c>END</c> blocks, all <c>\r\n</c>-delimited.
///
/// Command verbs: <c>LOGIN</c>, <c>SET</c>, <c>GET</c>, <c>ADD</c>, <c>DEL</c>,
/// <c>SUB</c>. Targets take the form <c>DELAY_&lt;id&gt;.&lt;property&gt;[=&lt;value&gt;]</c>
/// and may be comma-separated.
/// </summary>
public static class LegacyTcpProtocol
{
    public const string LoggedIn = "USER LOGGED IN\r\n";
    public const string Error = "ERROR IN COMMAND\r\n";
    public const string NotLoggedIn = "ERROR IN COMMAND - NOT LOGGED IN\r\n";

    // STATUS DELAY_<id>.<property>=<value> - the reply for GET and SET of a
    // delay value, carrying the target's full property name.
    public static string Status(int delayId, string property, string value)
        => $"STATUS DELAY_{delayId}.{property}={value}\r\n";

    // The multi-line BEGIN/END reply to 'GET DELAYUNITS'.
    public static string DelayUnits(IEnumerable<(int Id, string Name)> units)
        => "STATUS\r\nBEGIN\r\n"
        + string.Concat(units.Select(u => $"ID={u.Id} NAME={u.Name}\r\n"))
        + "END\r\n";

    // Delay states rendered uppercased, to keep the whole STATUS payload one case.
    public static string StateName(AudioDelayState state) => state switch
    {
        AudioDelayState.Building => "BUILDING",
        AudioDelayState.InDelay => "IN DELAY",
        AudioDelayState.Exiting => "EXITING",
        _ => "IDLE",
    };

    public static Request Parse(string line)
    {
        // A null line is read as empty, which yields an Unknown verb with no targets.
        string trimmed = (line ?? "").Trim();
        int sp = trimmed.IndexOf(' ');
        // Verbs match in any case, so "set" and "SET" parse alike.
        string verbToken = (sp < 0 ? trimmed : trimmed[..sp]).ToUpperInvariant();
        string rest = sp < 0 ? "" : trimmed[(sp + 1)..].Trim();

        Verb verb = verbToken switch
        {
            "LOGIN" => Verb.Login,
            "SET" => Verb.Set,
            "GET" => Verb.Get,
            "ADD" => Verb.Add,
            "DEL" => Verb.Del,
            "SUB" => Verb.Sub,
            _ => Verb.Unknown,
        };
        if (verb is Verb.Login or Verb.Unknown)
        {
            // LOGIN arguments are not split into targets. The caller gets them only through the
            // trimmed raw line.
            return new Request(verb, Array.Empty<Target>(), trimmed);
        }

        var targets = new List<Target>();
        // Targets that fail to parse are dropped without an error. "SET DELAY_1.COUGH=ON,junk"
        // keeps one target, and a line of only bad targets gives an empty list.
        foreach (string part in rest.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (TryParseTarget(part, out var target))
            {
                targets.Add(target);
            }
        }

        return new Request(verb, targets, trimmed);
    }

    internal static bool TryParseTarget(string s, out Target target)
    {
        target = default;
        if (!s.StartsWith("DELAY_", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The id sits between the prefix and the first dot. For "DELAY_12.COUGH=ON", dot is 8, so
        // the span is offset 6, length 2, giving "12".
        int dot = s.IndexOf('.');
        if (dot < 0)
        {
            return false;
        }

        // Only ids of 1 and up are accepted. An empty span, as in "DELAY_.X", fails to parse.
        if (!int.TryParse(s.AsSpan("DELAY_".Length, dot - "DELAY_".Length), out int id) || id <= 0)
        {
            return false;
        }

        string after = s[(dot + 1)..];
        int eq = after.IndexOf('=');
        // The property is uppercased to match the switch in CommandFor. The value keeps its case.
        string property = (eq < 0 ? after : after[..eq]).Trim().ToUpperInvariant();
        // The value is null when there is no '=', as in a GET, and empty for a trailing '='.
        string? value = eq < 0 ? null : after[(eq + 1)..].Trim();
        if (property.Length == 0)
        {
            return false;
        }

        target = new Target(id, property, value);
        return true;
    }

    // Boolean property values: true/1/on; false/0/off; anything else is not a
    // recognized boolean and the caller reports an error.
    public static AudioCommandKind? CommandFor(string property, string value)
    {
        string v = (value ?? "").Trim().ToUpperInvariant();
        bool? typed = v switch
        {
            "TRUE" or "1" or "ON" => true,
            "FALSE" or "0" or "OFF" => false,
            _ => null,
        };

        // DELAYCONTROL takes its own keywords and ignores the boolean reading of the value.
        return property switch
        {
            "DELAYCONTROL" => v switch
            {
                "BUILD" => AudioCommandKind.Build,
                "DUMP" => AudioCommandKind.Dump,
                "DUMPALL" => AudioCommandKind.DumpAll,
                "EXIT" => AudioCommandKind.Exit,
                _ => null,
            },
            "COUGH" => typed is null ? null : (typed.Value ? AudioCommandKind.CoughOn : AudioCommandKind.CoughOff),
            "CENSOR" => typed is null ? null : (typed.Value ? AudioCommandKind.CensorOn : AudioCommandKind.CensorOff),
            "POSTCOUGH" => typed is null ? null : (typed.Value ? AudioCommandKind.CoughPostOn : AudioCommandKind.CoughPostOff),
            "CENSORPOST" => typed is null ? null : (typed.Value ? AudioCommandKind.CensorPostOn : AudioCommandKind.CensorPostOff),
            _ => null,
        };
    }

    public enum Verb
    {
        Login,
        Set,
        Get,
        Add,
        Del,
        Sub,
        Unknown,
    }

    public readonly record struct Target(int DelayId, string Property, string? Value);

    /// <summary>
    /// Raw is trimmed only at the ends, so "GET  DELAYUNITS" with two spaces is not IsDelayUnits.
    /// </summary>
    public readonly record struct Request(Verb Verb, IReadOnlyList<Target> Targets, string Raw)
    {
        // 'GET DELAYUNITS' is a bare keyword rather than a DELAY_<id> target, so
        // it parses as a Get with no targets; this tells it apart.
        public bool IsDelayUnits
            => Verb == Verb.Get && Raw.Equals("GET DELAYUNITS", StringComparison.OrdinalIgnoreCase);
    }
}
