using System;

namespace Airlock.Decode;

/// <summary>Live SRT link-health counters, lifted from the receiver's <c>srtsrc</c> <c>stats</c>
/// structure.</summary>
/// <remarks>
/// <para>This is a read link's own account of itself. For an SRT receiver the <see cref="RttMs"/>,
/// rates, and negotiated latency describe the caller → receiver leg, which is the only leg this
/// endpoint knows anything about.</para>
/// <para>When no statistics can be read, this reports <see cref="None"/>, whose
/// <see cref="Present"/> is false.</para>
/// </remarks>
public readonly record struct SrtLinkStats(
    bool Present,
    double RttMs,
    double ReceiveRateMbps,
    double BandwidthMbps,
    int NegotiatedLatencyMs,
    long PacketsReceived,
    long PacketsLost,
    long PacketsRetransmitted,
    long PacketsDropped)
{
    /// <summary>No statistics: the default value, with <see cref="Present"/> false.</summary>
    public static readonly SrtLinkStats None;

    /// <summary>The diagnostic of the first read that failed: the exception's type and message.
    /// Process‑lifetime, first‑fault only.</summary>
    public static string? FirstReadError { get; private set; }

    /// <summary>Reads the source element's <c>stats</c> from a running pipeline.</summary>
    /// <returns>
    /// <see cref="None"/> when there is no pipeline, no element named <c>src</c>, no <c>stats</c>
    /// structure, or the read fails.
    /// </returns>
    public static SrtLinkStats Read(nint pipeline)
    {
        if (pipeline == IntPtr.Zero) return None;
        // The source element is looked up by name.
        var element = Gst.gst_bin_get_by_name(pipeline, "src");
        if (element == IntPtr.Zero) return None;
        try
        {
            var structure = Gst.GetStructureProperty(element, "stats", out var slot);
            // Parsing stays inside this try because the caller record chosen by ScopeToConnection
            // is read from the value held in slot, which is unset right after.
            try { return structure == IntPtr.Zero ? None : Parse(ScopeToConnection(structure)); }
            finally { Gst.g_value_unset(ref slot); }
        }
        catch (Exception ex)
        {
            // A native fault mid‑read must not take the monitor down with it, but the first cause
            // is kept for the operator.
            if (FirstReadError is null)
            {
                FirstReadError = $"{ex.GetType().Name}: {ex.Message}";
            }
            return None;
        }
        finally
        {
            // Runs on every path, so the reference taken by gst_bin_get_by_name is released
            // whether the read succeeds, finds nothing or throws.
            Gst.gst_object_unref(element);
        }
    }

    private static nint ScopeToConnection(nint structure)
    {
        // Already the connection's own record: the top level carries the link health.
        if (Gst.gst_structure_get_double(structure, "rtt-ms", out _)) return structure;

        var callers = Gst.gst_structure_get_value(structure, "callers");
        // With no callers, or an empty list, the top level is parsed as it is.
        if (callers == IntPtr.Zero || Gst.gst_value_array_get_size(callers) == 0) return structure;
        // Only the first caller is read; any further callers are ignored.
        var connection = Gst.gst_value_array_get_value(callers, 0);
        var record = connection == IntPtr.Zero ? IntPtr.Zero : Gst.GValueGetBoxed(connection);
        // An unreadable caller entry falls back to the top-level structure.
        return record != IntPtr.Zero ? record : structure;
    }

    /// <summary>
    /// Absent keys read as 0, so a structure lacking every field still gives Present true with zero
    /// counters.
    /// </summary>
    private static SrtLinkStats Parse(nint s) => new(
        Present: true,
        RttMs: Double(s, "rtt-ms"),
        // Receive rate, not send rate; `receive-rate-mbps` is the fallback key.
        ReceiveRateMbps: Double(s, "recv-rate-mbps", "receive-rate-mbps"),
        BandwidthMbps: Double(s, "bandwidth-mbps"),
        NegotiatedLatencyMs: (int)Int64(s, "negotiated-latency-ms"),
        PacketsReceived: Int64(s, "packets-received"),
        PacketsLost: Int64(s, "packets-received-lost"),
        PacketsRetransmitted: Int64(s, "packets-received-retransmitted"),
        PacketsDropped: Int64(s, "packets-received-dropped"));

    /// <summary>
    /// The first field that exists and reads, or 0 when none does.
    /// </summary>
    private static double Double(nint s, params string[] names)
    {
        // Names are tried in order and the first hit wins.
        foreach (var n in names)
        {
            if (Gst.gst_structure_get_double(s, n, out var v)) return v;
        }
        return 0;
    }

    private static long Int64(nint s, params string[] names)
    {
        foreach (var n in names)
        {
            if (Gst.gst_structure_get_int64(s, n, out var v)) return v;
            // A field stored as a 32-bit int is widened, so either width reads.
            if (Gst.gst_structure_get_int(s, n, out var i)) return i;
        }
        return 0;
    }
}
