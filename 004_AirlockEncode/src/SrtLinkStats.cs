using System;
using System.Collections.Generic;
using System.Runtime.Versioning;
using Airlock.Engine;

namespace Airlock.Encode;

/// <summary>Link-quality for the relay leg, read from GStreamer's own accounting.</summary>
/// <remarks>srtsink exposes a "stats" property carrying rtt-ms, send-rate-mbps,
/// bandwidth-mbps, negotiated-latency-ms and cumulative packet counters. With these
/// the evaluator can tell congestion from silence without tearing the network down.
///
/// For a listener the structure carries "callers" — one structure per connected
/// link. A structure with flat scalars is read as a single connection. When the
/// callers field has a type that cannot be read, every link reads as gone.</remarks>
public readonly record struct SrtLinkStats(
    bool Present, int Callers,
    double RttMs, double SendRateMbps, double BandwidthMbps,
    int NegotiatedLatencyMs,
    long PacketsSent, long PacketsLost, long PacketsRetransmitted, long PacketsDropped)
{
    public static readonly SrtLinkStats None = new();

    /// <summary>Non-empty when reading the sink's "stats" value failed. Surfaced in
    /// the telemetry block; without it a failure here is indistinguishable from a
    /// link that is genuinely absent.</summary>
    public static string? FirstReadError { get; private set; }

    /// <summary>Reads the sink's current stats. Never throws.</summary>
    public static SrtLinkStats Read(nint pipeline)
    {
        // A zero pipeline or no element named "sink" returns None without touching native stats.
        if (pipeline == nint.Zero) return None;
        nint sink = Gst.gst_bin_get_by_name(pipeline, "sink");
        if (sink == nint.Zero) return None;
        try
        {
            nint s = Gst.GetStructureProperty(sink, "stats", out var v);
            // A null structure reads as absent, not as zero callers; the GValue is unset in every
            // path because the structure pointer points into it.
            try { return s == nint.Zero ? None : Aggregate(Connections(s)); }
            finally { Gst.g_value_unset(ref v); }
        }
        catch (Exception e)
        {
            // Only the first failure is kept, so a repeating error does not overwrite the cause
            // seen first.
            FirstReadError ??= e.GetType().Name + ": " + e.Message;
            return None;
        }
        finally { Gst.gst_object_unref(sink); }
    }

    /// <summary>One entry per connected caller.</summary>
    private static List<Sample> Connections(nint structure)
    {
        var list = new List<Sample>();

        // Flat scalars mean a single connection. Checked first so its fields
        // are not mistaken for a list item.
        if (Gst.gst_structure_get_double(structure, "rtt-ms", out _))
        {
            list.Add(Parse(structure)); return list;
        }

        nint callers = Gst.gst_structure_get_value(structure, "callers");
        if (callers == nint.Zero) return list;

        // GST_TYPE_ARRAY and GST_TYPE_LIST are distinct GTypes. Checking only
        // the array would leave lists unread, so telemetry would report zero
        // callers while SRT is connected.
        nuint t = Gst.ValueGType(callers);
        Func<uint, nint> item;
        uint count;
        if (t == Gst.gst_value_array_get_type())
        {
            count = Gst.gst_value_array_get_size(callers);
            item = i => Gst.gst_value_array_get_value(callers, i);
        }
        else if (t == Gst.gst_value_list_get_type())
        {
            count = Gst.gst_value_list_get_size(callers);
            item = i => Gst.gst_value_list_get_value(callers, i);
        }
        else if (Gst.ValueTypeName(callers) == "GValueArray")
        {
            // Callers may also arrive as a boxed GValueArray.
            nint arr = Gst.GValueGetBoxed(callers);
            // A null boxed array yields zero callers rather than an indexed read through null.
            count = arr == nint.Zero ? 0 : Gst.GValueArrayLength(arr);
            item = i => Gst.GValueArrayElement(arr, i);
        }
        else
        {
            FirstReadError ??= "srtsink stats 'callers' has unexpected type "
                + Gst.ValueTypeName(callers) + " — listener link stats unavailable on this GStreamer";
            return list;
        }

        for (uint i = 0; i < count; i++)
        {
            nint el = item(i);
            // The element is a borrowed GValue*; its boxed substructure is read
            // while the stats value is still alive.
            nint sub = el == nint.Zero ? nint.Zero : Gst.GValueGetBoxed(el);
            // Elements that are null or carry no boxed structure are skipped, so Callers counts
            // only readable links.
            if (sub != nint.Zero) list.Add(Parse(sub));
        }
        return list;
    }

    /// <summary>
    /// Dropped packets fall back to "packets-dropped" when "packets-sent-dropped" is absent;
    /// missing fields read as 0.
    /// </summary>
    private static Sample Parse(nint s) => new(
        Double(s, "rtt-ms"), Double(s, "send-rate-mbps"), Double(s, "bandwidth-mbps"),
        (int)Int64(s, "negotiated-latency-ms"),
        Int64(s, "packets-sent"), Int64(s, "packets-sent-lost"),
        Int64(s, "packets-retransmitted"), Int64(s, "packets-sent-dropped", "packets-dropped"));

    /// <summary>Combines the stats of all connected callers.</summary>
    /// <remarks>RTT and negotiated latency are the worst across links. Send rate is
    /// summed: each caller's bytes leave the one uplink. Bandwidth is the minimum —
    /// the weakest link bounds what the listener can deliver. Counters are summed.</remarks>
    public static SrtLinkStats Aggregate(IReadOnlyList<Sample> links)
    {
        // An empty list means the sink answered but nobody is connected: Present is true with zero
        // callers, unlike None.
        if (links.Count == 0) return None with { Present = true };
        // bw starts at double.MaxValue so the first link sets it; with two links of 8 and 3 Mbps
        // the result is 3.
        double rtt = 0, rate = 0, bw = double.MaxValue;
        int neg = 0;
        long sent = 0, lost = 0, rtx = 0, drop = 0;
        foreach (var l in links)
        {
            rtt = Math.Max(rtt, l.RttMs);
            rate += l.SendRateMbps;
            bw = Math.Min(bw, l.BandwidthMbps);
            neg = Math.Max(neg, l.NegotiatedLatencyMs);
            sent += l.PacketsSent; lost += l.PacketsLost;
            rtx += l.PacketsRetransmitted; drop += l.PacketsDropped;
        }
        // The MaxValue check maps an untouched minimum back to 0 instead of reporting a huge
        // bandwidth.
        return new SrtLinkStats(true, links.Count, rtt, rate,
            bw == double.MaxValue ? 0 : bw, neg, sent, lost, rtx, drop);
    }

    /// <summary>One caller's contribution.</summary>
    public readonly record struct Sample(
        double RttMs, double SendRateMbps, double BandwidthMbps,
        int NegotiatedLatencyMs,
        long PacketsSent, long PacketsLost, long PacketsRetransmitted, long PacketsDropped);

    /// <summary>Value of the first of the given fields present, or 0.</summary>
    private static double Double(nint s, params string[] names)
    {
        foreach (string n in names)
            if (Gst.gst_structure_get_double(s, n, out double v)) return v;
        return 0;
    }

    /// <summary>Value of the first of the given fields present as int64 or int,
    /// or 0. Several names allow a fallback when a field goes by another name.</summary>
    private static long Int64(nint s, params string[] names)
    {
        foreach (string n in names)
        {
            // Each name is tried as int64 first, then as int, before moving to the next name.
            if (Gst.gst_structure_get_int64(s, n, out long v)) return v;
            if (Gst.gst_structure_get_int(s, n, out int i)) return i;
        }
        return 0;
    }
}
