using System.Globalization;

namespace Airlock.AudioIo;

/// <summary>
/// A parsed SAP-announced session: the fields the RTP receiver needs to
/// accept a stream - UDP port, payload type, codec, sample rate, channel
/// count, ptime - plus the PTP clock reference from ts-refclk/mediaclk.
/// </summary>
public sealed class Aes67SdpSession
{
    public string SessionName { get; init; } = "";

    /// <summary>c= address: a multicast group for AES67, or unicast.</summary>
    public string Address { get; init; } = "";

    public int Port { get; init; }

    /// <summary>Dynamic RTP payload type (96-127).</summary>
    public int PayloadType { get; init; }

    /// <summary>"L24" or "L16" (from the rtpmap line).</summary>
    public string Encoding { get; init; } = "L24";

    public int SampleRate { get; init; }
    public int Channels { get; init; }

    /// <summary>Packet time; 1 ms for AES67 primary streams.</summary>
    public double PtimeMs { get; init; }

    /// <summary>Raw ts-refclk value (we expect ptp=...).</summary>
    public string RefClock { get; init; } = "";

    /// <summary>Raw mediaclk value (we expect direct=...).</summary>
    public string MediaClock { get; init; } = "";

    /// <summary>
    /// Parse an SDP blob in the shapes AES67 senders emit (RFC 4566 + AES67
    /// section 6.4). Returns null when the SDP is not a usable AES67 audio
    /// session (no m=audio line, or an unsupported codec) - such announcements
    /// cannot be bound as a channel source.
    /// </summary>
    public static Aes67SdpSession? TryParse(string sdp, out string? error)
    {
        error = null;
        if (string.IsNullOrWhiteSpace(sdp))
        {
            error = "SDP is empty";
            return null;
        }

        // Skip a NUL-terminated SAP payload type that some stacks prepend
        // to the SDP text.
        var start = sdp.IndexOf('\0');
        // A NUL in the first 64 characters ends a SAP payload-type prefix, and the text after it
        // is kept. A later NUL is left in place, and the v= scan below still skips any lines
        // before the SDP.
        if (start >= 0 && start < 64)
        {
            sdp = sdp[(start + 1)..];
        }

        // CRLF and lone CR both become LF, so mixed line endings split the same way. Blank lines
        // are dropped, each line is trimmed, and everything before the first v= line is discarded.
        var lines = sdp.Replace("\r\n", "\n").Replace('\r', '\n')
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .SkipWhile(l => !l.StartsWith("v=", StringComparison.Ordinal))
            .ToList();

        // The first line kept must be exactly "v=0"; "v=1" or "v= 0" is rejected.
        if (lines.Count == 0 || lines[0] != "v=0")
        {
            error = "SDP must start with v=0";
            return null;
        }

        var session = "";
        string? connAddress = null;
        string? globalConnAddress = null;
        bool inAudioSection = false;
        bool seenMedia = false;
        int port = 0;
        var audioPayloads = new List<int>();
        var rtpmaps = new Dictionary<int, (string Encoding, int SampleRate, int Channels)>();
        double ptimeMs = 0;
        string refClock = "";
        string mediaClock = "";

        foreach (var line in lines.Skip(1))
        {
            if (line.Length < 2 || line[1] != '=')
            {
                continue;
            }
            var value = line[2..].Trim();
            switch (line[0])
            {
                case 's':
                    // The session name is taken only from the session level, before the first m=
                    // line.
                    if (!seenMedia)
                    {
                        session = value;
                    }
                    break;

                case 'c':
                    // c=IN IP4 <addr>[/ttl[/count]]
                    var ccParts = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (ccParts.Length == 3 && ccParts[0] == "IN" && ccParts[1] == "IP4")
                    {
                        var addr = ccParts[2].Split('/')[0];
                        // A c= line inside the audio section overrides the session-level one. A c=
                        // line in any other media section is ignored.
                        if (inAudioSection)
                        {
                            connAddress = addr;
                        }
                        else if (!seenMedia)
                        {
                            globalConnAddress = addr;
                        }
                    }
                    break;

                case 'm':
                    seenMedia = true;
                    var mParts = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    // m=audio <port>[/num] RTP/AVP <pt> <pt> ...
                    if (mParts.Length >= 4 && mParts[0] == "audio" && mParts[2].StartsWith("RTP/AVP", StringComparison.Ordinal)
                        && !inAudioSection && audioPayloads.Count == 0)
                    {
                        inAudioSection = true;
                        // "5004/2" gives port 5004. An unparsable port stays 0 and is rejected
                        // after the loop.
                        int.TryParse(mParts[1].Split('/')[0], out port);
                        foreach (var ptSpec in mParts.Skip(3))
                        {
                            if (int.TryParse(ptSpec, out var pt))
                            {
                                audioPayloads.Add(pt);
                            }
                        }
                    }
                    else
                    {
                        inAudioSection = false; // A/V SDP: only the first audio section counts
                    }
                    break;

                case 'a':
                    // Session-level attributes are read too. An audio-section value for the same
                    // attribute comes later and replaces it.
                    if (seenMedia && !inAudioSection)
                    {
                        // Attributes of a media section that is not used.
                        break;
                    }
                    var colon = value.IndexOf(':');
                    var (attr, attrValue) = colon >= 0
                        ? (value[..colon], value[(colon + 1)..].Trim())
                        : (value, "");
                    switch (attr)
                    {
                        case "rtpmap":
                            var rtpmapParts = attrValue.Split(' ', 2, StringSplitOptions.TrimEntries);
                            if (rtpmapParts.Length != 2 || !int.TryParse(rtpmapParts[0], out var pt))
                            {
                                break;
                            }
                            var enc = rtpmapParts[1].Split('/');
                            if (enc.Length < 2 || !int.TryParse(enc[1], out var rate))
                            {
                                break;
                            }
                            // Channels default to 1 when omitted: "L24/48000" means mono and
                            // "L24/48000/2" means stereo.
                            var ch = enc.Length >= 3 && int.TryParse(enc[2], out var chParsed) ? chParsed : 1;
                            // A repeated rtpmap for the same payload type replaces the earlier
                            // one.
                            rtpmaps[pt] = (enc[0], rate, ch);
                            break;

                        case "ptime":
                            // On failure TryParse sets ptimeMs to 0, which clears any earlier
                            // ptime. Invariant culture is used so "0.125" parses under any locale.
                            double.TryParse(attrValue, NumberStyles.Float, CultureInfo.InvariantCulture, out ptimeMs);
                            break;

                        case "ts-refclk":
                            refClock = attrValue;
                            break;

                        case "mediaclk":
                            mediaClock = attrValue;
                            break;
                    }
                    break;

                default:
                    break;
            }
        }

        if (audioPayloads.Count == 0)
        {
            error = "SDP has no m=audio RTP/AVP media section";
            return null;
        }

        var connection = connAddress ?? globalConnAddress;
        if (string.IsNullOrEmpty(connection))
        {
            error = "SDP has no c= connection address";
            return null;
        }

        if (port <= 0 || port > 65535)
        {
            error = "SDP media port is invalid";
            return null;
        }

        // First payload type this build decodes: prefer the SDP's own order.
        foreach (var pt in audioPayloads)
        {
            // An explicit rtpmap takes precedence. The static types 10 and 11 are used only when
            // no rtpmap names them.
            var rtpmap = rtpmaps.TryGetValue(pt, out var known) ? known
                : pt switch
                {
                    11 => ("L16", 44100, 1), // static payload types, used when rtpmap is absent
                    10 => ("L16", 44100, 2),
                    _ => default((string, int, int)),
                };
            // The encoding match is case-sensitive, so "l24" is skipped, as is any other codec.
            if (rtpmap.Item1 is "L24" or "L16")
            {
                return new Aes67SdpSession
                {
                    SessionName = session,
                    Address = connection,
                    Port = port,
                    PayloadType = pt,
                    Encoding = rtpmap.Item1,
                    SampleRate = rtpmap.Item2,
                    Channels = rtpmap.Item3,
                    PtimeMs = ptimeMs,
                    RefClock = refClock,
                    MediaClock = mediaClock,
                };
            }
        }

        error = "SDP audio media has no L24/L16 payload (rtpmap)";
        return null;
    }
}
