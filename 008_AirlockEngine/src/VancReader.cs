namespace Airlock.Engine;

/// <summary>
/// Recovers the ANC user data from a vancData document in place: no parsing framework, no intermediate
/// object, attribute values as spans over the caller's XML, base64 decoded straight into a caller buffer.
/// </summary>
public static class VancReader
{
    /// <summary>
    /// Copies the ST 291-1 user data for the given DID/SDID into <paramref name="dest"/> and returns how
    /// many bytes it is.
    /// </summary>
    public static bool TryReadUserData(ReadOnlySpan<byte> utf8Xml, Span<byte> dest, out int written,
        byte did = Vanc.DidScte104, byte sdid = Vanc.SdidScte104)
    {
        written = 0;
        var rest = utf8Xml;
        while (true)
        {
            int at = IndexOf(rest, "<vancPacket"u8);
            if (at < 0) return false;
            // 11 is the length of "<vancPacket".
            rest = rest[(at + 11)..];
            // The first '>' ends the attributes, so a '>' inside an attribute value would cut them
            // short.
            int close = IndexOf(rest, ">"u8);
            if (close < 0) return false;
            var attrs = rest[..close];
            var body = rest[(close + 1)..];

            if (TryReadByteAttr(attrs, "did"u8, out byte pktDid) && pktDid == did &&
                TryReadByteAttr(attrs, "sdid"u8, out byte pktSdid) && pktSdid == sdid)
            {
                // The body runs up to the next '<', normally the closing tag.
                int end = IndexOf(body, "<"u8);
                if (end < 0) return false;
                if (!TryDecodeBase64(body[..end], dest, out written)) return false;
                // A region that still carries its own DID/SDID/DC header is reduced to the bare user data.
                StripSt291Header(dest, ref written, did, sdid);
                // A matching packet with no data returns false rather than searching further
                // packets.
                return written > 0;
            }
            // The search resumes after this packet's start tag.
            rest = body;
        }
    }

    /// <summary>Drops a DID/SDID/DC region header in place and leaves the region bare.</summary>
    static void StripSt291Header(Span<byte> buf, ref int written, byte did, byte sdid)
    {
        // The header is stripped only when byte 2 equals the remaining count exactly. For example,
        // 41 07 05 followed by five bytes keeps those five.
        if (written < 3 || buf[0] != did || buf[1] != sdid || buf[2] != written - 3) return;
        buf.Slice(3, written - 3).CopyTo(buf);
        written -= 3;
    }

    /// <summary>Value of a quoted numeric XML attribute by name, decimal or 0x-prefixed.</summary>
    static bool TryReadByteAttr(ReadOnlySpan<byte> attrs, ReadOnlySpan<byte> name, out byte value)
    {
        value = 0;
        int scan = 0;
        while (true)
        {
            int at = IndexOf(attrs[scan..], name);
            if (at < 0) return false;
            at += scan;
            scan = at + name.Length;
            // The name must follow whitespace so that "did" does not match inside "sdid". Position
            // 0 is allowed because attrs begins right after the tag name.
            if (at > 0 && !IsSpace(attrs[at - 1])) continue;
            var after = attrs[(at + name.Length)..];
            int eq = 0;
            while (eq < after.Length && IsSpace(after[eq])) eq++;
            if (eq >= after.Length || after[eq] != (byte)'=') continue;
            after = after[(eq + 1)..];
            while (after.Length > 0 && IsSpace(after[0])) after = after[1..];
            // An unquoted value fails the whole lookup instead of searching on.
            if (after.Length == 0 || (after[0] != (byte)'"' && after[0] != (byte)'\'')) return false;
            byte q = after[0];
            after = after[1..];
            int close = after.IndexOf(q);
            if (close < 0) return false;
            return TryParseByte(after[..close], out value);
        }
    }

    static bool IsSpace(byte c) => c is (byte)' ' or (byte)'\t' or (byte)'\r' or (byte)'\n';

    static bool TryParseByte(ReadOnlySpan<byte> text, out byte value)
    {
        value = 0;
        if (text.Length == 0) return false;
        int n = 0;
        // Bare "0x" is not treated as hex. It falls to the decimal path and fails on 'x'.
        bool hex = text.Length > 2 && text[0] == (byte)'0' && (text[1] == (byte)'x' || text[1] == (byte)'X');
        if (hex)
        {
            foreach (byte c in text[2..])
            {
                int d = c switch
                {
                    >= (byte)'0' and <= (byte)'9' => c - '0',
                    >= (byte)'a' and <= (byte)'f' => c - 'a' + 10,
                    >= (byte)'A' and <= (byte)'F' => c - 'A' + 10,
                    _ => -1,
                };
                if (d < 0) return false;
                n = (n << 4) | d;
                // Checking after each digit keeps n from growing past a byte's range.
                if (n > 255) return false;
            }
        }
        else
        {
            foreach (byte c in text)
            {
                if (c is < (byte)'0' or > (byte)'9') return false;
                n = n * 10 + (c - '0');
                if (n > 255) return false;
            }
        }

        value = (byte)n;
        return true;
    }

    /// <summary>Base64 straight out of the XML bytes into the caller's buffer; no intermediate string.</summary>
    static bool TryDecodeBase64(ReadOnlySpan<byte> b64, Span<byte> dest, out int written)
    {
        written = 0;
        int acc = 0, bits = 0;
        foreach (byte c in b64)
        {
            if (c is (byte)' ' or (byte)'\t' or (byte)'\r' or (byte)'\n') continue;
            // Padding ends decoding, and anything after it is ignored. Leftover bits that do not
            // fill a byte are dropped.
            if (c == (byte)'=') break;
            int v = c switch
            {
                >= (byte)'A' and <= (byte)'Z' => c - 'A',
                >= (byte)'a' and <= (byte)'z' => c - 'a' + 26,
                >= (byte)'0' and <= (byte)'9' => c - '0' + 52,
                (byte)'+' => 62,
                (byte)'/' => 63,
                _ => -1,
            };
            // Any character outside the standard alphabet fails, including '-' and '_'.
            if (v < 0) return false;
            acc = (acc << 6) | v;
            bits += 6;
            if (bits < 8) continue;
            bits -= 8;
            if (written >= dest.Length) return false;
            // acc is never masked. The cast keeps only the 8 bits at the current position, and
            // older high bits do not reach them.
            dest[written++] = (byte)(acc >> bits);
        }

        return true;
    }

    static int IndexOf(ReadOnlySpan<byte> haystack, ReadOnlySpan<byte> needle) => haystack.IndexOf(needle);
}
